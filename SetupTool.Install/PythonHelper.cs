/*
 * Finds a Python 2.7 install from the default value of its registry InstallPath key, checking the
 * machine-wide key and then the per-user one and preferring whichever has Scripts\pip.exe.
 * GetPythonPipPath builds on that to return the pip executable path, or null.
 */
using System.IO;
using Microsoft.Win32;

namespace SetupTool.Install
{
    internal static class PythonHelper
    {
        public static string GetPythonPath()
        {
            string pythonPath = null;

            using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Python\PythonCore\2.7\InstallPath\"))
            {
                // A missing key or a non-string default value skips the machine-wide install
                // entirely.
                if (localMachineKey?.GetValue("") is string localMachinePath)
                {
                    pythonPath = localMachinePath;
                    if (File.Exists(Path.Combine(localMachinePath, @"Scripts\pip.exe")))
                        return localMachinePath;
                }
            }

            // The per-user install is looked at too when the machine-wide one has no pip; if
            // neither has pip, the machine-wide one is returned.
            using (RegistryKey currentUserKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Python\PythonCore\2.7\InstallPath\"))
            {
                if (currentUserKey?.GetValue("") is string currentUserPath)
                {
                    // ?? keeps a machine-wide path found earlier: with a machine install lacking
                    // pip and a user install having it, the user path is returned; with neither
                    // having pip, the machine path is.
                    pythonPath = pythonPath ?? currentUserPath;
                    if (File.Exists(Path.Combine(currentUserPath, @"Scripts\pip.exe")))
                        return currentUserPath;
                }
            }

            return pythonPath;
        }

        public static string GetPythonPipPath()
        {
            string pythonPath = GetPythonPath();
            if (pythonPath != null)
            { 
                // Returns null when the chosen install has no pip.exe, which callers read as pip
                // being missing.
                string cmdPath = Path.Combine(pythonPath, @"Scripts\pip.exe");
                if (File.Exists(cmdPath))
                    return cmdPath;
            }
            return null;
        }
    }

}
