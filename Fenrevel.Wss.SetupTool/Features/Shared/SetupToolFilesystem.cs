/*
 * Works out the paths the setup tool uses and prepares its shared data folder during construction.
 * A folder under the common application data directory is created if it is missing. The two Python
 * scripts shipped beside the assembly are copied into it, overwriting older copies. Log and
 * license files also live in that folder, while the settings file is read from beside the
 * assembly. PythonExecutablePath stays null when PythonHelper finds no install.
 */
using Fenrevel.SignaLink;
using SetupTool.Install;
using System;
using System.IO;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    internal class SetupToolFilesystem : IApplicationFilesystem
    {
        public string SnapPythonScriptPath { get; private set; }
        public string PythonExecutablePath { get; private set; }
        public string LogFilePath { get; private set; }
        public bool HasLicenseFile => File.Exists(LicenseFilePath);
        public string LicenseFilePath { get; set; }
        public string SettingsFilePath { get; set; }

        public bool HasLicenseForMac(string macAddress)
        {
            // Per-device licenses are looked up as a file named after the MAC address inside the
            // license folder.
            return File.Exists(Path.Combine(LicenseFilePath, macAddress));
        }

        public SetupToolFilesystem()
        {
            var applicationDirectory = Path.GetDirectoryName(typeof(SetupToolFilesystem).Assembly.Location);
            var localAppDataApplicationDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fenrevel\\WSS Setup Tool");
            Directory.CreateDirectory(localAppDataApplicationDir);

            SnapPythonScriptPath = Path.Combine(localAppDataApplicationDir, "snapCom.py");
            // Both copies overwrite existing files and throw if a script is missing beside the
            // assembly, which makes construction fail.
            File.Copy(Path.Combine(applicationDirectory, "snapCom.py"), SnapPythonScriptPath, true);
            File.Copy(Path.Combine(applicationDirectory, "SpyUploader.py"), Path.Combine(localAppDataApplicationDir, "SpyUploader.py"), true);

            LogFilePath = Path.Combine(localAppDataApplicationDir, "log.txt");
            LicenseFilePath = localAppDataApplicationDir;
            SettingsFilePath = Path.Combine(applicationDirectory, "appsettings.json");

            if (PythonHelper.GetPythonPath() != null)
            {
                // The executable is assumed to be python.exe directly inside the folder
                // PythonHelper reports.
                PythonExecutablePath = Path.Combine(PythonHelper.GetPythonPath(), "python.exe");
            }
        }
    }
}
