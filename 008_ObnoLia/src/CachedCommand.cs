namespace ObnoLia
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// A named command as the metabase defined it for one user: where and how it runs, its
    /// parameters, limits, column mapping and result cache. UpdateRequest prepares a request to run
    /// it; AddToCache keeps the outcome when the command is cached.
    /// </summary>
    internal class CachedCommand
    {
        public ulong m_Credits;
        public string m_User;
        public string m_Id;
        public string m_ProviderName;
        public IDbProvider m_Provider;
        public string m_Connection;
        public Dictionary<string, string> m_UserKeys;
        public Dictionary<string, ColumnMap> m_ColumnMapping;
        public string m_Text;
        public CommandType m_Type;
        public CachedParameter[] m_Parameters;
        public bool m_Output, m_Audit, m_Stat, m_Impersonate;
        public int m_MinLifetime, m_MaxLifetime, m_MinAccessTimeout, m_MaxAccessTimeout, m_MinTimeout, m_MaxTimeout;
        public int m_MinRecordsPerCall, m_MaxRecordsPerCall, m_MaxRecords, m_MinReaderTimeout, m_MaxReaderTimeout, m_StartRecord;
        /// <summary>
        /// Null means "cache when m_CacheLifetime &gt; 0". An explicit true caches even with
        /// lifetime 0, keeping results until cleared.
        /// </summary>
        public bool? m_Cache;
        public bool m_CacheInMemory;
        public int m_CacheLifetime, m_MaxCachedResults, m_MaxCachedRows;
        public string[] m_Triggers;
        public volatile bool m_IsTrigger;
        /// <summary>
        /// Many requests share one command, so these counters are only changed through Interlocked.
        /// </summary>
        public int m_Count, m_CacheHits, m_Errors;

        /// <summary>
        /// Times are in milliseconds, the cache lifetime in seconds (0: until the cache is cleared).
        /// userKeys maps the names a client may pass ("usr = User Id") to connection string keys.
        /// </summary>
        public CachedCommand(ulong credits, string user, string id, string provider, string connection, string userKeys, string mapping, string text, CommandType type,
            CachedParameter[] parameters, bool output, bool audit, bool stat, bool impersonate,
            int minLifetime, int maxLifetime, int minAccessTimeout, int maxAccessTimeout, int minTimeout, int maxTimeout,
            int minRecordsPerCall, int maxRecordsPerCall, int maxRecords, int minReaderTimeout, int maxReaderTimeout, int startRecord,
            bool? cache, bool cacheInMemory, int cacheLifetime, int maxCachedResults, int maxCachedRows, string cacheTriggers)
        {
            m_Credits = credits;
            m_User = user;
            m_Id = id;
            m_ProviderName = provider;
            m_Connection = connection;
            // The user keys are parsed once and looked up case-insensitively. With none given,
            // m_UserKeys stays null and clients can override nothing.
            if (!String.IsNullOrEmpty(userKeys))
            {
                m_UserKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                ParsePairs(userKeys, m_UserKeys);
            }
            // A mapping with no columns is kept as null, so a null check is all callers need.
            if (!String.IsNullOrEmpty(mapping) && (m_ColumnMapping = ColumnMap.GetMappedColumns(mapping)).Count == 0)
                m_ColumnMapping = null;
            m_Text = text;
            m_Type = type;
            m_Parameters = parameters;
            m_Output = output;
            m_Audit = audit;
            m_Stat = stat;
            m_Impersonate = impersonate;
            m_MinLifetime = minLifetime;
            m_MaxLifetime = maxLifetime;
            m_MinAccessTimeout = minAccessTimeout;
            m_MaxAccessTimeout = maxAccessTimeout;
            m_MinTimeout = minTimeout;
            m_MaxTimeout = maxTimeout;
            m_MinRecordsPerCall = minRecordsPerCall;
            m_MaxRecordsPerCall = maxRecordsPerCall;
            m_MaxRecords = maxRecords;
            m_MinReaderTimeout = minReaderTimeout;
            m_MaxReaderTimeout = maxReaderTimeout;
            m_StartRecord = startRecord;
            m_Cache = cache;
            m_CacheInMemory = cacheInMemory;
            m_CacheLifetime = cacheLifetime;
            m_MaxCachedResults = maxCachedResults;
            m_MaxCachedRows = maxCachedRows;
            // The triggers are split on ';' or ','. "a; b,,c" gives "a", "b", "c". "a; ;b" keeps
            // an empty "" because trimming runs after empty entries are dropped.
            if (!String.IsNullOrEmpty(cacheTriggers))
                m_Triggers = Array.ConvertAll(cacheTriggers.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries), s => s.Trim());
        }

        private static void ParsePairs(string text, Dictionary<string, string> pairs)
        {
            StringBuilder buffer = new StringBuilder();
            string key, value;
            bool quoted;
            // The loop ends when GetKeyValuePair returns a negative index. Pairs with an empty key
            // are skipped, and a repeated key keeps its last value.
            for (int index = 0; index >= 0 && index < text.Length; )
                if ((index = DbParse.GetKeyValuePair(text, index, buffer, false, out key, out value, out quoted)) >= 0 && !String.IsNullOrEmpty(key))
                    pairs[key] = value;
        }

        private static int Limit(int min, int max, int value)
        {
            // When min exceeds max, min wins. Limit(10, 100, 500) is 100, and Limit(10, 100, 0) is
            // 10.
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Unset or unknown names give false, which leaves the metabase's own system names
        /// (cache, reset, switch, stat, info) to the caller.
        /// </summary>
        public bool GetSystemValue(string system, DbRequest request, out object value)
        {
            switch (system)
            {
                case "user": value = request.m_User; return true;
                case "roles": value = DbCache.GetRoles(request.m_User); return true;
                case "credits": value = m_Credits; return true;
                case "request": value = request.m_Id; return true;
                case "records": value = request.m_RecordsAffected; return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Sets the request's limits, connection, command and parameters, and finds a cached result
        /// for the same inputs. Returns the audited input parameters, or null.
        /// </summary>
        public StringBuilder UpdateRequest(DbRequest request, ref CachedResult cachedResult, ref Exception error)
        {
            // This counts every call, including ones that fail below.
            Interlocked.Increment(ref m_Count);
            // The provider is resolved once and kept. On failure m_Provider stays null, so the
            // next call tries again.
            if (m_Provider == null && (m_Provider = DbCache.GetProvider(m_ProviderName)) == null)
            {
                error = new Exception("Unable to find the requested .NET Framework Data Provider. It may not be installed.");
                request.m_Canceled = true;
                return null;
            }
            request.m_Provider = m_Provider;
            MetaCommand command = request.m_Command;

            // The command's limits narrow the service's ones.
            request.m_Lifetime = Limit(m_MinLifetime, m_MaxLifetime, request.m_Lifetime);
            request.m_AccessTimeout = Limit(m_MinAccessTimeout, m_MaxAccessTimeout, request.m_AccessTimeout);
            request.m_Timeout = Limit(m_MinTimeout, m_MaxTimeout, request.m_Timeout);
            // The reader and record limits take the narrower of the service's and the command's
            // ranges, applied to the client's values.
            request.m_ReaderTimeout = DbParse.GetLimits(Math.Max(DbCache.m_MinReaderTimeout, m_MinReaderTimeout), Math.Min(DbCache.m_MaxReaderTimeout, m_MaxReaderTimeout), command.ReaderTimeout);
            request.m_MaxRecordsPerCall = DbParse.GetLimits(Math.Max(DbCache.m_MinRecords, m_MinRecordsPerCall), Math.Min(DbCache.m_MaxRecordsPerCall, m_MaxRecordsPerCall), command.MaxRecordsPerCall);
            request.m_MaxRecords = DbParse.GetLimits(-1, Math.Min(DbCache.m_MaxRecords, m_MaxRecords), command.MaxRecords);

            // A connection already on the request is kept as it is.
            if (request.m_DbConnection == null)
            {
                string connection = m_Connection;
                // A named request carries the client's key/value pairs in its connection's
                // Provider; only the keys the data source lets users override are applied.
                string keys = request.m_Connection == null ? null : request.m_Connection.Provider;
                if (m_UserKeys != null && !String.IsNullOrEmpty(keys))
                {
                    Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    ParsePairs(keys, pairs);
                    // Example: with m_UserKeys {"usr" -> "User Id"} and client keys
                    // "usr=bob;pwd=x", only User Id=bob is set. "pwd" is ignored.
                    DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                    builder.ConnectionString = connection;
                    string name;
                    foreach (KeyValuePair<string, string> pair in pairs)
                        if (m_UserKeys.TryGetValue(pair.Key, out name))
                            builder[name] = pair.Value;
                    connection = builder.ConnectionString;
                }
                request.m_DbConnection = m_Provider.CreateConnection();
                request.m_DbConnection.ConnectionString = connection;
            }
            // A login's name carries no command text: the connection is only opened (Explorer's test).
            IDbCommand dbCommand = request.m_DbCommand = String.IsNullOrEmpty(m_Text) ? null : m_Provider.CreateCommand();
            if (dbCommand != null)
            {
                dbCommand.Connection = request.m_DbConnection;
                dbCommand.CommandText = m_Text;
                dbCommand.CommandType = m_Type;
            }

            StringBuilder input = null;
            List<object> values = new List<object>();
            if (m_Parameters != null)
                foreach (CachedParameter parameter in m_Parameters)
                {
                    ParameterDirection direction = parameter.Direction;
                    // Only Input and InputOutput parameters take a value from the request. Other
                    // directions keep the metabase value.
                    bool isInput = direction == ParameterDirection.Input || direction == ParameterDirection.InputOutput;
                    object value = parameter.Value;
                    // For a system parameter the metabase value holds the system name. An unknown
                    // name gives null.
                    if (isInput && parameter.System == true)
                        GetSystemValue(value == null ? null : value.ToString(), request, out value);
                    else if (isInput && parameter.System == null && parameter.Access && command.Parameters != null)
                        foreach (MetaParameter item in command.Parameters)
                            if (item != null && item.Name == parameter.ParameterName)
                            {
                                // The client value goes to the first parameter whose name matches
                                // exactly. Null and DBNull are passed on unconverted. With no
                                // match, the metabase default stays.
                                if ((value = item.Value) != null && !(value is DBNull))
                                    DbParse.ConvertValue(parameter.DbType, ref value);
                                break;
                            }
                    // Every input value, named or not, joins m_Input in parameter order. That
                    // array is the cache key matched below.
                    if (isInput)
                        values.Add(value);
                    // Unnamed parameters take part in the cache key but are never sent to the
                    // database.
                    if (String.IsNullOrEmpty(parameter.Name))
                        continue;
                    IDbDataParameter p = m_Provider.CreateParameter(parameter.DbType, value ?? DBNull.Value);
                    // A parameter the provider cannot create is neither sent nor audited.
                    if (p == null)
                        continue;
                    p.ParameterName = parameter.Name;
                    p.Direction = direction;
                    // A zero or negative size, scale or precision leaves the provider's default.
                    if (parameter.Size > 0)
                        p.Size = parameter.Size;
                    if (parameter.Scale > 0)
                        p.Scale = parameter.Scale;
                    if (parameter.Precision > 0)
                        p.Precision = parameter.Precision;
                    dbCommand.Parameters.Add(p);
                    if (isInput && parameter.Audit)
                        DbLog.AddParameter(input ?? (input = new StringBuilder()), parameter, p, value, true);
                }
            request.m_Input = values.ToArray();

            request.m_NeedCached = false;
            // The ?? binds looser than >, so this reads m_Cache ?? (m_CacheLifetime > 0).
            if (m_Cache ?? m_CacheLifetime > 0)
            {
                List<CachedResult> results = DbCache.GetResults(m_Id, m_MaxCachedResults);
                // The search runs from the end of the list and stops at the first match. A
                // lifetime of 0 or less never expires; with 60, a result 61 s old is passed over.
                lock (results)
                    for (int i = results.Count - 1; i >= 0 && cachedResult == null; i--)
                    {
                        CachedResult result = results[i];
                        if (result.Operation == command.Operation && result.StartRecord == command.StartRecord && result.MaxRecords == command.MaxRecords && result.Match(request.m_Input) &&
                            (m_CacheLifetime <= 0 || (DateTime.Now - result.Date).TotalSeconds < m_CacheLifetime))
                            cachedResult = result.FileName == null ? result : Load(result);
                    }
                // On a miss, m_NeedCached asks AddToCache to store this run's outcome.
                if (cachedResult != null)
                    Interlocked.Increment(ref m_CacheHits);
                else
                    request.m_NeedCached = true;
            }
            return input;
        }

        private static CachedResult Load(CachedResult result)
        {
            DataSet dataSet = null;
            string resultSet = null;
            // An ExecuteQuery result is stored as text, and any other as DataSet XML. An empty
            // file means there was no DataSet.
            if (result.Operation == DbOperation.ExecuteQuery)
                resultSet = File.ReadAllText(result.FileName);
            else if (new FileInfo(result.FileName).Length > 0)
                (dataSet = new DataSet()).ReadXml(result.FileName, XmlReadMode.ReadSchema);
            return new CachedResult(result.Date, result.Operation, result.StartRecord, result.MaxRecords, result.FileName, result.Input, result.Output, dataSet, resultSet, result.Value);
        }

        /// <summary>
        /// Keeps a finished request's outcome: for readers the rows gathered over all its calls.
        /// Results with errors, canceled ones, and ones over the row limit are not kept.
        /// </summary>
        public void AddToCache(DbRequest request, DbResult packet)
        {
            // This is cleared first so an outcome that is not kept is not offered again.
            request.m_NeedCached = false;
            if (packet.Exception != null || (packet.State & DbState.Canceled) == DbState.Canceled)
                return;
            MetaCommand command = request.m_Command;
            DataSet dataSet = packet.DataSet;
            string resultSet = packet.ResultSet;
            object value = packet.Value;
            int rows = dataSet != null && dataSet.Tables.Count > 0 ? dataSet.Tables[0].Rows.Count : 0;
            // Reader results keep the rows gathered in m_CachedTable over all calls, and the value
            // becomes the total records affected.
            if (command.Operation == DbOperation.ExecuteReader || command.Operation == DbOperation.ExecuteReaderWithFillSchema)
            {
                dataSet = null;
                if (request.m_CachedTable != null)
                    (dataSet = new DataSet()).Tables.Add(request.m_CachedTable.Copy());
                value = rows = request.m_RecordsAffected;
            }
            else if (command.Operation == DbOperation.ExecuteQuery)
            {
                resultSet = request.m_CachedResultSet;
                value = rows = request.m_RecordsAffected;
            }
            // A limit of 0 means no row limit. With 1000, a result of 1001 rows is not kept.
            if (m_MaxCachedRows > 0 && rows > m_MaxCachedRows)
                return;
            string fileName = null;
            if (!m_CacheInMemory)
            {
                // GetTempFileName creates an empty file. A result with neither a DataSet nor text
                // leaves it empty, and Load reads that as no DataSet.
                fileName = Path.GetTempFileName();
                if (dataSet != null)
                    dataSet.WriteXml(fileName, XmlWriteMode.WriteSchema);
                else if (resultSet != null)
                    File.WriteAllText(fileName, resultSet);
                // A file-backed entry holds only its file name, and Load rebuilds the data on each
                // hit.
                dataSet = null;
                resultSet = null;
            }
            DbCache.AddResult(m_Id, new CachedResult(DateTime.Now, command.Operation, command.StartRecord, command.MaxRecords, fileName, request.m_Input, packet.Parameters, dataSet, resultSet, value), m_MaxCachedResults);
        }

        /// <summary>
        /// Drops the command's cached results, as a trigger command does when it runs.
        /// </summary>
        public void ClearCache()
        {
            List<CachedResult> results = DbCache.GetResults(m_Id, m_MaxCachedResults);
            // The files are deleted under the list's lock before the list is dropped. File.Delete
            // does not throw for a file that is already gone.
            lock (results)
                foreach (CachedResult result in results)
                    if (result.FileName != null)
                        File.Delete(result.FileName);
            DbCache.ClearResults(m_Id);
        }
    }
}
