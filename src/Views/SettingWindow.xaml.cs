using System;
using System.Windows;
using RedisAssistant.Properties;

namespace RedisAssistant.Views
{
    /// <summary>
    /// Edits the settings in place; Save writes them, closing without it restores the saved ones.
    /// </summary>
    public partial class SettingWindow : Window
    {
        private bool _saved;

        public SettingWindow()
        {
            InitializeComponent();
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            Settings.Default.Save();
            _saved = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (!_saved)
            {
                Settings.Default.Reload();
            }
        }
    }
}
