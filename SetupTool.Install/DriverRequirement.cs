/*
 * Checks for a USB system driver and, if it is absent, downloads a zip archive, unpacks it and
 * runs the setup executable inside. UpdateMet looks through the WMI system-driver list for the
 * expected name. Download fetches the archive asynchronously, saves it through the ResourceManager
 * and passes the saved path to Install. Install starts the executable and, when that process
 * exits, marks the requirement met on the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Windows;
using Fenrevel.Install.UserInterface;

namespace SetupTool.Install
{
    internal class DriverRequirement : DownloadableRequirementViewModel
    {
        private readonly ResourceManager _resourceManager;

        #region Properties

        private string ExecutableName = "CDM21228_Setup.exe";

        #endregion

        public DriverRequirement(ResourceManager resourceManager) : base(resourceManager)
        {
            _resourceManager = resourceManager;
            DownloadLink = "https://www.ftdichip.com/Driver/CDM/CDM21228_Setup.zip";
            FileName = "CDM21228_Setup.zip";
            // The constructor does not call UpdateMet, unlike the Python requirement, so IsMet
            // stays false until something else runs the check.
            IsMet = false;
        }

        public override string Name => "SnapStick Driver";

        protected override void UpdateMet()
        {
            // Enumerates every Win32_SystemDriver instance; the name test below is an exact,
            // case-sensitive string.Equals, so a name differing only in case does not count.
            using (ManagementClass mc = new ManagementClass("Win32_SystemDriver"))
            using (ManagementObjectCollection drivers = mc.GetInstances())
            {
                foreach (ManagementObject driver in drivers)
                {
                    string name = driver.GetPropertyValue("Name")?.ToString();
                    // Each driver object is disposed as soon as its name is read, because the loop
                    // may return early on a match.
                    driver.Dispose();
                    if (name != null && name.Equals("FTDIBUS"))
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
            // TLS 1.2 is set for the whole process before the request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var webClient = new WebClient())
            {
                webClient.DownloadProgressChanged += (sender, e) =>
                {
                    double bytesIn = e.BytesReceived;
                    double totalBytes = e.TotalBytesToReceive;
                    // Percentage of bytes received, e.g. 512 of 2048 bytes gives 25.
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

        protected void Install(string filePath)
        {
            IsInstalling = true;
            if(!File.Exists(filePath)) return;
            var dir = Path.GetDirectoryName(filePath);
            // The archive is unpacked into a "zip" folder beside it, which is where the executable
            // path below points.
            ZipFile.ExtractToDirectory(filePath, Path.Combine(dir, "zip"));
            Process installProcess = new Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    FileName = Path.Combine(dir, "zip", ExecutableName),
                }
            };
            // Exited is raised off the UI thread, so the state changes go through the dispatcher;
            // IsMet is set true without rechecking the driver or the exit code.
            installProcess.Exited += (sender, args) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsInstalling = false;
                    InstallComplete = true;
                    IsMet = true;
                });
                installProcess.Dispose();
            };
            installProcess.Start();
        }
    }
}
