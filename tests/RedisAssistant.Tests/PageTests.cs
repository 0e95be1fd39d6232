/*
 * Covers script evaluation and caching, killing a running script, publish/subscribe and memory
 * analysis against the standalone server. It works through RedisDetailService or the page view
 * models rather than WPF controls. Work the pages run in the background is awaited by polling with
 * Servers.WaitUntil. A connection made directly with RedisDetailService is closed at the end of
 * the test that opens it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RedisAssistant.CustomControls.Pages;
using RedisAssistant.Models;
using RedisAssistant.Services;
using StackExchange.Redis;
using Xunit;

namespace RedisAssistant.Tests
{
    /// <summary>
    /// The Lua, pub/sub and memory analysis pages, through the calls they make below WPF.
    /// </summary>
    public class PageTests
    {
        [Fact]
        public void LuaEvalLoadEvalShaExistsAndFlush()
        {
            var service = new RedisDetailService(Servers.Standalone);
            var key = Servers.Prefix() + "k";
            Servers.Db().StringSet(key, "stored");
            // The script returns the stored value of KEYS[1] followed by both ARGV entries. The
            // result therefore shows that keys and arguments reach the script in order.
            const string script = "return {redis.call('get', KEYS[1]), ARGV[1], ARGV[2]}";

            // The first argument is the database index. The same script runs once from source and
            // once by the SHA1 that ScriptLoad returns, with different arguments.
            var eval = (string[])service.Eval(0, script, new[] { key }, new[] { "a", "b" });
            var sha = service.ScriptLoad(0, script);
            var evalSha = (string[])service.Evalsha(0, sha, new[] { key }, new[] { "c", "d" });
            // ScriptExists returns one flag per SHA1: 1 while the script is cached, 0 after
            // ScriptFlush empties the cache.
            var exists = (long[])service.ScriptExists(sha);
            service.ScriptFlush();
            var existsAfterFlush = (long[])service.ScriptExists(sha);

            Assert.Equal(new[] { "stored", "a", "b" }, eval);
            // A script's SHA1 is 40 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{40}$", sha);
            Assert.Equal(new[] { "stored", "c", "d" }, evalSha);
            Assert.Equal(new[] { 1L }, exists);
            Assert.Equal(new[] { 0L }, existsAfterFlush);
            service.Close();
        }

        [Fact]
        public void StopKillsARunningScriptWhoseEvalShowsItWasKilled()
        {
            var tab = Servers.Connect(Servers.Standalone);
            var service = tab.RedisDetailService;
            // The endless script blocks its connection until killed, so Eval runs on another
            // thread while the test sends the kill.
            var eval = Task.Run(() => service.Eval(0, "while true do end", null, null));

            // Redis takes a kill once the script has run past its busy threshold; before, it answers
            // NOTBUSY, and a kill sent just as the script starts waits behind it.
            Servers.WaitUntil(() =>
            {
                try
                {
                    // Retries until the kill is accepted. Server errors such as NOTBUSY and
                    // timeouts count as not yet.
                    return service.ScriptKill().ToString() == "OK";
                }
                catch (Exception e) when (e is RedisServerException or RedisTimeoutException)
                {
                    return false;
                }
            });

            // Once killed, the blocked Eval fails with a server error whose message mentions the
            // kill.
            var killed = Assert.ThrowsAny<RedisServerException>(() => eval.GetAwaiter().GetResult());
            Assert.Contains("killed", killed.Message);
        }

        [Fact]
        public void PubSubReceivesPublishedMessagesListsChannelsAndStops()
        {
            var channel = Servers.Prefix() + "ch";
            var tab = Servers.Connect(Servers.Standalone);
            var page = new MessagePageViewModel { Channel = channel };
            // A server handle on the test's own multiplexer, used to count subscribers
            // independently of the app.
            var direct = Servers.Db().Multiplexer.GetServer($"127.0.0.1:{Servers.Port}");

            page.SubscribeMessage(tab);
            // Pub/sub keeps no backlog, so publishing before the subscription registers would lose
            // the message. The test waits for exactly one subscriber first.
            Servers.WaitUntil(() => direct.SubscriptionSubscriberCount(RedisChannel.Literal(channel)) == 1);
            page.Message = "hello";
            page.PublishMessage(tab);
            Servers.WaitUntil(() => page.MessageModels.Count == 1);
            page.RefreshChannels(tab);
            // Channel refresh runs in the background; the test waits until it has finished and the
            // channel appears.
            Servers.WaitUntil(() => !page.RefreshingChannel && page.ChannelModels.Any(c => c.Name == channel));
            page.StopSubscribeMessage();
            Servers.WaitUntil(() => !page.Subscribing);

            var message = page.MessageModels[0];
            // The first received message carries Order 0.
            Assert.Equal((channel, "hello", 0), (message.Channel, message.Value, message.Order));
            // Stopping the subscription must leave the channel with no subscribers.
            Assert.Equal(0, direct.SubscriptionSubscriberCount(RedisChannel.Literal(channel)));
        }

        [Fact]
        public void MemoryAnalysisReadsEachKeysSizeAndEncodingAndTheTotal()
        {
            var prefix = Servers.Prefix();
            var db = Servers.Db();
            db.StringSet(prefix + "s", "v");
            // The server picks each encoding from the value: "v" is a short string (embstr), 12345
            // is an integer (int), and a small hash is listpack or ziplist depending on the server
            // version.
            db.StringSet(prefix + "n", 12345);
            db.HashSet(prefix + "h", "f", "x");
            var tab = Servers.Connect(Servers.Standalone);
            var page = new MemoryAnalysisViewModel();

            page.StartAnalysis(tab, prefix + "*");
            // Analysis runs in the background. It is done once the start button is enabled again
            // and all three keys are listed.
            Servers.WaitUntil(() => page.StartAnalysisButtonEnabled && page.RedisKeyModels.Count == 3);

            var encodings = page.RedisKeyModels.ToDictionary(k => k.StringName.Substring(prefix.Length), k => k.Encoding);
            Assert.Equal("embstr", encodings["s"]);
            Assert.Equal("int", encodings["n"]);
            Assert.Contains(encodings["h"], new[] { "listpack", "ziplist" });
            Assert.All(page.RedisKeyModels, k => Assert.True(k.Size > 0));
            // The total shown must equal the sum of the per-key sizes, and the stop button must be
            // disabled again.
            Assert.Equal(page.RedisKeyModels.Sum(k => k.Size), page.TotalMemorySize);
            Assert.False(page.StopAnalysisButtonEnabled);
        }

        [Fact]
        public void MemoryAnalysisReadsSizesAndEncodingsInTheDatabaseItBrowses()
        {
            // A new connection has selected no database, so this reads database 2 from database 0.
            var key = Servers.Prefix() + "s";
            // The key is written only to database 2, so reading it proves the index passed below
            // is honoured.
            Servers.Db().Multiplexer.GetDatabase(2).StringSet(key, "v");
            var service = new RedisDetailService(Servers.Standalone);
            var keys = new List<RedisKeyModel> { new RedisKeyModel { Name = Encoding.UTF8.GetBytes(key) } };
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true };

            // KeysSize and KeysEncoding take the database index, the keys and a cancellable
            // worker, and return one result per key.
            Assert.True(Assert.Single(service.KeysSize(2, keys, worker)) > 0);
            Assert.Equal(new[] { "embstr" }, service.KeysEncoding(2, keys, worker));
            service.Close();
        }
    }
}
