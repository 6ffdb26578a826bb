/*
 * Hosts the main view model and ties window lifetime to it.
 */
using System.Windows;
using Fenrevel.Wss.SetupTool.Features.Shared;
using Fenrevel.Wss.SetupTool.ViewModels;

#pragma warning disable 1591

namespace Fenrevel.Wss.SetupTool;

/// <summary> Interaction logic for MainWindow.xaml </summary>
internal sealed partial class MainWindow
{
    public MainWindow(MainViewModel mainViewModel)
    {
        InitializeComponent();

        SourceInitialized += (_, _) => WindowExtensions.CompatibilityMaximizedNoneWindow(this);
        DataContext = mainViewModel;

        // Closing the view model closes the window.
        mainViewModel.Close += (_, _) => Close();
        // The communicator is stopped while the window is closing, before it is gone.
        Closing += (_, _) => mainViewModel.StopCommunicator();

        Closed += (_, _) =>
        {
            // The application shuts down only after the last open window has closed.
            if (Application.Current.Windows.Count == 0)
            {
                Application.Current.Shutdown();
            }
        };
    }

    private void MaximizeToggle(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
}
