/*
 * Wraps one StackExchange.Redis connection for browsing and editing a Redis server. The
 * constructor builds the connection options and connects. Every other method reuses that
 * multiplexer: server-wide commands go to a server (the current master when a sentinel service
 * name is set, otherwise host and port), and key commands go to a numbered database. The Page
 * methods share one contract: they take a cursor, append rows to a list the caller owns, and
 * return the cursor for the next call, or -1 once the scan is done; the cluster variants keep one
 * such cursor per master node. Eval and Evalsha first open a second connection that ScriptKill
 * then uses, and Close shuts both.
 */
using log4net;
using StackExchange.Redis;
using RedisAssistant.Models;
using RedisAssistant.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RedisAssistant.services
{
    public class RedisRepository
    {
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Opened once in the constructor and never replaced. Every call goes through it except
        /// ScriptKill once the second connection exists.
        /// </summary>
        private readonly ConnectionMultiplexer _redis;
        /// <summary>
        /// The finished options are kept so that OpenKillConnection can clone them with the same
        /// credentials, TLS and timeouts.
        /// </summary>
        private readonly ConfigurationOptions _config;
        /// <summary>
        /// Null until the first Eval or Evalsha call. After that it stays open until Close.
        /// </summary>
        private ConnectionMultiplexer _killRedis;
        private string _password;
        private readonly string _serviceName;
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(RedisRepository));

        /// <summary>
        /// Picks the first endpoint that is connected and not a replica. With a sentinel service
        /// name this is the current master, and it is looked up again on every read. FirstOrDefault
        /// yields null when no endpoint qualifies.
        /// </summary>
        private EndPoint MasterEndPoint
        {
            get
            {
                var endPoints = _redis.GetEndPoints();
                return (from ep in endPoints
                        let server = _redis.GetServer(ep)
                        where server.IsConnected && !server.IsReplica
                        select ep).FirstOrDefault();
            }
        }

        /// <summary>
        /// Builds a new list of every connected non-replica endpoint on each read. Callers can
        /// therefore sort or change it without touching shared state.
        /// </summary>
        private List<EndPoint> MasterEndPoints
        {
            get
            {
                var endPoints = _redis.GetEndPoints(false);
                return (from ep in endPoints
                        let server = _redis.GetServer(ep)
                        where server.IsConnected && !server.IsReplica
                        select ep).ToList();
            }
        }

        /// <summary>
        /// Connects synchronously, so the constructor blocks until the multiplexer is up or throws.
        /// originalHost matters only when sslEnabled is true.
        /// </summary>
        public RedisRepository(string host, int port, string username, string password, string serviceName,
            int databaseNumber = 0, bool sslEnabled = false, string originalHost = "")
        {
            _serviceName = serviceName;
            _host = host;
            _port = port;
            _password = password;
            // Parse gives a single endpoint. The remaining options are layered on top of it before
            // any connection is made.
            var config = ConfigurationOptions.Parse($"{host}:{port}");

            if (!string.IsNullOrEmpty(username)){
                config.User = username;
            }
            // An empty password becomes null, so no AUTH is sent. A blank service name likewise
            // leaves sentinel mode off.
            config.Password = string.IsNullOrEmpty(password) ? null : password;
            config.ServiceName = !string.IsNullOrEmpty(_serviceName) ? _serviceName : null;
            // IServer calls that the library marks as admin-only (such as INFO and KEYS) throw
            // unless this is set.
            config.AllowAdmin = true;
            if (sslEnabled)
            {
                config.Ssl = sslEnabled;
                // SslHost is the name the server certificate is checked against. When the
                // connection goes to a host other than the one the certificate names, originalHost
                // supplies that name.
                config.SslHost =
                    !string.IsNullOrWhiteSpace(originalHost)
                    ? originalHost
                    : host;
            }
            // Both values are in milliseconds: 10 seconds for blocking calls and 20 seconds for
            // async ones.
            config.SyncTimeout = 10000;
            config.AsyncTimeout = 20000;
            config.DefaultDatabase = databaseNumber;
            _config = config;
#pragma warning disable CA1416 // Validate platform compatibility
            _redis = ConnectionMultiplexer.Connect(config);
#pragma warning restore CA1416 // Validate platform compatibility
        }

        public void Close()
        {
            _redis.Close();
            // The second connection is closed only if a script call opened it.
            _killRedis?.Close();
        }

        /// <summary>
        /// With no section, INFO returns every section. The result is grouped by section name, with
        /// key/value pairs inside each group.
        /// </summary>
        public IGrouping<string, KeyValuePair<string, string>>[] ServerInfo(string? section = null)
        {
            IServer server;
            if (!string.IsNullOrEmpty(_serviceName))
            {
                server = _redis.GetServer(MasterEndPoint);
            }
            else
            {
                server = _redis.GetServer(_host, _port);
            }

            if (string.IsNullOrEmpty(section))
            {
                return server.Info();
            }
            else
            {
                return server.Info(section);
            }

        }

        /// <summary>
        /// DBSIZE is a single O(1) call. Any other pattern walks the whole keyspace with SCAN and
        /// counts the matches, which costs time in proportion to the number of keys. The
        /// AlwaysShowDbSize setting forces the fast path even when a pattern is given.
        /// </summary>
        public long TotalKeys(int dbNumber, string pattern = "*")
        {
            long totalKeys = -1;
            IServer server;
            if (!string.IsNullOrEmpty(_serviceName))
            {
                server = _redis.GetServer(MasterEndPoint);
            }
            else
            {
                server = _redis.GetServer(_host, _port);
            }
            if (string.IsNullOrEmpty(pattern) || pattern.Equals("*") || Properties.Settings.Default.AlwaysShowDbSize)
            {
                totalKeys = server.DatabaseSize(dbNumber);
            }
            else
            {
                totalKeys = server.Keys(dbNumber, pattern: pattern).Count();
            }


            return totalKeys;
        }

        /// <summary>
        /// Cluster nodes hold only database 0. The total is the sum over every connected master.
        /// Replicas are left out so that no key is counted twice.
        /// </summary>
        public long TotalKeysCluster(string pattern = "*")
        {
            long totalKeys = 0;

            List<EndPoint> endPoints = MasterEndPoints;
            foreach (var endPoint in endPoints)
            {
                var server = _redis.GetServer(endPoint);
                if (string.IsNullOrEmpty(pattern) || pattern.Equals("*") || Properties.Settings.Default.AlwaysShowDbSize)
                {
                    totalKeys += server.DatabaseSize(0);
                }
                else
                {
                    totalKeys += server.Keys(0, pattern: pattern).Count();
                }
            }

            return totalKeys;
        }

        /// <summary>
        /// HLEN answers at once. With a real pattern every field is scanned through HSCAN and the
        /// matches are counted. AlwaysShowTotalLength always picks the length.
        /// </summary>
        public long TotalHKeys(int dbNumber, byte[] key, string pattern)
        {
            var database = _redis.GetDatabase(dbNumber);
            if (string.IsNullOrEmpty(pattern) || pattern == "*" || Properties.Settings.Default.AlwaysShowTotalLength)
            {
                return database.HashLength(key);
            }
            return database.HashScan(key, pattern).Count();
        }

        public long TotalSets(int dbNumber, byte[] key, string pattern)
        {
            var database = _redis.GetDatabase(dbNumber);
            if (string.IsNullOrEmpty(pattern) || pattern == "*" || Properties.Settings.Default.AlwaysShowTotalLength)
            {
                return database.SetLength(key);
            }
            return database.SetScan(key, pattern).Count();
        }

        /// <summary>
        /// Lists have no scan command. A filtering pattern therefore yields 0 instead of a match
        /// count.
        /// </summary>
        public long TotalLists(int dbNumber, byte[] key, string pattern)
        {
            var database = _redis.GetDatabase(dbNumber);
            if (string.IsNullOrEmpty(pattern) || pattern == "*" || Properties.Settings.Default.AlwaysShowTotalLength)
            {
                return database.ListLength(key);
            }
            return 0;
        }

        /// <summary>
        /// Reads the entry count from XINFO STREAM. There is no pattern filter for streams.
        /// </summary>
        public long TotalStreamItems(int dbNumber, byte[] key)
        {
            var database = _redis.GetDatabase(dbNumber);
            var streamInfo = database.StreamInfo(key);
            return streamInfo.Length;
        }

        public long TotalZSet(int dbNumber, byte[] key, string pattern)
        {
            var database = _redis.GetDatabase(dbNumber);
            if (string.IsNullOrEmpty(pattern) || pattern == "*" || Properties.Settings.Default.AlwaysShowTotalLength)
            {
                return database.SortedSetLength(key);
            }
            return database.SortedSetScan(key, pattern).Count();
        }


        /// <summary>
        /// KeyTimeToLive gives no value both for a key without expiry and for a missing key, so
        /// both return -1.
        /// </summary>
        public long ttl(int dbNumber, byte[] key)
        {
            var database = _redis.GetDatabase(dbNumber);
            var ttl = database.KeyTimeToLive(key);
            if (!ttl.HasValue)
            {
                return -1;
            }
            // Convert.ToInt64 rounds to the nearest whole second, with ties going to even: 2.5 s
            // becomes 2 and 3.5 s becomes 4.
            return Convert.ToInt64(ttl.Value.TotalSeconds);
        }

        /// <summary>
        /// The HashScan enumerable fetches further HSCAN batches by itself. IScanningCursor.Cursor
        /// shows which batch the current element came from. The page limit is checked only when a
        /// new batch starts, so whole batches are taken. The check counts everything already in
        /// hashItems, including items that were there before the call.
        /// </summary>
        public long PageHKeys(int dbNumber, byte[] key, long cursor, int pageSize, List<HashItem> hashItems, string pattern = "*")
        {
            var database = _redis.GetDatabase(dbNumber);
            var result = database.HashScan(key, pattern: pattern, pageSize: pageSize, cursor: cursor);
            var newCursor = -1L;
            var stoppedEarly = false;
            var resultCursor = result as IScanningCursor;
            foreach (var member in result)
            {
                // A changed cursor means the first element of a new batch. Returning that cursor
                // lets the next call fetch this batch again from its start, so nothing is lost.
                // Example: pageSize 10, and the batch from cursor 0 yields 12 fields, so all 12
                // are added. The next batch reports cursor 57, and 12 ≥ 10, so 57 is returned.
                if (resultCursor != null && cursor != resultCursor.Cursor)
                {
                    cursor = newCursor = resultCursor.Cursor;
                    if (hashItems.Count >= pageSize)
                    {
                        stoppedEarly = true;
                        break;
                    }
                }
                hashItems.Add(new HashItem { Name = member.Name, Value = member.Value });
            }

            // -1 means the enumerable ran out, which is the end of the hash.
            return stoppedEarly ? newCursor : -1;
        }

        /// <summary>
        /// The cursor is a stream ID or "-" (the smallest ID). A leading "(" marks it as exclusive.
        /// XRANGE has no exclusive form here, so the range starts at that ID and its first entry is
        /// dropped. An exclusive page therefore adds at most pageSize - 1 entries.
        /// </summary>
        public string PageStream(int dbNumber, byte[] key, string cursor, int pageSize, List<StreamItem> streamItems)
        {
            var database = _redis.GetDatabase(dbNumber);
            var includeFirstEntry = true;
            if (cursor.StartsWith("("))
            {
                cursor = cursor.Substring(1);
                includeFirstEntry = false;
            }
            // "+" is the largest possible ID, and pageSize becomes the COUNT limit.
            var result = database.StreamRange(key, cursor, "+", pageSize);
    
            for (int i = 0; i < result.Length; i++)
            {
                if (includeFirstEntry || i != 0)
                {
                    var streamEntry = result[i];
                    var value = new Dictionary<string, object>();
                    foreach (var item in streamEntry.Values)
                    {
                        value.Add(item.Name.ToString(),item.Value.ToString());
                    }
                    // Each entry's fields are stored as one JSON object. An entry with no fields
                    // gets an empty string instead.
                    streamItems.Add(new StreamItem { Id = streamEntry.Id, Value = value.Count > 0 ?  JsonSerializer.Serialize(value, StaticValue.JsonSerializerOptions) : string.Empty});
                }
            }
            // The check looks at the whole list, including entries from earlier calls. Only a list
            // that is still empty gives "-", which restarts a later call from the beginning.
            if(streamItems.Count <= 0)
            {
                return "-";
            }
            return Encoding.UTF8.GetString(streamItems[streamItems.Count - 1].Id);
        }

        public bool KeyExist(int dbNumber, byte[] key)
        {
            var database = _redis.GetDatabase(dbNumber);
            return database.KeyExists(key);
        }

        public bool HKeyExist(int dbNumber, byte[] key, byte[] hkey)
        {
            var database = _redis.GetDatabase(dbNumber);
            return database.HashExists(key, hkey);
        }

        /// <summary>
        /// An XRANGE from the ID to itself returns that one entry, or nothing.
        /// </summary>
        public bool StreamItemExist(int dbNumber, byte[] key, byte[] streamId)
        {
            var database = _redis.GetDatabase(dbNumber);
            return database.StreamRange(key, streamId, streamId).Length != 0;
        }
        /// <summary>
        /// GEOPOS is sent for every item in the list, in list order, and the positions come back at
        /// the same indexes. Members with no position get no value and keep their current Lon and
        /// Lat. Coordinates are formatted to two decimals in the current culture, for example
        /// 116.397 becomes "116.40".
        /// </summary>
        public void LoadLonLat(int dbNumber, byte[] key, List<ZSetItem> zSetItems)
        {
            var database = _redis.GetDatabase(dbNumber);
            var values = new RedisValue[zSetItems.Count];
            for (int i = 0; i < zSetItems.Count; i++)
            {
                values[i] = zSetItems[i].Value;
            }
            var geoPosition = database.GeoPosition(key, values);
            if (geoPosition != null)
            {
                for (int i = 0; i < zSetItems.Count; i++)
                {
                    var geo = geoPosition[i];
                    if (geo.HasValue)
                    {
                        zSetItems[i].Lon = $"{geo?.Longitude:F2}";
                        zSetItems[i].Lat = $"{geo?.Latitude:F2}";
                    }
                }
            }
        }
        public bool SetItemExist(int dbNumber, byte[] key, byte[] setItem)
        {
            var database = _redis.GetDatabase(dbNumber);
            // The member is looked up as it is, so glob characters such as * or ? in it match
            // nothing else.
            return database.SetContains(key, setItem);
        }

        /// <summary>
        /// Like SetItemExist, the member is looked up as it is: only a member has a score.
        /// </summary>
        public bool ZSetItemExist(int dbNumber, byte[] key, byte[] zsetItem)
        {
            var database = _redis.GetDatabase(dbNumber);
            return database.SortedSetScore(key, zsetItem) != null;
        }

        /// <summary>
        /// Same batch-aligned paging as PageHKeys, over SSCAN. An empty pattern is widened to "*",
        /// which matches every member.
        /// </summary>
        public long PageSets(int dbNumber, byte[] key, long cursor, int pageSize, List<SetItem> setItems, string pattern = "*")
        {
            if (string.IsNullOrEmpty(pattern))
            {
                pattern = "*";
            }
            var database = _redis.GetDatabase(dbNumber);
            var result = database.SetScan(key, pattern: pattern, pageSize: pageSize, cursor: cursor);
            var newCursor = -1L;
            var stoppedEarly = false;
            var resultCursor = result as IScanningCursor;
            foreach (var member in result)
            {
                if (cursor != resultCursor.Cursor)
                {
                    cursor = newCursor = resultCursor.Cursor;
                    if (setItems.Count >= pageSize)
                    {
                        stoppedEarly = true;
                        break;
                    }
                }
                setItems.Add(new SetItem { Value = member });
            }

            return stoppedEarly ? newCursor : -1;
        }
        /// <summary>
        /// The cursor is a zero-based start index. Example: cursor 0 and pageSize 50 ask LRANGE for
        /// indexes 0..49. A full page of 50 returns 50 as the next start. A short page returns -1.
        /// A list whose length is an exact multiple of pageSize needs one more call, which comes
        /// back empty with -1.
        /// </summary>
        public long PageLists(int dbNumber, byte[] key, long cursor, int pageSize, List<ListItem> listItems)
        {
            var database = _redis.GetDatabase(dbNumber);
            var result = database.ListRange(key, cursor, cursor + pageSize - 1);
            for (var i = 0; i < result.Length; i++)
            {
                listItems.Add(new ListItem { Index = cursor + i, Value = result[i] });
            }

            return result.Length == pageSize ? cursor + pageSize : -1;
        }
        /// <summary>
        /// Same batch-aligned paging as PageHKeys, over ZSCAN, keeping each member's score.
        /// </summary>
        public long PageZSet(int dbNumber, byte[] key, long cursor, int pageSize, List<ZSetItem> zSetItems, string pattern = "*", bool loadLonLat = false)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                pattern = "*";
            }
            var database = _redis.GetDatabase(dbNumber);
            var result = database.SortedSetScan(key, pattern: pattern, pageSize: pageSize, cursor: cursor);
            var newCursor = -1L;
            var stoppedEarly = false;
            var resultCursor = result as IScanningCursor;
            foreach (var member in result)
            {
                if (cursor != resultCursor.Cursor)
                {
                    cursor = newCursor = resultCursor.Cursor;
                    if (zSetItems.Count >= pageSize)
                    {
                        stoppedEarly = true;
                        break;
                    }
                }
                zSetItems.Add(new ZSetItem { Score = member.Score, Value = member.Element });
            }
            // Positions are looked up after paging, in one GEOPOS call that covers the whole list.
            if (loadLonLat)
            {
                LoadLonLat(dbNumber, key, zSetItems);
            }
                
            return stoppedEarly ? newCursor : -1;
        }

        public byte[] StringValue(int dbNumber, byte[] key)
        {
            var database = _redis.GetDatabase(dbNumber);
            return database.StringGet(key);
        }

        /// <summary>
        /// Scans one node with SCAN, then fills in each new key's type. With no endpoint given, it
        /// uses the sentinel master or host and port. PageKeysCluster passes a node explicitly.
        /// </summary>
        public long PageKeys(int dbNumber, long cursor, int pageSize, List<RedisKeyModel> outKeys, string searchKey = "*",
            EndPoint endPoint = null)
        {
            // Only the entries this call appends count toward the page limit and get a type. Rows
            // the caller already had are left alone.
            int outKeysStartIndex = outKeys.Count;
            var tmpKeys = new List<RedisKey>();
            IServer server;
            if (endPoint == null)
            {
                if (!string.IsNullOrEmpty(_serviceName))
                {
                    server = _redis.GetServer(MasterEndPoint);
                }
                else
                {
                    server = _redis.GetServer(_host, _port);
                }
            }
            else
            {
                server = _redis.GetServer(endPoint);
            }
            var database = _redis.GetDatabase(dbNumber);
            var result = server.Keys(dbNumber, pattern: searchKey, pageSize: pageSize, cursor: cursor);
            var newCursor = -1L;
            var stoppedEarly = false;
            var resultCursor = result as IScanningCursor;
            foreach (var member in result)
            {
                if (resultCursor != null && cursor != resultCursor.Cursor)
                {
                    cursor = newCursor = resultCursor.Cursor;
                    // Unlike PageHKeys, the limit counts only keys added in this call. The
                    // batch-aligned stop still lets a page run past pageSize by the rest of a SCAN
                    // batch.
                    if (outKeys.Count - outKeysStartIndex >= pageSize)
                    {
                        stoppedEarly = true;
                        break;
                    }
                }
                tmpKeys.Add(member);
                outKeys.Add(new RedisKeyModel { Name = member });
            }

            // TYPE for each key is queued on one batch. Execute sends them together, and WaitAll
            // blocks until every reply is in. This costs one round trip instead of one per key.
            var tasks = new Task<RedisType>[tmpKeys.Count];
            var batch = database.CreateBatch();
            var i = 0;
            foreach (var tmpKey in tmpKeys)
            {
                tasks[i++] = batch.KeyTypeAsync(tmpKey);
            }

            batch.Execute();

            Task.WaitAll(tasks);

            // tasks lines up with the rows appended from outKeysStartIndex on, because both were
            // filled in the same order.
            i = outKeysStartIndex;
            foreach (var task in tasks)
            {
                switch (task.Result)
                {
                    case RedisType.Hash:
                        outKeys[i].Type = "HASH";
                        break;
                    case RedisType.List:
                        outKeys[i].Type = "LIST";
                        break;
                    case RedisType.Set:
                        outKeys[i].Type = "SET";
                        break;
                    case RedisType.String:
                        outKeys[i].Type = "STR";
                        break;
                    case RedisType.SortedSet:
                        outKeys[i].Type = "ZSET";
                        break;
                    case RedisType.Stream:
                        outKeys[i].Type = "STM";
                        break;
                    // RedisType.None, for a key deleted between SCAN and TYPE, lands here, as does
                    // any type without its own label.
                    default:
                        outKeys[i].Type = "UNK";
                        break;
                }
                i++;
            }
            return stoppedEarly ? newCursor : -1;
        }

        /// <summary>
        /// Keeps one SCAN cursor per master. 0 means the node has not been started, and -1 means
        /// its keys are used up. Every node that is not used up adds its own page, so one call can
        /// return about pageSize times the number of masters. The returned dictionary is meant to
        /// be passed back in on the next call.
        /// </summary>
        public Dictionary<EndPoint, long> PageKeysCluster(Dictionary<EndPoint, long> cursors, int pageSize, List<RedisKeyModel> outKeys, string searchKey = "*")
        {
            List<EndPoint> endPoints = MasterEndPoints;
            // Sorting by text keeps EndPointIndex stable from one call to the next, as long as the
            // set of masters does not change.
            endPoints.Sort((p1, p2) => string.Compare(p1.ToString(), p2.ToString(), StringComparison.Ordinal));
            var sb = new StringBuilder();
            foreach (var item in endPoints)
            {
                // Only IP endpoints are written into the log line. Other endpoint types are
                // skipped there, but they are still scanned.
                if(item is IPEndPoint endpoint)
                {
                    sb.Append(endpoint + ",");
                }         
            }
            Log.Info($"Cluster master node address: {sb}");
            // A null dictionary starts every node at cursor 0. Masters that appear later are added
            // at 0 in the loop below.
            if (cursors == null)
            {
                cursors = new Dictionary<EndPoint, long>();
                foreach (var item in endPoints)
                {                    
                    cursors.Add(item, 0);
                }
            }

            foreach (var endPoint in endPoints)
            {
                if (!cursors.ContainsKey(endPoint))
                {
                    cursors.Add(endPoint, 0);
                }
                var cursor = cursors[endPoint];
                if (cursor != -1)
                {
                    int outKeysStartIndex = outKeys.Count;
                    var nextCursor = PageKeys(0, cursor, pageSize, outKeys, searchKey, endPoint);
                    // The rows this node added are tagged with its address and its place in the
                    // sorted list.
                    var endPointIndex = endPoints.IndexOf(endPoint);
                    for (int i = outKeysStartIndex; i < outKeys.Count; i++)
                    {
                        outKeys[i].EndPoint = endPoint.ToString();
                        outKeys[i].EndPointIndex = endPointIndex;
                    }
                    cursors[endPoint] = nextCursor;
                }
            }

            return cursors;
        }

        /// <summary>
        /// Sends one MEMORY USAGE call per key and checks for cancellation before each one. Error
        /// replies are skipped, so the result can be shorter than keys and then no longer lines up
        /// with it by index.
        /// </summary>
        public List<long> KeysSize(int dbNumber, List<RedisKeyModel> keys, BackgroundWorker backgroundWorker)
        {
            var results = new List<long>();
            // The command runs in dbNumber, and the key as a key routes it to its node.
            var database = _redis.GetDatabase(dbNumber);
            foreach (var key in keys)
            {
                if (backgroundWorker.CancellationPending)
                {
                    break;
                }
                var redisResult = database.Execute("MEMORY",new object[] { "USAGE",(RedisKey)key.Name});
                if(redisResult.Type != ResultType.Error)
                {
                    results.Add((long)redisResult);
                }        
            }
            return results;
        }
        /// <summary>
        /// Same per-key loop as KeysSize, but with OBJECT ENCODING. Keys whose reply is an error
        /// are skipped here too.
        /// </summary>
        public List<string> KeysEncoding(int dbNumber, List<RedisKeyModel> keys, BackgroundWorker backgroundWorker)
        {
            var results = new List<string>();
            var database = _redis.GetDatabase(dbNumber);
            foreach (var key in keys)
            {
                if (backgroundWorker.CancellationPending)
                {
                    break;
                }
                var redisResult = database.Execute("OBJECT", new object[] { "ENCODING", (RedisKey)key.Name });
                if (redisResult.Type != ResultType.Error)
                {
                    results.Add((string)redisResult);
                }
            }
            return results;
        }

        /// <summary>
        /// Reports the version of the same server that ServerInfo reads.
        /// </summary>
        public Version Version() 
        {
            IServer server;
            if (!string.IsNullOrEmpty(_serviceName))
            {
                server = _redis.GetServer(MasterEndPoint);
            }
            else
            {
                server = _redis.GetServer(_host, _port);
            }
            return server.Version;
        }

        public void SaveString(int dbNumber, byte[] key, byte[] value)
        {
            var database = _redis.GetDatabase(dbNumber);
            database.StringSet(key, value);
        }

        public void SaveHash(int dbNumber, byte[] key, byte[] hkey, byte[] value)
        {
            var database = _redis.GetDatabase(dbNumber);
            database.HashSet(key, hkey, value);
        }
        
        /// <summary>
        /// Returns false and changes nothing when the new value equals the old one, or when it is
        /// already a member. Otherwise the new member would merge into the existing one and the set
        /// would shrink. SREM and SADD are sent as two separate commands.
        /// </summary>
        public bool ModifySetItem(int dbNumber, byte[] key, byte[] oldValue, byte[] value)
        {

            if (Common.ByteArrayCompare(oldValue, value))
            {
                return false;
            }

            var database = _redis.GetDatabase(dbNumber);
            if (database.SetContains(key, value))
            {
                return false;
            }

            database.SetRemove(key, oldValue);
            database.SetAdd(key, value);
            return true;
        }
        public bool ModifyZSetItem(int dbNumber, byte[] key, byte[] oldValue, byte[] value)
        {
            if (Common.ByteArrayCompare(oldValue, value))
            {
                return false;
            }

            var database = _redis.GetDatabase(dbNumber);
            // The new value is used as a ZSCAN MATCH pattern, and any hit returns false. An empty
            // value skips this check.
            if (value.Length != 0)
            {
                if (database.SortedSetScan(key, value)?.Any() == true)
                {
                    return false;
                }
            }
                // The renamed member keeps the old score, or 0 when the old member had none.
                // Example: "a" with score 5 becomes "b" with score 5.
                var oldScore = database.SortedSetScore(key, oldValue);
                database.SortedSetRemove(key, oldValue);
                database.SortedSetAdd(key, value, oldScore ?? 0);
                return true;
        }
        /// <summary>
        /// LSET. Redis answers an index outside the list with an error, and negative indexes count
        /// from the end.
        /// </summary>
        public void ModifyListItem(int dbNumber, byte[] key, long index, byte[] newValue)
        {
            var database = _redis.GetDatabase(dbNumber);
            
            database.ListSetByIndex(key, index,  newValue);
        }
        /// <summary>
        /// Identical names return before any call. RENAME replaces an existing key with the new
        /// name, and Redis errors when the old key is missing.
        /// </summary>
        public void RenameKey(int dbNumber, byte[] old, byte[] newKey)
        {
            if (Common.ByteArrayCompare(old, newKey))
            {
                return;
            }

            var database = _redis.GetDatabase(dbNumber);
            database.KeyRename(old, newKey);
        }

        /// <summary>
        /// Copies the value across with HGET, HDEL and HSET, sent as three separate commands. A
        /// field already named newHKey is overwritten.
        /// </summary>
        public void RenameHKey(int dbNumber, byte[] key, byte[] old, byte[] newHKey)
        {
            if (Common.ByteArrayCompare(old, newHKey))
            {
                return;
            }

            var database = _redis.GetDatabase(dbNumber);
            var oldValue = database.HashGet(key, old);
            database.HashDelete(key, old);
            database.HashSet(key, newHKey, oldValue);
        }
        /// <summary>
        /// ZADD updates the score of an existing member. It also adds the member when it is
        /// missing.
        /// </summary>
        public void ModifyScore(int dbNumber, byte[] key, byte[] value, double newScore)
        {
            
            var database = _redis.GetDatabase(dbNumber);
            database.SortedSetAdd(key, value, newScore);
        }

        /// <summary>
        /// The DEL commands are queued on one batch and sent by Execute. They are marked
        /// fire-and-forget, so the method returns without waiting for replies and does not see any
        /// errors.
        /// </summary>
        public void DeleteKey(int dbNumber, List<byte[]> keys)
        {
            if (keys.Count <= 0)
            {
                return;
            }

            var database = _redis.GetDatabase(dbNumber);
            var batch = database.CreateBatch();

            foreach (var key in keys)
            {
                // note: **not** awaited
                _ = batch.KeyDeleteAsync(key, CommandFlags.FireAndForget);
            }
            batch.Execute();
        }

        public void DeleteHKey(int dbNumber, byte[] key, byte[] hkey)
        {
            var database = _redis.GetDatabase(dbNumber);
            database.HashDelete(key, hkey);
        }

        public void DeleteSetItem(int dbNumber, byte[] key, byte[] item)
        {
            var database = _redis.GetDatabase(dbNumber);
            database.SetRemove(key, item);
        }
        public void DeleteZSetItem(int dbNumber, byte[] key, byte[] item)
        {
            var database = _redis.GetDatabase(dbNumber);
            database.SortedSetRemove(key, item);
        }
        public void DeleteStreamItem(int dbNumber, byte[] key, byte[] item)
        {
            var database = _redis.GetDatabase(dbNumber);
            database.StreamDelete(key, new RedisValue[] { item });
        }
        /// <summary>
        /// Redis cannot delete a list element by index. The element is first overwritten with a
        /// marker value, and then LREM with its default count of 0 removes every element equal to
        /// the marker.
        /// </summary>
        public void DeleteListItem(int dbNumber, byte[] key, long index)
        {
            var database = _redis.GetDatabase(dbNumber);
            var deleted = new RedisValue("--+--utfuiqrhucadfijadf--+--");
            database.ListSetByIndex(key, index, deleted);
            database.ListRemove(key, deleted);
        }

        public void AddNewString(int dbNumber, byte[] key, string value = "New Item")
        {
            var database = _redis.GetDatabase(dbNumber);
            database.StringSet(key, value);
        }

        public void AddNewHash(int dbNumber, byte[] key, byte[] hkey, byte[] value)
        {
            var database = _redis.GetDatabase(dbNumber);
            database.HashSet(key, hkey, value);
        }

        /// <summary>
        /// A null value gets two placeholder fields. A null, empty or "*" ID lets the server choose
        /// the ID. Any other ID is sent as given, and Redis requires it to be greater than the
        /// stream's last ID. Returns the ID the entry was stored under.
        /// </summary>
        public byte[] AddNewStreamItem(int dbNumber, byte[] key, string? id, Dictionary<string, object>? value)
        {
            if (value == null)
            {
                value = new Dictionary<string, object>();
                value.Add("field1", "value1");
                value.Add("field2", "value2");
            }
            var values = new NameValueEntry[value.Count];
            var index = 0;
            foreach (KeyValuePair<string, object> kvp in value)
            {
                values[index] = new NameValueEntry(kvp.Key,kvp.Value.ToString()); 
                index++;
            }
            var database = _redis.GetDatabase(dbNumber);
            if (string.IsNullOrEmpty(id) || id.Equals("*"))
            {
                return database.StreamAdd(key, values);
            }
            else
            {
                return database.StreamAdd(key, values, id);
            }
        }
        /// <summary>
        /// Returns false when the member was already in the set.
        /// </summary>
        public bool AddNewSetItem(int dbNumber, byte[] key, byte[] setItem)
        {
            var database = _redis.GetDatabase(dbNumber);
            return database.SetAdd(key, setItem);
        }
        public bool AddNewZSetItem(int dbNumber, byte[] key, byte[] setItem, double score)
        {
            var database = _redis.GetDatabase(dbNumber);
            return database.SortedSetAdd(key, setItem, score);
        }

        /// <summary>
        /// left pushes onto the head with LPUSH. Otherwise the item is appended at the tail with
        /// RPUSH.
        /// </summary>
        public void AddNewListItem(int dbNumber, byte[] key, byte[] item, bool left = true)
        {
            var database = _redis.GetDatabase(dbNumber);
            if (left)
            {
                database.ListLeftPush(key, item);
            }
            else
            {
                database.ListRightPush(key, item);
            }
        }

        /// <summary>
        /// LPUSH creates the list if it does not exist yet. On an existing list it adds one more
        /// element at the head.
        /// </summary>
        public void AddNewList(int dbNumber, byte[] key, string value = "New Item")
        {
            var database = _redis.GetDatabase(dbNumber);
            database.ListLeftPush(key, value);
        }
        public void AddNewSet(int dbNumber, byte[] key, string value = "New Item")
        {
            var database = _redis.GetDatabase(dbNumber);
            database.SetAdd(key, value);
        }
        public void AddNewZSet(int dbNumber, byte[] key, string value = "New Item")
        {
            var database = _redis.GetDatabase(dbNumber);
            database.SortedSetAdd(key, value, 0);
        }

        /// <summary>
        /// Pages like PageKeys, with the search text used as the SCAN MATCH pattern.
        /// </summary>
        public long SearchPageKeys(int dbNumber, long cursor, int pageSize, List<RedisKeyModel> outKeys, string searchText)
        {
            return PageKeys(dbNumber, cursor, pageSize, outKeys, searchText);
        }

        public Dictionary<EndPoint, long> SearchPageKeysCluster(Dictionary<EndPoint, long> cursors, int pageSize, List<RedisKeyModel> outKeys, string searchText)
        {
            return PageKeysCluster(cursors, pageSize, outKeys, searchText);
        }

        /// <summary>
        /// Splits a console line into a command and arguments, then runs it on the same server
        /// ServerInfo uses. Unbalanced quotes, a purely numeric command and any exception each come
        /// back as an error result instead of throwing. A null, empty or all-space line returns
        /// null.
        /// </summary>
        public RedisResult Execute(string command)
        {
            if (!string.IsNullOrEmpty(command))
            {
                var server = !string.IsNullOrEmpty(_serviceName)
                    ? _redis.GetServer(MasterEndPoint)
                    : _redis.GetServer(_host, _port);

                command = command.Trim();
                List<string> tokens = new List<string>();
                int singleQuoteCount = 0;
                int doubleQuoteCount = 0;
                int start = 0;
                int end = 0;
                // A quoted token is kept with its quotes, because start is moved onto the opening
                // quote. Example: `set "a b" c` gives set, "a b" and c. The space inside the
                // quotes is skipped while the double-quote count is odd, and the quotes are
                // stripped later.
                for (; end < command.Length; end++)
                {
                    //DoubleQuote handled first
                    if (command[end] == '"')
                    {
                        if (singleQuoteCount % 2 == 0)
                        {
                            doubleQuoteCount++;
                            if (doubleQuoteCount % 2 == 0)
                            {
                                tokens.Add(command.Substring(start, end - start + 1));
                            }
                            // An opening quote sets start to itself. A closing quote has already
                            // saved the whole quoted span, and start then points at that quote for
                            // the skip loop.
                            start = end;
                        }
                    }
                    else if (command[end] == '\'')
                    {
                        if (doubleQuoteCount % 2 == 0)
                        {
                            singleQuoteCount++;
                            if (singleQuoteCount % 2 == 0)
                            {
                                tokens.Add(command.Substring(start, end - start + 1));
                            }
                            start = end;
                        }
                    }
                    else if (command[end] == ' ' || end == command.Length - 1)
                    {
                        // A space outside any quotes, or the last character, ends a bare token.
                        if (singleQuoteCount % 2 == 0 && doubleQuoteCount % 2 == 0)
                        {
                            // Moves past spaces and the closing quote of the token just saved. end
                            // - start then goes negative for runs of spaces, which stops empty
                            // tokens.
                            while (start < command.Length && (command[start] == ' ' || command[start] is '"' or '\''))
                            {
                                start++;
                            }
                            // At the last character the token includes it. At a space the token
                            // ends just before it.
                            if (end - start >= 0 && command[start] != ' ')
                            {
                                if (end == command.Length - 1)
                                {
                                    tokens.Add(command.Substring(start, end - start + 1));
                                }
                                else
                                {
                                    tokens.Add(command.Substring(start, end - start));
                                }
                                start = end;
                            }
                        }
                    }
                }

                // An odd count means a quote was never closed.
                if (singleQuoteCount % 2 != 0 || doubleQuoteCount % 2 != 0)
                {
                    return RedisResult.Create("ERR grammatical error", ResultType.Error);
                }

                // Matching quotes are removed from each argument. The command name itself is left
                // unchanged.
                if (tokens.Count > 0)
                {
                    var args = new string[tokens.Count - 1];
                    var cmd = tokens[0];
                    for (var i = 1; i < tokens.Count; i++)
                    {
                        if (tokens[i].StartsWith("\"") && tokens[i].EndsWith("\""))
                        {
                            args[i - 1] = tokens[i].Substring(1, tokens[i].Length - 2);
                        }
                        else if (tokens[i].StartsWith("'") && tokens[i].EndsWith("'"))
                        {
                            args[i - 1] = tokens[i].Substring(1, tokens[i].Length - 2);
                        }
                        else
                        {
                            args[i - 1] = tokens[i];
                        }
                    }

                    try
                    {
                        // A purely numeric command name is refused without being sent to the
                        // server.
                        if (long.TryParse(cmd, out _))
                        {
                            return RedisResult.Create("ERR unknown command '" + cmd + "'", ResultType.Error);
                        }
                        return server.Execute(cmd, args);
                    }
                    catch (Exception ex)
                    {
                        // Server errors and connection failures are logged and come back as error
                        // results instead of exceptions.
                        Log.Error("执行控制台命令失败！", ex);
                        return RedisResult.Create(ex.Message, ResultType.Error);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Empty key or argument arrays are passed as null. The second connection is opened before
        /// the script starts, because once it runs, the server answers new connections with BUSY.
        /// </summary>
        public RedisResult Eval(int dbNumber, string luaScript, string[] keys, string[] args)
        {
            var database = _redis.GetDatabase(dbNumber);
            RedisKey[] rKeys = null;
            if (keys != null && keys.Length > 0)
            {
                rKeys = new RedisKey[keys.Length];
                for (var i = 0; i < keys.Length; i++)
                {
                    rKeys[i] = keys[i];
                }
            }

            RedisValue[] rArgs = null;
            if (args != null && args.Length > 0)
            {
                rArgs = new RedisValue[args.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    rArgs[i] = args[i];
                }
            }
            OpenKillConnection();
            return database.ScriptEvaluate(luaScript, rKeys, rArgs);
        }
        public RedisResult ScriptFlush()
        {
            return Execute("script flush");
        }
        /// <summary>
        /// Once a script has run, the kill goes on the connection of its own opened for it: the shared
        /// connection waits for the running script, so Redis would read a kill sent on it only after
        /// the script ends.
        /// </summary>
        public RedisResult ScriptKill()
        {
            // The kill connection has exactly one endpoint, the one OpenKillConnection added, so
            // index 0 is that server.
            return _killRedis == null
                ? Execute("script kill")
                : _killRedis.GetServer(_killRedis.GetEndPoints()[0]).Execute("script", "kill");
        }

        /// <summary>
        /// Opens, before a script runs, a second connection to the server that Execute reaches. It
        /// can't be opened once the script runs: Redis then answers a new connection with BUSY.
        /// </summary>
        private void OpenKillConnection()
        {
            if (_killRedis == null)
            {
                // Works on a clone so the shared options stay unchanged.
                var config = _config.Clone();
                // The service name is cleared and the endpoints are replaced, so this connection
                // goes straight to the one server instead of through sentinel discovery.
                config.ServiceName = null;
                config.EndPoints.Clear();
                config.EndPoints.Add(!string.IsNullOrEmpty(_serviceName) ? MasterEndPoint : _redis.GetServer(_host, _port).EndPoint);
                _killRedis = ConnectionMultiplexer.Connect(config);
            }
        }

        public RedisResult ScriptExists(string hash)
        {
            return Execute("script exists " + hash);
        }
        /// <summary>
        /// SCRIPT LOAD goes to the same server ServerInfo uses. The SHA1 hash it returns is given
        /// back as a string.
        /// </summary>
        public string ScriptLoad(int dbNumber, string luaScript)
        {
            var server = !string.IsNullOrEmpty(_serviceName)
                        ? _redis.GetServer(MasterEndPoint)
                        : _redis.GetServer(_host, _port);
            var script = LuaScript.Prepare(luaScript);
            var loadedScript = script.Load(server);
            return Common.ToHexString(loadedScript.Hash);
        }
        public RedisResult Evalsha(int dbNumber, string hash, string[] keys, string[] args)
        {
            var database = _redis.GetDatabase(dbNumber);
            RedisKey[] rKeys = null;
            if (keys != null && keys.Length > 0)
            {
                rKeys = new RedisKey[keys.Length];
                for (var i = 0; i < keys.Length; i++)
                {
                    rKeys[i] = keys[i];
                }
            }

            RedisValue[] rArgs = null;
            if (args != null && args.Length > 0)
            {
                rArgs = new RedisValue[args.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    rArgs[i] = args[i];
                }
            }
            OpenKillConnection();
            // The byte[] overload takes the 20 raw bytes of the SHA1 that the hex text spells, and
            // runs it as EVALSHA.
            return database.ScriptEvaluate(Convert.FromHexString(hash.Trim()), rKeys, rArgs);
        }

        /// <summary>
        /// A ttl of 0 or more sets EXPIRE in seconds, and 0 makes Redis drop the key at once. -1 or
        /// anything lower removes the expiry with PERSIST.
        /// </summary>
        public void SetTtl(int dbNumber, byte[] key, long ttl)
        {
            var database = _redis.GetDatabase(dbNumber);
            if (ttl > -1)
            {
                database.KeyExpire(key, TimeSpan.FromSeconds(ttl));
            }
            else
            {
                database.KeyPersist(key);
            }
        }
        public void Publish(string channel,string message)
        {
            var redisSub = _redis.GetSubscriber();
            redisSub.Publish(channel, message);
         }
        /// <summary>
        /// Blocks the calling worker thread until cancellation. Each message received on the
        /// channel is passed to ReportProgress.
        /// </summary>
        public void Subscribe(string channel, BackgroundWorker backgroundWorker)
        {
            var redisSub = _redis.GetSubscriber();
            var queue = redisSub.Subscribe(channel);
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            while (true)
            {
                if (backgroundWorker.CancellationPending)
                {
                    cts.Cancel();
                    // UnsubscribeAll drops every subscription on this connection, not only this
                    // channel's.
                    redisSub.UnsubscribeAll();
                    return;
                }

                // The read is polled every 500 ms instead of awaited, so cancellation is noticed
                // within about half a second.
                var task = queue.ReadAsync(token).AsTask();
                while (!task.IsCompleted)
                {
                    if (backgroundWorker.CancellationPending)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }
                // An unfinished read means the wait loop stopped for cancellation. The next pass
                // of the outer loop then cancels the token and returns.
                if (!task.IsCompleted)
                {
                    continue;
                }
                var channelMessage = task.Result;
                // The time stamp is the local time the message was taken from the queue.
                var messageModel = new MessageModel
                {
                    Channel = channelMessage.Channel,
                    DateTime = DateTime.Now,
                    Value = channelMessage.Message
                };
                // The percentage is always 1. The message travels in the progress report's user
                // state.
                backgroundWorker.ReportProgress(1, messageModel);
            }
        }
    }
}
