/*
 * Shows the license text, loaded from an embedded RTF resource, in a rich text box once the window
 * has loaded.
 */
using Fenrevel.Wss.SetupTool.Properties;
using System.IO;
using System.Text;
using System.Windows;

namespace Fenrevel.Wss.SetupTool.Features.Dialogs
{
    internal partial class EulaDialog
    {
        public EulaDialog()
        {
            InitializeComponent();
            Loaded += (sender, e) =>
            {
                // The resource string is encoded with the system default encoding so the RTF
                // reader receives bytes.
                RichTextBox.Selection.Load(new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.SetupToolEula)), DataFormats.Rtf);
            };
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
