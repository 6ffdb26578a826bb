/*
 * Shows upgrade progress bound to the given UpgradeViewModel, and closes itself whenever that view
 * model raises CloseProgress.
 */
using System.Windows;

using Fenrevel.Wss.SetupTool.ViewModels;

namespace Fenrevel.Wss.SetupTool.Features.Firmware
{
    /// <summary>
    /// Interaction logic for UpgradeProgressWindow.xaml
    /// </summary>
    internal sealed partial class UpgradeProgressWindow : Window
    {

        public UpgradeProgressWindow(UpgradeViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            vm.CloseProgress += (sender, args) => this.Close();
        }
    }
}
