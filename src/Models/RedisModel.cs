/*
 * Holds a saved server's connection settings together with the dashboard's INFO figures. Only the
 * connection fields go into the JSON of the saved-server list. The detail models carry
 * [JsonIgnore], so System.Text.Json neither writes nor reads them, and each deserialized server
 * starts with the fresh empty instances from their initializers.
 */
using System.Text.Json.Serialization;

namespace RedisAssistant.Models
{
    /// <summary>
    /// A saved server: how to reach it, and, for the dashboard, the figures last read from INFO.
    /// </summary>
    public class RedisModel
    {
        /// <summary>
        /// Shown in the server list through ToString. If left blank on the add form, it becomes
        /// Host:Port when the server is saved.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// A new server defaults to a local Redis on the standard port.
        /// </summary>
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 6379;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// The master's name when Host:Port is a sentinel; empty for a standalone or cluster server.
        /// </summary>
        public string ServiceName { get; set; } = string.Empty;
        public bool Ssl { get; set; }

        [JsonIgnore] public RedisServerDetailModel RedisServerDetailModel { get; set; } = new();
        [JsonIgnore] public RedisClientModel RedisClientModel { get; set; } = new();
        [JsonIgnore] public RedisMemoryModel RedisMemoryModel { get; set; } = new();
        [JsonIgnore] public RedisStatsModel RedisStatsModel { get; set; } = new();
        [JsonIgnore] public RedisCpuModel RedisCpuModel { get; set; } = new();
        [JsonIgnore] public RedisReplicationModel RedisReplicationModel { get; set; } = new();
        [JsonIgnore] public RedisKeyspaceModel RedisKeyspaceModel { get; set; } = new();

        public override string ToString()
        {
            return $"{Name} ({Host}:{Port})";
        }
    }

    public class RedisServerDetailModel
    {
        /// <summary>
        /// Each figure is the INFO value kept as unparsed text for display.
        /// </summary>
        public string RedisVersion { get; set; }
        public string RedisMode { get; set; }
        public string TCPPort { get; set; }
        public string UptimeInDays { get; set; }
        public string Os { get; set; }
        public string ArchBits { get; set; }
    }

    public class RedisClientModel
    {
        public string ConnectedClients { get; set; }
        public string BlockedClients { get; set; }
    }

    public class RedisMemoryModel
    {
        public string TotalSystemMemory { get; set; }
        /// <summary>
        /// The one numeric figure among these models; the rest are text.
        /// </summary>
        public long UsedMemoryRSSNum { get; set; }
    }

    public class RedisStatsModel
    {
        public string KeyspaceHits { get; set; }
        public string KeyspaceMisses { get; set; }
        public string InstantaneousInputKbps { get; set; }
        public string InstantaneousOutputKbps { get; set; }
        public string InstantaneousOpsPerSec { get; set; }
    }

    public class RedisCpuModel
    {
        public string UsedCpuSys { get; set; }
        public string UsedCpuUser { get; set; }
    }

    public class RedisReplicationModel
    {
        public string Role { get; set; }
    }

    /// <summary>
    /// Each database's INFO keyspace line, such as "keys=12,expires=3,avg_ttl=0"; empty when the
    /// database holds no keys.
    /// </summary>
    public class RedisKeyspaceModel
    {
        /// <summary>
        /// One property for each of databases 0 to 15, the sixteen a default server has. A higher
        /// database number has no slot here.
        /// </summary>
        public string Db0 { get; set; }
        public string Db1 { get; set; }
        public string Db2 { get; set; }
        public string Db3 { get; set; }
        public string Db4 { get; set; }
        public string Db5 { get; set; }
        public string Db6 { get; set; }
        public string Db7 { get; set; }
        public string Db8 { get; set; }
        public string Db9 { get; set; }
        public string Db10 { get; set; }
        public string Db11 { get; set; }
        public string Db12 { get; set; }
        public string Db13 { get; set; }
        public string Db14 { get; set; }
        public string Db15 { get; set; }
    }
}
