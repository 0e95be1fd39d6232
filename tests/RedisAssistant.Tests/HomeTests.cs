/*
 * Checks the home tab against the saved settings: a favorite added on one MainViewModel must
 * appear on a new one and still connect, and the start-up notice must open the notification.
 */
using System.Linq;
using RedisAssistant.Properties;
using RedisAssistant.ViewModels;
using Xunit;

namespace RedisAssistant.Tests
{
    public class HomeTests
    {
        [Fact]
        public void ASavedServerIsKeptInTheFavoritesAndConnects()
        {
            // AddFavorite persists to the user's saved settings, so the old favorites are put back
            // and saved in finally.
            var saved = Settings.Default.Favorites;
            try
            {
                var home = (HomeTabViewModel)new MainViewModel().TabViewModels[0];
                home.NewRedisModel.Host = "127.0.0.1";
                home.NewRedisModel.Port = Servers.Port;
                home.AddFavorite();

                var reopened = (HomeTabViewModel)new MainViewModel().TabViewModels[0];
                var favorite = reopened.Favorites.Last();
                // A favorite saved without a name is named host:port.
                Assert.Equal($"127.0.0.1:{Servers.Port}", favorite.Name);
                Assert.Equal("master", Servers.Connect(favorite, reopened.MainViewModel).Role);
            }
            finally
            {
                Settings.Default.Favorites = saved;
                Settings.Default.Save();
            }
        }

        [Fact]
        public void TheStartShowsTheFreeTrialNotice()
        {
            var main = new MainViewModel();

            main.TimeAndFreeTrial();

            Assert.True(main.NotificationPopupOpen);
            Assert.Contains("free trial", main.NotificationMsg);
        }
    }
}
