/*
 * Loads the saved-server list from Settings.Favorites at construction, adds servers from the add
 * form, and writes the whole list back as JSON. Connecting builds a ServerTabViewModel on a
 * BackgroundWorker, because constructing it is what can fail to connect. The completion handler
 * runs on the UI thread and then loads the keys, adds the tab and selects it. Connecting and
 * MainViewModel's worker count bracket the job so the window can show that it is busy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using log4net;
using RedisAssistant.Commands;
using RedisAssistant.Models;
using RedisAssistant.Properties;

namespace RedisAssistant.ViewModels
{
    /// <summary>
    /// The home tab: the saved servers, the form to add one, and connecting to one.
    /// </summary>
    public class HomeTabViewModel : TabViewModel
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HomeTabViewModel));
        private readonly BackgroundWorker _bgConnectBackgroundWorker;
        private RedisModel _newRedisModel = new RedisModel();
        private bool _connecting;

        public HomeTabViewModel(MainViewModel mainViewModel)
        {
            MainViewModel = mainViewModel;
            Header = "Home";
            if (!string.IsNullOrEmpty(Settings.Default.Favorites))
            {
                // An empty setting means no saved servers yet. Otherwise the setting must be the
                // JSON list written by AddFavorite, and malformed text throws JsonException from
                // this constructor.
                foreach (var redisModel in JsonSerializer.Deserialize<List<RedisModel>>(Settings.Default.Favorites))
                {
                    Favorites.Add(redisModel);
                }
            }
            AddFavoriteCommand = new RelayCommand(_ => AddFavorite());
            _bgConnectBackgroundWorker = new BackgroundWorker();
            _bgConnectBackgroundWorker.DoWork += _bgConnectBackgroundWorker_DoWork;
            _bgConnectBackgroundWorker.RunWorkerCompleted += _bgConnectBackgroundWorker_RunWorkCompleted;
        }

        public MainViewModel MainViewModel { get; }

        public ObservableCollection<RedisModel> Favorites { get; } = new ObservableCollection<RedisModel>();

        /// <summary>
        /// The server the add form edits.
        /// </summary>
        public RedisModel NewRedisModel
        {
            get => _newRedisModel;
            set => SetField(ref _newRedisModel, value);
        }

        public bool Connecting
        {
            get => _connecting;
            set => SetField(ref _connecting, value);
        }

        public ICommand AddFavoriteCommand { get; }

        /// <summary>
        /// Saves the server of the add form to Settings.Favorites; one without a host is refused.
        /// </summary>
        public void AddFavorite()
        {
            if (string.IsNullOrWhiteSpace(NewRedisModel.Host))
            {
                MainViewModel.NotificationMsg = "A server needs a host.";
                return;
            }
            if (string.IsNullOrWhiteSpace(NewRedisModel.Name))
            {
                // For example, host redis1 with port 6380 and no name is saved as "redis1:6380".
                NewRedisModel.Name = $"{NewRedisModel.Host}:{NewRedisModel.Port}";
            }
            Favorites.Add(NewRedisModel);
            // The whole list is serialized and saved on every add, so after each add the setting
            // matches Favorites.
            Settings.Default.Favorites = JsonSerializer.Serialize(Favorites.ToList());
            Settings.Default.Save();
            // A fresh model clears the form. The added model stays in Favorites, so the form no
            // longer edits it.
            NewRedisModel = new RedisModel();
        }

        /// <summary>
        /// Connects in the background and opens a server tab for the server; a failure shows in
        /// the notification.
        /// </summary>
        public void ConnectToRedis(RedisModel redisModel)
        {
            // Ignored while a connection is in progress, so only one connect runs at a time.
            if (redisModel == null || _bgConnectBackgroundWorker.IsBusy)
            {
                return;
            }
            Connecting = true;
            // Paired with DecreaseWorker in the completion handler, which runs on both success and
            // failure.
            MainViewModel.IncreaseWorker();
            _bgConnectBackgroundWorker.RunWorkerAsync(redisModel);
        }

        private void _bgConnectBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // An exception thrown while constructing the tab reaches the completion handler as
            // e.Error instead of escaping.
            e.Result = new ServerTabViewModel(MainViewModel, (RedisModel)e.Argument);
        }

        private void _bgConnectBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Connecting = false;
            MainViewModel.DecreaseWorker();
            if (e.Error != null)
            {
                Logger.Error(e.Error);
                MainViewModel.NotificationMsg = $"Could not connect: {e.Error.Message}";
                return;
            }
            var serverTabViewModel = (ServerTabViewModel)e.Result;
            // Loads the keys matching "*" before the tab is shown.
            serverTabViewModel.LoadKeys(true, "*");
            MainViewModel.TabViewModels.Add(serverTabViewModel);
            // The new tab is last in the collection, so Count - 1 selects it.
            MainViewModel.SelectedIndex = MainViewModel.TabViewModels.Count - 1;
        }
    }
}
