/*
 * Sets up the application before any window opens: it picks the UI culture from a saved language
 * index, or from the operating system culture on first run, and it routes unhandled exceptions
 * from tasks, the UI dispatcher and the app domain to one handler. That handler logs the exception
 * and shows it in a message box. The saved TreeViewIndex setting decides which main window XAML
 * becomes the startup URI.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using log4net;
using RedisAssistant.Properties;

namespace RedisAssistant
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(App));

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // Index 0 selects the plain main window; any other value, including negative ones,
            // selects the tree-view variant.
            if (Settings.Default.TreeViewIndex == 0)
            {
                Current.StartupUri = new Uri("Views/MainWindow.xaml", UriKind.Relative);
            }
            else
            {
                Current.StartupUri = new Uri("Views/MainWindowForTreeView.xaml", UriKind.Relative);
            }
        }

        public static string Host
            => Settings.Default.LanguageIndex == 0 ? "http://cn.product-site.example" : "http://www.product-site.example";

        /// <summary>
        /// Language and exception handlers are set before base.OnStartup, which raises the Startup
        /// event, so handlers run at that point already see the chosen culture and are covered by
        /// the exception hooks.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            InitLanguage();
            RegisterEvents();
            base.OnStartup(e);
        }

        /// <summary>
        /// 初始化语言
        /// </summary>
        private void InitLanguage()
        {
            // Indexes 0 to 2 map straight to AvailableLocales; any other value except -1 matches
            // no case and leaves the thread culture as it is.
            switch (Settings.Default.LanguageIndex)
            {
                case -1:
                    // 这里是缓存未初始化的情况，获取操作系统的语言，判断语言属于哪个区域，切换对应的资源文件
                    var cultureName = CultureInfo.CurrentCulture.Name;
                    // The check is a lowercase substring test, so "zh-CN" or "zh-TW" gives index
                    // 0, while "en-US" or an empty name falls through to index 2; index 1 is never
                    // picked automatically.
                    if (!string.IsNullOrEmpty(cultureName) && cultureName.ToLower().Contains("zh"))
                    {
                        Thread.CurrentThread.CurrentUICulture =
                            CultureInfo.GetCultureInfo(StaticValue.AvailableLocales[0]);
                        // Storing the detected index means later starts take the direct cases
                        // below instead of detecting again.
                        Settings.Default.LanguageIndex = 0;
                    }
                    else
                    {
                        Thread.CurrentThread.CurrentUICulture =
                            CultureInfo.GetCultureInfo(StaticValue.AvailableLocales[2]);
                        Settings.Default.LanguageIndex = 2;
                    }

                    break;
                case 0:
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(StaticValue.AvailableLocales[0]);
                    break;
                case 1:
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(StaticValue.AvailableLocales[1]);
                    break;
                case 2:
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(StaticValue.AvailableLocales[2]);
                    break;
            }
        }

        #region 绑定事件

        private void RegisterEvents()
        {
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (e.Exception != null)
                {
                    HandleException(e.Exception);
                }
            }
            catch (Exception ex)
            {
                // If showing or logging the first exception throws, that new exception is reported
                // instead.
                HandleException(ex);
            }
            finally
            {
                // Marking the exception observed in finally keeps it from being escalated, even
                // when reporting it failed.
                e.SetObserved();
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed as object, so anything that is not an Exception is
                // silently skipped.
                if (e.ExceptionObject is Exception ex)
                {
                    HandleException(ex);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                HandleException(e.Exception);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                // Setting Handled in finally stops the dispatcher from treating the exception as
                // fatal, so the UI keeps running after the message box.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 统一处理异常
        /// </summary>
        /// <param name="ex"></param>
        private static void HandleException(Exception ex)
        {
            Logger.Error(ex);
            MessageBox.Show(ex.ToString(), "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion
    }
}
