/*
 * Backs the pub/sub page of a server tab. The control passes button clicks to a view model, and
 * the view model runs publishing, subscribing and channel listing on three background workers.
 * Each worker's DoWork calls the tab's RedisDetailService. Results come back through
 * ProgressChanged, which adds received messages or rebuilds the sorted channel list. The
 * Publishing, Subscribing and RefreshingChannel flags go true before a worker starts and false in
 * its completion handler. View models are cached per ServerTabViewModel, so each tab keeps its own
 * messages and subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RedisAssistant.Commands;
using RedisAssistant.Models;
using RedisAssistant.ViewModels;

namespace RedisAssistant.CustomControls.Pages
{
    /// <summary>
    /// The pub/sub page: publish, subscribe and stop, and the channel list. Each server tab keeps
    /// its own messages and subscription.
    /// </summary>
    public partial class MessagePage : UserControl
    {
        /// <summary>
        /// Keyed weakly on the tab view model, so an entry lives only as long as its tab. Setting
        /// the same tab as DataContext again reuses the cached view model instead of creating a new
        /// one.
        /// </summary>
        private static readonly ConditionalWeakTable<ServerTabViewModel, MessagePageViewModel> ViewModels = new();

        public MessagePageViewModel MessagePageViewModel { get; private set; }

        public MessagePage()
        {
            InitializeComponent();
            // Root, not this control, gets the page view model as DataContext, so this control's
            // own DataContext stays the ServerTabViewModel that the click handlers cast and pass
            // on. Any other DataContext value leaves the previous view model in place.
            DataContextChanged += (sender, e) =>
            {
                if (e.NewValue is ServerTabViewModel serverTabViewModel)
                {
                    Root.DataContext = MessagePageViewModel = ViewModels.GetValue(serverTabViewModel, _ => new MessagePageViewModel());
                }
            };
        }

        /// <summary>
        /// The cast holds only while DataContext is a ServerTabViewModel, and MessagePageViewModel
        /// stays null until one has been set.
        /// </summary>
        private void PublishButton_OnClick(object sender, RoutedEventArgs e)
        {
            MessagePageViewModel.PublishMessage((ServerTabViewModel)DataContext);
        }

        private void SubscribeButton_OnClick(object sender, RoutedEventArgs e)
        {
            MessagePageViewModel.SubscribeMessage((ServerTabViewModel)DataContext);
        }

        private void StopButton_OnClick(object sender, RoutedEventArgs e)
        {
            MessagePageViewModel.StopSubscribeMessage();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            MessagePageViewModel.RefreshChannels((ServerTabViewModel)DataContext);
        }
    }

    public class MessagePageViewModel : ViewModelBase
    {
        /// <summary>
        /// There is one worker per operation, so a publish, a subscription and a refresh can run at
        /// the same time. IsBusy blocks a second run of the same kind.
        /// </summary>
        private readonly BackgroundWorker _bgPublishMessageBackgroundWorker;
        private readonly BackgroundWorker _bgSubscribeMessageBackgroundWorker;
        private readonly BackgroundWorker _bgRefreshChannelsBackgroundWorker;

        private bool _publishing;
        private bool _subscribing;
        private bool _refreshingChannel;
        private string _channel = string.Empty;
        private string _message = string.Empty;
        public ObservableCollection<MessageModel> MessageModels { get; } = new ObservableCollection<MessageModel>();
        public ObservableCollection<ChannelModel> ChannelModels { get; } = new ObservableCollection<ChannelModel>();

        public MessagePageViewModel()
        {
            #region Command

            ClearCommand = new RelayCommand(Clear);
            #endregion

            _bgPublishMessageBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true,
            };
            _bgPublishMessageBackgroundWorker.DoWork += _bgPublishMessageBackgroundWorker_DoWork;
            _bgPublishMessageBackgroundWorker.ProgressChanged += _bgPublishMessageBackgroundWorker_ProgressChanged;
            _bgPublishMessageBackgroundWorker.RunWorkerCompleted += _bgPublishMessageBackgroundWorker_RunWorkCompleted;

            _bgSubscribeMessageBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true,
            };
            _bgSubscribeMessageBackgroundWorker.DoWork += _bgSubscribeMessageBackgroundWorker_DoWork;
            _bgSubscribeMessageBackgroundWorker.ProgressChanged += _bgSubscribeMessageBackgroundWorker_ProgressChanged;
            _bgSubscribeMessageBackgroundWorker.RunWorkerCompleted += _bgSubscribeMessageBackgroundWorker_RunWorkCompleted;

            _bgRefreshChannelsBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true,
            };
            _bgRefreshChannelsBackgroundWorker.DoWork += _bgRefreshChannelsBackgroundWorker_DoWork;
            _bgRefreshChannelsBackgroundWorker.ProgressChanged += _bgRefreshChannelsBackgroundWorker_ProgressChanged;
            _bgRefreshChannelsBackgroundWorker.RunWorkerCompleted += _bgRefreshChannelsBackgroundWorker_RunWorkCompleted;
        }

        public void PublishMessage(ServerTabViewModel serverTabViewModel)
        {
            // Does nothing when a publish is still running or when the channel or message is null
            // or empty.
            if (!_bgPublishMessageBackgroundWorker.IsBusy && !string.IsNullOrEmpty(Channel) && !string.IsNullOrEmpty(Message))
            {
                Publishing = true;
                // Channel and Message are read here and packed into an array, so later edits in
                // the bound fields don't change the message already being sent.
                _bgPublishMessageBackgroundWorker.RunWorkerAsync(new object[] { serverTabViewModel, Channel, Message });
            }
        }

        private void _bgPublishMessageBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Unpacks the array in the order PublishMessage built it: tab, then channel, then
            // message. Any type mismatch skips the publish without notice.
            if (e.Argument is object[] parameters)
            {
                if (parameters[0] is ServerTabViewModel serverTabViewModel)
                {
                    if (parameters[1] is string channel)
                    {
                        if (parameters[2] is string message)
                        {
                            // A failing publish puts a prefixed message with the full exception
                            // into the main view model's notification text. The exception is
                            // caught, so the worker completes and Publishing is still cleared.
                            try
                            {
                                serverTabViewModel.RedisDetailService.Publish(channel, message);
                            }
                            catch (Exception ex)
                            {
                                serverTabViewModel.MainViewModel.NotificationMsg = $"发布消息失败:{ex}";
                            }
                        }
                    }
                }
            }
        }

        private void _bgPublishMessageBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        private void _bgPublishMessageBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Publishing = false;
        }

        public void SubscribeMessage(ServerTabViewModel serverTabViewModel)
        {
            // Needs only a non-empty channel. A second subscribe while one is running is ignored.
            if (!_bgSubscribeMessageBackgroundWorker.IsBusy && !string.IsNullOrEmpty(Channel))
            {
                Subscribing = true;
                _bgSubscribeMessageBackgroundWorker.RunWorkerAsync(new object[] { serverTabViewModel, Channel });
            }
        }

        public void StopSubscribeMessage()
        {
            // Only requests cancellation. Subscribe is handed the worker, so that call decides
            // when to stop, and Subscribing goes false only after it returns.
            _bgSubscribeMessageBackgroundWorker.CancelAsync();
        }

        private void _bgSubscribeMessageBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is object[] parameters)
            {
                if (parameters[0] is ServerTabViewModel serverTabViewModel)
                {
                    if (parameters[1] is string channel)
                    {
                        try
                        {
                            // Subscribe receives the worker itself. Messages come back through
                            // ReportProgress as MessageModel user states and are added in the
                            // ProgressChanged handler below.
                            serverTabViewModel.RedisDetailService.Subscribe(channel, _bgSubscribeMessageBackgroundWorker);
                        }
                        catch (Exception ex)
                        {
                            serverTabViewModel.MainViewModel.NotificationMsg = $"{ex}";
                        }
                    }
                }
            }
        }

        private void _bgSubscribeMessageBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // BackgroundWorker raises this on the thread that started it, here the UI thread, so
            // the bound collection can change here. Order is the index the message gets: with two
            // messages already listed, the next gets Order 2.
            if (e.UserState is MessageModel messageModel)
            {
                messageModel.Order = MessageModels.Count;
                MessageModels.Add(messageModel);
            }       
        }

        private void _bgSubscribeMessageBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Subscribing = false;
        }

        public void RefreshChannels(ServerTabViewModel serverTabViewModel)
        {
            if (!_bgRefreshChannelsBackgroundWorker.IsBusy)
            {
                RefreshingChannel = true;
                // Clears the selected channel before the list is rebuilt.
                Channel = string.Empty;
                _bgRefreshChannelsBackgroundWorker.RunWorkerAsync(serverTabViewModel);
            }
        }

        private void _bgRefreshChannelsBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is ServerTabViewModel serverTabViewModel)
            {
                try
                {
                    var channels = serverTabViewModel.RedisDetailService.AllChannels();
                    // The result goes through ReportProgress so that ChannelModels is rebuilt on
                    // the UI thread, not inside DoWork.
                    _bgRefreshChannelsBackgroundWorker.ReportProgress(1, channels);
                }
                catch (Exception ex)
                {
                    serverTabViewModel.MainViewModel.NotificationMsg = $"{ex}";
                }
            }
        }

        private void _bgRefreshChannelsBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Only a List<string> result is applied; any other type leaves the list as it was. The
            // ordinal sort compares code points, so uppercase comes first: b, A, a becomes A, a,
            // b. The sort works in place on the list the service returned.
            if (e.UserState is List<string> channels)
            {
                channels.Sort((x, y) => string.Compare(x, y, StringComparison.Ordinal));
                ChannelModels.Clear();
                foreach (var channel in channels)
                {
                    ChannelModels.Add(new ChannelModel { Name = channel });
                }
            }
        }

        private void _bgRefreshChannelsBackgroundWorker_RunWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RefreshingChannel = false;
        }

        /// <summary>
        /// Busy flags raise change notifications through SetField. Each is true from its
        /// operation's start method until that worker's completion handler.
        /// </summary>
        public bool Publishing
        {
            get => _publishing;
            set => SetField(ref _publishing, value);
        }

        public bool Subscribing
        {
            get => _subscribing;
            set => SetField(ref _subscribing, value);
        }

        public bool RefreshingChannel
        {
            get => _refreshingChannel;
            set => SetField(ref _refreshingChannel, value);
        }

        public string Channel
        {
            get => _channel;
            set => SetField(ref _channel, value);
        }

        public string Message
        {
            get => _message;
            set => SetField(ref _message, value);
        }

        #region Command
        public ICommand ClearCommand { get; }
        /// <summary>
        /// Clears only the input fields. Received messages, the channel list and any running
        /// subscription stay as they are.
        /// </summary>
        private void Clear(object parameter = null)
        {
            Channel = string.Empty;
            Message = string.Empty;
        }

        #endregion
    }
}
