/*
 * Lets the user copy every key matching a pattern from one Redis connection and database into
 * another, with status text and colour exposed for binding. Three BackgroundWorkers share the
 * work. Two of them read a database count for the chosen source or target connection and fill
 * SourceDbs or TargetDbs with the numbers 0 to count-1. The third scans source keys page by page,
 * copies each key with the helper for its type, and reports each key name as progress. The
 * expected order is: fetch the number lists, set both numbers and KeyPattern, then run
 * CopyKeyCommand; StopCopyKeyCommand either cancels the copy or closes the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RedisAssistant.Commands;
using RedisAssistant.CustomControls;
using RedisAssistant.Models;
using RedisAssistant.Properties;
using RedisAssistant.Services;
using RedisAssistant.Utils;
using RedisAssistant.ViewModels;
using System.ComponentModel;
using log4net;

namespace RedisAssistant.Views;

/// <summary>
/// CopyKeyViewModel 类，用于处理键复制的逻辑，包括后台任务管理。
/// 实现了 INotifyPropertyChanged 和 IDisposable 接口。
/// </summary>
public class CopyKeyViewModel : INotifyPropertyChanged, IDisposable
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(CopyKeyViewModel));
    /// <summary>
    /// Status colours as hex strings: the first is applied after failures, the second for normal
    /// and progress text.
    /// </summary>
    private static string _errorColor = "#CE4450";
    private static string _successColor = "#000000";
    /// <summary>
    /// Page size passed to every key, hash, set, list and sorted-set scan; fixed at construction.
    /// </summary>
    private readonly int _searchPageSize;
    private readonly BackgroundWorker _bgGettingSourceDbNumberBackgroundWorker;
    private readonly BackgroundWorker _bgGettingTargetDbNumberBackgroundWorker;
    private readonly BackgroundWorker _bgCopyKeyBackgroundWorker;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 属性变更通知方法。
    /// </summary>
    /// <param name="propertyName">属性名称。</param>
    private void OnPropertyChanged(string? propertyName = null)
    {
        // A null name yields event args with a null property name, which WPF bindings treat as all
        // properties having changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Redis 模型集合
    /// </summary>
    public ObservableCollection<RedisModel> RedisModels { get; } = [];

    /// <summary>
    /// 源数据库编号集合
    /// </summary>
    public ObservableCollection<int> SourceDbs { get; } = [];

    /// <summary>
    /// 目标数据库编号集合
    /// </summary>
    public ObservableCollection<int> TargetDbs { get; } = [];

    private RedisModel? _sourceDatabase;
    /// <summary>
    /// 源数据库模型属性。
    /// </summary>
    public RedisModel? SourceDatabase
    {
        get => _sourceDatabase;
        set
        {
            _sourceDatabase = value;
            OnPropertyChanged(nameof(SourceDatabase));
        }
    }

    /// <summary>
    /// -1 means no database is chosen yet; IsReady requires both numbers to be at least 0, and
    /// CopyKey rejects -1.
    /// </summary>
    private int _sourceDbNumber = -1;
    /// <summary>
    /// 源数据库编号属性。
    /// </summary>
    public int SourceDbNumber
    {
        get => _sourceDbNumber;
        set
        {
            _sourceDbNumber = value;
            // IsReady reads the value just stored, so the assignment must come first. When not
            // ready, the message is emptied, which also clears an earlier error.
            if (IsReady)
            {
                MessageColor = _successColor;
                Message = "准备就绪";
            }
            else
            {
                Message = string.Empty;
            }
            OnPropertyChanged(nameof(SourceDbNumber));
        }
    }

    private bool _isGettingSourceDbNumber;
    /// <summary>
    /// 是否正在获取源数据库编号属性。
    /// </summary>
    public bool IsGettingSourceDbNumber
    {
        get => _isGettingSourceDbNumber;
        set
        {
            _isGettingSourceDbNumber = value;
            OnPropertyChanged(nameof(IsGettingSourceDbNumber));
        }
    }

    private bool _isCopying;
    /// <summary>
    /// 是否正在复制键属性。
    /// </summary>
    public bool IsCopying
    {
        get => _isCopying;
        set
        {
            _isCopying = value;
            OnPropertyChanged(nameof(IsCopying));
        }
    }

    /// <summary>
    /// While true, the copy progress handler leaves Message alone, so the cancelling notice stays
    /// visible until the completion handler resets this flag.
    /// </summary>
    private bool _isCancelCopy;
    /// <summary>
    /// 是否已取消复制键属性。
    /// </summary>
    public bool IsCancelCopy
    {
        get => _isCancelCopy;
        set
        {
            _isCancelCopy = value;
            OnPropertyChanged(nameof(IsCancelCopy));
        }
    }

    private RedisModel? _targetDatabase;
    /// <summary>
    /// 目标数据库模型属性。
    /// </summary>
    public RedisModel? TargetDatabase
    {
        get => _targetDatabase;
        set
        {
            _targetDatabase = value;
            OnPropertyChanged(nameof(TargetDatabase));
        }
    }

    /// <summary>
    /// 是否准备好可以开始复制属性。
    /// </summary>
    public bool IsReady => SourceDbNumber >= 0 && TargetDbNumber >= 0 && !string.IsNullOrEmpty(KeyPattern);

    private int _targetDbNumber = -1;
    /// <summary>
    /// 目标数据库编号属性。
    /// </summary>
    public int TargetDbNumber
    {
        get => _targetDbNumber;
        set
        {
            _targetDbNumber = value;
            // Same readiness check as in SourceDbNumber; it uses the new target value stored just
            // above.
            if (IsReady)
            {
                MessageColor = _successColor;
                Message = "准备就绪";
            }
            else
            {
                Message = string.Empty;
            }

            OnPropertyChanged(nameof(TargetDbNumber));
        }
    }

    private bool _isGettingTargetDbNumber;
    /// <summary>
    /// 是否正在获取目标数据库编号属性。
    /// </summary>
    public bool IsGettingTargetDbNumber
    {
        get => _isGettingTargetDbNumber;
        set
        {
            _isGettingTargetDbNumber = value;
            OnPropertyChanged(nameof(IsGettingTargetDbNumber));
        }
    }

    private string _keyPattern = string.Empty;
    /// <summary>
    /// 键模式属性。
    /// </summary>
    public string KeyPattern
    {
        get => _keyPattern;
        set
        {
            _keyPattern = value;
            // An empty pattern makes IsReady false, so clearing the pattern also clears the status
            // text.
            if (IsReady)
            {
                MessageColor = _successColor;
                Message = "准备就绪";
            }
            else
            {
                Message = string.Empty;
            }

            OnPropertyChanged(nameof(KeyPattern));
        }
    }

    private bool _replaceKey;
    /// <summary>
    /// 是否替换已存在的键属性。
    /// </summary>
    public bool ReplaceKey
    {
        get => _replaceKey;
        set
        {
            _replaceKey = value;
            OnPropertyChanged(nameof(ReplaceKey));
        }
    }

    private string _message = string.Empty;
    /// <summary>
    /// 状态信息属性。
    /// </summary>
    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            OnPropertyChanged(nameof(Message));
        }
    }

    /// <summary>
    /// Starts with the normal colour, so the first message shows without error styling.
    /// </summary>
    private string _messageColor = _successColor;
    /// <summary>
    /// 状态信息的颜色属性。
    /// </summary>
    public string MessageColor
    {
        get => _messageColor;
        set
        {
            _messageColor = value;
            OnPropertyChanged(nameof(MessageColor));
        }
    }
    /// <summary>
    /// CopyKeyViewModel 构造函数，初始化源数据库模型集合，配置后台任务。
    /// </summary>
    public CopyKeyViewModel()
    {
        // The connection list is filled once here and is not reloaded anywhere else in this class.
        foreach (var redisModel in CopyKeyWindow.LoadRedisModels())
        {
            RedisModels.Add(redisModel);
        }

        // A setting of zero or less falls back to 500; for example, 200 is used as is, while 0
        // becomes 500.
        _searchPageSize = Settings.Default.SearchPageSize <= 0 ? 500 : Settings.Default.SearchPageSize;
        // 配置获取源数据库编号的后台任务
        _bgGettingSourceDbNumberBackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
        // ProgressChanged and RunWorkerCompleted are raised on the context that started the
        // worker, so collection and flag updates made in those handlers happen on the UI thread
        // when the worker is started from the UI.
        _bgGettingSourceDbNumberBackgroundWorker.DoWork += bgGettingSourceDbNumberBackgroundWorker_DoWork;
        _bgGettingSourceDbNumberBackgroundWorker.ProgressChanged += bgGettingSourceDbNumberBackgroundWorker_ProgressChanged;
        _bgGettingSourceDbNumberBackgroundWorker.RunWorkerCompleted += bgGettingSourceDbNumberBackgroundWorker_RunWorkCompleted;
        // 配置获取目标数据库编号的后台任务
        _bgGettingTargetDbNumberBackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
        _bgGettingTargetDbNumberBackgroundWorker.DoWork += bgGettingTargetDbNumberBackgroundWorker_DoWork;
        _bgGettingTargetDbNumberBackgroundWorker.ProgressChanged += bgGettingTargetDbNumberBackgroundWorker_ProgressChanged;
        _bgGettingTargetDbNumberBackgroundWorker.RunWorkerCompleted += bgGettingTargetDbNumberBackgroundWorker_RunWorkCompleted;
        // 配置复制键的后台任务
        _bgCopyKeyBackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
        _bgCopyKeyBackgroundWorker.DoWork += bgCopyKeyBackgroundWorker_DoWork;
        _bgCopyKeyBackgroundWorker.ProgressChanged += bgCopyKeyBackgroundWorker_ProgressChanged;
        _bgCopyKeyBackgroundWorker.RunWorkerCompleted += bgCopyKeyBackgroundWorker_RunWorkCompleted;
        // 初始化命令
        CopyKeyCommand = new RelayCommand(CopyKey, CanCopyKey);
        // The parameter is optional and is used only when no copy is running, as the window to
        // close.
        StopCopyKeyCommand = new RelayCommand(StopCopyKey);
    }

    /// <summary>
    /// 启动后台任务，获取源数据库编号。
    /// </summary>
    /// <param name="redisModel"></param>
    public void GettingSourceDbNumber(RedisModel? redisModel)
    {
        // A request made while a fetch is still running, or with no connection, is dropped; the
        // list keeps the result of the earlier fetch.
        if (!_bgGettingSourceDbNumberBackgroundWorker.IsBusy && redisModel != null)
        {
            // The collection and model are packed in this order, and DoWork unpacks them by index
            // 0 and 1.
            _bgGettingSourceDbNumberBackgroundWorker.RunWorkerAsync(new object[] { SourceDbs, redisModel });
        }
    }

    /// <summary>
    /// 后台任务工作方法，用于获取源数据库编号。
    /// </summary>
    private void bgGettingSourceDbNumberBackgroundWorker_DoWork(object? sender, DoWorkEventArgs e)
    {
        RedisDetailService? service = null;
        try
        {
            var args = (object[])e.Argument;
            var sourceDbs = (ObservableCollection<int>)args[0];
            var redisModel = (RedisModel)args[1];
            // Raised here and cleared only in the completion handler, which runs whether DoWork
            // succeeds or fails.
            IsGettingSourceDbNumber = true;
            service = new RedisDetailService(redisModel);
            // The value from DbSize is used as the count of database numbers to list.
            int size = service.DbSize();
            // The collection is changed in the progress handler rather than here, so the update
            // runs on the thread that started the worker.
            _bgGettingSourceDbNumberBackgroundWorker.ReportProgress(100, new object[] { sourceDbs, size });
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            // The completion handler only clears the busy flag, so this error stays on screen
            // until a readiness setter or another task changes it.
            Message = "无法连接到服务器:" + ex.Message;
            MessageColor = _errorColor;
        }
        finally
        {
            // Runs on success and failure alike; service is still null if its constructor threw.
            service?.Close();
        }
    }

    /// <summary>
    /// 后台任务进度回调方法，用于填充源数据库编号。
    /// </summary>
    private void bgGettingSourceDbNumberBackgroundWorker_ProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        var userState = (object[])e.UserState;
        var sourceDbs = (ObservableCollection<int>)userState[0];
        // Cleared first so a refetch replaces the old numbers; a size of 16 yields 0 through 15,
        // and a size of 0 leaves the list empty.
        sourceDbs.Clear();
        int size = (int)userState[1];
        for (int i = 0; i < size; i++)
        {
            sourceDbs.Add(i);
        }
    }

    /// <summary>
    /// 后台任务完成回调方法，用于获取源数据库编号。
    /// </summary>
    private void bgGettingSourceDbNumberBackgroundWorker_RunWorkCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        IsGettingSourceDbNumber = false;
    }

    /// <summary>
    /// 启动后台任务，获取目标数据库编号。
    /// </summary>
    public void GettingTargetDbNumber(RedisModel? redisModel)
    {
        // The target fetch follows the same rules as the source fetch, but fills TargetDbs and
        // uses its own busy flag.
        if (!_bgGettingTargetDbNumberBackgroundWorker.IsBusy && redisModel != null)
        {
            _bgGettingTargetDbNumberBackgroundWorker.RunWorkerAsync(new object[] { TargetDbs, redisModel });
        }
    }

    /// <summary>
    /// 后台任务工作方法，用于获取目标数据库编号。
    /// </summary>
    private void bgGettingTargetDbNumberBackgroundWorker_DoWork(object? sender, DoWorkEventArgs e)
    {
        RedisDetailService? service = null;
        try
        {
            var args = (object[])e.Argument;
            var targetDbs = (ObservableCollection<int>)args[0];
            var redisModel = (RedisModel)args[1];
            IsGettingTargetDbNumber = true;
            service = new RedisDetailService(redisModel);
            int size = service.DbSize();
            _bgGettingTargetDbNumberBackgroundWorker.ReportProgress(100, new object[] { targetDbs, size });
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            Message = "无法连接到服务器:" + ex.Message;
            MessageColor = _errorColor;
        }
        finally
        {
            service?.Close();
        }
    }

    /// <summary>
    /// 后台任务进度回调方法，用于填充目标数据库编号。
    /// </summary>
    private void bgGettingTargetDbNumberBackgroundWorker_ProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        var userState = (object[])e.UserState;
        var targetDbs = (ObservableCollection<int>)userState[0];
        // Replaces the previous target numbers, for example with 0 to 15 for a size of 16.
        targetDbs.Clear();
        int size = (int)userState[1];
        for (int i = 0; i < size; i++)
        {
            targetDbs.Add(i);
        }
    }

    /// <summary>
    /// 后台任务完成回调方法，用于获取目标数据库编号。
    /// </summary>
    private void bgGettingTargetDbNumberBackgroundWorker_RunWorkCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        IsGettingTargetDbNumber = false;
    }

    /// <summary>
    /// 复制键命令。
    /// </summary>
    public ICommand CopyKeyCommand { get; }

    /// <summary>
    /// 复制键方法。
    /// </summary>
    private void CopyKey(object? parameter=null)
    {
        // Repeats the IsReady conditions and also requires both connections and an idle worker, so
        // a direct call in any other state does nothing.
        if (!_bgCopyKeyBackgroundWorker.IsBusy && SourceDatabase != null && SourceDbNumber != -1 && TargetDatabase != null && TargetDbNumber != -1 && !string.IsNullOrEmpty(KeyPattern))
        {
            _bgCopyKeyBackgroundWorker.RunWorkerAsync();
        }
    }

    /// <summary>
    /// 判断是否可以复制键。
    /// </summary>
    private bool CanCopyKey(object? parameter)
    {
        // Disabled during a copy; the completion handler asks WPF to requery this when the copy
        // ends.
        return IsReady && !IsCopying;
    }

    /// <summary>
    /// 停止复制键命令。
    /// </summary>
    public ICommand StopCopyKeyCommand { get; }

    /// <summary>
    /// 停止复制键方法。
    /// </summary>
    private void StopCopyKey(object? parameter)
    {
        // A single command covers two uses: while a copy runs it requests cancellation, otherwise
        // it closes the window passed as parameter, and any other parameter does nothing.
        if (_bgCopyKeyBackgroundWorker.IsBusy)
        {
            IsCancelCopy = true;
            Message = "正在取消后台任务...";
            MessageColor = _successColor;
            // This only sets CancellationPending; DoWork and the copy helpers poll it between
            // items, so the item in progress still completes.
            _bgCopyKeyBackgroundWorker.CancelAsync();
        }
        else
        {
            if (parameter is Window window)
                window.Close();
        }
    }

    /// <summary>
    /// 后台任务工作方法，用于复制键。
    /// </summary>
    private void bgCopyKeyBackgroundWorker_DoWork(object? sender, DoWorkEventArgs e)
    {
        RedisDetailService? sourceRedisDetailService = null;
        RedisDetailService? targetRedisDetailService = null;
        try
        {
            // CopyKey checked both connections for null before starting the worker.
            sourceRedisDetailService = new RedisDetailService(SourceDatabase!);
            targetRedisDetailService = new RedisDetailService(TargetDatabase!);
            IsCopying = true;
            // Paired with the end stamp taken in the completion handler to compute the elapsed
            // time.
            _copyStartTime = Common.GetTimeStamp();
            Message ="正在连接服务器...";
            MessageColor = _successColor;
            // Cursor 0 starts a new scan; the loop stops when SearchPageKeys returns a negative
            // cursor.
            long keyCursor = 0;
            List<RedisKeyModel> keyList = [];
            while (keyCursor >= 0)
            {
                if (_bgCopyKeyBackgroundWorker.CancellationPending)
                {
                    // Leaving on cancellation sets no result, so the completion handler reports a
                    // normal finish with the elapsed time.
                    break;
                }
                // Each page lists only its own keys, so no key is copied twice.
                keyList.Clear();
                // Fills keyList with the next page of keys matching KeyPattern and returns the
                // cursor for the following page.
                keyCursor = sourceRedisDetailService.SearchPageKeys(SourceDbNumber, keyCursor, _searchPageSize, keyList, KeyPattern);
                foreach (var key in keyList)
                {
                    if (_bgCopyKeyBackgroundWorker.CancellationPending)
                    {
                        // Exits only this page; the check at the top of the outer loop then ends
                        // the scan.
                        break;
                    }
                    // Without ReplaceKey, a key the target already holds is left as it is.
                    if (!ReplaceKey && targetRedisDetailService.KeyExist(TargetDbNumber, key.Name))
                    {
                        continue;
                    }
                    // Types not listed here are not copied, yet they are still reported as
                    // progress below.
                    switch (key.Type)
                    {
                        case "STR":
                            CopyString(new RedisStringModel { Name = key.Name, Type = key.Type }, _bgCopyKeyBackgroundWorker,
                                sourceRedisDetailService, SourceDbNumber, targetRedisDetailService, TargetDbNumber);
                            break;
                        case "HASH":
                            CopyHash(new RedisHashModel { Name = key.Name, Type = key.Type }, _bgCopyKeyBackgroundWorker,
                                sourceRedisDetailService, SourceDbNumber, targetRedisDetailService, TargetDbNumber);
                            break;
                        case "SET":
                            CopySet(new RedisSetModel { Name = key.Name, Type = key.Type }, _bgCopyKeyBackgroundWorker,
                                sourceRedisDetailService, SourceDbNumber, targetRedisDetailService, TargetDbNumber);
                            break;
                        case "LIST":
                            CopyList(new RedisListModel { Name = key.Name, Type = key.Type }, _bgCopyKeyBackgroundWorker,
                                sourceRedisDetailService, SourceDbNumber, targetRedisDetailService, TargetDbNumber);
                            break;
                        case "ZSET":
                            CopyZSet(new RedisZSetModel { Name = key.Name, Type = key.Type }, _bgCopyKeyBackgroundWorker,
                                sourceRedisDetailService, SourceDbNumber, targetRedisDetailService, TargetDbNumber);
                            break;
                    }
                    // Skipped existing keys never reach this line, because the continue above
                    // jumps past it; the percentage value is ignored by the handler.
                    _bgCopyKeyBackgroundWorker.ReportProgress(1, key.StringName);
                }
            }
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
            Message = "发生错误：" + exception.Message;
            MessageColor = _errorColor;
            // Stored as the result so the completion handler can show it again and choose the
            // error colour.
            e.Result = Message;
        }
        finally
        {
            // Both are closed even after a failure; either may still be null if its constructor
            // threw.
            sourceRedisDetailService?.Close();
            targetRedisDetailService?.Close();
        }
    }

    /// <summary>
    /// 后台任务进度回调方法，用于显示复制进度。
    /// </summary>
    private void bgCopyKeyBackgroundWorker_ProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        // While a cancel is pending, key names would overwrite the cancelling notice, so they are
        // not shown.
        if (!IsCancelCopy)
        {
            Message = (string)e.UserState!;
            // Restores the normal colour if an earlier error set the error colour.
            if (MessageColor != _successColor)
            {
                MessageColor = _successColor;
            }
        }
    }

    /// <summary>
    /// 后台任务完成回调方法，用于复制键。
    /// </summary>
    private void bgCopyKeyBackgroundWorker_RunWorkCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        _copyEndTime = Common.GetTimeStamp();
        IsCopying = false;
        // Reset so that progress from the next copy is shown again.
        IsCancelCopy = false;
        var spend = _copyEndTime - _copyStartTime;
        if (spend < 0)
        {
            // A negative difference is shown as 0, for example if the clock went backwards between
            // the two stamps.
            spend = 0;
        }
        // A failed copy shows its error again, since progress reported before the failure may
        // have replaced it.
        Message = e.Result as string ?? $"执行完毕，耗时 {spend} ms";
        MessageColor = e.Result == null ? _successColor : _errorColor;
        // 重新检查命令的可执行状态
        CommandManager.InvalidateRequerySuggested();
    }

    private long _copyStartTime;

    private long _copyEndTime;

    /// <summary>
    /// 复制字符串类型的键。
    /// </summary>
    /// <param name="redisStringModel"></param>
    /// <param name="backgroundWorker"></param>
    /// <param name="source"></param>
    /// <param name="sourceDbNumber"></param>
    /// <param name="target"></param>
    /// <param name="targetDbNumber"></param>
    private void CopyString(RedisStringModel redisStringModel, BackgroundWorker backgroundWorker, RedisDetailService source, int sourceDbNumber, RedisDetailService target, int targetDbNumber)
    {
        // The value is read from the source database and written to the target database under the
        // same key name.
        var item = source.StringValue(sourceDbNumber, redisStringModel.Name);
        target.SaveString(targetDbNumber, redisStringModel.Name, item);
    }

    /// <summary>
    /// Copies a hash page by page, reading all fields with pattern "*" and writing each field in
    /// turn. On cancellation it returns mid-key, so the target may hold only part of the fields.
    /// </summary>
    private void CopyHash(RedisHashModel redisHashModel, BackgroundWorker backgroundWorker, RedisDetailService source, int sourceDbNumber, RedisDetailService target, int targetDbNumber)
    {
        var hashItems = new List<HashItem>();
        // Like the key scan, this loops until the returned cursor is negative; the model's Cursor
        // holds the position between pages.
        while (redisHashModel.Cursor >= 0)
        {
            hashItems.Clear();
            redisHashModel.Cursor = source.PageHKeys(sourceDbNumber, redisHashModel.Name, redisHashModel.Cursor, _searchPageSize, hashItems, "*");
            foreach (var hashItem in hashItems)
            {
                if (backgroundWorker.CancellationPending)
                {
                    return;
                }
                target.SaveHash(targetDbNumber, redisHashModel.Name, hashItem.Name, hashItem.Value);
            }
        }
    }

    /// <summary>
    /// 复制集合类型的键。
    /// </summary>
    private void CopySet(RedisSetModel redisSetModel, BackgroundWorker backgroundWorker, RedisDetailService source, int sourceDbNumber, RedisDetailService target, int targetDbNumber)
    {
        // Pages through the set's members with pattern "*" and adds each one to the set of the
        // same name in the target; cancellation stops it between members.
        var setItems = new List<SetItem>();
        while (redisSetModel.Cursor >= 0)
        {
            setItems.Clear();
            redisSetModel.Cursor = source.PageSets(sourceDbNumber, redisSetModel.Name, redisSetModel.Cursor, _searchPageSize, setItems, "*");
            foreach (var setItem in setItems)
            {
                if (backgroundWorker.CancellationPending)
                {
                    return;
                }
                target.AddNewSetItem(targetDbNumber, redisSetModel.Name, setItem.Value);
            }
        }
    }

    /// <summary>
    /// 复制列表类型的键。
    /// </summary>
    private void CopyList(RedisListModel redisListModel, BackgroundWorker backgroundWorker, RedisDetailService source, int sourceDbNumber, RedisDetailService target, int targetDbNumber)
    {
        // Pages through the list and adds each item to the target list in the order received;
        // cancellation stops it between items.
        var listItems = new List<ListItem>();
        while (redisListModel.Cursor >= 0)
        {
            listItems.Clear();
            redisListModel.Cursor = source.PageLists(sourceDbNumber, redisListModel.Name, redisListModel.Cursor, _searchPageSize, listItems);
            foreach (var listItem in listItems)
            {
                if (backgroundWorker.CancellationPending)
                {
                    return;
                }
                target.AddNewListItem(targetDbNumber, redisListModel.Name, listItem.Value, false);
            }
        }
    }

    /// <summary>
    /// 复制有序集合类型的键。
    /// </summary>
    private void CopyZSet(RedisZSetModel redisZSetModel, BackgroundWorker backgroundWorker, RedisDetailService source, int sourceDbNumber, RedisDetailService target, int targetDbNumber)
    {
        // Copies each member together with its score, so the target sorted set keeps the source
        // scores.
        var zsetItems = new List<ZSetItem>();
        while (redisZSetModel.Cursor >= 0)
        {
            zsetItems.Clear();
            redisZSetModel.Cursor = source.PageZSet(sourceDbNumber, redisZSetModel.Name, redisZSetModel.Cursor, _searchPageSize, zsetItems, "*", false);
            foreach (var zsetItem in zsetItems)
            {
                if (backgroundWorker.CancellationPending)
                {
                    return;
                }
                target.AddNewZSetItem(targetDbNumber, redisZSetModel.Name, zsetItem.Value, zsetItem.Score);
            }
        } 
    }

    #region 释放资源
    /// <summary>
    /// 释放资源。
    /// </summary>
    public void Dispose()
    {
        // Disposes the three workers created in the constructor.
        _bgCopyKeyBackgroundWorker.Dispose();
        _bgGettingSourceDbNumberBackgroundWorker.Dispose();
        _bgGettingTargetDbNumberBackgroundWorker.Dispose();
    }

    #endregion
}
