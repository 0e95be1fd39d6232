/*
 * Opens a repository on one saved server and answers the server-wide questions the pages ask: how
 * many databases it has, which pub/sub channels have subscribers, and the INFO figures the monitor
 * shows. Each method sends one command through the inherited Execute or ServerInfo.
 * GetRedisModelForMonitor flattens every INFO section into one lookup, then copies chosen fields
 * as text into new detail models on the target RedisModel.
 */
using System.Collections.Generic;
using System.Linq;
using RedisAssistant.Models;
using RedisAssistant.services;

namespace RedisAssistant.Services
{
    /// <summary>
    /// The repository of one saved server, opened from its RedisModel, with the server-wide reads
    /// the pages need.
    /// </summary>
    public class RedisDetailService : RedisRepository
    {
        /// <summary>
        /// The sixth base argument is always 0, whatever the saved model holds; the other
        /// connection fields come straight from redisModel.
        /// </summary>
        public RedisDetailService(RedisModel redisModel)
            : base(redisModel.Host, redisModel.Port, redisModel.UserName, redisModel.Password, redisModel.ServiceName,
                0, redisModel.Ssl)
        {
        }

        /// <summary>
        /// The number of databases the server has (CONFIG GET databases).
        /// </summary>
        public int DbSize()
        {
            // CONFIG GET answers in name and value pairs, so a reply of ["databases", "16"] gives
            // 16 from index 1.
            var reply = (string[])Execute("config get databases");
            return int.Parse(reply[1]);
        }

        /// <summary>
        /// The channels that have subscribers (PUBSUB CHANNELS).
        /// </summary>
        public List<string> AllChannels()
        {
            return ((string[])Execute("pubsub channels")).ToList();
        }

        /// <summary>
        /// Reads INFO into the monitor parts of monitorRedisModel, which takes the name and address
        /// of redisModel.
        /// </summary>
        public void GetRedisModelForMonitor(RedisModel redisModel, RedisModel monitorRedisModel)
        {
            // The INFO sections are flattened into one key lookup; a key that appears in more than
            // one section keeps its first value.
            var info = ServerInfo().SelectMany(g => g).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value);
            // A field the server does not report reads as an empty string instead of failing the
            // whole read.
            string Read(string key) => info.TryGetValue(key, out var value) ? value : string.Empty;

            monitorRedisModel.Name = redisModel.Name;
            monitorRedisModel.Host = redisModel.Host;
            monitorRedisModel.Port = redisModel.Port;
            monitorRedisModel.RedisServerDetailModel = new RedisServerDetailModel
            {
                RedisVersion = Read("redis_version"),
                RedisMode = Read("redis_mode"),
                TCPPort = Read("tcp_port"),
                UptimeInDays = Read("uptime_in_days"),
                Os = Read("os"),
                ArchBits = Read("arch_bits")
            };
            monitorRedisModel.RedisClientModel = new RedisClientModel
            {
                ConnectedClients = Read("connected_clients"),
                BlockedClients = Read("blocked_clients")
            };
            // Used RSS memory is also kept as a number; text that does not parse, including a
            // missing field, becomes 0.
            monitorRedisModel.RedisMemoryModel = new RedisMemoryModel
            {
                TotalSystemMemory = Read("total_system_memory_human"),
                UsedMemoryRSSNum = long.TryParse(Read("used_memory_rss"), out var rss) ? rss : 0
            };
            monitorRedisModel.RedisStatsModel = new RedisStatsModel
            {
                KeyspaceHits = Read("keyspace_hits"),
                KeyspaceMisses = Read("keyspace_misses"),
                InstantaneousInputKbps = Read("instantaneous_input_kbps"),
                InstantaneousOutputKbps = Read("instantaneous_output_kbps"),
                InstantaneousOpsPerSec = Read("instantaneous_ops_per_sec")
            };
            monitorRedisModel.RedisCpuModel = new RedisCpuModel
            {
                UsedCpuSys = Read("used_cpu_sys"),
                UsedCpuUser = Read("used_cpu_user")
            };
            monitorRedisModel.RedisReplicationModel = new RedisReplicationModel { Role = Read("role") };
            var keyspace = new RedisKeyspaceModel();
            // Only db0 through db15 are read, each set by reflection on the property of the same
            // name, so RedisKeyspaceModel must have Db0 to Db15 or the null-forgiving lookup
            // throws; a database without keys gets an empty string.
            for (var db = 0; db < 16; db++)
            {
                typeof(RedisKeyspaceModel).GetProperty("Db" + db)!.SetValue(keyspace, Read("db" + db));
            }
            monitorRedisModel.RedisKeyspaceModel = keyspace;
        }
    }
}
