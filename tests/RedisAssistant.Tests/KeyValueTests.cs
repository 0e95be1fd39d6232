/*
 * Seeds one key of each Redis type under a fresh prefix, lists them in a tab and selects each one
 * as the main window does. It then checks the value, counts and TTL the tab loads onto the key
 * models. The second test drives paging by hand: hash pages are requested until Cursor goes
 * negative and stream pages until StreamCursor is null. It then checks that the gathered items
 * cover the whole key.
 */
using System.Linq;
using RedisAssistant.Models;
using StackExchange.Redis;
using Xunit;

namespace RedisAssistant.Tests
{
    /// <summary>
    /// Showing a key's value and TTL as the main window does when a key is selected.
    /// </summary>
    public class KeyValueTests
    {
        /// <summary>
        /// The TTL is refreshed before LoadKey, as a selection would do. Assert.Same confirms the
        /// tab selected this very instance. Assert.IsType confirms that listing built the model
        /// subclass for the key's type and returns it cast to that subclass.
        /// </summary>
        private static T Select<T>(Models.RedisKeyModel key, ViewModels.ServerTabViewModel tab) where T : RedisKeyModel
        {
            tab.UpdateRedisKeyModelTtl(key);
            tab.LoadKey(key, true);
            Assert.Same(key, tab.SelectedKey);
            return Assert.IsType<T>(key);
        }

        [Fact]
        public void EveryTypeShowsItsValueCountAndTtl()
        {
            var p = Servers.Prefix();
            var db = Servers.Db();
            // The key gets a 100 second expiry. The TTL check accepts 90 to 100 because the
            // counter runs down between the write and the read.
            db.StringSet(p + "s", "hello", System.TimeSpan.FromSeconds(100));
            db.HashSet(p + "h", new[] { new HashEntry("a1", "x"), new HashEntry("a2", "y"), new HashEntry("b", "z") });
            db.ListRightPush(p + "l", new RedisValue[] { "one", "two" });
            db.SetAdd(p + "set", new RedisValue[] { "m1", "m2" });
            // A geo member is stored as a sorted set, so this key is listed as a RedisZSetModel.
            // Its coordinates are only read when asked for.
            db.GeoAdd(p + "z", 13.361389, 38.115556, "Palermo");
            db.StreamAdd(p + "stm", "f", "v", "1-1");
            var tab = Servers.Connect(Servers.Standalone);
            Servers.LoadKeys(tab, true, p + "*");
            RedisKeyModel Key(string name) => tab.Keys.Single(k => k.StringName == p + name);

            var str = Select<RedisStringModel>(Key("s"), tab);
            Assert.Equal("hello", str.Value);
            Assert.InRange(str.Ttl, 90, 100);

            var hash = (RedisHashModel)Key("h");
            // The pattern is set before selecting so that only matching fields load. "a*" keeps a1
            // and a2 but not b, so Total is 2 while the hash holds 3. A Ttl of -1 is Redis's
            // answer for a key with no expiry.
            hash.Pattern = "a*";
            Select<RedisHashModel>(hash, tab);
            Assert.Equal(2, hash.Total);
            Assert.Equal(new[] { "a1=x", "a2=y" }, hash.Items.Select(i => $"{i.StringName}={i.StringValue}").OrderBy(s => s));
            Assert.Equal(-1, hash.Ttl);

            var list = Select<RedisListModel>(Key("l"), tab);
            // List items carry their zero-based position alongside their value.
            Assert.Equal(new[] { "0:one", "1:two" }, list.Items.Select(i => $"{i.Index}:{i.StringValue}"));
            Assert.Equal(2, list.Total);

            var set = Select<RedisSetModel>(Key("set"), tab);
            Assert.Equal(new[] { "m1", "m2" }, set.Items.Select(i => i.StringValue).OrderBy(s => s));

            var zset = Select<RedisZSetModel>(Key("z"), tab);
            // Before LoadLonLat is set, a member's Lon is the empty string.
            Assert.Equal(string.Empty, Assert.Single(zset.Items).Lon);
            // The panel's geo check box sets LoadLonLat and shows the key again from its first page.
            zset.LoadLonLat = true;
            tab.ReloadItemsCommand.Execute(null);
            var member = Assert.Single(zset.Items);
            Assert.Equal("Palermo", member.StringValue);
            // Coordinates are shown to two decimals: 13.361389 becomes "13.36" and 38.115556
            // becomes "38.12".
            Assert.Equal("13.36", member.Lon);
            Assert.Equal("38.12", member.Lat);

            var stream = Select<RedisStreamModel>(Key("stm"), tab);
            var entry = Assert.Single(stream.Items);
            Assert.Equal("1-1", entry.StringId);
            // A stream entry's fields are rendered as text containing "f": "v".
            Assert.Contains("\"f\": \"v\"", entry.Value);
        }

        [Fact]
        public void LoadMoreReadsLongHashesAndStreamsWholeWithoutRepeats()
        {
            var p = Servers.Prefix();
            var db = Servers.Db();
            // 1300 fields are too many for one page, which the 1 to 1299 range on firstPage
            // confirms. Stream entries get explicit ids i-0 so their order can be checked.
            db.HashSet(p + "h", Enumerable.Range(0, 1300).Select(i => new HashEntry("f" + i, i)).ToArray());
            for (var i = 1; i <= 1100; i++)
            {
                db.StreamAdd(p + "stm", "n", i, $"{i}-0");
            }
            var tab = Servers.Connect(Servers.Standalone);
            Servers.LoadKeys(tab, true, p + "*");
            var hash = (RedisHashModel)tab.Keys.Single(k => k.Type == "HASH");
            var stream = (RedisStreamModel)tab.Keys.Single(k => k.Type == "STM");

            tab.LoadHash(hash, true);
            var firstPage = hash.Items.Count;
            // A hash is fully read once its Cursor goes negative. A stream is fully read once
            // StreamCursor is null.
            while (hash.Cursor >= 0)
            {
                tab.LoadHash(hash, false);
            }
            tab.LoadStream(stream, true);
            while (stream.StreamCursor != null)
            {
                tab.LoadStream(stream, false);
            }

            Assert.InRange(firstPage, 1, 1299);
            // A distinct count of 1300 shows every field arrived. The stream check compares the
            // whole id sequence, so a gap, a repeat or a wrong order would each fail it.
            Assert.Equal(1300, hash.Items.Select(i => i.StringName).Distinct().Count());
            Assert.Equal(1300, hash.Total);
            Assert.Equal(Enumerable.Range(1, 1100).Select(i => $"{i}-0"), stream.Items.Select(i => i.StringId));
            Assert.Equal(1100, stream.Total);
        }
    }
}
