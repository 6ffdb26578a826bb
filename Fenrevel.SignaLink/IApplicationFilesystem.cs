namespace Fenrevel.SignaLink
{
    /// <summary>
    /// Where the application keeps the files that the SNAP communication reads and writes.
    /// </summary>
    public interface IApplicationFilesystem
    {
        /// <summary>snapCom.py, which talks to the SNAP Stick; SpyUploader.py lies beside it.</summary>
        string SnapPythonScriptPath { get; }

        /// <summary>The Python that has snapconnect installed; null when none was found.</summary>
        string PythonExecutablePath { get; }

        string LogFilePath { get; }

        /// <summary>The folder of the licence files, one file named after each bridge address.</summary>
        string LicenseFilePath { get; }
    }
}
