/*
 * Creates and shows the application's windows and dialogs, building each view model from the
 * communicator, filesystem, logger and settings given at construction. Settings are read once from
 * the JSON settings file when the service is built. StartMainWindow keeps the main window, which
 * later dialogs use as their owner. The analyzer and setup-mode view models are disposed when
 * their windows close.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Unity;
using Fenrevel.SignaLink;
using Fenrevel.Wss.SetupTool.Features.Discovery;
using Fenrevel.Wss.SetupTool.Features.Dialogs;
using Fenrevel.Wss.SetupTool.Features.Firmware;
using Fenrevel.Wss.SetupTool.Features.Analyzer;
using Fenrevel.Wss.SetupTool.Features.SetupMode;
using Fenrevel.Wss.SetupTool.ViewModels;
using ILogger = Fenrevel.SignaLink.ILogger;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    class WindowService : IWindowService
    {
        // MEMBERS //
        private readonly SetupToolFilesystem _filesystem;
        private readonly PythonCommunicator _pythonCommunicator;
        private readonly ILogger _logger;
        /// <summary>
        /// Deserialized once in the constructor and passed to each MainViewModel.
        /// </summary>
        private readonly AppSettings _settings;
        
        /// <summary>
        /// Created on the first StartLaunchWindow call and reused by later launch windows.
        /// </summary>
        LaunchViewModel _launchVM;
        /// <summary>
        /// Null until StartMainWindow runs, so dialogs shown before then have no owner. Each
        /// StartMainWindow call replaces it.
        /// </summary>
        private MainWindow _mainWindow;

        // METHODS //
        private string GetFileFilter(FileType ft)
        {
            // Any FileType other than the two listed falls back to the WTX-M filter.
            switch(ft)
            {
                case FileType.Wrxfirm:
                    return "WRX-R Firmware (*.wrxrfirm) | *.wrxrfirm";
                case FileType.Wrfirm:
                    return "WR Firmware (*.wrfirm) | *.wrfirm";
                default:
                    return "WTX-M Firmware (*.wtxmfirm) | *.wtxmfirm";
            }
        }

        public WindowService(SetupToolFilesystem filesystem, PythonCommunicator communicator, ILogger logger)
        {
            this._filesystem = filesystem;
            this._pythonCommunicator = communicator;
            this._logger = logger;
            // A missing settings file or bad JSON makes the constructor throw.
            string json = File.ReadAllText(this._filesystem.SettingsFilePath);
            this._settings = JsonConvert.DeserializeObject<AppSettings>(json);
        }

        public void StartLaunchWindow()
        {
            if (this._launchVM == null)
            {
                this._launchVM = new LaunchViewModel(this._filesystem, this._logger, this._pythonCommunicator, this);
            }
            var vw = new LaunchWindow(this._launchVM);
            vw.Show();
        }

        public void StartMainWindow()
        {
            this._mainWindow = new MainWindow(new MainViewModel(this._pythonCommunicator, this._filesystem, this, this._logger, this._settings));
            this._mainWindow.Show();
        }

        public void ShowAnalyzer()
        {
            // The view model is disposed only after the modal window closes, because ShowDialog
            // blocks until then.
            using (var analyzervm = new AnalyzerViewModel(this._pythonCommunicator))
            {
                var av = new AnalyzerWindow(analyzervm)
                {
                    Owner = this._mainWindow
                };
                av.ShowDialog();
            }
        }

        public void ShowDialog(string title, string message)
        {
            // Calls from a non-STA thread are re-run on the application dispatcher. Invoke waits,
            // so the caller blocks until the dialog is dismissed.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Application.Current.Dispatcher.Invoke(() => ShowDialog(title, message));
                return;
            }

            var cd = new ConfirmationDialog(title, message, MessageBoxButton.OK)
            {
                Owner = this._mainWindow
            };
            cd.ShowDialog();
        }

        public bool PromptConfirm(string title, string message, MessageBoxButton buttons)
        {
            var cd = new ConfirmationDialog(title, message, buttons)
            {
                Owner = this._mainWindow
            };
            var result = cd.ShowDialog();
            // Returns true only when the dialog was not cancelled and its result is true. A null
            // result counts as false.
            if (cd.IsCancelled)
                return false;
            if (result != true)
                return false;
            return true;
        }

        public string PromptAddRepeater(Func<String, bool> filter = null)
        {
            var ard = new AddRepeaterDialog
            {
                Owner = this._mainWindow,
                Filter = filter
            };
            // MacAddress stays null unless OK was pressed with text the filter accepts, or with no
            // filter set, so null means no repeater.
            ard.ShowDialog();
            return ard.MacAddress;
        }

        public string ShowOpenFileDialog(FileType filter)
        {
            var openFileDlg = new OpenFileDialog()
            {
                Multiselect = false,
                Filter = this.GetFileFilter(filter),
                Title = "Select Firmware File"
            };
            bool? result = openFileDlg.ShowDialog();

            // Returns the path only when the user confirmed the dialog and the file exists.
            // Otherwise it returns null.
            if (result == true)
                if (File.Exists(openFileDlg.FileName))
                    return openFileDlg.FileName;
                    
            return null;
        }

        public void ShowFirmwareUpgrade(BaseDevice device)
        {
            var vm = new UpgradeViewModel(this._pythonCommunicator, this, this._logger, device);
            var win = new UpgradeWindow(vm)
            {
                Owner = this._mainWindow
            };
            win.ShowDialog();
        }

        public void ShowFirmwareUpgradeProgress(UpgradeViewModel vm)
        {
            var win = new UpgradeProgressWindow(vm)
            {
                Owner = this._mainWindow
            };
            win.ShowDialog();
        }

        public void ShowSetupModeDialog(ReceiverDevice dev)
        {
            // The view model is disposed once the modal setup-mode window closes.
            using (var vm = new SetupModeViewModel(this._pythonCommunicator, dev))
            {
                var win = new SetupModeWindow(vm)
                {
                    Owner = this._mainWindow
                };
                win.ShowDialog();
            }
        }

        public void ShowEulaDialog()
        {
            EulaDialog dlg = new EulaDialog();
            // Shown without an owner, so it does not need the main window to exist.
            dlg.ShowDialog();
        }

    }
}
