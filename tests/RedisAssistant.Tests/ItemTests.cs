/*
 * Drives a connected ServerTabViewModel the way the value panel does, for each Redis type, and
 * checks both the tab's items and the server's data read through Db. Show writes one key under a
 * fresh prefix, connects, lists exactly that key and loads it. Edits then set the tab's Edit
 * fields and SelectedItem before a command such as SaveItem, DeleteItem or ModifyScore. Additions
 * go through popup view models whose work runs in the background, so Popup runs the command and
 * waits until BackgroundRunning clears before the test asserts.
 */
using System;
using System.Linq;
using RedisAssistant.Models;
using RedisAssistant.ViewModels;
using StackExchange.Redis;
using Xunit;

namespace RedisAssistant.Tests
{
    /// <summary>
    /// Adding, editing and deleting items as the value panel and its popups do.
    /// </summary>
    public class ItemTests
    {
        /// <summary>
        /// One database handle, shared by all tests in the class, writes the fixtures and reads
        /// back the results.
        /// </summary>
        private static readonly IDatabase Db = Servers.Db();

        /// <summary>
        /// A server tab showing the one key made by setUp under a fresh name.
        /// </summary>
        private static (ServerTabViewModel Tab, string Key) Show(Action<string> setUp)
        {
            var key = Servers.Prefix() + "k";
            setUp(key);
            var tab = Servers.Connect(Servers.Standalone);
            // The pattern is the key itself, so Assert.Single below fails if anything other than
            // that one key was listed.
            Servers.LoadKeys(tab, true, key);
            tab.LoadKey(Assert.Single(tab.Keys), true);
            return (tab, key);
        }

        private static void Popup(Action add, Func<bool> running)
        {
            add();
            // The popup command returns before its work ends, so the test waits for the running
            // flag to clear.
            Servers.WaitUntil(() => !running());
        }

        [Fact]
        public void StringAndHashFieldsAreSavedAddedRenamedAndDeleted()
        {
            var (tab, key) = Show(k => Db.StringSet(k, "old"));
            ((RedisStringModel)tab.SelectedKey).Value = "new";
            // SaveString writes the model's edited Value to the key.
            tab.SaveString();
            Assert.Equal("new", Db.StringGet(key).ToString());

            (tab, key) = Show(k => Db.HashSet(k, "f", "v"));
            var hash = (RedisHashModel)tab.SelectedKey;
            (tab.EditName, tab.EditValue) = ("g", "w");
            // The field name and value come from EditName and EditValue, and Total goes from 1 to
            // 2.
            tab.AddHashField();
            Assert.Equal(2, hash.Total);
            tab.SelectedItem = hash.Items.Single(i => i.StringName == "f");
            tab.EditValue = "v2";
            tab.SaveItem();
            tab.SelectedItem = hash.Items.Single(i => i.StringName == "f");
            tab.EditName = "f2";
            // The selected field f, now holding v2, is renamed to EditName and keeps its value.
            tab.RenameHashField();
            tab.SelectedItem = hash.Items.Single(i => i.StringName == "g");
            tab.DeleteItem();

            var field = Assert.Single(hash.Items);
            Assert.Equal(("f2", "v2"), (field.StringName, field.StringValue));
            // After g is deleted, only f2 with v2 is left, both in the tab and on the server.
            Assert.Equal(new[] { new HashEntry("f2", "v2") }, Db.HashGetAll(key));
        }

        [Fact]
        public void ListItemsAreAddedAtTopOrBottomSetAndDeleted()
        {
            var (tab, key) = Show(k => Db.ListRightPush(k, "b"));
            var list = (RedisListModel)tab.SelectedKey;
            var add = tab.AddListItemViewModel;

            (add.ItemValue, add.TopInsert) = ("a", true);
            // TopInsert true adds at the head and false at the tail, so a and c surround the
            // existing b.
            Popup(tab.AddListItem, () => add.BackgroundRunning);
            (add.ItemValue, add.TopInsert) = ("c", false);
            Popup(tab.AddListItem, () => add.BackgroundRunning);
            Assert.Equal(new[] { "a", "b", "c" }, list.Items.Select(i => i.StringValue));
            // Green marks success; the refusals in ExistingItemsAreRefused show #CE4450.
            Assert.Equal("#62B543", add.MessageColor);
            tab.SelectedItem = list.Items[1];
            tab.EditValue = "B";
            // Index 1 holds b, so saving sets that position to B.
            tab.SaveItem();
            tab.SelectedItem = list.Items[0];
            // Index 0 holds a, so deleting it leaves B and c.
            tab.DeleteItem();

            Assert.Equal(new[] { "B", "c" }, list.Items.Select(i => i.StringValue));
            Assert.Equal(new RedisValue[] { "B", "c" }, Db.ListRange(key));
        }

        [Fact]
        public void SetMembersAreAddedChangedAndDeleted()
        {
            var (tab, key) = Show(k => Db.SetAdd(k, "a"));
            var set = (RedisSetModel)tab.SelectedKey;

            tab.AddSetItemViewModel.ItemValue = "b";
            Popup(tab.AddSetItem, () => tab.AddSetItemViewModel.BackgroundRunning);
            tab.SelectedItem = set.Items.Single(i => i.StringValue == "a");
            tab.EditValue = "c";
            // Changing a set member replaces it: a becomes c, and b is then deleted.
            tab.SaveItem();
            tab.SelectedItem = set.Items.Single(i => i.StringValue == "b");
            tab.DeleteItem();

            Assert.Equal("c", Assert.Single(set.Items).StringValue);
            Assert.Equal(new RedisValue[] { "c" }, Db.SetMembers(key));
        }

        [Fact]
        public void SortedSetMembersAreAddedWithScoreRenamedRescoredAndDeleted()
        {
            var (tab, key) = Show(k => Db.SortedSetAdd(k, "a", 1));
            var zset = (RedisZSetModel)tab.SelectedKey;

            (tab.AddZSetItemViewModel.ItemValue, tab.AddZSetItemViewModel.Score) = ("b", 2.5);
            Popup(tab.AddZSetItem, () => tab.AddZSetItemViewModel.BackgroundRunning);
            tab.SelectedItem = zset.Items.Single(i => i.StringValue == "a");
            tab.EditValue = "a2";
            tab.SaveItem();
            // A renamed sorted set member keeps its score, 1 here.
            Assert.Equal(1, Db.SortedSetScore(key, "a2"));
            tab.SelectedItem = zset.Items.Single(i => i.StringValue == "a2");
            tab.EditScore = 7;
            // ModifyScore gives the selected member the score in EditScore, 7.
            tab.ModifyScore();
            tab.SelectedItem = zset.Items.Single(i => i.StringValue == "b");
            tab.DeleteItem();

            var item = Assert.Single(zset.Items);
            Assert.Equal(("a2", 7.0), (item.StringValue, item.Score));
            Assert.Equal(new[] { new SortedSetEntry("a2", 7) }, Db.SortedSetRangeByRankWithScores(key));
        }

        [Fact]
        public void StreamEntriesAreAddedWithIdAndJsonFieldsAndDeleted()
        {
            var (tab, key) = Show(k => Db.StreamAdd(k, "f", "v", "1-1"));
            var stream = (RedisStreamModel)tab.SelectedKey;
            var add = tab.AddStreamItemViewModel;

            (add.MessageId, add.MessageValue) = ("5-1", "{\"name\": \"ann\", \"age\": 3}");
            // The id 5-1 is given explicitly, and the JSON object's fields become the entry's
            // fields in their order, name then age.
            Popup(tab.AddStreamItem, () => add.BackgroundRunning);
            (add.MessageId, add.MessageValue) = ("*", "{\"x\": \"y\"}");
            // With "*" the server picks an id greater than 5-1, so this entry comes last.
            Popup(tab.AddStreamItem, () => add.BackgroundRunning);
            tab.SelectedItem = stream.Items[0];
            // Items[0] is the oldest entry, 1-1; deleting it leaves two entries, with 5-1 first.
            tab.DeleteItem();

            Assert.Equal(2, stream.Total);
            Assert.Equal("5-1", stream.Items[0].StringId);
            var entry = Db.StreamRange(key, "5-1", "5-1").Single();
            Assert.Equal(new[] { "name=ann", "age=3" }, entry.Values.Select(v => $"{v.Name}={v.Value}"));
            Assert.Equal("y", Db.StreamRange(key).Last().Values.Single().Value.ToString());
        }

        [Fact]
        public void TtlIsSetAndANegativeOneRemovesTheExpiry()
        {
            var (tab, key) = Show(k => Db.StringSet(k, "v"));
            var ttl = tab.SetTtlViewModel;

            ttl.Ttl = 300;
            Popup(tab.SetTtl, () => ttl.BackgroundRunning);
            // The range allows for the seconds that pass between setting the TTL and reading it
            // back.
            Assert.InRange(tab.SelectedKey.Ttl, 290, 300);
            Assert.NotNull(Db.KeyTimeToLive(key));
            // A TTL of -1 removes the expiry, so the server then reports no time to live.
            ttl.Ttl = -1;
            Popup(tab.SetTtl, () => ttl.BackgroundRunning);

            Assert.Equal(-1, tab.SelectedKey.Ttl);
            Assert.Null(Db.KeyTimeToLive(key));
            Assert.Equal("TTL set.", ttl.AddNewKeyMessage);
        }

        [Fact]
        public void ExistingItemsAreRefused()
        {
            var (tab, key) = Show(k => Db.HashSet(k, "f", "v"));
            (tab.EditName, tab.EditValue) = ("f", "other");
            // Adding a hash field that exists is refused through the main notification, and the
            // stored value stays v.
            tab.AddHashField();
            Assert.Contains("already exists", tab.MainViewModel.NotificationMsg);
            Assert.Equal("v", Db.HashGet(key, "f").ToString());

            (tab, key) = Show(k => Db.SetAdd(k, new RedisValue[] { "a", "b" }));
            tab.AddSetItemViewModel.ItemValue = "a";
            Popup(tab.AddSetItem, () => tab.AddSetItemViewModel.BackgroundRunning);
            Assert.Equal(("The member already exists.", "#CE4450"), (tab.AddSetItemViewModel.Message, tab.AddSetItemViewModel.MessageColor));
            tab.SelectedItem = ((RedisSetModel)tab.SelectedKey).Items.Single(i => i.StringValue == "a");
            tab.EditValue = "b";
            // Changing a to b is refused because b is already a member, so the set keeps both.
            tab.SaveItem();
            Assert.Contains("already a member", tab.MainViewModel.NotificationMsg);
            Assert.Equal(2, Db.SetLength(key));

            (tab, key) = Show(k => Db.SortedSetAdd(k, "a", 1));
            (tab.AddZSetItemViewModel.ItemValue, tab.AddZSetItemViewModel.Score) = ("a", 9);
            // Adding an existing member with a new score is refused, and the score stays 1.
            Popup(tab.AddZSetItem, () => tab.AddZSetItemViewModel.BackgroundRunning);
            Assert.Equal("The member already exists.", tab.AddZSetItemViewModel.Message);
            Assert.Equal(1, Db.SortedSetScore(key, "a"));

            (tab, key) = Show(k => Db.StreamAdd(k, "f", "v", "1-1"));
            (tab.AddStreamItemViewModel.MessageId, tab.AddStreamItemViewModel.MessageValue) = ("1-1", "{\"g\": \"w\"}");
            // An entry with an id already in the stream is refused, and the stream still holds one
            // entry.
            Popup(tab.AddStreamItem, () => tab.AddStreamItemViewModel.BackgroundRunning);
            Assert.Equal("The entry 1-1 already exists.", tab.AddStreamItemViewModel.Message);
            Assert.Equal(1, Db.StreamLength(key));
        }
    }
}
