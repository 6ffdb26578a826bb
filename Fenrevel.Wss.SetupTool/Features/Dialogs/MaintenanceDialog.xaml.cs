using System.Windows;

namespace Fenrevel.Wss.SetupTool.Features.Dialogs
{
    /// <summary>
    /// Interaction logic for MaintenanceDialog.xaml
    /// </summary>
    public partial class MaintenanceDialog : Window
    {
        /// <summary>
        /// Holds no logic; the window only shows a message while it is open.
        /// </summary>
        public MaintenanceDialog()
        {
            InitializeComponent();
        }

    }
}
