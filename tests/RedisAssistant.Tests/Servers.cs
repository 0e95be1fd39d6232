using System;
using System.Diagnostics;
using System.Threading;
using RedisAssistant.Models;
using RedisAssistant.ViewModels;
using StackExchange.Redis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RedisAssistant.Tests
{
    /// <summary>
    /// The servers tests/run-tests.sh starts on 127.0.0.1, and helpers to reach them.
    /// </summary>
    public static class Servers
    {
        public static int Port => Read("REDIS_PORT", 6390);
        public static int SentinelPort => Read("REDIS_SENTINEL_PORT", 26390);
        public static int ClusterPort => Read("REDIS_CLUSTER_PORT", 7391);

        public static RedisModel Standalone => new RedisModel { Name = "standalone", Host = "127.0.0.1", Port = Port };
        public static RedisModel Sentinel => new RedisModel { Name = "sentinel", Host = "127.0.0.1", Port = SentinelPort, ServiceName = "mymaster" };
        public static RedisModel Cluster => new RedisModel { Name = "cluster", Host = "127.0.0.1", Port = ClusterPort };

        private static readonly Lazy<ConnectionMultiplexer> Direct =
            new(() => ConnectionMultiplexer.Connect($"127.0.0.1:{Port},allowAdmin=true"));

        private static readonly Lazy<ConnectionMultiplexer> DirectCluster =
            new(() => ConnectionMultiplexer.Connect($"127.0.0.1:{ClusterPort}"));

        /// <summary>
        /// Database 0 of the standalone server, or of the cluster.
        /// </summary>
        public static IDatabase Db(bool cluster = false) => (cluster ? DirectCluster : Direct).Value.GetDatabase();

        /// <summary>
        /// A key prefix no other test uses.
        /// </summary>
        public static string Prefix() => "t" + Guid.NewGuid().ToString("N").Substring(0, 8) + ":";

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("The condition did not come true in time.");
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Connects as a double-click on a saved server does, and waits until the tab has listed
        /// its first keys.
        /// </summary>
        public static ServerTabViewModel Connect(RedisModel redisModel, MainViewModel mainViewModel = null)
        {
            mainViewModel ??= new MainViewModel();
            var count = mainViewModel.TabViewModels.Count;
            ((HomeTabViewModel)mainViewModel.TabViewModels[0]).ConnectToRedis(redisModel);
            WaitUntil(() => mainViewModel.TabViewModels.Count > count);
            var tab = (ServerTabViewModel)mainViewModel.TabViewModels[count];
            WaitUntil(() => !tab.LoadingKeyFromRedis);
            return tab;
        }

        /// <summary>
        /// Lists keys as the search box does and waits for the page.
        /// </summary>
        public static void LoadKeys(ServerTabViewModel tab, bool reset, string pattern)
        {
            tab.LoadKeys(reset, pattern);
            WaitUntil(() => !tab.LoadingKeyFromRedis);
        }

        private static int Read(string name, int fallback)
        {
            return int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : fallback;
        }
    }
}
