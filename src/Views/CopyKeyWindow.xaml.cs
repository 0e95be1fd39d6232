/*
 * Code-behind for a window that copies keys between two Redis connections chosen in source and
 * target combo boxes. Each selection change clears the stored database number on the view model
 * and then asks the view model to fetch it for the new connection. Closing is blocked while a copy
 * runs; otherwise the view model is disposed. A static helper builds the connection list from the
 * favorites JSON kept in settings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RedisAssistant.Models;
using RedisAssistant.Properties;

namespace RedisAssistant.Views
{
    /// <summary>
    /// CopyKeyWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CopyKeyWindow
    {
        private readonly CopyKeyViewModel _copyKeyViewModel;

        public CopyKeyWindow()
        {
            InitializeComponent();
            // After InitializeComponent the DataContext must already be a CopyKeyViewModel, or
            // this cast throws.
            _copyKeyViewModel = (CopyKeyViewModel)DataContext;
        }

        private void SourceComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting to -1 first means a cleared selection or a non-single change leaves no
            // database number from the old connection.
            _copyKeyViewModel.SourceDbNumber = -1;
            var addedItems = e.AddedItems;
            if (addedItems.Count == 1)
            {
                _copyKeyViewModel.GettingSourceDbNumber(addedItems[0] as RedisModel);
            }

            e.Handled = true;
        }

        private void TargetComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _copyKeyViewModel.TargetDbNumber = -1;
            var addedItems = e.AddedItems;
            if (addedItems.Count == 1)
            {
                _copyKeyViewModel.GettingTargetDbNumber(addedItems[0] as RedisModel);
            }

            e.Handled = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling here keeps the window open and the view model alive until IsCopying turns
            // false.
            if (_copyKeyViewModel.IsCopying)
            {
                e.Cancel = true;
            }
            else
            {
                _copyKeyViewModel?.Dispose();
            }

            base.OnClosing(e);
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public static List<RedisModel> LoadRedisModels()
        {
            var redisModels = new List<RedisModel>();
            var favoriteModels = Settings.Default.Favorites;
            // With no saved favorites the method returns an empty list, not null.
            if (!string.IsNullOrEmpty(favoriteModels))
            {
                redisModels = System.Text.Json.JsonSerializer.Deserialize<List<RedisModel>>(favoriteModels);
            }

            return redisModels;
        }
    }
}
