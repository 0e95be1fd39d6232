/*
 * Code-behind for the main window that shows server keys as a list or a tree. It turns clicks and
 * key presses into calls on the selected tab's view model. Each handler first takes
 * `_mainViewModel.SelectedIndex` into `TabViewModels` and acts only when that entry is the
 * expected tab type (`ServerTabViewModel`, or `HomeTabViewModel` for favorites). The window also
 * loads AvalonEdit syntax definitions in the background once it has loaded. It restores and saves
 * its bounds through application settings, and it closes every tab view model when the window
 * closes. Dashboard pages are kept in a static cache keyed per server tab.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RedisAssistant.Models;
using RedisAssistant.Utils;
using RedisAssistant.ViewModels;
using log4net;
using RedisAssistant.CustomControls;
using RedisAssistant.CustomControls.Pages;

namespace RedisAssistant.Views
{
    /// <summary>
    /// MainWindowForTreeView.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindowForTreeView : Window
    {
        /// <summary>
        /// One logger shared by all instances; used only to record failures while restoring the
        /// window size.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MainWindowForTreeView));
        /// <summary>
        /// Taken from DataContext, so it is set only after InitializeComponent has applied the
        /// XAML; handlers that can run before that must check it for null.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// This cache is static, so it is shared by every instance of this window and lasts for the
        /// whole process. Entries are added or replaced here and are never removed.
        /// </summary>
        public static readonly Dictionary<string, Page> Pages = new Dictionary<string, Page>();

        /// <summary>
        /// Registers the Loaded handler before InitializeComponent, then reads the view model, then
        /// applies the saved bounds before the window is first shown.
        /// </summary>
        public MainWindowForTreeView()
        {
            // The lambda reads _mainViewModel when Loaded fires, which is after this constructor
            // has assigned it; the null-conditional call still skips the call when DataContext was
            // null.
            Loaded += (sender, args) =>
            {
                // Highlighting files are loaded and registered on a thread-pool thread, so the UI
                // thread is not held up while reading the three resource files.
                Task.Run(() =>
                {
                    // Registers three named definitions in order; an exception from one stops the
                    // rest, because SetHighlighting throws when a resource is missing.
                    InitHighlighting();
                    _mainViewModel?.TimeAndFreeTrial();
                });
            };
            InitializeComponent();
            _mainViewModel = (MainViewModel)DataContext;
            RestoreWindowSize();
        }

        /// <summary>
        /// Each name given here is the name an editor uses to look up the definition in
        /// HighlightingManager.Instance.
        /// </summary>
        private void InitHighlighting()
        {
            SetHighlighting("PlainHighlighting", "Assets/SyntaxHighlighting/PlainHighlighting.xshd");
            SetHighlighting("Lua", "Assets/SyntaxHighlighting/Lua.xshd");
            SetHighlighting("Yml", "Assets/SyntaxHighlighting/Yml.xshd");
        }

        /// <summary>
        /// Reads an .xshd file from the application's resources, parses it into a highlighting
        /// definition and registers it under the given name with a single extension.
        /// </summary>
        private void SetHighlighting(string syntaxHighlighting, string file)
        {
            ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition highlightingDefinition;
            // The path is resolved as a relative pack resource of the application;
            // GetResourceStream returns null when no such resource exists, and that case is sent
            // to the throw below.
            System.Windows.Resources.StreamResourceInfo info = Application.GetResourceStream(new Uri(file, UriKind.Relative));
            if (info != null)
            {
                // Both the stream and the reader are disposed once Load returns, so the parsed
                // definition must not depend on them afterwards.
                using (System.IO.Stream s = info.Stream)
                {
                    using (System.Xml.XmlReader reader = new System.Xml.XmlTextReader(s))
                    {
                        // Passing HighlightingManager.Instance as the resolver lets the .xshd file
                        // refer to definitions that are already registered there.
                        highlightingDefinition = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(reader, ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance);
                    }
                }
            }
            else
            {
                // Throwing here means RegisterHighlighting is never reached with an unassigned
                // definition.
                throw new InvalidOperationException("Could not find embedded resource");
            }

            // and register it in the HighlightingManager
            ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance.RegisterHighlighting(syntaxHighlighting, new[] { ".cool" }, highlightingDefinition);
        }

        /// <summary>
        /// Uses the Rect saved by OnClosing; a zero width or height is treated as "nothing saved
        /// yet", for example on first start when the setting still holds an empty Rect.
        /// </summary>
        private void RestoreWindowSize()
        {
            try
            {
                Rect rect = Properties.Settings.Default.WindowPosition;
                // With no usable saved rect, the default size from StaticValue is used and the
                // window is centered.
                if (rect.Width == 0 || rect.Height == 0)
                {
                    Width = StaticValue.MainWindowWidth;
                    Height = StaticValue.MainWindowHeight;
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    Top = rect.Top;
                    Left = rect.Left;
                    // Position is always restored, but width and height only when SizeToContent is
                    // Manual; in any other mode the content sets the size, and an explicit size
                    // would conflict with that.
                    if (SizeToContent == SizeToContent.Manual)
                    {
                        Width = rect.Width;
                        Height = rect.Height;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Width = StaticValue.MainWindowWidth;
                Height = StaticValue.MainWindowHeight;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// RestoreBounds holds the normal-state bounds even when the window is maximized or
        /// minimized, so the next start restores the un-maximized size and position.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            Properties.Settings.Default.WindowPosition = RestoreBounds;
        }

        /// <summary>
        /// Settings are written to disk only here, after OnClosing has stored the bounds, so the
        /// position saved in OnClosing is included; then each tab view model is closed in list
        /// order.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Properties.Settings.Default.Save();
            foreach (var viewModel in _mainViewModel.TabViewModels)
            {
                viewModel.Close();
            }
        }

        /// <summary>
        /// The toggle button comes in as the command parameter; IsChecked is nullable, and
        /// comparing it with true turns both false and the indeterminate null into "not topmost".
        /// </summary>
        private void PinCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Topmost is set on the application's main window, not necessarily on this instance.
            if (e.Parameter is ToggleButton toggleButton && Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Topmost = toggleButton.IsChecked == true;
            }
        }


        /// <summary>
        /// Closing goes through the view model's NotificationPopupOpen property rather than the
        /// popup itself, and only while the popup is open.
        /// </summary>
        private void NotificationPopupCloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (NotificationPopup.IsOpen)
            {
                _mainViewModel.NotificationPopupOpen = false;
            }
        }

        /// <summary>
        /// Opens settings as a modal dialog owned by the main window; this handler does not return
        /// until that dialog closes.
        /// </summary>
        private void SettingButton_OnClick(object sender, RoutedEventArgs e)
        {
            new SettingWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ShowActivated = true,
                ShowInTaskbar = false,
                Topmost = false
            }.ShowDialog();
        }

        /// <summary>
        /// Hides the notification popup first, then opens the purchase page built from App.Host.
        /// </summary>
        private void FreeTrial_OnClick(object sender, RoutedEventArgs e)
        {
            _mainViewModel.NotificationPopupOpen = false;
            (App.Host + "/buy").OpenUrl();
        }

        /// <summary>
        /// Unlike the settings window, this one is modeless and shown in the taskbar, so the main
        /// window stays usable while it is open.
        /// </summary>
        private void CopyKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            new CopyKeyWindow
            {
                Owner = Application.Current.MainWindow,
                ShowActivated = true,
                ShowInTaskbar = true,
                Topmost = false,
                ResizeMode = ResizeMode.CanMinimize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.Show();
        }
        
        
        /// <summary>
        /// Only a server tab gets the delete dialog; Init must run before ShowDialog so that the
        /// dialog knows which server tab it works on.
        /// </summary>
        private void DeleteKeysButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
            {
                var deleteKeysWindow = new DeleteKeysWindow { Owner = this };
                deleteKeysWindow.Init(serverTabViewModel);
                deleteKeysWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Return runs a key search with the box's current text; Escape only clears the box and
        /// does not reload keys. Other keys are left to the TextBox.
        /// </summary>
        private void KeySearchBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
            {
                if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                {
                    if (sender is TextBox textBox)
                    {
                        if (e.Key == Key.Return)
                        {
                            serverTabViewModel.LoadKeys(true, textBox.Text);
                        }
                        else if (e.Key == Key.Escape)
                        {
                            textBox.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the list and the tree: the selected item is read from whichever control raised
        /// the event. Anything that is not a RedisKeyModel, including a cleared selection, does
        /// nothing.
        /// </summary>
        private void KeyListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
            {
                if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                {
                    RedisKeyModel keyModel = null;
                    if (sender is ListBox listBox)
                    {
                        if (listBox.SelectedItem is RedisKeyModel model)
                        {
                            keyModel = model;
                        }
                    }
                    else if (sender is TreeView treeView)
                    {
                        if (treeView.SelectedItem is RedisKeyModel model)
                        {
                            keyModel = model;
                        }
                    }

                    if (keyModel != null)
                    {
                        // The TTL is refreshed before the value is loaded, for every key type; a
                        // key model that matches none of the six types below gets only this TTL
                        // refresh.
                        serverTabViewModel.UpdateRedisKeyModelTtl(keyModel);
                        if (keyModel is RedisStringModel stringModel)
                        {
                            // Strings are the only type loaded without the extra true argument
                            // that the other five loaders receive.
                            serverTabViewModel.LoadString(stringModel);
                        }
                        else if (keyModel is RedisHashModel hashModel)
                        {
                            serverTabViewModel.LoadHash(hashModel, true);
                        }
                        else if (keyModel is RedisListModel listModel)
                        {
                            serverTabViewModel.LoadList(listModel, true);
                        }
                        else if (keyModel is RedisSetModel setModel)
                        {
                            serverTabViewModel.LoadSet(setModel, true);
                        }
                        else if (keyModel is RedisZSetModel zSetModel)
                        {
                            serverTabViewModel.LoadZSet(zSetModel, true);
                        }
                        else if (keyModel is RedisStreamModel streamModel)
                        {
                            serverTabViewModel.LoadStream(streamModel, true);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Ctrl+C copies the selected key's StringName; Ctrl+A and Escape check or uncheck every
        /// key, but only while the multi-select check boxes are shown.
        /// </summary>
        private void KeyListBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
                {
                    if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                    {
                        if (listBox.SelectedItem is RedisKeyModel keyModel)
                        {
                            if (e.Key == Key.C)
                            {
                                // Both Ctrl keys are checked by their current state, because
                                // KeyEventArgs.Key reports only C.
                                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                                {
                                    Clipboard.SetDataObject(keyModel.StringName);
                                    e.Handled = true;
                                }
                            }
                        }

                        if (serverTabViewModel.MultiSelectCheckBoxVisibility)
                        {
                            if (e.Key == Key.A)
                            {
                                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                                {
                                    // Iterates listBox.Items, so every item in the list is
                                    // checked, including ones scrolled out of view, not only the
                                    // visible rows.
                                    foreach (object item in listBox.Items)
                                    {
                                        if (item is RedisKeyModel itemModel)
                                        {
                                            itemModel.CheckBoxSelected = true;
                                        }
                                    }

                                    e.Handled = true;
                                    // Returning after Ctrl+A keeps the Escape branch below from
                                    // running for the same key press.
                                    return;
                                }
                            }

                            if (e.Key == Key.Escape)
                            {
                                foreach (object item in listBox.Items)
                                {
                                    if (item is RedisKeyModel itemModel)
                                    {
                                        itemModel.CheckBoxSelected = false;
                                    }
                                }

                                e.Handled = true;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Same type dispatch as KeyListBox_OnSelectionChanged, but for the KeyTreeView; folder
        /// nodes that are not RedisKeyModel instances are ignored.
        /// </summary>
        private void KeyTreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is KeyTreeView treeView)
            {
                if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
                {
                    if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                    {
                        if (treeView.SelectedItem is RedisKeyModel keyModel)
                        {
                            serverTabViewModel.UpdateRedisKeyModelTtl(keyModel);
                            if (keyModel is RedisStringModel stringModel)
                            {
                                serverTabViewModel.LoadString(stringModel);
                            }
                            else if (keyModel is RedisHashModel hashModel)
                            {
                                serverTabViewModel.LoadHash(hashModel, true);
                            }
                            else if (keyModel is RedisListModel listModel)
                            {
                                serverTabViewModel.LoadList(listModel, true);
                            }
                            else if (keyModel is RedisSetModel setModel)
                            {
                                serverTabViewModel.LoadSet(setModel, true);
                            }
                            else if (keyModel is RedisZSetModel zSetModel)
                            {
                                serverTabViewModel.LoadZSet(zSetModel, true);
                            }
                            else if (keyModel is RedisStreamModel streamModel)
                            {
                                serverTabViewModel.LoadStream(streamModel, true);
                            }
                        }
                    }
                }
            }

            // Marked handled in every case, even when nothing was loaded, so this change does not
            // bubble on to handlers on ancestor elements.
            e.Handled = true;
        }

        /// <summary>
        /// Uses the tunneling PreviewKeyDown so Ctrl+C is caught before the tree view handles the
        /// key itself; marking it handled stops it there.
        /// </summary>
        private void KeyTreeView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is KeyTreeView treeView)
            {
                if (treeView.SelectedItem is RedisKeyModel keyModel)
                {
                    if (e.Key == Key.C)
                    {
                        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            Clipboard.SetDataObject(keyModel.StringName);
                            e.Handled = true;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The sender is the key's Grid. Inline rename starts only on a double click,
        /// only when Role is exactly "master", and not while keys are loading. A Tag of false
        /// blocks it, and a Tag that is not a bool does not.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Grid grid)
            {
                if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
                {
                    if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                    {
                        if (serverTabViewModel.LoadingKeyFromRedis)
                        {
                            // While keys are loading, every click on a key row is swallowed,
                            // single clicks included, not only the double click that would start a
                            // rename.
                            e.Handled = true;
                            return;
                        }

                        if (e.ClickCount >= 2)
                        {
                            if (!"master".Equals(serverTabViewModel.Role))
                            {
                                e.Handled = true;
                                return;
                            }

                            if (grid.Tag is bool b)
                            {
                                if (!b)
                                {
                                    e.Handled = true;
                                    return;
                                }
                            }

                            // Looks up the element named "TextBox" in the grid's logical tree; if
                            // none is found the click is left unhandled and no rename starts.
                            if (LogicalTreeHelper.FindLogicalNode(grid, "TextBox") is TextBox textBox)
                            {
                                textBox.Visibility = Visibility.Visible;
                                Keyboard.Focus(textBox);
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Return commits a rename by calling the lost-focus handler directly with null arguments,
        /// which is why that handler checks e before using it.
        /// </summary>
        private void KeyTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                KeyTextBox_OnLostFocus(sender, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The TextBox's Tag carries the key being renamed. The box is hidden first, and a rename
        /// is sent only when the text differs from keyModel.Name; any differing text, including
        /// empty text, is passed to RenameKey.
        /// </summary>
        private void KeyTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (textBox.Tag is RedisKeyModel keyModel)
                {
                    textBox.Visibility = Visibility.Collapsed;
                    string newKeyName = textBox.Text;
                    if (!newKeyName.Equals(keyModel.Name))
                    {
                        if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
                        {
                            if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                            {
                                try
                                {
                                    // Only RedisCommandException is caught and shown as the
                                    // notification message; any other exception from RenameKey
                                    // propagates out of this handler.
                                    serverTabViewModel.RenameKey(keyModel, newKeyName);
                                }
                                catch (StackExchange.Redis.RedisCommandException exception)
                                {
                                    _mainViewModel.NotificationMsg = exception.ToString();
                                }
                            }
                        }
                    }

                    if (e != null)
                    {
                        e.Handled = true;
                    }
                }
            }
        }


        /// <summary>
        /// The button's Tag carries the popup to show; this only opens it, and closing is left to
        /// the popup or to other code.
        /// </summary>
        private void PopUpButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (button.Tag is Popup popup)
                {
                    if (!popup.IsOpen)
                    {
                        popup.IsOpen = true;
                    }
                }
            }
        }

        /// <summary>
        /// On the home tab, a double click on a saved connection connects to it; the selected item
        /// is read, so double-clicking empty space reuses whatever item is still selected.
        /// </summary>
        private void FavoriteListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                if (listBox.SelectedItem is RedisModel redisModel)
                {
                    if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
                    {
                        if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is HomeTabViewModel homeTabViewModel)
                        {
                            homeTabViewModel.ConnectToRedis(redisModel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The function TabControl's Tag holds the Frame that shows pages; only selecting the tab
        /// at index 5 builds or reuses a DashboardPage and navigates the frame to it.
        /// </summary>
        private void FunctionTabControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is TabControl tabControl)
            {
                if (tabControl.Tag is Frame frame)
                {
                    if (tabControl.SelectedIndex == 5)
                    {
                        if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
                        {
                            if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                            {
                                // Dashboard pages are cached per server tab: the key holds the
                                // connection name and the tab's identity, and a cached page is
                                // only shown for the tab view model it was built with.
                                string key = serverTabViewModel.RedisModel.Name + StaticValue.Separator + RuntimeHelpers.GetHashCode(serverTabViewModel) + StaticValue.Separator + "DashboardPage";
                                // A page is rebuilt when no entry exists or the cached one belongs
                                // to a different view model; identity hash codes can repeat, so
                                // the DataContext check is what rules out reuse. For example,
                                // "local" + Separator + 12345 + Separator + "DashboardPage" maps
                                // to one page while that tab lives; the entry stays after the tab
                                // closes.
                                if (!Pages.ContainsKey(key) || Pages[key].DataContext != serverTabViewModel)
                                {
                                    Pages[key] = new DashboardPage(serverTabViewModel);
                                }

                                // Navigating on every selection of the tab reuses the same page
                                // instance, so the page keeps its state between visits to the tab.
                                frame.Navigate(Pages[key]);
                            }
                        }
                    }
                }
            }
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This event can fire while InitializeComponent is still running, before
            // _mainViewModel is assigned, so the null check is needed. Selection changes of the
            // lists and tabs inside a tab bubble up here too and are not a switch of the main tab.
            if (_mainViewModel != null && e.OriginalSource == sender)
            {
                if (_mainViewModel.SelectedIndex >= 0 && _mainViewModel.SelectedIndex < _mainViewModel.TabViewModels.Count)
                {
                    if (_mainViewModel.TabViewModels[_mainViewModel.SelectedIndex] is ServerTabViewModel serverTabViewModel)
                    {
                        // When the main tab changes to a server tab, that tab's inner function
                        // tabs go back to the first one.
                        serverTabViewModel.FunctionTabControlSelectedIndex = 0;
                    }
                }
            }
        }
    }
}
