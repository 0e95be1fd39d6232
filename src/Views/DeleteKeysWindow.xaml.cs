/*
 * Code-behind for a window that finds keys by pattern in one database of a server tab and deletes
 * every key found. Init copies the tab's databases and selection into the window's view model.
 * Enter runs a paged search into the Keys list, Escape cancels a running search or clears the
 * results, and the delete button sends every listed name in one call. Each operation creates _cts
 * and disposes it when done. The view model's BackgroundRunning flag keeps a search and a delete
 * from overlapping; Redis calls run through Task.Run and list updates happen after each await.
 */
using System;
using System.Windows;
using System.Windows.Input;
using RedisAssistant.Models;
using RedisAssistant.Services;
using RedisAssistant.Utils;
using RedisAssistant.ViewModels;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using RedisAssistant.Properties;
using log4net;

namespace RedisAssistant.Views
{
    /// <summary>
    /// DeleteKeysWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DeleteKeysWindow
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeleteKeysWindow));

        /// <summary>
        /// Set by Init; until then, the key and delete handlers do nothing.
        /// </summary>
        private ServerTabViewModel? _serverTabViewModel;
        /// <summary>
        /// Created for each search or delete and set back to null after it, so Escape and the close
        /// buttons can cancel only the operation that is running.
        /// </summary>
        private CancellationTokenSource? _cts;
        public DeleteKeysWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 初始化删除键窗口的方法。
        /// </summary>
        /// <param name="serverTabViewModel">服务器选项卡的视图模型，用于访问当前服务器的连接和数据库列表。</param>
        /// <remarks>
        /// 此方法会填充数据库列表，设置默认数据库编号，并将焦点置于搜索框。
        /// </remarks>
        public void Init(ServerTabViewModel serverTabViewModel)
        {
            _serverTabViewModel = serverTabViewModel;
            // If the DataContext is not this view model, only the focus move below takes place.
            if (DataContext is DeleteKeysWindowViewModel viewModel)
            {
                foreach (var database in serverTabViewModel.Databases)
                {
                    viewModel.Databases.Add(database);
                }
                // The selected database defaults to the one the tab is showing.
                viewModel.SelectedDbNumber = serverTabViewModel.SelectedDbNumber;
            }
            SearchTextBox.Focus();
        }

        private async void KeySearchBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (_serverTabViewModel?.RedisDetailService != null)
            {
                if (DataContext is DeleteKeysWindowViewModel viewModel)
                {
                    if (e.Key == Key.Return)
                    {
                        // 忙时退出
                        if (viewModel.BackgroundRunning)
                        {
                            // Enter is ignored while a search or delete is still running.
                            return;
                        }
                        var searchText = SearchTextBox.Text;
                        // Blank or whitespace text starts no search.
                        if (!string.IsNullOrWhiteSpace(searchText))
                        {
                            // 清空键列表
                            viewModel.Keys.Clear();
                            var service = _serverTabViewModel.RedisDetailService;
                            // A new source for each search; after the await it is disposed and
                            // cleared.
                            _cts = new CancellationTokenSource();
                            await LoadKeysAsync(service, viewModel, searchText,false, _cts.Token);
                            _cts.Dispose();
                            _cts = null;
                        }
                    }
                    else if (e.Key == Key.Escape)
                    {
                        // The search text is cleared in both branches.
                        SearchTextBox.Clear();
                        if (viewModel.BackgroundRunning)
                        {
                            viewModel.Msg = Properties.Resources.TerminatingSearch;
                            // LoadKeysAsync checks the token at the start of each page, so the
                            // current page finishes before the search stops.
                            _cts?.Cancel();
                            while (!_cts!.IsCancellationRequested)
                            {
                                await Task.Delay(500);
                            }
                        }
                        else
                        {
                            // When idle, Escape resets the message, the list and the count.
                            viewModel.Msg = string.Empty;
                            viewModel.Keys.Clear();
                            viewModel.TotalKeys = 0;
                        }
                    }
                }
            }
        }

        private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_serverTabViewModel?.RedisDetailService != null)
            {
                if (DataContext is DeleteKeysWindowViewModel viewModel)
                {
                    // 忙时退出
                    if (viewModel.BackgroundRunning)
                    {
                        return;
                    }
                    var service = _serverTabViewModel.RedisDetailService;
                    _cts = new CancellationTokenSource();
                    // All keys currently listed are deleted, which is whatever the last search
                    // found.
                    await DeleteKeysAsync(service, viewModel, _cts.Token);
                    _cts.Dispose();
                    _cts = null;
                }
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancels any running search or delete before closing.
            _cts?.Cancel();
            _cts?.Dispose();
            Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Behaves the same as the close button.
            _cts?.Cancel();
            _cts?.Dispose();
            Close();
        }

        private async Task LoadKeysAsync(RedisDetailService service, DeleteKeysWindowViewModel viewModel, string searchText,bool isCluster, CancellationToken token)
        {
            // Read once, so changing the selection during a search does not mix databases.
            var dbNumber= viewModel.SelectedDbNumber;
            var keyCursor = 0L;
            var loop = true;
            // 每页大小
            int pageSize = Settings.Default.SearchPageSize <= 0 ? 500 : Settings.Default.SearchPageSize;
            var keyList = new List<RedisKeyModel>();
            string? error = null;
            try
            {
                viewModel.BackgroundRunning = true;
                viewModel.TotalKeys = 0;
                viewModel.Msg = Properties.Resources.SearchTaskRunning;
                while (loop)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    keyList.Clear();
                    // The caller passes false, so this branch is the one that runs.
                    if (!isCluster)
                    {
                        //执行新的扫描操作
                        keyCursor = await Task.Run(() =>
                        {
                            // 如果cursor==-1，表示已经扫描完毕，重新开始扫描。设置为0是为了防止在循环loop时，进行防止首次进入时的判断，直接退出
                            return service.SearchPageKeys(dbNumber, keyCursor == -1 ? 0 : keyCursor, pageSize, keyList, searchText);
                        }, token);
                        // The loop goes on until the service returns -1; for example, cursors 120
                        // then -1 load two pages and then stop.
                        loop = keyCursor != -1;
                        // Counts keys as they are added, so the total grows page by page.
                        viewModel.TotalKeys += keyList.Count;
                        foreach (RedisKeyModel redisKeyModel in keyList)
                        {
                            viewModel.Keys.Add(new KeyViewModel { Name = redisKeyModel.Name, Type = redisKeyModel.Type });
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors, including a cancellation that stops Task.Run before it starts, are
                // logged and shown in place of the completed message.
                Logger.Error(exception);
                error = exception.Message;
            }
            finally
            {
                viewModel.BackgroundRunning = false;
                // The error text, when set, replaces the completed message.
                viewModel.Msg = error ?? Properties.Resources.SearchCompleted;
            }
        }

        private async Task DeleteKeysAsync(RedisDetailService service, DeleteKeysWindowViewModel viewModel, CancellationToken token)
        {
            // Stays 0 if a failure happens before the names are counted.
            var size = 0;
            string? error = null;
            try
            {
                viewModel.BackgroundRunning = true;
                viewModel.Msg = Properties.Resources.DeleteTaskRunning;
                var dbNumber = viewModel.SelectedDbNumber;
                var deleteList = new List<byte[]>();
                foreach (var keyViewModel in viewModel.Keys)
                {
                    deleteList.Add(keyViewModel.Name);
                }
                size = deleteList.Count;
                // One call sends the whole list; the token only stops it if it has not started
                // yet, and the count shown is the number of names sent.
                await Task.Run(() =>
                {
                    service.DeleteKey(dbNumber, deleteList);
                }, token);
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                error = exception.Message;
            }
            finally
            {
                viewModel.BackgroundRunning = false;
                viewModel.Msg = error ?? $"{size} {Properties.Resources.keysDeleted}";
            }
        }
    }
}
