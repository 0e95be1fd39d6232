/*
 * Shows a live dashboard of a Redis server. A timer polls the server on a thread-pool thread and
 * pushes each reading onto the end of fixed-length history arrays held by DashboardViewModel. It
 * then redraws seven ScottPlot charts on the UI thread. The constructor sizes the time axis,
 * configures every chart and starts the timer; each Plot* method hands a chart those arrays once,
 * so later ticks only shift values in place and call RefreshPlot to re-fit the axes. The frequency
 * combo box sets TimerInterval, which restarts or stops the timer, and a failed poll selects the
 * stop entry so polling ends.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using log4net;
using RedisAssistant.Models;
using RedisAssistant.ViewModels;
using Timer = System.Timers.Timer;

namespace RedisAssistant.CustomControls.Pages
{
    /// <summary>
    ///     DashboardPage.xaml 的交互逻辑
    /// </summary>
    public partial class DashboardPage : Page
    {
        /// <summary>
        /// Target object that GetRedisModelForMonitor fills on each tick; one instance is reused
        /// for every poll rather than created per tick.
        /// </summary>
        private readonly RedisModel _monitorRedisModel = new RedisModel();
        /// <summary>
        /// Created in the constructor with Enabled false and Circle as its Elapsed handler; Start,
        /// the TimerInterval setter and Close are what start, stop or dispose it.
        /// </summary>
        private Timer _timer;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(App));

        /// <summary>
        ///     变更速率的阈值（频繁变化）：2000 ms
        ///     数据跟踪变化明显
        /// </summary>
        private const int High = 2000;

        /// <summary>
        ///     变更速率的阈值（适中频率变更）: 4000 ms
        /// </summary>
        private const int Middle = 4000;

        /// <summary>
        ///     变更速率的阈值（较低频率的变更）：8000 ms
        /// </summary>
        private const int Low = 8000;

        /// <summary>
        ///     曲线的点数量
        /// </summary>
        public const int DotCount = 1800;

        /// <summary>
        /// Source of the connection model and the RedisDetailService used on every poll; it is also
        /// the page's DataContext.
        /// </summary>
        private ServerTabViewModel _serverTabViewModel;
        /// <summary>
        /// Width of the visible x-window in OLE Automation date units (days), computed once in the
        /// constructor; RefreshPlot shows the span from the newest time minus this width up to the
        /// newest time.
        /// </summary>
        private double _lastNPoint;
        /// <summary>
        /// Backing field for TimerInterval; 0 until the property is assigned, and -1 means polling
        /// is stopped.
        /// </summary>
        private int _timerInterval;
        /// <summary>
        /// Previous cumulative system CPU reading in seconds; 0 means no baseline yet, so the first
        /// tick only stores a value and adds no point.
        /// </summary>
        private double _usedCpuSys;
        /// <summary>
        /// Same role as _usedCpuSys, for user CPU time.
        /// </summary>
        private double _usedCpuUser;
        /// <summary>
        /// 1 while Circle runs and 0 otherwise; changed only through Interlocked.Exchange, so the
        /// check-and-set at the top of Circle is atomic across timer threads.
        /// </summary>
        private int _tickRunning;

        /// <summary>
        /// Holds the history arrays the charts draw and the summary values shown on the page;
        /// Circle writes into these arrays rather than replacing them, and the charts were handed
        /// these arrays once.
        /// </summary>
        public DashboardViewModel DashboardViewModel { get; set; } = new();

        /// <summary>
        ///     数据点数值获取的时间间隔
        /// </summary>
        private int TimerInterval
        {
            get => _timerInterval;
            set
            {
                // The value is stored even while _timer is still null; the constructor then reads
                // it for the time axis and for the timer's first Interval.
                _timerInterval = value;
                // Zero or negative (the combo box uses -1) stops polling but keeps the timer, so a
                // later positive value can restart it.
                if (_timerInterval <= 0)
                {
                    _timer?.Stop();
                    return;
                }

                if (_timer == null) return;
                // Setting Interval and calling Start resets the countdown, so switching from 8000
                // to 2000 ms gives the next tick 2 s after this call instead of waiting out the
                // pending 8 s.
                _timer.Interval = _timerInterval;
                _timer.Start();
            }
        }

        public DashboardPage(ServerTabViewModel serverTabViewModel)
        {
            DataContext = serverTabViewModel;
            _serverTabViewModel = serverTabViewModel;
            // InitializeComponent creates the named plots and the combo box used below, so none of
            // them may be touched before this line.
            InitializeComponent();
            var dateTime = DateTime.Now;

            // 设置默认起止范围
            var offset = dateTime.AddMilliseconds(-1 * TimerInterval * (DotCount / 36));
            // DotCount / 36 is integer division giving 50, so the offset is 50 intervals back; at
            // Middle (4000 ms) it lies 200 s before now.
            var offsetOa = offset.ToOADate();
            // OADate counts days, so in that example _lastNPoint is 200 / 86400 ≈ 0.0023. The loop
            // below back-fills Times so Times[1799] is now and each earlier slot is one
            // TimerInterval older, giving the charts an evenly spaced axis before any data
            // arrives.
            _lastNPoint = dateTime.ToOADate() - offsetOa;
            // 为X轴构造容器(1800)
            for (var i = DotCount - 1; i >= 0; --i)
                DashboardViewModel.Times[i] = dateTime.AddMilliseconds(-1 * TimerInterval * (DotCount - 1 - i))
                    .ToOADate();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why Circle
            // guards against overlapping ticks and sends UI work through the dispatcher; Enabled
            // false keeps it silent until Start.
            _timer = new Timer
            {
                Interval = TimerInterval, //执行时间间隔，单位为毫秒
                Enabled = false //是否执行System.Timers.Timer.Elapsed事件；
            };
            _timer.Elapsed += Circle;

            // Each chart loses ScottPlot's default right-click handler and renders in low quality
            // only while dragged; the same pair of lines repeats for all seven plots.
            InputAndOutputKbpsWpfPlot.RightClicked -= InputAndOutputKbpsWpfPlot.DefaultRightClickEvent;
            InputAndOutputKbpsWpfPlot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;
            SysAndUserMsWpfPlot.RightClicked -= SysAndUserMsWpfPlot.DefaultRightClickEvent;
            SysAndUserMsWpfPlot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;
            OpsPerSecondWpfPlot.RightClicked -= OpsPerSecondWpfPlot.DefaultRightClickEvent;
            OpsPerSecondWpfPlot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;
            UserMemoryWpfPlot.RightClicked -= UserMemoryWpfPlot.DefaultRightClickEvent;
            UserMemoryWpfPlot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;
            ConnectedClientWpfPlot.RightClicked -= ConnectedClientWpfPlot.DefaultRightClickEvent;
            ConnectedClientWpfPlot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;
            TotalKeysWpfPlot.RightClicked -= TotalKeysWpfPlot.DefaultRightClickEvent;
            TotalKeysWpfPlot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;
            DbKeysWpfPlot.RightClicked -= DbKeysWpfPlot.DefaultRightClickEvent;
            DbKeysWpfPlot.Configuration.Quality = ScottPlot.Control.QualityMode.LowWhileDragging;

            // The timer starts before the charts are built; when the page is built on the
            // application's UI thread, Circle's Dispatcher.Invoke cannot run its redraw until this
            // constructor has returned.
            Start();
            // Every Plot* call ends with RefreshPlot, which re-fits all seven charts, so the
            // charts are fitted again each time another one is added.
            PlotInputAndOutputKbps();
            PlotSysAndUserMs();
            PlotOpsPerSecond();
            PlotUserMemory();
            PlotConnectedClient();
            PlotTotalKeys();
            PlotDbKeysWpfPlot();
        }

        /// <summary>
        ///     公共绘制配置
        /// </summary>
        /// <param name="wpfPlot"></param>
        private void CommonPlotConfig(ScottPlot.WpfPlot wpfPlot)
        {
            // Turns off wheel zoom and leaves the vertical axis unlocked for every time-series
            // chart and for the DB keys bar chart.
            wpfPlot.Configuration.ScrollWheelZoom = false;
            wpfPlot.Configuration.LockVerticalAxis = false;
        }

        /// <summary>
        ///     刷新绘图
        /// </summary>
        private void RefreshPlot()
        {
            // The newest timestamp anchors the right edge of every time chart, and the left edge
            // sits _lastNPoint earlier, so only about the latest 50 of the 1800 stored samples are
            // in view.
            var maxPoint = this.DashboardViewModel.Times.Max();
            InputAndOutputKbpsWpfPlot.Plot.SetAxisLimitsX(maxPoint - _lastNPoint, maxPoint);
            var inputMin = this.DashboardViewModel.InputKbpsDataPoints.Min();
            var outputMin = this.DashboardViewModel.OutputKbpsDataPoints.Min();
            var inputMax = this.DashboardViewModel.InputKbpsDataPoints.Max();
            var outputMax = this.DashboardViewModel.OutputKbpsDataPoints.Max();
            // Both series share one y-range: the lower of the two minimums and the higher of the
            // two maximums.
            double min = inputMin < outputMin ? inputMin : outputMin;
            double max = inputMax > outputMax ? inputMax : outputMax;
            // After rounding to 4 decimals, a flat series is widened: when min = max = 3, max
            // becomes 4 and the limits become 3 to 4.8. Without this step the range would have
            // zero height.
            min = Math.Round(min, 4);
            max = Math.Round(max, 4);
            //同时对y轴最大值做微调
            if (max <= min)
                max = min + 1;
            // The 1.2 factor leaves 20% headroom above the highest point, so a maximum of 50 gives
            // an upper limit of 60.
            InputAndOutputKbpsWpfPlot.Plot.SetAxisLimitsY(min, max * 1.2);
            InputAndOutputKbpsWpfPlot.Refresh(true);


            SysAndUserMsWpfPlot.Plot.SetAxisLimitsX(maxPoint - _lastNPoint, maxPoint);
            var sysMin = this.DashboardViewModel.UsedCpuSysDataPoints.Min();
            var userMin = this.DashboardViewModel.UsedCpuUserDataPoints.Min();
            var sysMax = this.DashboardViewModel.UsedCpuSysDataPoints.Max();
            var userMax = this.DashboardViewModel.UsedCpuUserDataPoints.Max();
            min = sysMin < userMin ? sysMin : userMin;
            max = sysMax > userMax ? sysMax : userMax;
            min = Math.Round(min, 4);
            max = Math.Round(max, 4);
            //同时对y轴最大值做微调
            if (max <= min)
                max = min + 1;
            SysAndUserMsWpfPlot.Plot.SetAxisLimitsY(min, max * 1.2);
            SysAndUserMsWpfPlot.Refresh(true);

            // Single-series charts apply the same rounding, flat-range and 20% headroom rules to
            // their own minimum and maximum.
            OpsPerSecondWpfPlot.Plot.SetAxisLimitsX(maxPoint - _lastNPoint, maxPoint);
            var opsPerSecondMin = this.DashboardViewModel.OpsPerSecondDataPoints.Min();
            var opsPerSecondMax = this.DashboardViewModel.OpsPerSecondDataPoints.Max();
            min = opsPerSecondMin;
            max = opsPerSecondMax;
            min = Math.Round(min, 4);
            max = Math.Round(max, 4);
            //同时对y轴最大值做微调
            if (max <= min)
                max = min + 1;
            OpsPerSecondWpfPlot.Plot.SetAxisLimitsY(min, max * 1.2);
            OpsPerSecondWpfPlot.Refresh(true);

            UserMemoryWpfPlot.Plot.SetAxisLimitsX(maxPoint - _lastNPoint, maxPoint);
            var userMemoryMin = this.DashboardViewModel.MemoryRssDataPoints.Min();
            var userMemoryMax = this.DashboardViewModel.MemoryRssDataPoints.Max();
            min = userMemoryMin;
            max = userMemoryMax;
            min = Math.Round(min, 4);
            max = Math.Round(max, 4);
            //同时对y轴最大值做微调
            if (max <= min)
                max = min + 1;
            UserMemoryWpfPlot.Plot.SetAxisLimitsY(min, max * 1.2);
            UserMemoryWpfPlot.Refresh(true);

            ConnectedClientWpfPlot.Plot.SetAxisLimitsX(maxPoint - _lastNPoint, maxPoint);
            var connectedClientMin = this.DashboardViewModel.ConnectedClientsDataPoints.Min();
            var connectedClientMax = this.DashboardViewModel.ConnectedClientsDataPoints.Max();
            min = connectedClientMin;
            max = connectedClientMax;
            min = Math.Round(min, 4);
            max = Math.Round(max, 4);
            //同时对y轴最大值做微调
            if (max <= min)
                max = min + 1;
            ConnectedClientWpfPlot.Plot.SetAxisLimitsY(min, max * 1.2);
            ConnectedClientWpfPlot.Refresh(true);

            TotalKeysWpfPlot.Plot.SetAxisLimitsX(maxPoint - _lastNPoint, maxPoint);
            var totalKeysMin = this.DashboardViewModel.TotalKeysDataPoints.Min();
            var totalKeysMax = this.DashboardViewModel.TotalKeysDataPoints.Max();
            min = totalKeysMin;
            max = totalKeysMax;
            min = Math.Round(min, 4);
            max = Math.Round(max, 4);
            //同时对y轴最大值做微调
            if (max <= min)
                max = min + 1;
            TotalKeysWpfPlot.Plot.SetAxisLimitsY(min, max * 1.2);
            TotalKeysWpfPlot.Refresh(true);


            // The bar chart's axes are unlocked only while limits are set and the chart redraws,
            // then locked again, so the user cannot pan or zoom away from the 16 database slots.
            DbKeysWpfPlot.Plot.XAxis.LockLimits(false);
            DbKeysWpfPlot.Plot.YAxis.LockLimits(false);
            // The bar axis always starts at zero; when every database is empty (max 0), the range
            // becomes 0 to 1.2.
            min = 0;
            max = this.DashboardViewModel.KeysChartValues.Max();
            if (max <= min)
                max = min + 1;
            DbKeysWpfPlot.Plot.SetAxisLimitsY(min, max * 1.2);
            // The x range of -1 to 16 leaves a margin around the 16 database slots, which are
            // filled at indexes 0 to 15.
            DbKeysWpfPlot.Plot.SetAxisLimitsX(-1, 16);
            DbKeysWpfPlot.Refresh(true);
            DbKeysWpfPlot.Plot.XAxis.LockLimits();
            DbKeysWpfPlot.Plot.YAxis.LockLimits();
        }

        /// <summary>
        ///     绘制Input & Output Kbps
        /// </summary>
        private void PlotInputAndOutputKbps()
        {
            // The chart receives these arrays themselves; Circle later overwrites their contents
            // rather than assigning new arrays.
            var times = this.DashboardViewModel.Times;
            var inputDps = this.DashboardViewModel.InputKbpsDataPoints;
            var outputKbps = this.DashboardViewModel.OutputKbpsDataPoints;
            InputAndOutputKbpsWpfPlot.Plot.Style(ScottPlot.Style.Light1);
            // Times holds OLE Automation dates, which is what lets the HH:mm:ss tick format below
            // show x values as clock times.
            InputAndOutputKbpsWpfPlot.Plot.AddScatter(times, inputDps, lineWidth: 1, markerSize: 5, label: "Input Kbps");
            InputAndOutputKbpsWpfPlot.Plot.AddScatter(times, outputKbps, lineWidth: 1, markerSize: 5, label: "Output Kbps");
            InputAndOutputKbpsWpfPlot.Plot.Legend();
            InputAndOutputKbpsWpfPlot.Plot.Title("Input & Output Kbps");
            CommonPlotConfig(InputAndOutputKbpsWpfPlot);

            //水平轴数字换成时间格式
            InputAndOutputKbpsWpfPlot.Plot.XAxis.TickLabelFormat("HH:mm:ss", dateTimeFormat: true);
            RefreshPlot();
        }

        /// <summary>
        /// Same setup as PlotInputAndOutputKbps, for the system and user CPU series that Circle
        /// fills with milliseconds of CPU per second.
        /// </summary>
        private void PlotSysAndUserMs()
        {
            var times = this.DashboardViewModel.Times;
            var usedCpuSys = this.DashboardViewModel.UsedCpuSysDataPoints;
            var usedCpuUser = this.DashboardViewModel.UsedCpuUserDataPoints;
            SysAndUserMsWpfPlot.Plot.Style(ScottPlot.Style.Light1);
            SysAndUserMsWpfPlot.Plot.AddScatter(times, usedCpuSys, lineWidth: 1, markerSize: 5, label: "Sys");
            SysAndUserMsWpfPlot.Plot.AddScatter(times, usedCpuUser, lineWidth: 1, markerSize: 5, label: "User");
            SysAndUserMsWpfPlot.Plot.Legend();
            SysAndUserMsWpfPlot.Plot.Title("Sys & User Time (ms)");
            CommonPlotConfig(SysAndUserMsWpfPlot);

            //水平轴数字换成时间格式
            SysAndUserMsWpfPlot.Plot.XAxis.TickLabelFormat("HH:mm:ss", dateTimeFormat: true);
            RefreshPlot();
        }

        /// <summary>
        /// Single-series variant of the same setup; unlike the two-series charts, it adds no
        /// legend.
        /// </summary>
        private void PlotOpsPerSecond()
        {
            var times = this.DashboardViewModel.Times;
            var opsPerSecond = this.DashboardViewModel.OpsPerSecondDataPoints;

            OpsPerSecondWpfPlot.Plot.Style(ScottPlot.Style.Light1);
            OpsPerSecondWpfPlot.Plot.AddScatter(times, opsPerSecond, lineWidth: 1, markerSize: 5);
            CommonPlotConfig(OpsPerSecondWpfPlot);
            OpsPerSecondWpfPlot.Plot.Title("Ops Per Second");
            //水平轴数字换成时间格式
            OpsPerSecondWpfPlot.Plot.XAxis.TickLabelFormat("HH:mm:ss", dateTimeFormat: true);
            RefreshPlot();
        }

        /// <summary>
        /// Plots MemoryRssDataPoints, which Circle fills in units of 1,000,000 bytes.
        /// </summary>
        private void PlotUserMemory()
        {
            var times = this.DashboardViewModel.Times;
            var userMemory = this.DashboardViewModel.MemoryRssDataPoints;

            UserMemoryWpfPlot.Plot.Style(ScottPlot.Style.Light1);
            UserMemoryWpfPlot.Plot.AddScatter(times, userMemory, lineWidth: 1, markerSize: 5);
            CommonPlotConfig(UserMemoryWpfPlot);
            UserMemoryWpfPlot.Plot.Title("Used Memory (mb)");
            //水平轴数字换成时间格式
            UserMemoryWpfPlot.Plot.XAxis.TickLabelFormat("HH:mm:ss", dateTimeFormat: true);

            RefreshPlot();
        }

        private void PlotConnectedClient()
        {
            var times = this.DashboardViewModel.Times;
            var connectedClients = this.DashboardViewModel.ConnectedClientsDataPoints;
            ConnectedClientWpfPlot.Plot.Style(ScottPlot.Style.Light1);
            ConnectedClientWpfPlot.Plot.AddScatter(times, connectedClients, lineWidth: 1, markerSize: 5);
            CommonPlotConfig(ConnectedClientWpfPlot);
            ConnectedClientWpfPlot.Plot.Title("Connected Clients");
            //水平轴数字换成时间格式
            ConnectedClientWpfPlot.Plot.XAxis.TickLabelFormat("HH:mm:ss", dateTimeFormat: true);

            RefreshPlot();
        }

        /// <summary>
        /// TotalKeysDataPoints receives one value per tick: the key counts of databases 0 to 15
        /// added together.
        /// </summary>
        private void PlotTotalKeys()
        {
            var times = this.DashboardViewModel.Times;
            var totalKeys = this.DashboardViewModel.TotalKeysDataPoints;
            TotalKeysWpfPlot.Plot.Style(ScottPlot.Style.Light1);
            TotalKeysWpfPlot.Plot.AddScatter(times, totalKeys, lineWidth: 1, markerSize: 5);
            CommonPlotConfig(TotalKeysWpfPlot);
            TotalKeysWpfPlot.Plot.Title("Total Keys");
            //水平轴数字换成时间格式
            TotalKeysWpfPlot.Plot.XAxis.TickLabelFormat("HH:mm:ss", dateTimeFormat: true);
            RefreshPlot();
        }

        private void PlotDbKeysWpfPlot()
        {
            // Tick positions and labels come from the view model; bar heights come from
            // KeysChartValues, which Circle overwrites slot by slot on each tick rather than
            // shifting.
            var ticks = DashboardViewModel.StackedColumn;
            var tickLabels = DashboardViewModel.StackedColumnLabels;
            var barValues = DashboardViewModel.KeysChartValues;
            DbKeysWpfPlot.Plot.Style(ScottPlot.Style.Light1);
            DbKeysWpfPlot.Plot.XTicks(ticks, tickLabels);
            var bp = DbKeysWpfPlot.Plot.AddBar(barValues,
                ticks);
            // Values printed above the bars take the place of the y-axis, whose ticks and lines
            // are hidden next.
            bp.ShowValuesAboveBars = true;
            DbKeysWpfPlot.Plot.SetAxisLimitsX(-1, 16);
            DbKeysWpfPlot.Plot.YAxis.Ticks(false);
            DbKeysWpfPlot.Plot.YAxis.Line(false);
            DbKeysWpfPlot.Plot.YAxis2.Line(false);
            CommonPlotConfig(DbKeysWpfPlot);
            DbKeysWpfPlot.Plot.Title("DB Keys");
            RefreshPlot();
        }

        /// <summary>
        ///     每次调用获取真实的redis数据（通过定时器触发）
        /// </summary>
        private void Circle(object source, System.Timers.ElapsedEventArgs e)
        {
            // A tick that comes while the previous one still runs, as after a slow fetch, is
            // skipped, so two ticks never shift the arrays at once.
            if (Interlocked.Exchange(ref _tickRunning, 1) == 1) return;
            // Set by the catch so the UI step after the try block knows whether to redraw or to
            // stop polling.
            var hitErr = false;

            try
            {
                // Fills _monitorRedisModel from the server; an exception here or in the parsing
                // below skips the rest of this tick's updates.
                _serverTabViewModel.RedisDetailService.GetRedisModelForMonitor(_serverTabViewModel.RedisModel, _monitorRedisModel);
                // One timestamp per tick supplies the new x value for every time series.
                var dateTime = DateTime.Now;

                #region Dashboard basic info

                DashboardViewModel.TotalSystemMem = _monitorRedisModel.RedisMemoryModel.TotalSystemMemory;
                DashboardViewModel.RedisVersion = _monitorRedisModel.RedisServerDetailModel.RedisVersion;
                DashboardViewModel.RedisModel = _monitorRedisModel.RedisServerDetailModel.RedisMode;
                DashboardViewModel.RedisRole = _monitorRedisModel.RedisReplicationModel.Role;
                DashboardViewModel.TcpPort = _monitorRedisModel.RedisServerDetailModel.TCPPort;
                DashboardViewModel.UpTimeInDays = _monitorRedisModel.RedisServerDetailModel.UptimeInDays;
                DashboardViewModel.ConnectedClientsNumber = _monitorRedisModel.RedisClientModel.ConnectedClients;
                DashboardViewModel.BlockedClientsNumber = _monitorRedisModel.RedisClientModel.BlockedClients;
                // Only the first space-separated word of the OS string is shown.
                DashboardViewModel.Os = _monitorRedisModel.RedisServerDetailModel.Os.Split(' ')[0];
                DashboardViewModel.Arch = _monitorRedisModel.RedisServerDetailModel.ArchBits;

                #endregion

                #region Stats info

                // Integer division truncates, so 2 hits and 1 miss give 200 / 3 = 66%. With no
                // lookups yet, the ratio shows 100%, and if either counter fails to parse,
                // HitRatio keeps its previous value.
                if (long.TryParse(_monitorRedisModel.RedisStatsModel.KeyspaceHits, out var hits) &&
                    long.TryParse(_monitorRedisModel.RedisStatsModel.KeyspaceMisses, out var misses))
                    DashboardViewModel.HitRatio = (misses + hits) == 0
                        ? "100%"
                        : $"{hits * 100 / (misses + hits)}%";

                #region Input & Output Kbps

                // Array.Copy within one array handles the overlap: slots 1 to 1799 move to 0 to
                // 1798, the oldest value drops out, and the newest value goes into the last slot.
                // Every series below slides the same way.
                Array.Copy(DashboardViewModel.Times, 1, DashboardViewModel.Times, 0, DashboardViewModel.Times.Length - 1);
                DashboardViewModel.Times[DashboardViewModel.Times.Length - 1] = dateTime.ToOADate();
                Array.Copy(DashboardViewModel.InputKbpsDataPoints, 1, DashboardViewModel.InputKbpsDataPoints, 0,
                    DashboardViewModel.InputKbpsDataPoints.Length - 1);
                // double.Parse reads the server's dot-decimal text in the invariant culture and
                // throws on an empty or malformed value. That exception ends up in the catch, which
                // stops monitoring.
                DashboardViewModel.InputKbpsDataPoints[DashboardViewModel.InputKbpsDataPoints.Length - 1] = double.Parse(_monitorRedisModel.RedisStatsModel.InstantaneousInputKbps, CultureInfo.InvariantCulture);
                Array.Copy(DashboardViewModel.OutputKbpsDataPoints, 1, DashboardViewModel.OutputKbpsDataPoints, 0,
                    DashboardViewModel.OutputKbpsDataPoints.Length - 1);
                DashboardViewModel.OutputKbpsDataPoints[DashboardViewModel.OutputKbpsDataPoints.Length - 1] = double.Parse(_monitorRedisModel.RedisStatsModel.InstantaneousOutputKbps, CultureInfo.InvariantCulture);

                #endregion

                #region Used CPU Sys Used CPU User

                // The CPU counters are cumulative seconds, so a plotted point needs the previous
                // reading to form a difference.
                var usedCpuSys = double.Parse(_monitorRedisModel.RedisCpuModel.UsedCpuSys, CultureInfo.InvariantCulture);
                if (_usedCpuSys > 0)
                {
                    // The difference in ms is scaled to one second of the interval: readings of
                    // 10.0 then 10.2 at 4000 ms give (10200 − 10000) × 1000 / 4000 = 50 ms of CPU
                    // per second.
                    var msOpsSys = (usedCpuSys * 1000 - _usedCpuSys * 1000) * 1000 / TimerInterval;
                    Array.Copy(DashboardViewModel.UsedCpuSysDataPoints, 1, DashboardViewModel.UsedCpuSysDataPoints, 0,
                        DashboardViewModel.UsedCpuSysDataPoints.Length - 1);
                    // A negative difference, as when the counter drops, is plotted as 0.
                    DashboardViewModel.UsedCpuSysDataPoints[DashboardViewModel.UsedCpuSysDataPoints.Length - 1] = msOpsSys >= 0 ? msOpsSys : 0;
                }

                // Stored after the check, so the first tick only records a baseline.
                _usedCpuSys = usedCpuSys;

                var usedCpuUser = double.Parse(_monitorRedisModel.RedisCpuModel.UsedCpuUser, CultureInfo.InvariantCulture);
                if (_usedCpuUser > 0)
                {
                    var msOpsUser = (usedCpuUser * 1000 - _usedCpuUser * 1000) * 1000 / TimerInterval;

                    Array.Copy(DashboardViewModel.UsedCpuUserDataPoints, 1, DashboardViewModel.UsedCpuUserDataPoints, 0,
                        DashboardViewModel.UsedCpuUserDataPoints.Length - 1);
                    DashboardViewModel.UsedCpuUserDataPoints[DashboardViewModel.UsedCpuUserDataPoints.Length - 1] = msOpsUser >= 0 ? msOpsUser : 0;
                }

                _usedCpuUser = usedCpuUser;

                #endregion

                #region Ops Per Second

                Array.Copy(DashboardViewModel.OpsPerSecondDataPoints, 1, DashboardViewModel.OpsPerSecondDataPoints, 0,
                    DashboardViewModel.OpsPerSecondDataPoints.Length - 1);
                DashboardViewModel.OpsPerSecondDataPoints[DashboardViewModel.OpsPerSecondDataPoints.Length - 1] = double.Parse(_monitorRedisModel.RedisStatsModel.InstantaneousOpsPerSec, CultureInfo.InvariantCulture);
                #endregion

                #region Connected Clients

                Array.Copy(DashboardViewModel.ConnectedClientsDataPoints, 1,
                    DashboardViewModel.ConnectedClientsDataPoints, 0, DashboardViewModel.ConnectedClientsDataPoints.Length - 1);
                DashboardViewModel.ConnectedClientsDataPoints[DashboardViewModel.ConnectedClientsDataPoints.Length - 1] = double.Parse(_monitorRedisModel.RedisClientModel.ConnectedClients, CultureInfo.InvariantCulture);

                #endregion

                #region User Memory
                Array.Copy(DashboardViewModel.MemoryRssDataPoints, 1, DashboardViewModel.MemoryRssDataPoints, 0,
                    DashboardViewModel.MemoryRssDataPoints.Length - 1);
                // Dividing by 1,000,000 gives the megabyte value shown in the Used Memory (mb)
                // chart: 52,428,800 becomes 52.4288.
                DashboardViewModel.MemoryRssDataPoints[DashboardViewModel.MemoryRssDataPoints.Length - 1] = _monitorRedisModel.RedisMemoryModel.UsedMemoryRSSNum / 1000000.0;

                #endregion

                #region Total Keys Keyspace DBKeys
                // Each DbN string is read as comma-separated name=value pairs, with the key count
                // first and the expire count second. For "keys=5,expires=2", slot N gets 5 keys
                // and 2 expires, and 5 is added to totalKeys. A null or empty string zeroes that
                // slot.
                var totalKeys = 0;
                var db0 = _monitorRedisModel.RedisKeyspaceModel.Db0;
                if (!string.IsNullOrEmpty(db0))
                {
                    var db0Contents = db0.Split(',');
                    // A part without '=', or a string with only one pair, throws here; the
                    // exception ends the tick through the catch.
                    var keys = int.Parse(db0Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[0] = keys;
                    DashboardViewModel.ExpiresChartValues[0] = int.Parse(db0Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[0] = 0;
                    DashboardViewModel.ExpiresChartValues[0] = 0;
                }

                var db1 = _monitorRedisModel.RedisKeyspaceModel.Db1;
                if (!string.IsNullOrEmpty(db1))
                {
                    var db1Contents = db1.Split(',');
                    var keys = int.Parse(db1Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[1] = keys;
                    DashboardViewModel.ExpiresChartValues[1] = int.Parse(db1Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[1] = 0;
                    DashboardViewModel.ExpiresChartValues[1] = 0;
                }

                var db2 = _monitorRedisModel.RedisKeyspaceModel.Db2;
                if (!string.IsNullOrEmpty(db2))
                {
                    var db2Contents = db2.Split(',');
                    var keys = int.Parse(db2Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[2] = keys;
                    DashboardViewModel.ExpiresChartValues[2] = int.Parse(db2Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[2] = 0;
                    DashboardViewModel.ExpiresChartValues[2] = 0;
                }

                var db3 = _monitorRedisModel.RedisKeyspaceModel.Db3;
                if (!string.IsNullOrEmpty(db3))
                {
                    var db3Contents = db3.Split(',');
                    var keys = int.Parse(db3Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[3] = keys;
                    DashboardViewModel.ExpiresChartValues[3] = int.Parse(db3Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[3] = 0;
                    DashboardViewModel.ExpiresChartValues[3] = 0;
                }

                var db4 = _monitorRedisModel.RedisKeyspaceModel.Db4;
                if (!string.IsNullOrEmpty(db4))
                {
                    var db4Contents = db4.Split(',');
                    var keys = int.Parse(db4Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[4] = keys;
                    DashboardViewModel.ExpiresChartValues[4] = int.Parse(db4Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[4] = 0;
                    DashboardViewModel.ExpiresChartValues[4] = 0;
                }

                var db5 = _monitorRedisModel.RedisKeyspaceModel.Db5;
                if (!string.IsNullOrEmpty(db5))
                {
                    var db5Contents = db5.Split(',');
                    var keys = int.Parse(db5Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[5] = keys;
                    DashboardViewModel.ExpiresChartValues[5] = int.Parse(db5Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[5] = 0;
                    DashboardViewModel.ExpiresChartValues[5] = 0;
                }

                var db6 = _monitorRedisModel.RedisKeyspaceModel.Db6;
                if (!string.IsNullOrEmpty(db6))
                {
                    var db6Contents = db6.Split(',');
                    var keys = int.Parse(db6Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[6] = keys;
                    DashboardViewModel.ExpiresChartValues[6] = int.Parse(db6Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[6] = 0;
                    DashboardViewModel.ExpiresChartValues[6] = 0;
                }

                var db7 = _monitorRedisModel.RedisKeyspaceModel.Db7;
                if (!string.IsNullOrEmpty(db7))
                {
                    var db7Contents = db7.Split(',');
                    var keys = int.Parse(db7Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[7] = keys;
                    DashboardViewModel.ExpiresChartValues[7] = int.Parse(db7Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[7] = 0;
                    DashboardViewModel.ExpiresChartValues[7] = 0;
                }

                var db8 = _monitorRedisModel.RedisKeyspaceModel.Db8;
                if (!string.IsNullOrEmpty(db8))
                {
                    var db8Contents = db8.Split(',');
                    var keys = int.Parse(db8Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[8] = keys;
                    DashboardViewModel.ExpiresChartValues[8] = int.Parse(db8Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[8] = 0;
                    DashboardViewModel.ExpiresChartValues[8] = 0;
                }

                var db9 = _monitorRedisModel.RedisKeyspaceModel.Db9;
                if (!string.IsNullOrEmpty(db9))
                {
                    var db9Contents = db9.Split(',');
                    var keys = int.Parse(db9Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[9] = keys;
                    DashboardViewModel.ExpiresChartValues[9] = int.Parse(db9Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[9] = 0;
                    DashboardViewModel.ExpiresChartValues[9] = 0;
                }

                var db10 = _monitorRedisModel.RedisKeyspaceModel.Db10;
                if (!string.IsNullOrEmpty(db10))
                {
                    var db10Contents = db10.Split(',');
                    var keys = int.Parse(db10Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[10] = keys;
                    DashboardViewModel.ExpiresChartValues[10] = int.Parse(db10Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[10] = 0;
                    DashboardViewModel.ExpiresChartValues[10] = 0;
                }

                var db11 = _monitorRedisModel.RedisKeyspaceModel.Db11;
                if (!string.IsNullOrEmpty(db11))
                {
                    var db11Contents = db11.Split(',');
                    var keys = int.Parse(db11Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[11] = keys;
                    DashboardViewModel.ExpiresChartValues[11] = int.Parse(db11Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[11] = 0;
                    DashboardViewModel.ExpiresChartValues[11] = 0;
                }

                var db12 = _monitorRedisModel.RedisKeyspaceModel.Db12;
                if (!string.IsNullOrEmpty(db12))
                {
                    var db12Contents = db12.Split(',');
                    var keys = int.Parse(db12Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[12] = keys;
                    DashboardViewModel.ExpiresChartValues[12] = int.Parse(db12Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[12] = 0;
                    DashboardViewModel.ExpiresChartValues[12] = 0;
                }

                var db13 = _monitorRedisModel.RedisKeyspaceModel.Db13;
                if (!string.IsNullOrEmpty(db13))
                {
                    var db13Contents = db13.Split(',');
                    var keys = int.Parse(db13Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[13] = keys;
                    DashboardViewModel.ExpiresChartValues[13] = int.Parse(db13Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[13] = 0;
                    DashboardViewModel.ExpiresChartValues[13] = 0;
                }

                var db14 = _monitorRedisModel.RedisKeyspaceModel.Db14;
                if (!string.IsNullOrEmpty(db14))
                {
                    var db14Contents = db14.Split(',');
                    var keys = int.Parse(db14Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[14] = keys;
                    DashboardViewModel.ExpiresChartValues[14] = int.Parse(db14Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[14] = 0;
                    DashboardViewModel.ExpiresChartValues[14] = 0;
                }

                var db15 = _monitorRedisModel.RedisKeyspaceModel.Db15;
                if (!string.IsNullOrEmpty(db15))
                {
                    var db15Contents = db15.Split(',');
                    var keys = int.Parse(db15Contents[0].Split('=')[1]);
                    DashboardViewModel.KeysChartValues[15] = keys;
                    DashboardViewModel.ExpiresChartValues[15] = int.Parse(db15Contents[1].Split('=')[1]);
                    totalKeys += keys;
                }
                else
                {
                    DashboardViewModel.KeysChartValues[15] = 0;
                    DashboardViewModel.ExpiresChartValues[15] = 0;
                }

                // The total slides into its series like the other values, so the Total Keys chart
                // gains one sum per tick.
                Array.Copy(DashboardViewModel.TotalKeysDataPoints, 1, DashboardViewModel.TotalKeysDataPoints, 0,
                    DashboardViewModel.TotalKeysDataPoints.Length - 1);
                DashboardViewModel.TotalKeysDataPoints[DashboardViewModel.TotalKeysDataPoints.Length - 1] = totalKeys;
                #endregion
                #endregion
            }
            catch (Exception ex)
            {
                // The update stops midway, so any series written before the failure keep their new
                // values.
                Logger.Error(ex);
                hitErr = true;
            }

            if (hitErr)
            {
                // Setting index 3 on the UI thread raises FrequencyComboBox_OnSelectionChanged,
                // which sets TimerInterval to -1 and stops the timer; the combo box then also
                // shows the stopped choice.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FrequenciesComboBox.SelectedIndex = 3;
                });
            }
            else
            {
                // Invoke blocks this pool thread until the redraw finishes; the guard flag is
                // cleared only afterwards, so no tick can shift the arrays while RefreshPlot reads
                // them.
                Application.Current.Dispatcher.Invoke(RefreshPlot);
            }

            // Reopens the guard for the next tick after all UI work has returned.
            Interlocked.Exchange(ref _tickRunning, 0);
        }

        /// <summary>
        ///     开始
        /// </summary>
        private void Start()
        {
            // The first Elapsed event comes one Interval after this call.
            _timer.Enabled = true;
            _timer.Start();
        }

        private void FrequencyComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that can also arrive from nested selectors, so it
            // is handled only when a ComboBox is the original source.
            if (e.OriginalSource is not ComboBox frequenciesComboBox) return;

            // Index 0 is the slowest rate (8000 ms) and 2 the fastest (2000 ms). Index 3 stops
            // polling and is also what Circle selects after an error. Any other index, such as -1
            // when nothing is selected, falls back to 4000 ms.
            switch (frequenciesComboBox.SelectedIndex)
            {
                case 0:
                    TimerInterval = Low;
                    break;
                case 1:
                    TimerInterval = Middle;
                    break;
                case 2:
                    TimerInterval = High;
                    break;
                case 3:
                    TimerInterval = -1;
                    break;
                default:
                    TimerInterval = Middle;
                    break;
            }

            // Marks the routed event handled so ancestor elements do not process it.
            e.Handled = true;
        }

        public void Close()
        {
            if (_timer == null) return;
            // Stopping before disposing prevents further Elapsed events, though a tick already
            // running may still finish.
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
