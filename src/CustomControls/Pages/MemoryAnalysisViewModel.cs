/*
 * Walks the keys of the selected database page by page on a background worker, collecting each
 * key's size and encoding. The results are added to RedisKeyModels while their sizes are summed
 * into TotalMemorySize. StartAnalysis resets the cursor, page size, list and total, disables the
 * start button and starts the worker. DoWork keeps calling GetRedisKeyModels until the cursor
 * comes back as -1 or cancellation is requested, reporting each page to ProgressChanged.
 * StopAnalysis only requests cancellation, so the page being fetched still completes, and the
 * completion handler then restores the buttons and lowers the worker count.
 */
using RedisAssistant.Models;
using RedisAssistant.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RedisAssistant.CustomControls.Pages
{
    /// <summary>
    ///     业务操作
    /// </summary>
    public class MemoryAnalysisViewModel : ViewModelBase
    {
        private readonly BackgroundWorker _bgGetMemoryUsageBackgroundWorker;

        private double _totalMemorySize;
        /// <summary>
        /// Scan position handed to SearchPageKeys and replaced by its return value; the loop treats
        /// -1 as the end of the scan.
        /// </summary>
        private long _memoryUsageKeyCursor;
        /// <summary>
        /// Doubles before each page until it reaches at least 500, and is reset to 10 by
        /// StartAnalysis.
        /// </summary>
        private int _memoryUsageKeyPageSize = 10;
        private bool _startAnalysisButtonEnabled = true;
        private bool _stopAnalysisButtonEnabled;

        public ObservableCollection<RedisKeyModel> RedisKeyModels { get; } = new ObservableCollection<RedisKeyModel>();

        public MemoryAnalysisViewModel()
        {
            _bgGetMemoryUsageBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };
            _bgGetMemoryUsageBackgroundWorker.DoWork += _bgGetMemoryUsageBackgroundWorker_DoWork;
            _bgGetMemoryUsageBackgroundWorker.ProgressChanged += _bgGetMemoryUsageBackgroundWorker_ProgressChanged;
            _bgGetMemoryUsageBackgroundWorker.RunWorkerCompleted += _bgGetMemoryUsageBackgroundWorker_RunWorkCompleted;
        }

        /// <summary>
        /// An empty pattern means all keys. A call made while the worker is busy is ignored,
        /// leaving the current scan and its list untouched.
        /// </summary>
        public void StartAnalysis(ServerTabViewModel serverTabViewModel, string glob)
        {
            if (string.IsNullOrEmpty(glob))
            {
                glob = "*";
            }

            if (!_bgGetMemoryUsageBackgroundWorker.IsBusy)
            {
                _memoryUsageKeyCursor = 0;
                _memoryUsageKeyPageSize = 10;
                RedisKeyModels.Clear();
                StartAnalysisButtonEnabled = false;
                StopAnalysisButtonEnabled = true;
                TotalMemorySize = 0;
                serverTabViewModel.MainViewModel.IncreaseWorker();
                _bgGetMemoryUsageBackgroundWorker.RunWorkerAsync(new object[] { serverTabViewModel, glob });
            }
        }

        public void StopAnalysis()
        {
            if (_bgGetMemoryUsageBackgroundWorker.IsBusy)
            {
                _bgGetMemoryUsageBackgroundWorker.CancelAsync();
            }
        }

        private void _bgGetMemoryUsageBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is object[] results)
            {
                if (results[0] is ServerTabViewModel serverTabViewModel)
                {
                    if (results[1] is string glob)
                    {
                        try
                        {
                            // A finished earlier scan leaves -1 behind; resetting it to 0 lets the
                            // loop below start instead of exiting at once.
                            if (_memoryUsageKeyCursor == -1)
                            {
                                _memoryUsageKeyCursor = 0;
                            }
                            while (_memoryUsageKeyCursor != -1)
                            {
                                // Checked once per page, so after StopAnalysis the loop ends at
                                // the next page boundary.
                                if (_bgGetMemoryUsageBackgroundWorker.CancellationPending)
                                {
                                    break;
                                }

                                List<RedisKeyModel> redisKeyModels = GetRedisKeyModels(serverTabViewModel, glob);
                                _bgGetMemoryUsageBackgroundWorker.ReportProgress(1, redisKeyModels);
                            }
                        }
                        catch (Exception ex)
                        {
                            serverTabViewModel.MainViewModel.NotificationMsg = ex.ToString();
                        }
                        // Set even after an exception, so the completion handler still lowers the
                        // worker count. It stays unset only if the argument array has the wrong
                        // shape.
                        e.Result = serverTabViewModel;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the page to the bound collection. Once cancellation is pending, the rest of the
        /// page is dropped.
        /// </summary>
        private void _bgGetMemoryUsageBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is List<RedisKeyModel> redisKeyModels)
            {
                foreach (var redisKeyModel in redisKeyModels)
                {
                    if (_bgGetMemoryUsageBackgroundWorker.CancellationPending)
                    {
                        break;
                    }
                    RedisKeyModels.Add(redisKeyModel);
                }
            }
        }


        private void _bgGetMemoryUsageBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result is ServerTabViewModel serverTabViewModel)
            {
                serverTabViewModel.MainViewModel.DecreaseWorker();
            }
            StartAnalysisButtonEnabled = true;
            StopAnalysisButtonEnabled = false;
        }


        /// <summary>
        /// Fetches one page of keys and fills in sizes and encodings by index, so the size and
        /// encoding lists must line up with the key list. With the default pattern the page size
        /// grows 20, 40, 80, 160, 320, 640 and then stays at 640. Any other pattern uses the tab's
        /// SearchPageSize, although the internal size still doubles.
        /// </summary>
        private List<RedisKeyModel> GetRedisKeyModels(ServerTabViewModel serverTabViewModel, string glob = null)
        {
            if (string.IsNullOrEmpty(glob))
            {
                glob = "*";
            }

            if (_memoryUsageKeyPageSize < 500)
            {
                _memoryUsageKeyPageSize *= 2;
            }
            var results = new List<RedisKeyModel>();
            _memoryUsageKeyCursor = serverTabViewModel.RedisDetailService.SearchPageKeys(serverTabViewModel.SelectedDbNumber,
                _memoryUsageKeyCursor == -1 ? 0 : _memoryUsageKeyCursor,
                (glob.Equals("*") ? _memoryUsageKeyPageSize : serverTabViewModel.SearchPageSize),
                results, glob);
            // The worker is passed along with the keys. Each size is also added to the running
            // total, which is why StartAnalysis resets the total to 0.
            var sizeList = serverTabViewModel.RedisDetailService.KeysSize(serverTabViewModel.SelectedDbNumber, results, _bgGetMemoryUsageBackgroundWorker);
            for (int i = 0; i < sizeList.Count; i++)
            {
                results[i].Size = sizeList[i];
                TotalMemorySize += sizeList[i];
            }
            var encodingList = serverTabViewModel.RedisDetailService.KeysEncoding(serverTabViewModel.SelectedDbNumber, results, _bgGetMemoryUsageBackgroundWorker);
            for (int i = 0; i < encodingList.Count; i++)
            {
                results[i].Encoding = encodingList[i];
            }
            return results;
        }

        /// <summary>
        /// Sum of the sizes of all keys collected so far in the current analysis.
        /// </summary>
        public double TotalMemorySize { get => _totalMemorySize; set => SetField(ref _totalMemorySize, value); }
        public bool StartAnalysisButtonEnabled { get => _startAnalysisButtonEnabled; set => SetField(ref _startAnalysisButtonEnabled, value); }
        public bool StopAnalysisButtonEnabled { get => _stopAnalysisButtonEnabled; set => SetField(ref _stopAnalysisButtonEnabled, value); }
    }
}
