/*
 * Checks how RedisDetailService.Execute splits and validates console input, and how
 * GetRedisModelForMonitor fills a model's monitor sections from the standalone server's figures.
 * Each test opens its own service and closes it at the end.
 */
using RedisAssistant.Models;
using RedisAssistant.Services;
using StackExchange.Redis;
using Xunit;

namespace RedisAssistant.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ConsoleKeepsQuotedWordsWholeAndStripsTheirQuotes()
        {
            var prefix = Servers.Prefix();
            var service = new RedisDetailService(Servers.Standalone);

            // Double or single quotes keep a word whole, spaces included, and are stripped. The
            // key name here contains a space and the value is c d.
            Assert.Equal("OK", service.Execute($"set \"{prefix}a b\" 'c d'").ToString());
            // A single quote inside double quotes is kept as a literal character.
            Assert.Equal("OK", service.Execute($"set {prefix}q \"it's\"").ToString());

            Assert.Equal("c d", Servers.Db().StringGet(prefix + "a b").ToString());
            Assert.Equal("it's", service.Execute($"get {prefix}q").ToString());
            service.Close();
        }

        [Fact]
        public void ConsoleRefusesAnUnbalancedQuoteAndANumericCommand()
        {
            var service = new RedisDetailService(Servers.Standalone);

            // Bad input comes back as an error result instead of an exception. An unbalanced quote
            // gives a grammar error, a command name starting with digits is rejected as unknown,
            // and whitespace-only input returns null.
            var unbalanced = service.Execute("get \"abc");
            var numeric = service.Execute("123 abc");

            Assert.Equal(ResultType.Error, unbalanced.Resp2Type);
            Assert.Equal("ERR grammatical error", unbalanced.ToString());
            Assert.Equal("ERR unknown command '123'", numeric.ToString());
            Assert.Null(service.Execute("   "));
            service.Close();
        }

        [Fact]
        public void MonitorReadsServerFiguresIntoTheMonitorParts()
        {
            // Seeds a key so that database 0 appears in the keyspace figures.
            Servers.Db().StringSet(Servers.Prefix() + "k", "v");
            var service = new RedisDetailService(Servers.Standalone);
            var monitor = new RedisModel();

            // Fills the passed model in place, copying the name from the given server model.
            service.GetRedisModelForMonitor(Servers.Standalone, monitor);

            Assert.Equal("standalone", monitor.Name);
            Assert.Equal("standalone", monitor.RedisServerDetailModel.RedisMode);
            Assert.Equal(Servers.Port.ToString(), monitor.RedisServerDetailModel.TCPPort);
            Assert.False(string.IsNullOrEmpty(monitor.RedisServerDetailModel.RedisVersion));
            Assert.Equal("master", monitor.RedisReplicationModel.Role);
            Assert.True(int.Parse(monitor.RedisClientModel.ConnectedClients) >= 1);
            Assert.True(monitor.RedisMemoryModel.UsedMemoryRSSNum > 0);
            Assert.True(double.TryParse(monitor.RedisStatsModel.InstantaneousOpsPerSec, out _));
            Assert.True(double.TryParse(monitor.RedisCpuModel.UsedCpuSys, out _));
            Assert.StartsWith("keys=", monitor.RedisKeyspaceModel.Db0);
            // A database holding no keys is expected to show as the empty string.
            Assert.Equal(string.Empty, monitor.RedisKeyspaceModel.Db15);
            service.Close();
        }
    }
}
