/*
 * Gives each ServerTabViewModel its own MemoryAnalysisViewModel, so moving the page between server
 * tabs shows each tab's own scan instead of a new one. The Start button scans the pattern box's
 * text on the current tab's connection, and Stop ends the scan.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RedisAssistant.ViewModels;

namespace RedisAssistant.CustomControls.Pages
{
    /// <summary>
    /// The memory analysis page: scans the keys matching a pattern with their size and encoding.
    /// Each server tab keeps its own scan.
    /// </summary>
    public partial class MemoryAnalysisPage : UserControl
    {
        /// <summary>
        /// A ConditionalWeakTable keeps each view model only while its server tab object is alive,
        /// so a collected tab takes its scan with it.
        /// </summary>
        private static readonly ConditionalWeakTable<ServerTabViewModel, MemoryAnalysisViewModel> ViewModels = new();

        public MemoryAnalysisViewModel MemoryAnalysisViewModel { get; private set; }

        public MemoryAnalysisPage()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                if (e.NewValue is ServerTabViewModel serverTabViewModel)
                {
                    // GetValue creates the view model on a tab's first visit and returns the same
                    // one afterwards. Root takes it as its DataContext, while the page itself
                    // keeps the server tab.
                    Root.DataContext = MemoryAnalysisViewModel = ViewModels.GetValue(serverTabViewModel, _ => new MemoryAnalysisViewModel());
                }
            };
        }

        private void StartButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is ServerTabViewModel serverTabViewModel)
            {
                MemoryAnalysisViewModel.StartAnalysis(serverTabViewModel, PatternTextBox.Text);
            }
        }

        private void StopButton_OnClick(object sender, RoutedEventArgs e)
        {
            MemoryAnalysisViewModel.StopAnalysis();
        }
    }
}
