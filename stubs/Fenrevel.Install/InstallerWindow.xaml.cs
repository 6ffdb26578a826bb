// Stand-in (stubs/) for the maker's installer framework's window, which these machines lack: it
// shows the EULA, runs the requirements' downloads and creates the ProgramData folder on Install.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Fenrevel.Install.Msi;

namespace Fenrevel.Install.UserInterface
{
    internal partial class InstallerWindow : Window
    {
        private readonly IList<RequirementViewModel> _requirements;
        private readonly string _programDataDirectory;
        private readonly ApplicationProperties _application;

        public InstallerWindow(IList<RequirementViewModel> requirements, string eula, string programDataDirectory,
            ApplicationProperties application, FenrevelMsiProperties msi)
        {
            InitializeComponent();
            _requirements = requirements;
            _programDataDirectory = programDataDirectory;
            _application = application;
            Title = msi.ProductName + " Setup";
            Header.Text = msi.ProductName;
            foreach (RequirementViewModel requirement in requirements)
            {
                requirement.UpdateMet();
                requirement.PropertyChanged += (_, _) => Dispatcher.Invoke(() => UpdateInstall(this, null));
            }

            Requirements.ItemsSource = requirements;
            Loaded += (_, _) => Eula.Selection.Load(new MemoryStream(Encoding.UTF8.GetBytes(eula)), DataFormats.Rtf);
        }

        private void DownloadClick(object sender, RoutedEventArgs e)
        {
            ((DownloadableRequirementViewModel)((FrameworkElement)sender).DataContext).Download();
        }

        /// <summary>Install waits for the accepted EULA and every requirement met.</summary>
        private void UpdateInstall(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = AcceptEula.IsChecked == true && _requirements.All(r => r.IsMet) && Status.Text.Length == 0;
        }

        private void InstallClick(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _programDataDirectory));
            Status.Text = $"{_application.ProductName} ({_application.ProductId}) is installed.";
            UpdateInstall(sender, e);
        }
    }
}
