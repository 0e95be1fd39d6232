/*
 * Tests key creation, refusal of a duplicate name, rename, the colon-grouped key tree and delete
 * through a tab connected to the standalone server. Each effect is checked twice: in the tab's own
 * state and directly in Redis through Servers.Db(). Each test uses a fresh Servers.Prefix so its
 * keys cannot collide with another test's keys. The tests set tab properties such as
 * NewKeyTypeIndex, NewKeyName, the loaded key or ticked check boxes first, then call the tab
 * method that acts on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RedisAssistant.Models;
using StackExchange.Redis;
using Xunit;

namespace RedisAssistant.Tests
{
    public class KeyManagementTests
    {
        [Fact]
        public void NewKeyOfEachTypeIsCreatedListedAndShown()
        {
            var p = Servers.Prefix();
            var tab = Servers.Connect(Servers.Standalone);
            // types and redisTypes are parallel arrays. Index i is both the NewKeyTypeIndex handed
            // to the tab and the position of the type code and Redis type expected back; for
            // example, index 4 must create "ZSET" stored as RedisType.SortedSet.
            var types = new[] { "STR", "HASH", "LIST", "SET", "ZSET", "STM" };
            var redisTypes = new[] { RedisType.String, RedisType.Hash, RedisType.List, RedisType.Set, RedisType.SortedSet, RedisType.Stream };

            for (var i = 0; i < types.Length; i++)
            {
                tab.NewKeyTypeIndex = i;
                tab.NewKeyName = p + types[i];
                tab.AddNewKey();

                Assert.Equal(redisTypes[i], Servers.Db().KeyType(p + types[i]));
                // Each newly created key is expected at the front of Keys. After the loop, Keys[0]
                // is therefore the stream key, which the stream check below relies on.
                Assert.Equal(p + types[i], tab.Keys[0].StringName);
                Assert.Equal(types[i], tab.SelectedKey.Type);
            }
            // A new string key starts with the value "New Item", and a new stream key starts with
            // exactly one entry.
            Assert.Equal("New Item", ((RedisStringModel)tab.Keys.Single(k => k.StringName == p + "STR")).Value);
            Assert.Single(((RedisStreamModel)tab.Keys[0]).Items);
        }

        [Fact]
        public void AnExistingKeyIsRefused()
        {
            var p = Servers.Prefix();
            Servers.Db().StringSet(p + "k", "keep");
            var tab = Servers.Connect(Servers.Standalone);

            // Index 2 is LIST in the order above. The name already holds a string, so the refusal
            // must leave the type and the value "keep" untouched.
            tab.NewKeyTypeIndex = 2;
            tab.NewKeyName = p + "k";
            tab.AddNewKey();

            Assert.Contains("already exists", tab.MainViewModel.NotificationMsg);
            Assert.Equal("keep", Servers.Db().StringGet(p + "k").ToString());
        }

        [Fact]
        public void RenameMovesTheKeyAndTheListedName()
        {
            var p = Servers.Prefix();
            Servers.Db().StringSet(p + "old", "v");
            var tab = Servers.Connect(Servers.Standalone);
            Servers.LoadKeys(tab, true, p + "*");
            var key = Assert.Single(tab.Keys);

            tab.RenameKey(key, p + "new");

            // The same model instance is expected to carry the new name, so the listed entry is
            // updated in place rather than replaced.
            Assert.Equal(p + "new", key.StringName);
            Assert.False(Servers.Db().KeyExists(p + "old"));
            Assert.Equal("v", Servers.Db().StringGet(p + "new").ToString());
        }

        [Fact]
        public void TheKeyTreeGroupsNamesByColonAndFollowsRenameAndDelete()
        {
            // Trimming the trailing colon makes the bare prefix a key of its own. The other names
            // then split on colons, so ":a:x" gives the segments prefix, a, x.
            var p = Servers.Prefix().TrimEnd(':');
            foreach (var name in new[] { "", ":a:x", ":a:y", ":b" })
            {
                Servers.Db().StringSet(p + name, "v");
            }
            var tab = Servers.Connect(Servers.Standalone);
            Servers.LoadKeys(tab, true, p + "*");
            // Renders nodes recursively as name{children}. Siblings are sorted ordinally so the
            // expected string does not depend on the order KeyTree yields them.
            string Tree(IEnumerable<object> nodes) => string.Join(" ", nodes
                .Select(n => n is KeyFolderModel f ? $"{f.Name}{{{Tree(f.Children)}}}" : ((RedisKeyModel)n).StringName)
                .OrderBy(s => s, StringComparer.Ordinal));

            // Expected shape: leaf p next to folder p, which holds folder a (leaves p:a:x, p:a:y)
            // and leaf p:b. A key and a folder may share a name, leaves show the full key name,
            // and folders show only their segment.
            Assert.Equal($"{p} {p}{{a{{{p}:a:x {p}:a:y}} {p}:b}}", Tree(tab.KeyTree));

            // Renaming p:b to p:a:z must move it into folder a. Loading and deleting the bare p
            // key must then drop that leaf and keep only the folder.
            tab.RenameKey(tab.Keys.Single(k => k.StringName == p + ":b"), p + ":a:z");
            tab.LoadKey(tab.Keys.Single(k => k.StringName == p), true);
            tab.DeleteKey();

            Assert.Equal($"{p}{{a{{{p}:a:x {p}:a:y {p}:a:z}}}}", Tree(tab.KeyTree));
        }

        [Fact]
        public void DeleteRemovesTheShownKeyOrTheTickedKeysInMultiSelect()
        {
            var p = Servers.Prefix();
            foreach (var name in new[] { "a", "b", "c", "d" })
            {
                Servers.Db().StringSet(p + name, name);
            }
            var tab = Servers.Connect(Servers.Standalone);
            Servers.LoadKeys(tab, true, p + "*");
            RedisKeyModel Key(string name) => tab.Keys.Single(k => k.StringName == p + name);

            // Without multi-select, DeleteKey removes the key loaded by LoadKey. With multi-select
            // shown, it removes the ticked keys instead, so only "d" survives both calls.
            tab.LoadKey(Key("a"), true);
            tab.DeleteKey();
            tab.MultiSelectCheckBoxVisibility = true;
            Key("b").CheckBoxSelected = true;
            Key("c").CheckBoxSelected = true;
            tab.DeleteKey();

            Assert.Equal(new[] { p + "d" }, tab.Keys.Select(k => k.StringName));
            // TotalKeys must fall by one per deleted key, 4 minus 3, and the selection must be
            // cleared.
            Assert.Equal(1, tab.TotalKeys);
            Assert.Null(tab.SelectedKey);
            // DeleteKey sends its deletes fire-and-forget.
            Servers.WaitUntil(() => Servers.Db().KeyExists(new RedisKey[] { p + "a", p + "b", p + "c", p + "d" }) == 1);
        }
    }
}
