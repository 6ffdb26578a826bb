/*
 * Window for choosing and starting a firmware upgrade, bound to an UpgradeViewModel that closes it
 * through CloseConfiguration. It also opens hyperlinks and can take a firmware file from the
 * clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

using Fenrevel.Wss.SetupTool.ViewModels;

namespace Fenrevel.Wss.SetupTool.Features.Firmware
{
    /// <summary>
    /// Interaction logic for UpgradeWindow.xaml
    /// </summary>
    internal sealed partial class UpgradeWindow : Window
    {

        public UpgradeWindow(UpgradeViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            vm.CloseConfiguration += (sender, args) => this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the link to the shell, which opens it with the default handler.
            Process.Start(e.Uri.ToString());
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Only a clipboard file list holding exactly one existing path reaches the view model.
            // Several files, a missing file or other clipboard data are ignored.
            var dataObject = Clipboard.GetDataObject();
            if (dataObject.GetDataPresent(DataFormats.FileDrop))
            {
                var fileNames = (string[])dataObject.GetData(DataFormats.FileDrop);

                if (fileNames.Length == 1)
                {
                    var fileName = fileNames[0];
                    if (File.Exists(fileName))
                    {
                        ((UpgradeViewModel)this.DataContext).OnFileSelected(fileName);
                    }
                }
            }
        }
    }
}
