/*
 * Calls RedisDetailService directly on the standalone server. One test pages through matching keys
 * with SearchPageKeys and then deletes them; the other pages a long list with PageLists. Both
 * loops rely on the same contract: each call fills a cleared list with one page and returns the
 * next cursor, and a negative cursor ends the paging.
 */
using System.Collections.Generic;
using System.Linq;
using RedisAssistant.Models;
using RedisAssistant.Services;
using StackExchange.Redis;
using Xunit;

namespace RedisAssistant.Tests
{
    /// <summary>
    /// The service calls the delete-keys and copy-keys windows make, in the order they make them.
    /// </summary>
    public class DeleteAndCopyTests
    {
        [Fact]
        public void KeysFoundByPatternPageByPageAreDeleted()
        {
            var prefix = Servers.Prefix();
            var db = Servers.Db();
            var batch = db.CreateBatch();
            for (var i = 0; i < 1100; i++)
            {
                _ = batch.StringSetAsync(prefix + "del:" + i, i);
            }
            batch.Execute();
            db.StringSet(prefix + "keep", "v");
            var service = new RedisDetailService(Servers.Standalone);

            var found = new List<byte[]>();
            var keyList = new List<RedisKeyModel>();
            var cursor = 0L;
            var pages = 0;
            do
            {
                keyList.Clear();
                // Each call fills keyList with one page of up to 500 matches from database 0 and
                // returns the next cursor; -1 ends the loop.
                cursor = service.SearchPageKeys(0, cursor == -1 ? 0 : cursor, 500, keyList, prefix + "del:*");
                found.AddRange(keyList.Select(k => k.Name));
                pages++;
            }
            while (cursor != -1);
            // The raw byte names of every page are deleted in one call.
            service.DeleteKey(0, found);

            // With 1100 matches and pages of 500, more than one page is needed.
            Assert.True(pages > 1);
            Assert.Equal(1100, found.Select(n => System.Text.Encoding.UTF8.GetString(n)).Distinct().Count());
            Assert.Equal(0, service.TotalKeys(0, prefix + "del:*"));
            // The key outside the pattern must survive the deletion.
            Assert.True(db.KeyExists(prefix + "keep"));
            service.Close();
        }

        [Fact]
        public void AListLongerThanAPageIsReadWholeAndInOrder()
        {
            var key = Servers.Prefix() + "list";
            var values = Enumerable.Range(0, 1234).Select(i => (RedisValue)("v" + i)).ToArray();
            Servers.Db().ListRightPush(key, values);
            var service = new RedisDetailService(Servers.Standalone);

            var model = new RedisListModel { Name = System.Text.Encoding.UTF8.GetBytes(key) };
            var listItems = new List<ListItem>();
            var copied = new List<string>();
            // PageLists returns the next cursor and a negative one after the last page; with pages
            // of 500, the 1234 items would come as 500, 500 and 234.
            while (model.Cursor >= 0)
            {
                listItems.Clear();
                model.Cursor = service.PageLists(0, model.Name, model.Cursor, 500, listItems);
                copied.AddRange(listItems.Select(i => i.StringValue));
            }

            // The copy must keep the right-push order, v0 through v1233.
            Assert.Equal(values.Select(v => v.ToString()), copied);
            service.Close();
        }
    }
}
