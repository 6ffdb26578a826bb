/*
 * Hosts the analyzer view, binds it to the given view model, and closes itself when the view model
 * raises Close.
 */
using System.Windows;

namespace Fenrevel.Wss.SetupTool.Features.Analyzer
{
    /// <summary>
    /// Interaction logic for AnalyzerWindow.xaml
    /// </summary>
    internal sealed partial class AnalyzerWindow
    {
        public AnalyzerWindow(AnalyzerViewModel model)
        {
            InitializeComponent();
            DataContext = model;
            model.Close += (sender, args) => Close();
        }
    }
}
