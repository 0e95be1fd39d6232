/*
 * On Return, takes a command line from the input box, echoes it after a host:port[db] prompt, and
 * runs it on a BackgroundWorker through the server tab's RedisDetailService. The reply, or the
 * exception message, comes back through ReportProgress, so the output box is only touched on the
 * UI thread. Format turns the RedisResult into redis-cli style text and recurses into nested
 * arrays with deeper indentation.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using RedisAssistant.ViewModels;
using StackExchange.Redis;

namespace RedisAssistant.CustomControls.Pages
{
    /// <summary>
    /// The console: runs a typed command on the server tab's connection and shows the reply,
    /// beside the command help.
    /// </summary>
    public partial class ConsolePage : UserControl
    {
        /// <summary>
        /// The help of every command in Assets/ConsoleText/Commands.txt, read once.
        /// </summary>
        public static readonly CommandHelpList CommandHelpList = new CommandHelpList();

        private readonly BackgroundWorker _bgExecuteBackgroundWorker;

        public HelpPanelViewModel HelpPanelViewModel { get; } = new HelpPanelViewModel();

        public ConsolePage()
        {
            InitializeComponent();
            _bgExecuteBackgroundWorker = new BackgroundWorker { WorkerReportsProgress = true };
            _bgExecuteBackgroundWorker.DoWork += (sender, e) =>
            {
                var args = (object[])e.Argument;
                var serverTabViewModel = (ServerTabViewModel)args[0];
                try
                {
                    // The reply is formatted on the worker thread. The progress value 1 carries no
                    // meaning: the handler reads only UserState.
                    _bgExecuteBackgroundWorker.ReportProgress(1, Format(serverTabViewModel.RedisDetailService.Execute((string)args[1])));
                }
                catch (Exception ex)
                {
                    _bgExecuteBackgroundWorker.ReportProgress(1, $"(error) {ex.Message}");
                }
            };
            // ProgressChanged is raised on the thread that started the worker, here the UI thread,
            // so appending to the output box is allowed.
            _bgExecuteBackgroundWorker.ProgressChanged += (sender, e) =>
            {
                OutputTextBox.AppendText((string)e.UserState);
                OutputTextBox.ScrollToEnd();
            };
        }

        private void CommandTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Return is ignored while a previous command is still running, so only one command
            // runs at a time. Nothing happens unless the DataContext is a server tab.
            if (e.Key != Key.Return || _bgExecuteBackgroundWorker.IsBusy || DataContext is not ServerTabViewModel serverTabViewModel)
            {
                return;
            }
            var command = CommandTextBox.Text;
            var redisModel = serverTabViewModel.RedisModel;
            OutputTextBox.AppendText($"{redisModel.Host}:{redisModel.Port}[{serverTabViewModel.SelectedDbNumber}]> {command}\n");
            CommandTextBox.Clear();
            // The tab and the command travel as an object[] that DoWork unpacks in this same
            // order.
            _bgExecuteBackgroundWorker.RunWorkerAsync(new object[] { serverTabViewModel, command });
            e.Handled = true;
        }

        /// <summary>
        /// The reply as redis-cli shows it: errors and nil marked, an array one numbered item a line.
        /// </summary>
        private static string Format(RedisResult result, string indent = "")
        {
            if (result == null)
            {
                return string.Empty;
            }
            if (result.Type == ResultType.Error)
            {
                return $"{indent}(error) {result}\n";
            }
            if (result.IsNull)
            {
                return $"{indent}(nil)\n";
            }
            // Resp2Type maps RESP3 aggregates such as maps and sets to Array, so they also print
            // as numbered lists.
            if (result.Resp2Type != ResultType.Array)
            {
                return $"{indent}{result}\n";
            }
            var items = (RedisResult[])result;
            if (items.Length == 0)
            {
                return $"{indent}(empty array)\n";
            }
            var text = new StringBuilder();
            for (var i = 0; i < items.Length; i++)
            {
                // Each item is formatted three spaces deeper and then has its own leading indent
                // trimmed. The number therefore sits at the current indent while following lines
                // of a nested array keep the deeper one. For example, ["a", ["b", "c"]] gives "1)
                // a", "2) 1) b", "   2) c".
                var item = Format(items[i], indent + "   ");
                text.Append($"{indent}{i + 1}) {item.TrimStart()}");
            }
            return text.ToString();
        }
    }
}
