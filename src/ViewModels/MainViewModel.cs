using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace RedisAssistant.ViewModels
{
    /// <summary>
    /// The main window: its tabs, the notification popup and the count of running background jobs.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private int _selectedIndex;
        private string _notificationMsg = string.Empty;
        private bool _notificationPopupOpen;
        private int _workerCount;

        public MainViewModel()
        {
            TabViewModels.Add(new HomeTabViewModel(this));
        }

        public ObservableCollection<TabViewModel> TabViewModels { get; } = new ObservableCollection<TabViewModel>();

        public int SelectedIndex
        {
            get => _selectedIndex;
            set => SetField(ref _selectedIndex, value);
        }

        /// <summary>
        /// Setting a message opens the notification popup; an empty one closes it.
        /// </summary>
        public string NotificationMsg
        {
            get => _notificationMsg;
            set
            {
                SetField(ref _notificationMsg, value);
                NotificationPopupOpen = !string.IsNullOrEmpty(value);
            }
        }

        public bool NotificationPopupOpen
        {
            get => _notificationPopupOpen;
            set => SetField(ref _notificationPopupOpen, value);
        }

        /// <summary>
        /// True while any background job runs.
        /// </summary>
        public bool BackgroundRunning => _workerCount > 0;

        public void IncreaseWorker()
        {
            Interlocked.Increment(ref _workerCount);
            OnPropertyChanged(nameof(BackgroundRunning));
        }

        public void DecreaseWorker()
        {
            Interlocked.Decrement(ref _workerCount);
            OnPropertyChanged(nameof(BackgroundRunning));
        }

        /// <summary>
        /// Shows the notice that this copy is the free trial, with the time it was shown; the popup
        /// offers the buy page.
        /// </summary>
        public void TimeAndFreeTrial()
        {
            NotificationMsg = $"{DateTime.Now:yyyy-MM-dd HH:mm} {StaticValue.AppName} {StaticValue.VersionNumber}: " +
                              "this is the free trial version. Buy a licence to keep using it.";
        }
    }
}
