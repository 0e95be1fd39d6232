/*
 * Backs one server tab: the constructor reads the server's version, role and mode, lists its
 * databases (only database 0 in cluster mode) and wires the commands. Keys are listed page by page
 * on a BackgroundWorker that keeps scan cursors in fields between pages, either one cursor or one
 * per cluster endpoint. Each finished page is appended to Keys on the completion handler, and
 * Keys' change events keep KeyTree in step as folders split on ':'. A key's value is shown through
 * LoadKey, which dispatches on the model's subtype to loaders that share LoadPage's cursor paging;
 * add, delete and rename change the server first, then Keys, KeyTree and TotalKeys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Input;
using log4net;
using RedisAssistant.Commands;
using RedisAssistant.Models;
using RedisAssistant.Properties;
using RedisAssistant.Services;

namespace RedisAssistant.ViewModels
{
    /// <summary>
    /// A tab connected to one server: its databases and keys, and the value of the selected key.
    /// </summary>
    public partial class ServerTabViewModel : TabViewModel
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ServerTabViewModel));
        private readonly BackgroundWorker _bgLoadKeysBackgroundWorker;
        /// <summary>
        /// Scan cursor for a non-cluster server: 0 starts a scan, and -1 as returned by
        /// SearchPageKeys means no pages remain.
        /// </summary>
        private long _keyCursor;
        /// <summary>
        /// Cursor per cluster endpoint; null makes the next scan start over, and -1 on an endpoint
        /// means it is finished.
        /// </summary>
        private Dictionary<EndPoint, long> _clusterCursors;
        private int _selectedDbNumber;
        private string _keyPattern = "*";
        private long _totalKeys;
        private bool _hasMoreKeys;
        private bool _loadingKeyFromRedis;
        private bool _multiSelectCheckBoxVisibility;
        private int _functionTabControlSelectedIndex;
        private RedisKeyModel _selectedKey;
        private string _newKeyName = string.Empty;
        private int _newKeyTypeIndex;

        /// <summary>
        /// Connects to the server and reads its version, role, mode and databases.
        /// </summary>
        public ServerTabViewModel(MainViewModel mainViewModel, RedisModel redisModel)
        {
            MainViewModel = mainViewModel;
            RedisModel = redisModel;
            Header = redisModel.Name;
            // A setting of zero or below falls back to 500 keys or items per page.
            SearchPageSize = Settings.Default.SearchPageSize <= 0 ? 500 : Settings.Default.SearchPageSize;
            RedisDetailService = new RedisDetailService(redisModel);
            Version = RedisDetailService.Version().ToString();
            var info = new RedisModel();
            RedisDetailService.GetRedisModelForMonitor(redisModel, info);
            Role = info.RedisReplicationModel.Role;
            IsCluster = info.RedisServerDetailModel.RedisMode == "cluster";
            // A cluster gets a single database entry, number 0; otherwise one entry is made for
            // each of the DbSize count.
            var databases = IsCluster ? 1 : RedisDetailService.DbSize();
            for (var i = 0; i < databases; i++)
            {
                Databases.Add(new DatabaseModel { Number = i });
            }
            // Subscribed before any keys load, so KeyTree mirrors every change to Keys.
            Keys.CollectionChanged += Keys_CollectionChanged;
            _bgLoadKeysBackgroundWorker = new BackgroundWorker();
            _bgLoadKeysBackgroundWorker.DoWork += _bgLoadKeysBackgroundWorker_DoWork;
            _bgLoadKeysBackgroundWorker.RunWorkerCompleted += _bgLoadKeysBackgroundWorker_RunWorkCompleted;
            // Not wrapped in Run: a scan failure is reported by the worker's completion handler
            // instead.
            LoadMoreKeysCommand = new RelayCommand(_ => LoadKeys(false, KeyPattern));
            AddNewKeyCommand = new RelayCommand(_ => Run(AddNewKey));
            DeleteKeyCommand = new RelayCommand(_ => Run(DeleteKey));
            // Continues the selected key's paging, while ReloadItemsCommand starts it again from
            // its first page and recounts.
            LoadMoreItemsCommand = new RelayCommand(_ => Run(() => LoadSelectedKey(false)));
            ReloadItemsCommand = new RelayCommand(_ => Run(() => LoadSelectedKey(true)));
            InitItemCommands();
        }

        public ICommand LoadMoreKeysCommand { get; }
        public ICommand AddNewKeyCommand { get; }
        public ICommand DeleteKeyCommand { get; }
        public ICommand LoadMoreItemsCommand { get; }
        public ICommand ReloadItemsCommand { get; }

        /// <summary>
        /// Runs a command's work; a failure shows in the notification.
        /// </summary>
        private void Run(Action action)
        {
            // Exceptions are logged and their message shown, never rethrown, so a failing command
            // leaves the tab open.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                MainViewModel.NotificationMsg = ex.Message;
            }
        }

        public MainViewModel MainViewModel { get; }
        public RedisModel RedisModel { get; }
        public RedisDetailService RedisDetailService { get; }
        public int SearchPageSize { get; }
        public string Version { get; }

        /// <summary>
        /// The server's replication role: "master" or "slave".
        /// </summary>
        public string Role { get; }
        public bool IsCluster { get; }
        public ObservableCollection<DatabaseModel> Databases { get; } = new ObservableCollection<DatabaseModel>();
        public ObservableCollection<RedisKeyModel> Keys { get; } = new ObservableCollection<RedisKeyModel>();

        /// <summary>
        /// The listed keys as a tree: a key sits in one folder for each part of its name before its
        /// last ':'.
        /// </summary>
        public ObservableCollection<object> KeyTree { get; } = new ObservableCollection<object>();

        /// <summary>
        /// Choosing another database lists its keys with the current pattern.
        /// </summary>
        public int SelectedDbNumber
        {
            get => _selectedDbNumber;
            set
            {
                // Negative values are ignored, and keys reload only when SetField reports that the
                // number changed.
                if (value >= 0 && SetField(ref _selectedDbNumber, value))
                {
                    LoadKeys(true, KeyPattern);
                }
            }
        }

        public string KeyPattern
        {
            get => _keyPattern;
            set => SetField(ref _keyPattern, value);
        }

        public long TotalKeys
        {
            get => _totalKeys;
            set => SetField(ref _totalKeys, value);
        }

        /// <summary>
        /// True while the key scan has pages left to load.
        /// </summary>
        public bool HasMoreKeys
        {
            get => _hasMoreKeys;
            set => SetField(ref _hasMoreKeys, value);
        }

        public bool LoadingKeyFromRedis
        {
            get => _loadingKeyFromRedis;
            set => SetField(ref _loadingKeyFromRedis, value);
        }

        public bool MultiSelectCheckBoxVisibility
        {
            get => _multiSelectCheckBoxVisibility;
            set => SetField(ref _multiSelectCheckBoxVisibility, value);
        }

        public int FunctionTabControlSelectedIndex
        {
            get => _functionTabControlSelectedIndex;
            set => SetField(ref _functionTabControlSelectedIndex, value);
        }

        /// <summary>
        /// The key whose value is shown.
        /// </summary>
        public RedisKeyModel SelectedKey
        {
            get => _selectedKey;
            set => SetField(ref _selectedKey, value);
        }

        /// <summary>
        /// Lists keys matching the pattern in the background: from the start when reset is true,
        /// else the next page after those listed.
        /// </summary>
        public void LoadKeys(bool reset, string pattern)
        {
            // A call made while a scan runs is dropped, not queued: choosing another database
            // mid-scan keeps the old key list and even the old KeyPattern.
            if (_bgLoadKeysBackgroundWorker.IsBusy)
            {
                return;
            }
            if (reset)
            {
                // A null or empty pattern becomes "*", which is also what the worker receives.
                KeyPattern = string.IsNullOrEmpty(pattern) ? "*" : pattern;
                // Clearing raises a Reset event, which empties KeyTree as well.
                Keys.Clear();
                SelectedKey = null;
                // Both cursors are cleared so the next scan starts from the beginning in either
                // mode.
                _keyCursor = 0;
                _clusterCursors = null;
            }
            else if (!HasMoreKeys)
            {
                return;
            }
            LoadingKeyFromRedis = true;
            // Paired with DecreaseWorker in the completion handler, which runs on success and on
            // failure alike.
            MainViewModel.IncreaseWorker();
            // Database and pattern travel as arguments so the worker uses the values current at
            // start, even if the properties change mid-scan.
            _bgLoadKeysBackgroundWorker.RunWorkerAsync(new object[] { SelectedDbNumber, KeyPattern });
        }

        private void _bgLoadKeysBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread: it only reads and writes the cursor fields and builds a
            // local list, leaving Keys untouched.
            var args = (object[])e.Argument;
            var dbNumber = (int)args[0];
            var pattern = (string)args[1];
            var keys = new List<RedisKeyModel>();
            bool hasMore;
            long total;
            if (IsCluster)
            {
                // The previous cursors go in and the updated map comes back; the scan continues
                // while any endpoint is not yet at -1.
                _clusterCursors = RedisDetailService.SearchPageKeysCluster(_clusterCursors, SearchPageSize, keys, pattern);
                hasMore = _clusterCursors.Values.Any(c => c != -1);
                // The match count is fetched again on every page, so TotalKeys follows the server
                // as pages load.
                total = RedisDetailService.TotalKeysCluster(pattern);
            }
            else
            {
                _keyCursor = RedisDetailService.SearchPageKeys(dbNumber, _keyCursor, SearchPageSize, keys, pattern);
                hasMore = _keyCursor != -1;
                total = RedisDetailService.TotalKeys(dbNumber, pattern);
            }
            // The page travels in the result, so it is listed before LoadingKeyFromRedis clears.
            e.Result = new object[] { hasMore, total, keys.Select(ToTypedModel).ToList() };
        }

        /// <summary>
        /// Runs on the thread that started the worker, so Keys and the tree change there.
        /// </summary>
        private void _bgLoadKeysBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            MainViewModel.DecreaseWorker();
            if (e.Error != null)
            {
                Logger.Error(e.Error);
                MainViewModel.NotificationMsg = e.Error.Message;
                // A failure stops further paging, while keys already listed and TotalKeys stay as
                // they were.
                HasMoreKeys = false;
            }
            else
            {
                var result = (object[])e.Result;
                HasMoreKeys = (bool)result[0];
                TotalKeys = (long)result[1];
                foreach (var keyModel in (List<RedisKeyModel>)result[2])
                {
                    Keys.Add(keyModel);
                }
            }
            LoadingKeyFromRedis = false;
        }

        /// <summary>
        /// Reset carries no items, so the whole tree is cleared; other actions remove their old
        /// items first, then add their new ones.
        /// </summary>
        private void Keys_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                KeyTree.Clear();
                return;
            }
            // Add events have no OldItems and Remove events no NewItems, hence the empty
            // fallbacks.
            foreach (RedisKeyModel key in e.OldItems ?? Array.Empty<RedisKeyModel>())
            {
                RemoveFromTree(KeyTree, key);
            }
            foreach (RedisKeyModel key in e.NewItems ?? Array.Empty<RedisKeyModel>())
            {
                AddToTree(key);
            }
        }

        /// <summary>
        /// Each name part before the last ':' is a folder level, found or created by name:
        /// "user:1:name" goes into folder "1" inside folder "user", a name without ':' sits at the
        /// top, and "a::b" makes a folder named "" under "a".
        /// </summary>
        private void AddToTree(RedisKeyModel key)
        {
            var children = KeyTree;
            var parts = key.StringName.Split(':');
            foreach (var part in parts.Take(parts.Length - 1))
            {
                // Only folders are matched, so a key whose name equals a folder's name at the same
                // level doesn't take its place.
                var folder = children.OfType<KeyFolderModel>().FirstOrDefault(f => f.Name == part);
                if (folder == null)
                {
                    folder = new KeyFolderModel { Name = part };
                    children.Add(folder);
                }
                children = folder.Children;
            }
            children.Add(key);
        }

        /// <summary>
        /// Takes the key out of the tree and drops the folders it leaves empty.
        /// </summary>
        private static bool RemoveFromTree(ObservableCollection<object> children, RedisKeyModel key)
        {
            if (children.Remove(key))
            {
                return true;
            }
            // A copy is iterated because a folder can be removed from children inside the loop.
            foreach (var folder in children.OfType<KeyFolderModel>().ToList())
            {
                if (RemoveFromTree(folder.Children, key))
                {
                    if (folder.Children.Count == 0)
                    {
                        children.Remove(folder);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The model of the key's own type, which holds its value.
        /// </summary>
        private static RedisKeyModel ToTypedModel(RedisKeyModel key)
        {
            // Type codes pick the subclass that holds the value; an unknown code gets a plain
            // RedisKeyModel, which LoadKey matches no case for, so no value is shown.
            RedisKeyModel typed = key.Type switch
            {
                "STR" => new RedisStringModel(),
                "HASH" => new RedisHashModel(),
                "LIST" => new RedisListModel(),
                "SET" => new RedisSetModel(),
                "ZSET" => new RedisZSetModel(),
                "STM" => new RedisStreamModel(),
                _ => new RedisKeyModel()
            };
            // Only name, type and endpoint are copied; any other property of the input, such as
            // Ttl, is left behind.
            typed.Name = key.Name;
            typed.Type = key.Type;
            typed.EndPoint = key.EndPoint;
            typed.EndPointIndex = key.EndPointIndex;
            return typed;
        }

        public string NewKeyName
        {
            get => _newKeyName;
            set => SetField(ref _newKeyName, value);
        }

        /// <summary>
        /// The type of a new key: 0 string, 1 hash, 2 list, 3 set, 4 sorted set, 5 stream.
        /// </summary>
        public int NewKeyTypeIndex
        {
            get => _newKeyTypeIndex;
            set => SetField(ref _newKeyTypeIndex, value);
        }

        /// <summary>
        /// Creates NewKeyName with one first item of the chosen type, lists it first and shows it;
        /// an existing key is refused.
        /// </summary>
        public void AddNewKey()
        {
            if (string.IsNullOrEmpty(NewKeyName))
            {
                return;
            }
            // Key names go to the server as UTF-8 bytes.
            var name = Encoding.UTF8.GetBytes(NewKeyName);
            if (RedisDetailService.KeyExist(SelectedDbNumber, name))
            {
                MainViewModel.NotificationMsg = $"The key {NewKeyName} already exists.";
                return;
            }
            // An index outside 0 to 5 throws here, before anything is written; through
            // AddNewKeyCommand, Run shows the message.
            var type = new[] { "STR", "HASH", "LIST", "SET", "ZSET", "STM" }[NewKeyTypeIndex];
            switch (type)
            {
                case "STR":
                    RedisDetailService.AddNewString(SelectedDbNumber, name);
                    break;
                case "HASH":
                    // A hash is created with one field, "New Field", holding "New Item".
                    RedisDetailService.AddNewHash(SelectedDbNumber, name, Encoding.UTF8.GetBytes("New Field"), Encoding.UTF8.GetBytes("New Item"));
                    break;
                case "LIST":
                    RedisDetailService.AddNewList(SelectedDbNumber, name);
                    break;
                case "SET":
                    RedisDetailService.AddNewSet(SelectedDbNumber, name);
                    break;
                case "ZSET":
                    RedisDetailService.AddNewZSet(SelectedDbNumber, name);
                    break;
                case "STM":
                    RedisDetailService.AddNewStreamItem(SelectedDbNumber, name, "*", null);
                    break;
            }
            var keyModel = ToTypedModel(new RedisKeyModel { Name = name, Type = type });
            // Inserting at index 0 lists the new key first, and the change event adds it to
            // KeyTree too.
            Keys.Insert(0, keyModel);
            // The count is bumped locally instead of being fetched from the server again.
            TotalKeys++;
            NewKeyName = string.Empty;
            // This also makes the new key the selected one before its value loads from the first
            // page.
            UpdateRedisKeyModelTtl(keyModel);
            LoadKey(keyModel, true);
        }

        /// <summary>
        /// Deletes the ticked keys while multi-select is on, else the shown key.
        /// </summary>
        public void DeleteKey()
        {
            // With multi-select on, every ticked key in Keys is taken; otherwise the selected key,
            // or an empty list when none is selected.
            var keys = MultiSelectCheckBoxVisibility
                ? Keys.Where(k => k.CheckBoxSelected).ToList()
                : SelectedKey == null ? new List<RedisKeyModel>() : new List<RedisKeyModel> { SelectedKey };
            RedisDetailService.DeleteKey(SelectedDbNumber, keys.Select(k => k.Name).ToList());
            foreach (var key in keys)
            {
                // Each removal also takes the key out of KeyTree through the change event.
                Keys.Remove(key);
            }
            // Lowered by the number of listed keys removed, not by a count from the server.
            TotalKeys -= keys.Count;
            // The selection is cleared only if it was among the deleted keys, in multi-select mode
            // as well.
            if (keys.Contains(SelectedKey))
            {
                SelectedKey = null;
            }
        }

        /// <summary>
        /// Shows the value of a key of any type; reset starts a paged value from its first page.
        /// </summary>
        public void LoadKey(RedisKeyModel keyModel, bool reset)
        {
            // Dispatch is by runtime type, so the model must come from ToTypedModel; a plain
            // RedisKeyModel loads nothing.
            switch (keyModel)
            {
                case RedisStringModel stringModel:
                    LoadString(stringModel);
                    break;
                case RedisHashModel hashModel:
                    LoadHash(hashModel, reset);
                    break;
                case RedisListModel listModel:
                    LoadList(listModel, reset);
                    break;
                case RedisSetModel setModel:
                    LoadSet(setModel, reset);
                    break;
                case RedisZSetModel zSetModel:
                    LoadZSet(zSetModel, reset);
                    break;
                case RedisStreamModel streamModel:
                    LoadStream(streamModel, reset);
                    break;
            }
        }

        private void LoadSelectedKey(bool reset)
        {
            if (SelectedKey != null)
            {
                LoadKey(SelectedKey, reset);
            }
        }

        public void UpdateRedisKeyModelTtl(RedisKeyModel redisKeyModel)
        {
            SelectedKey = redisKeyModel;
            // Selecting here means that fetching the TTL also switches the shown key.
            redisKeyModel.Ttl = RedisDetailService.ttl(SelectedDbNumber, redisKeyModel.Name);
        }

        public void LoadString(RedisStringModel redisStringModel)
        {
            var value = RedisDetailService.StringValue(SelectedDbNumber, redisStringModel.Name);
            // A null result shows as an empty string; other bytes are decoded as UTF-8.
            redisStringModel.Value = value == null ? string.Empty : Encoding.UTF8.GetString(value);
            SelectedKey = redisStringModel;
        }

        /// <summary>
        /// Shows the hash's fields matching its pattern: from the first page, with the count, when
        /// reset is true, else the next page.
        /// </summary>
        public void LoadHash(RedisHashModel model, bool reset)
        {
            // The hash's Pattern filters both the count and each page of fields.
            LoadPage(model, reset, () => RedisDetailService.TotalHKeys(SelectedDbNumber, model.Name, model.Pattern),
                items => RedisDetailService.PageHKeys(SelectedDbNumber, model.Name, model.Cursor, SearchPageSize, items, model.Pattern));
        }

        public void LoadList(RedisListModel model, bool reset)
        {
            LoadPage(model, reset, () => RedisDetailService.TotalLists(SelectedDbNumber, model.Name, model.Pattern),
                items => RedisDetailService.PageLists(SelectedDbNumber, model.Name, model.Cursor, SearchPageSize, items));
        }

        public void LoadSet(RedisSetModel model, bool reset)
        {
            LoadPage(model, reset, () => RedisDetailService.TotalSets(SelectedDbNumber, model.Name, model.Pattern),
                items => RedisDetailService.PageSets(SelectedDbNumber, model.Name, model.Cursor, SearchPageSize, items, model.Pattern));
        }

        public void LoadZSet(RedisZSetModel model, bool reset)
        {
            // LoadLonLat is passed to each page fetch of the sorted set.
            LoadPage(model, reset, () => RedisDetailService.TotalZSet(SelectedDbNumber, model.Name, model.Pattern),
                items => RedisDetailService.PageZSet(SelectedDbNumber, model.Name, model.Cursor, SearchPageSize, items, model.Pattern, model.LoadLonLat));
        }

        /// <summary>
        /// Streams page by entry id; the cursor is the last shown id behind "(".
        /// </summary>
        public void LoadStream(RedisStreamModel model, bool reset)
        {
            // "-" makes the first page start at the stream's lowest entry id.
            if (reset)
            {
                model.StreamCursor = "-";
            }
            LoadPage(model, reset, () => RedisDetailService.TotalStreamItems(SelectedDbNumber, model.Name), items =>
            {
                var lastId = RedisDetailService.PageStream(SelectedDbNumber, model.Name, model.StreamCursor, SearchPageSize, items);
                // The next start is exclusive of the last id shown, so last id "1-5" gives "(1-5";
                // an empty page sets null and returns -1, which makes LoadPage stop, while 0 keeps
                // it going.
                model.StreamCursor = items.Count == 0 ? null : "(" + lastId;
                return model.StreamCursor == null ? -1 : 0;
            });
        }

        /// <summary>
        /// reset clears the items, sets Cursor to 0 and fetches the total once; each call then
        /// appends one page and stores the cursor that page returns, and a negative Cursor means
        /// the value is fully loaded.
        /// </summary>
        private void LoadPage<T>(RedisCollectionModel<T> model, bool reset, Func<long> total, Func<List<T>, long> page)
        {
            if (reset)
            {
                model.Items.Clear();
                model.Cursor = 0;
                model.Total = total();
            }
            // Selected before the exhausted check so a fully loaded value is still shown.
            SelectedKey = model;
            if (model.Cursor < 0)
            {
                return;
            }
            var items = new List<T>();
            model.Cursor = page(items);
            foreach (var item in items)
            {
                model.Items.Add(item);
            }
        }

        public void RenameKey(RedisKeyModel redisKeyModel, string newKeyName)
        {
            var newName = Encoding.UTF8.GetBytes(newKeyName);
            RedisDetailService.RenameKey(SelectedDbNumber, redisKeyModel.Name, newName);
            // The key leaves the tree under its old name, since AddToTree places it by name, and
            // goes back in only if it was there; its place in Keys doesn't change, and a failing
            // server rename changes nothing locally.
            var listed = RemoveFromTree(KeyTree, redisKeyModel);
            redisKeyModel.Name = newName;
            if (listed)
            {
                AddToTree(redisKeyModel);
            }
        }

        public override void Close()
        {
            // Closing the tab closes this tab's RedisDetailService.
            RedisDetailService.Close();
        }
    }
}
