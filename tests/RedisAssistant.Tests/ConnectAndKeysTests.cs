/*
 * Integration tests of the connect-and-list path against live servers reached through the Servers
 * helper. Each test writes keys under a fresh prefix, connects a server tab, loads the keys
 * matching prefix + "*" and checks the tab's key list, counts and paging, so keys left by other
 * tests on the shared server do not count. The standalone, sentinel and cluster cases differ in
 * how the tab reaches the data; the last test checks that a refused connection reaches the
 * notification and leaves only the home tab.
 */
using System.Linq;
using RedisAssistant.Models;
using RedisAssistant.ViewModels;
using Xunit;

namespace RedisAssistant.Tests
{
    public class ConnectAndKeysTests
    {
        [Fact]
        public void StandaloneServerListsKeysMatchingThePatternWithTheirTypes()
        {
            var prefix = Servers.Prefix();
            var db = Servers.Db();
            db.StringSet(prefix + "s", "v");
            db.HashSet(prefix + "h", "f", "v");
            db.ListLeftPush(prefix + "l", "v");
            // This key holds the prefix but does not start with it, so prefix + "*" must skip it;
            // the expected three names and TotalKeys of 3 prove the filter.
            db.StringSet("other" + prefix, "v");
            var main = new MainViewModel();

            var tab = Servers.Connect(Servers.Standalone, main);
            Servers.LoadKeys(tab, true, prefix + "*");

            // Connecting with main selects the new tab, at index 1 after the home tab at 0.
            Assert.Equal(1, main.SelectedIndex);
            Assert.Equal("master", tab.Role);
            Assert.Equal(16, tab.Databases.Count);
            Assert.Equal(new[] { "h", "l", "s" }, tab.Keys.Select(k => k.StringName.Substring(prefix.Length)).OrderBy(n => n));
            Assert.IsType<RedisHashModel>(tab.Keys.Single(k => k.Type == "HASH"));
            Assert.IsType<RedisListModel>(tab.Keys.Single(k => k.Type == "LIST"));
            // TotalKeys counts only the pattern's matches, not every key in the database.
            Assert.Equal(3, tab.TotalKeys);
            Assert.False(tab.HasMoreKeys);
        }

        [Fact]
        public void SentinelConnectsToTheMasterItWatches()
        {
            var prefix = Servers.Prefix();
            Servers.Db().StringSet(prefix + "k", "v");

            // The key was written through Servers.Db(), so finding it here shows the tab reached
            // the master that this sentinel watches.
            var tab = Servers.Connect(Servers.Sentinel);
            Servers.LoadKeys(tab, true, prefix + "*");

            Assert.Equal("master", tab.Role);
            Assert.Equal(prefix + "k", Assert.Single(tab.Keys).StringName);
        }

        [Fact]
        public void ClusterListsKeysOfEveryMasterAndCountsThemAll()
        {
            var prefix = Servers.Prefix();
            var db = Servers.Db(cluster: true);
            for (var i = 0; i < 30; i++)
            {
                db.StringSet(prefix + i, i);
            }

            var tab = Servers.Connect(Servers.Cluster);
            Servers.LoadKeys(tab, true, prefix + "*");

            Assert.True(tab.IsCluster);
            // A cluster serves only database 0, so the tab offers a single database choice.
            Assert.Single(tab.Databases);
            Assert.Equal(30, tab.Keys.Count);
            // The 30 keys are expected to land on all three masters, and each key model keeps the
            // endpoint that listed it.
            Assert.Equal(3, tab.Keys.Select(k => k.EndPoint).Distinct().Count());
            Assert.Equal(30, tab.TotalKeys);
        }

        [Fact]
        public void LoadMoreListsTheNextPageAfterTheFirst()
        {
            var prefix = Servers.Prefix();
            var db = Servers.Db();
            var batch = db.CreateBatch();
            for (var i = 0; i < 1200; i++)
            {
                // The batch only queues the 1200 writes; Execute below sends them together, and
                // the returned tasks are discarded.
                _ = batch.StringSetAsync(prefix + i, i);
            }
            batch.Execute();
            var tab = Servers.Connect(Servers.Standalone);

            Servers.LoadKeys(tab, true, prefix + "*");
            var firstPage = tab.Keys.Count;
            // LoadKeys with false asks for the next page and is repeated until the tab reports no
            // more keys.
            while (tab.HasMoreKeys)
            {
                Servers.LoadKeys(tab, false, prefix + "*");
            }

            // The first page must be a real partial page: at least one key, but not all 1200.
            Assert.InRange(firstPage, 1, 1199);
            // Counting distinct names proves that every key arrived over the pages.
            Assert.Equal(1200, tab.Keys.Select(k => k.StringName).Distinct().Count());
            Assert.Equal(1200, tab.TotalKeys);
        }

        [Fact]
        public void AFailedConnectionShowsInTheNotification()
        {
            var main = new MainViewModel();

            ((HomeTabViewModel)main.TabViewModels[0]).ConnectToRedis(new RedisModel { Name = "none", Host = "127.0.0.1", Port = 1 });
            // ConnectToRedis works in the background, so the test polls until the notification
            // opens instead of asserting at once.
            Servers.WaitUntil(() => main.NotificationPopupOpen, 60);

            Assert.Contains("Could not connect", main.NotificationMsg);
            Assert.Single(main.TabViewModels);
        }
    }
}
