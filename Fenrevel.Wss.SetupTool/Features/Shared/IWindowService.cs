using System;
using System.Windows;
using Fenrevel.Wss.SetupTool.ViewModels;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    /// <summary>
    /// Provides window activation for ViewModels without breaking out the MVVM pattern by
    /// referencing instances of the Views.
    /// </summary>
    internal interface IWindowService
    {
        /// <summary>
        /// Shows the launch window of the application.
        /// </summary>
        void StartLaunchWindow();

        /// <summary>
        /// Shows the main window of the application.
        /// </summary>
        void StartMainWindow();

        /// <summary>
        /// Shows a message with only an OK button.
        /// </summary>
        void ShowDialog(string title, string message);

        /// <summary>
        /// Returns the user's choice; how cancel maps to the result is up to the implementation.
        /// </summary>
        bool PromptConfirm(string title, string message, MessageBoxButton buttons);

        /// <summary>
        /// The optional filter decides which entered values are accepted.
        /// </summary>
        string PromptAddRepeater(Func<string, bool> filter = null);

        void ShowAnalyzer();

        /// <summary>
        /// Returns the chosen path for the given firmware type.
        /// </summary>
        string ShowOpenFileDialog(FileType filter);

        void ShowFirmwareUpgrade(BaseDevice device);
        /// <summary>
        /// Shows progress for an upgrade already set up in the given view model.
        /// </summary>
        void ShowFirmwareUpgradeProgress(UpgradeViewModel vm);
        void ShowSetupModeDialog(ReceiverDevice dev);
        void ShowEulaDialog();
    }

    internal enum FileType
    {
        Wrxfirm,
        Wrfirm,
        Wtxfirm
    }
}
