/*
 * Hosts the setup-mode view model as its data context, and closes when the view model raises
 * Close.
 */
using System.Windows;

namespace Fenrevel.Wss.SetupTool.Features.SetupMode
{
    /// <summary>
    /// Interaction logic for SetupModeWindow.xaml
    /// </summary>
    internal sealed partial class SetupModeWindow : Window
    {
        public SetupModeWindow(ViewModels.SetupModeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            vm.Close += (sender, args) => Close();
        }
    }
}
