using System;
using System.Windows;
using System.Windows.Controls;
using RedisAssistant.ViewModels;

namespace RedisAssistant.CustomControls.Pages
{
    /// <summary>
    /// The Lua page: runs the script editor's text (or, for EvalSha and ScriptExists, the digest in
    /// it) on the server tab's connection with the keys and arguments given.
    /// </summary>
    public partial class LuaPage : UserControl
    {
        public LuaPageViewModel LuaPageViewModel { get; } = new LuaPageViewModel();

        public LuaPage()
        {
            InitializeComponent();
        }

        private static string[] Split(string text)
        {
            return text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        private void EvalButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is ServerTabViewModel serverTabViewModel && sender is Button button)
            {
                LuaPageViewModel.EvalLua(serverTabViewModel, (string)button.Tag, ScriptEditor, OutputEditor,
                    Split(LuaPageViewModel.Keys), Split(LuaPageViewModel.Args));
            }
        }

        private void StopButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is ServerTabViewModel serverTabViewModel)
            {
                LuaPageViewModel.StopLua(serverTabViewModel, OutputEditor);
            }
        }
    }
}
