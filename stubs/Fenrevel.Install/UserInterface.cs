// Stand-in (stubs/) for the maker's installer framework, which these machines lack: one window
// shows the EULA, the requirements (met or not, with their downloads) and an Install button that
// creates the ProgramData folder and reports the product installed. No MSI is run.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Fenrevel.Install.UserInterface
{
    public enum OSVersion
    {
        Windows10
    }

    public enum DotNetFrameworkVersion
    {
        Full472
    }

    /// <summary>Saves files for the installer in a temporary folder of its own.</summary>
    public class ResourceManager
    {
        private readonly string _folder;

        /// <summary>The stand-in reads no resources of the assembly; the namespace names its folder.</summary>
        public ResourceManager(Assembly assembly, string ns)
        {
            _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), ns + Path.GetRandomFileName())).FullName;
        }

        /// <summary>Writes the bytes to the named file and returns its path.</summary>
        public string SaveFile(string fileName, byte[] data)
        {
            string path = Path.Combine(_folder, fileName);
            File.WriteAllBytes(path, data);
            return path;
        }
    }

    public abstract class RequirementViewModel : INotifyPropertyChanged
    {
        private bool _isMet;

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract string Name { get; }

        public bool IsMet
        {
            get => _isMet;
            set => Set(ref _isMet, value);
        }

        /// <summary>Works out IsMet; the installer window calls it when it opens.</summary>
        protected internal abstract void UpdateMet();

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>A requirement that the user can download and install from the installer window.</summary>
    public abstract class DownloadableRequirementViewModel : RequirementViewModel
    {
        private bool _canDownload = true;
        private bool _isDownloading;
        private bool _isIndeterminateDownload;
        private bool _isInstalling;
        private bool _installComplete;
        private double _progress;

        protected DownloadableRequirementViewModel(ResourceManager resourceManager)
        {
        }

        public string DownloadLink { get; set; }

        public string FileName { get; set; }

        public bool CanDownload { get => _canDownload; set => Set(ref _canDownload, value); }

        public bool IsDownloading { get => _isDownloading; set => Set(ref _isDownloading, value); }

        public bool IsIndeterminateDownload { get => _isIndeterminateDownload; set => Set(ref _isIndeterminateDownload, value); }

        public bool IsInstalling { get => _isInstalling; set => Set(ref _isInstalling, value); }

        public bool InstallComplete { get => _installComplete; set => Set(ref _installComplete, value); }

        /// <summary>Percent of the download received.</summary>
        public double Progress { get => _progress; set => Set(ref _progress, value); }

        /// <summary>The Download button: fetch DownloadLink and install it.</summary>
        protected internal abstract void Download();
    }

    public class ApplicationRequirements
    {
        /// <summary>The stand-in checks neither the Windows nor the .NET Framework version.</summary>
        public ApplicationRequirements(OSVersion osVersion, DotNetFrameworkVersion dotNetFrameworkVersion)
        {
        }

        public IList<RequirementViewModel> CustomRequirements { get; set; } = new List<RequirementViewModel>();
    }

    public static class ApplicationInstaller
    {
        public static InstallerBuilder CreateInstallerForApplication(Application application) => new InstallerBuilder(application);
    }

    public sealed class InstallerBuilder
    {
        private readonly Application _application;
        private ApplicationRequirements _requirements = new ApplicationRequirements(OSVersion.Windows10, DotNetFrameworkVersion.Full472);
        private string _eula;
        private string _programDataDirectory;

        internal InstallerBuilder(Application application)
        {
            _application = application;
        }

        public InstallerBuilder WithInstallationRequirements(ApplicationRequirements requirements)
        {
            _requirements = requirements;
            return this;
        }

        /// <summary>The licence agreement (RTF) that must be accepted before the install.</summary>
        public InstallerBuilder RequireEula(string eula)
        {
            _eula = eula;
            return this;
        }

        /// <summary>The folder, under ProgramData, that the install creates.</summary>
        public InstallerBuilder CreateProgramDataDirectory(string name)
        {
            _programDataDirectory = name;
            return this;
        }

        /// <summary>Shows the installer window and runs the application until it closes.</summary>
        public void RunInstall(Msi.ApplicationProperties application, Msi.FenrevelMsiProperties msi)
        {
            _application.Run(new InstallerWindow(_requirements.CustomRequirements, _eula, _programDataDirectory, application, msi));
        }
    }
}
