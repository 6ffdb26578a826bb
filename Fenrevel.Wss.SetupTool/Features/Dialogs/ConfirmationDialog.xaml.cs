/*
 * Shows a modal message whose visible buttons match a MessageBoxButton choice. The pressed button
 * is reported through DialogResult and IsCancelled.
 */
using System.Windows;

namespace Fenrevel.Wss.SetupTool.Features.Dialogs
{
    /// <summary>
    /// Interaction logic for ConfirmationDialog.xaml
    /// </summary>
    public partial class ConfirmationDialog
    {
        /// <summary>
        /// Stays true unless Yes, No or OK is pressed, so Cancel or any other way of closing counts
        /// as cancelled. No sets it false, which lets callers tell No apart from Cancel.
        /// </summary>
        public bool IsCancelled { get; private set; } = true;

        public ConfirmationDialog(string title, string message, MessageBoxButton buttons)
        {
            InitializeComponent();
            Title = title;
            MessageTextBlock.Text = message;
            // Only the OK choice marks a button as default; the other choices leave IsDefault as
            // it is.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    OkButton.IsDefault = true;
                    CancelButton.Visibility = Visibility.Collapsed;
                    YesButton.Visibility = Visibility.Collapsed;
                    NoButton.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButton.OKCancel:
                    YesButton.Visibility = Visibility.Collapsed;
                    NoButton.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButton.YesNo:
                    OkButton.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButton.YesNoCancel:
                    OkButton.Visibility = Visibility.Collapsed;
                    break;

                default:
                    break;
            }
        }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            // Setting DialogResult works only when the dialog was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Leaves DialogResult unset and IsCancelled true.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            DialogResult = true;
            Close();
        }
    }
}
