/*
 * Holds the values a dashboard view binds to: eleven text properties whose setters store the value
 * and raise PropertyChanged with that property's name, so bound controls refresh. Numeric chart
 * data lives in fixed-size public arrays whose references are readonly but whose elements other
 * code can overwrite in place, and writing an element raises no notification. The 1800-slot series
 * and the 16-slot per-database arrays are sized independently of each other.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace RedisAssistant.CustomControls.Pages
{
    public class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every backing field stays null until its property is first set.
        /// </summary>
        private string _redisVersion;
        private string _redisModel;
        private string _redisRole;
        private string _tcpPort;
        private string _totalSystemMem;
        private string _uptimeInDays;
        private string _connectedClientsNumber;
        private string _blockedClientsNumber;
        private string _os;
        private string _arch;
        private string _hitRatio;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional invoke makes raising safe with no subscribers; by the
        /// INotifyPropertyChanged convention, the default null name tells listeners that all
        /// properties changed.
        /// </summary>
        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string RedisVersion
        {
            get => _redisVersion;
            set
            {
                // No equality check is made, so assigning the current value still raises
                // PropertyChanged.
                _redisVersion = value;
                OnPropertyChanged(nameof(RedisVersion));
            }
        }

        public string RedisModel
        {
            get => _redisModel;
            set
            {
                _redisModel = value;
                OnPropertyChanged(nameof(RedisModel));
            }
        }

        public string RedisRole
        {
            get => _redisRole;
            set
            {
                _redisRole = value;
                OnPropertyChanged(nameof(RedisRole));
            }
        }

        public string TcpPort
        {
            get => _tcpPort;
            set
            {
                _tcpPort = value;
                OnPropertyChanged(nameof(TcpPort));
            }
        }

        public string TotalSystemMem
        {
            get => _totalSystemMem;
            set
            {
                _totalSystemMem = value;
                OnPropertyChanged(nameof(TotalSystemMem));
            }
        }

        public string UpTimeInDays
        {
            get => _uptimeInDays;
            set
            {
                _uptimeInDays = value;
                OnPropertyChanged(nameof(UpTimeInDays));
            }
        }

        public string ConnectedClientsNumber
        {
            get => _connectedClientsNumber;
            set
            {
                _connectedClientsNumber = value;
                OnPropertyChanged(nameof(ConnectedClientsNumber));
            }
        }

        public string BlockedClientsNumber
        {
            get => _blockedClientsNumber;
            set
            {
                _blockedClientsNumber = value;
                OnPropertyChanged(nameof(BlockedClientsNumber));
            }
        }

        public string Os
        {
            get => _os;
            set
            {
                _os = value;
                OnPropertyChanged(nameof(Os));
            }
        }

        public string Arch
        {
            get => _arch;
            set
            {
                _arch = value;
                OnPropertyChanged(nameof(Arch));
            }
        }

        public string HitRatio
        {
            get => _hitRatio;
            set
            {
                _hitRatio = value;
                OnPropertyChanged(nameof(HitRatio));
            }
        }

        /// <summary>
        /// Replacing this list or editing it raises no notification, so bindings only see its
        /// contents as they were when first read.
        /// </summary>
        public List<string> Frequencies { get; set; } = new List<string> { "Low", "Medium", "High", "Stop" };

        /// <summary>
        /// All 1800-slot arrays here share this length, so one index can address the same slot in
        /// Times and every series below; elements start at 0.0.
        /// </summary>
        public readonly double[] Times = new double[1800];
        /// <summary>
        /// Index i corresponds to StackedColumnLabels[i], e.g. KeysChartValues[2] belongs to "DB2";
        /// both start zeroed.
        /// </summary>
        public readonly double[] KeysChartValues = new double[16];
        public readonly double[] ExpiresChartValues = new double[16];
        public readonly string[] StackedColumnLabels = { "DB0", "DB1", "DB2", "DB3", "DB4", "DB5", "DB6", "DB7", "DB8", "DB9", "DB10", "DB11", "DB12", "DB13", "DB14", "DB15" };
        /// <summary>
        /// Each entry equals its own index as a double, e.g. StackedColumn[3] is 3.0, which lines
        /// up with "DB3" in StackedColumnLabels.
        /// </summary>
        public readonly double[] StackedColumn = { 0.0, 1.0, 2.0, 3.0, 4.0, 5.0, 6.0, 7.0, 8.0, 9.0, 10.0, 11.0, 12.0, 13.0, 14.0, 15.0 };
        public readonly double[] InputKbpsDataPoints = new double[1800];
        public readonly double[] OutputKbpsDataPoints = new double[1800];
        public readonly double[] UsedCpuSysDataPoints = new double[1800];
        public readonly double[] UsedCpuUserDataPoints = new double[1800];
        public readonly double[] OpsPerSecondDataPoints = new double[1800];
        public readonly double[] ConnectedClientsDataPoints = new double[1800];
        public readonly double[] MemoryRssDataPoints = new double[1800];
        public readonly double[] TotalKeysDataPoints = new double[1800];
    }
}
