/*
 * Makes sure Python 2.7, pip and the snapconnect package are present, running only the stages that
 * are missing, in order. UpdateMet reads the install state through PythonHelper and records which
 * stages already exist. Download then starts at the first missing stage: downloading and running
 * the Python MSI, running get_pip.py with python.exe, or going straight to InstallSnapConnect.
 * Every path ends in InstallSnapConnect, which runs pip and then calls UpdateMet to decide IsMet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using Fenrevel.Install.UserInterface;

namespace SetupTool.Install
{
    internal class Python27Requirement : DownloadableRequirementViewModel
    {
        private readonly ResourceManager _resourceManager;

        private bool _pythonInstalled;
        private bool _pipInstalled;
        private string _getPipPath;

        public override string Name { get; } = "Python 2.7 + SnapConnect";

        public Python27Requirement(ResourceManager resourceManager, string getPipFilename) : base(resourceManager)
        {
            DownloadLink = "https://www.python.org/ftp/python/2.7.18/python-2.7.18.amd64.msi";
            FileName = "python-2.7.18.amd64.msi";
            _resourceManager = resourceManager;
            // Path of the saved get_pip.py script; it is run only when Python is found but pip is
            // not.
            _getPipPath = getPipFilename;
            // Called here so _pythonInstalled and _pipInstalled are set before the first Download
            // chooses its branch.
            UpdateMet();
        }

        protected override void UpdateMet()
        {
            var path = PythonHelper.GetPythonPath();
            if (path != null)
            {
                _pythonInstalled = true;
                if (PythonHelper.GetPythonPipPath() != null)
                {
                    _pipInstalled = true;
                    // All three must hold: a Python path, its pip.exe, and a snapconnect folder
                    // under Lib\site-packages. With Python and pip present but no folder, IsMet is
                    // false while both flags are true, so Download goes straight to
                    // InstallSnapConnect.
                    if (Directory.Exists(Path.Combine(path, @"Lib\site-packages\snapconnect")))
                    {
                        IsMet = true;
                        return;
                    }
                }
            }

            IsMet = false;
        }

        protected override void Download()
        {
            CanDownload = false;
            IsDownloading = true;
            // The branch comes from the flags set by the last UpdateMet; once set true they are
            // never cleared here.
            if (!_pythonInstalled)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var webClient = new WebClient())
                {
                    webClient.DownloadProgressChanged += (sender, e) =>
                    {
                        double bytesIn = e.BytesReceived;
                        double totalBytes = e.TotalBytesToReceive;
                        Progress = bytesIn / totalBytes * 100;
                    };
                    webClient.DownloadDataCompleted += (sender, e) =>
                    {
                        IsDownloading = false;
                        // A failed download has no result; the Download button is offered again.
                        if (e.Error != null)
                        {
                            CanDownload = true;
                            return;
                        }
                        Install(_resourceManager.SaveFile(FileName, e.Result));
                    };
                    webClient.DownloadDataAsync(new Uri(DownloadLink));
                }
            }
            else if (!_pipInstalled)
            {
                // python.exe from the found install runs get_pip.py; the quotes keep a script path
                // with spaces as one argument.
                string pythonPath = PythonHelper.GetPythonPath();
                Process installProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(pythonPath, "python.exe"),
                        Arguments =
                            $"\"{_getPipPath}\"",
                    },
                    EnableRaisingEvents = true,
                };
                // After get_pip.py exits, snapconnect is installed whatever the exit code;
                // InstallSnapConnect checks for pip itself.
                installProcess.Exited += (sender, args) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        InstallSnapConnect();
                    });
                    installProcess.Dispose();
                };
                installProcess.Start();
            }
            else
                InstallSnapConnect();
        }

        protected void Install(string filePath)
        {
            IsInstalling = true;
            if(!File.Exists(filePath)) return;
            Process installProcess = new Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    FileName = "msiexec",
                    Arguments = $"/i \"{filePath}\" /passive ADDLOCAL=pip_feature ALLUSERS=1"
                }
            };
            installProcess.Exited += (sender, args) =>
            {
                // Continues whether or not msiexec succeeded; a Python install that left no pip
                // ends in the null-pip branch of InstallSnapConnect.
                Application.Current.Dispatcher.Invoke(InstallSnapConnect);
                installProcess.Dispose();
            };
            installProcess.Start();
        }

        private void InstallSnapConnect()
        {
            IsDownloading = true;
            // The progress display becomes indeterminate because pip gives no byte counts to
            // report.
            IsIndeterminateDownload = true;
            IsInstalling = false;
            string pyPipPath = PythonHelper.GetPythonPipPath();
            // Without pip.exe there is nothing to run, so the stage finishes and UpdateMet leaves
            // IsMet false.
            if (pyPipPath == null)
            {
                IsDownloading = false;
                InstallComplete = true;
                UpdateMet();
                return;
            }
            Process installProcess = new Process
            {
                StartInfo =
                {
                    FileName = pyPipPath,
                    Arguments = "install --extra-index-url https://update.synapse-wireless.com/pypi snapconnect",
                },
                EnableRaisingEvents = true
            };
            installProcess.Exited += (sender, args) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsDownloading = false;
                    InstallComplete = true;
                    // IsMet comes from the folder check, so a failed pip run leaves the
                    // requirement unmet.
                    UpdateMet();
                });
                installProcess.Dispose();
            };
            installProcess.Start();
        }
    }
}
