using System;
using System.Windows;
using System.Windows.Input;

namespace Fenrevel.Wss.SetupTool.Features.Dialogs
{
    /// <summary>
    /// Interaction logic for AddRepeaterDialog.xaml
    /// </summary>
    public partial class AddRepeaterDialog : Window
    {

        // PROPERTIES //
        /// <summary>
        /// MAC address for repeater returned from the dialog when the user presses the OK button
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// Optional function that validates that the text box should accept MAC addresses
        /// </summary>
        public Func<string, bool> Filter { get; set; }

        // METHODS //
        public AddRepeaterDialog()
        {
            InitializeComponent();
            // Enter is intercepted before the text box consumes it. Focus moves to OK first so the
            // typed text is committed, then the OK click runs.
            this.MacTextBox.Focus();
            this.MacTextBox.PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    this.OkButton.Focus();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.OkClick(this, e);
                    });
                }
            };
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            this.MacAddress = null;
            this.Close();
        }

        /// <summary>
        /// Keeps the dialog open when the filter rejects the text; MacAddress is then null again,
        /// so closing the window afterwards returns no address.
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            this.MacAddress = this.MacTextBox.Text;
            if (Filter?.Invoke(this.MacAddress) ?? true)
                this.Close();
            else
                this.MacAddress = null;
        }
    }
}
