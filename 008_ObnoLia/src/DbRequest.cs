/*
 * Runs one database request: either a provider connection and command supplied directly, or a
 * named command resolved through access checks, per-user credits and a metabase lookup cached in
 * DbCache. Execute prepares the command, opens the connection (optionally impersonating the
 * caller), manages a transaction that may span several commands, and runs it. An open reader is
 * paged by Read into a DataTable or XML text under record, per-call and time budgets.
 * GetParameters and GetCursor turn output parameters into result data. Finalize sets the packet
 * state, may remove the request from DbCache, and calls Close.
 */
using System;
using System.Data;
using System.Text;
using System.Data.Common;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.ServiceModel;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.Web;

namespace ObnoLia
{
    /// <summary>
    /// One instance can run several commands in turn on the same connection. SetCommand and Close
    /// keep that connection alive while a transaction is open, and the request stays registered in
    /// DbCache until Finalize or a helper path removes it.
    /// </summary>
    internal class DbRequest
    {
        /* --- Fields --- */

        private static object m_SyncRoot = new object();
        /// <summary>
        /// Shared by all instances and advanced with Interlocked.Increment in the constructor, so
        /// each request gets a distinct id, starting at 1.
        /// </summary>
        private static long m_RequestId = 0L;
        /// <summary>
        /// Per-instance lock held by Execute, Read, CheckAccess and Close. Close then also locks
        /// the instance itself. Cancel locks only the instance, so a cancel can reach the provider
        /// while Execute or Read still holds this lock.
        /// </summary>
        private object m_SyncExecute;

        /// <summary>
        /// Distinct id from the shared counter; it is written into every DbResult built by Execute
        /// and Read and into each log entry.
        /// </summary>
        public long m_Id;
        /// <summary>
        /// Tick counts here are stored as Environment.TickCount &amp; Int32.MaxValue, so they stay
        /// non-negative and wrap from Int32.MaxValue back to 0. Volatile, so reads from other
        /// threads see the latest value.
        /// </summary>
        public volatile int m_Created;
        public volatile int m_Executed;
        public volatile int m_Accessed;
        /// <summary>
        /// Lifetime and access timeout are the connection's values multiplied by 1000 and then
        /// passed through DbParse.GetLimits in the constructor.
        /// </summary>
        public volatile int m_Lifetime;
        /// <summary>
        /// The command's Timeout multiplied by 1000. Execute divides it by 1000 into
        /// IDbCommand.CommandTimeout, and only when it is at least 1000.
        /// </summary>
        public volatile int m_Timeout;
        public volatile int m_AccessTimeout;
        /// <summary>
        /// Budget for one Read call, compared with the tick-count span since row loading began. For
        /// direct non-meta commands, Initialize sets it.
        /// </summary>
        public int m_ReaderTimeout;
        /// <summary>
        /// Remaining row budget for the whole command. Read decrements it per row for non-meta
        /// requests and fetches rows only while it is positive, unless the request is meta. A value
        /// of -2 turns off column mapping and yields columns without rows, and TruncateTable
        /// empties a table for any negative value.
        /// </summary>
        public int m_MaxRecords;
        /// <summary>
        /// Rows one Read call may return before it stops. When this limit is reached, the reader
        /// stays open for the next call.
        /// </summary>
        public int m_MaxRecordsPerCall;
        /// <summary>
        /// Counts every Log call on this request, whatever the entry type.
        /// </summary>
        public volatile int m_Errors;
        /// <summary>
        /// m_RecordsAffected sums rows over all Read calls of the current command.
        /// m_CallRecordsAffected holds the rows produced by the latest call, and m_ColumnsAffected
        /// the column count of the latest result.
        /// </summary>
        internal int m_RecordsAffected, m_CallRecordsAffected, m_ColumnsAffected;
        /// <summary>
        /// Empty for meta requests, otherwise DbCache.User. Initialize and CheckAccess use it to
        /// key cached commands and access decisions as "user@request".
        /// </summary>
        public string m_User;
        public MetaConnection m_Connection;
        public MetaCommand m_Command;
        /// <summary>
        /// When m_NeedCached is set, Read appends each page to m_CachedTable or m_CachedResultSet,
        /// and Finalize hands the request to CachedCommand.AddToCache once the result closes.
        /// m_Meta marks internal metabase calls, which skip the direct-access check, the
        /// performance counters and the row budgets.
        /// </summary>
        public bool m_NeedCached, m_Meta;
        /// <summary>
        /// Set by Cancel, by preparation failures and by the exception handlers. Close resets it,
        /// so it describes only the current command.
        /// </summary>
        public volatile bool m_Canceled;
        public volatile bool m_Executing;
        /// <summary>
        /// Reset to true at the start of Execute and Read. Cancel(false) clears it, which makes
        /// Finalize drop DataSet and ResultSet from the packet.
        /// </summary>
        private bool m_ReturnData;

        /// <summary>
        /// Provider objects owned by this request. For direct requests Initialize creates the
        /// connection and command; Execute opens the connection and begins the transaction; Close
        /// disposes them.
        /// </summary>
        public IDbProvider m_Provider;
        public IDbConnection m_DbConnection;
        public IDbCommand m_DbCommand;
        public IDbTransaction m_DbTransaction;
        private IDataReader m_DbReader;

        /// <summary>
        /// Definition found through the command cache or the metabase. It is null for direct
        /// requests and is reset at the start of each Execute.
        /// </summary>
        private CachedCommand m_CachedCommand;
        public object[] m_Input;
        /// <summary>
        /// Pages collected across Read calls while m_NeedCached is set. Both are cleared at the
        /// start of each Execute.
        /// </summary>
        public DataTable m_CachedTable;
        public string m_CachedResultSet;

        /* --- Constructors --- */



        #region Constructors

        /// <summary>
        /// Constructs a new instance of the DbRequest class.
        /// </summary>
        /// <param name="meta"></param>
        /// <param name="connection"></param>
        public DbRequest(bool meta, MetaConnection connection)
        {
            // Meta requests run with an empty user name instead of the current DbCache user.
            m_Meta = meta;

            // Lock object
            m_SyncExecute = new Object();

            // Set user name
            m_User = meta ? String.Empty : DbCache.User;

            // Generate request Id
            m_Id = Interlocked.Increment(ref m_RequestId);

            // Set request timings
            if ((m_Connection = connection) != null)
            {
                // The connection's values are multiplied by 1000 and passed through
                // DbParse.GetLimits with DbCache's minimum and maximum. For example, a Lifetime of
                // 60 enters that call as 60000.
                m_Lifetime = DbParse.GetLimits(DbCache.m_MinRequestLifetime, DbCache.m_MaxRequestLifetime, m_Connection.Lifetime * 1000);
                m_AccessTimeout = DbParse.GetLimits(DbCache.m_MinRequestAccessTimeout, DbCache.m_MaxRequestAccessTimeout, m_Connection.AccessTimeout * 1000);
            }
            else
            {
                // Without a connection, the configured maximums are used as they stand.
                m_Lifetime = DbCache.m_MaxRequestLifetime;
                m_AccessTimeout = DbCache.m_MaxRequestAccessTimeout;
            }
            // Starts at the maximum; SetCommand replaces it with the command's own timeout on each
            // Execute.
            m_Timeout = DbCache.m_MaxRequestTimeout;

            // Fill request timings
            m_Created = m_Accessed = Environment.TickCount & Int32.MaxValue;
            // Each request is handed to DbCache.AddRequest as soon as it exists. The matching
            // DbCache.RemoveRequest calls are in GetCredits, Initialize, CheckAccess and Finalize.
            DbCache.AddRequest(this);
        }

        #endregion


        /* --- Private functions --- */


        #region Private functions

        /// <summary>
        /// Sets the command to be executed.
        /// </summary>
        /// <param name="command"></param>
        private void SetCommand(MetaCommand command)
        {
            // Switching commands closes the previous reader and command. Close keeps the
            // connection and its transaction while a transaction is pending on an open connection,
            // so the next command continues that transaction.
            if (m_DbConnection != null)
                Close();
            // A null command falls back to the maximum timeout. Otherwise MetaCommand.Timeout is
            // multiplied by 1000 and passed through GetLimits.
            m_Timeout = (m_Command = command) == null ? DbCache.m_MaxRequestTimeout : DbParse.GetLimits(DbCache.m_MinRequestTimeout, DbCache.m_MaxRequestTimeout, m_Command.Timeout * 1000);
        }

        /// <summary>
        /// Gets the request string.
        /// </summary>
        /// <returns></returns>
        internal string GetRequestString()
        {
            // Joins connection and command text with a dot, skipping empty parts. "sales" and
            // "GetOrders" give "sales.GetOrders", text alone gives "GetOrders", and both empty
            // give an empty string, which Initialize treats as no command.
            string request = String.Empty;
            if (m_Connection != null && !String.IsNullOrEmpty(m_Connection.Connection))
                request = m_Connection.Connection;
            if (m_Command != null && !String.IsNullOrEmpty(m_Command.Text))
            {
                if (request.Length > 0)
                    request += '.';
                request += m_Command.Text;
            }
            return request;
        }

        /// <summary>
        /// Masks the password before a connection string is written into a log entry; a null or
        /// empty input is returned unchanged.
        /// </summary>
        private static String HidePassword(String connectionString)
        {
            if (String.IsNullOrEmpty(connectionString))
                return connectionString;
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                // DbConnectionStringBuilder matches keys case-insensitively, so "Password" and
                // "PWD" are masked too. The rebuilt string may differ in formatting from the
                // input.
                foreach (String key in new String[] { "password", "pwd" })
                    if (builder.ContainsKey(key))
                        builder[key] = "*****";
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                // A string the builder cannot parse is logged as empty, so none of it is written
                // out.
                return String.Empty;
            }
        }

        /// <summary>
        /// The four short overloads only fill in defaults (Error type, no exception, no cached
        /// command) and forward to the full form below.
        /// </summary>
        private void Log(EventLogEntryType type, String message, int eventId)
        {
            Log(type, message, null, null, eventId);
        }

        private void Log(Exception exception, int eventId)
        {
            Log(EventLogEntryType.Error, null, exception, null, eventId);
        }

        private void Log(String message, Exception exception, int eventId)
        {
            Log(EventLogEntryType.Error, message, exception, null, eventId);
        }

        public void Log(String message, Exception exception, CachedCommand command, int eventId)
        {
            Log(EventLogEntryType.Error, message, exception, command, eventId);
        }

        /// <summary>
        /// Builds a multi-line text with the user, the request id and either the cached definition
        /// or the live provider objects, then writes it through DbLog.Log with the given entry
        /// type, exception and event id.
        /// </summary>
        private void Log(EventLogEntryType type, String message, Exception exception, CachedCommand command, int eventId)
        {
            // Counted for every entry, warnings included.
            m_Errors++;
            StringBuilder builder = new StringBuilder();
            if (!String.IsNullOrEmpty(message))
            {
                builder.Append("Message: ");
                builder.Append(message);
                builder.Append('\n');
            }
            builder.Append("User: ");
            builder.Append(m_User);
            builder.Append('\n');
            builder.Append("Request Id: ");
            builder.Append(m_Id);
            // With a cached command, the details come from the definition, so they are available
            // even when no provider objects were created.
            if (command != null)
            {
                builder.Append("\nRequest: ");
                builder.Append(command.m_Id);
                builder.Append("\nProvider: ");
                builder.Append(command.m_ProviderName);
                builder.Append("\nProvider Type: ");
                if (command.m_Provider != null)
                    builder.Append(command.m_Provider.GetType().FullName);
                builder.Append("\nConnection: ");
                builder.Append(HidePassword(command.m_Connection));
                builder.Append("\nCommand Type: ");
                builder.Append(command.m_Type);
                builder.Append("\nCommand Text: ");
                builder.Append(command.m_Text);
            }
            else
            {
                // The name-based request string is added only when neither the connection nor the
                // command is a direct DbConnection or DbCommand object.
                if (!(m_Connection is DbConnection) && !(m_Command is DbCommand))
                {
                    builder.Append("\nRequest: ");
                    builder.Append(GetRequestString());
                }
                builder.Append("\nProvider: ");
                if (m_Provider != null)
                    builder.Append(DbCache.GetProviderName(m_Provider));
                builder.Append("\nProvider Type: ");
                if (m_Provider != null)
                    builder.Append(m_Provider.GetType());
                builder.Append("\nConnection: ");
                if (m_DbConnection != null && !String.IsNullOrEmpty(m_DbConnection.ConnectionString))
                    builder.Append(HidePassword(m_DbConnection.ConnectionString));
                builder.Append("\nCommand Text: ");
                if (m_DbCommand != null && !String.IsNullOrEmpty(m_DbCommand.CommandText))
                    builder.Append(m_DbCommand.CommandText);
            }
            DbLog.Log(type, builder.ToString(), exception, eventId);
        }

        /// <summary>
        /// Returns the credits id for a user, or 0 on failure. A cached id is returned at once.
        /// Otherwise the roles configured for the chosen metabase are checked against the caller,
        /// and the matching role names go to the metabase command "AddUserCredits" in ';'-separated
        /// batches, all through one helper meta request. The returned id is then stored with
        /// DbCache.AddCredits.
        /// </summary>
        internal static UInt64 GetCredits(String user, Boolean primaryMetabase)
        {
            // 0 means no id is cached for this user yet.
            UInt64 id = DbCache.GetCredits(user);
            if (id == 0)
            {
                // A null role list ends the lookup with 0.
                List<String> roles = DbCache.GetRoles(primaryMetabase);
                if (roles == null)
                    return 0UL;

                DbConnection connection;
                DbCommand command;
                DbCache.GetMetaCommand(primaryMetabase, "AddUserCredits", DbOperation.ExecuteNonQuery, out connection, out command);
                if (command == null)
                    return 0UL;
                // Transaction.Begin on a direct command makes Execute open a transaction, so later
                // batches reuse the connection and transaction of the first.
                command.Transaction = DbTransaction.Begin;

                Object userId = null;
                DbResult result = null;
                DbRequest dbRequest = new DbRequest(true, connection);
                try
                {
                    StringBuilder builder = new StringBuilder();
                    OperationContext context = OperationContext.Current;
                    ServiceSecurityContext securityContext = context == null ? null : context.ServiceSecurityContext;

                    IPrincipal principal = null;
                    // The caller's Windows identity comes from the WCF security context when there
                    // is one and it is not anonymous. Otherwise it comes from the HttpContext
                    // user, if that user is a WindowsIdentity.
                    WindowsIdentity identity = securityContext == null || securityContext.IsAnonymous ? (HttpContext.Current == null || HttpContext.Current.User == null ? null : HttpContext.Current.User.Identity as WindowsIdentity) : securityContext.PrimaryIdentity as WindowsIdentity;
                    // Without a Windows identity, the HttpContext user becomes the principal, but
                    // only when WCF supplied no usable security context.
                    if (identity != null)
                        principal = new WindowsPrincipal(identity);
                    else if (HttpContext.Current != null && (securityContext == null || securityContext.IsAnonymous))
                        principal = HttpContext.Current.User;
                    foreach (String role in roles)
                    {
                        // A ".\" in a role name is replaced by the machine name and "\" before
                        // the role check.
                        if (DbCache.IsInRole(securityContext, principal, role.IndexOf('.') >= 0 ? role.Replace(@".\", Environment.MachineName + @"\") : role))
                        {
                            // A batch is sent before it would reach 2000 characters. With 1990
                            // characters collected and a 15-character role, 1990 + 15 ≥ 2000, so
                            // the 1990 characters go out first and the role starts the next batch.
                            if (builder.Length + role.Length >= 2000)
                            {
                                // The first batch goes out with a null session id. Its "p_result"
                                // output becomes the id sent with every later batch.
                                result = dbRequest.Execute(command, new MetaParameter("p_id_session", userId), new MetaParameter("p_user_credits", builder.ToString()));
                                if ((result.State & DbState.Canceled) == DbState.Canceled)
                                    return 0UL;
                                builder.Length = 0;
                                if (userId == null)
                                    userId = result["p_result"];
                            }
                            builder.Append(role);
                            builder.Append(';');
                        }
                    }
                    DbCache.AddRoles(user, builder.ToString());
                    // The last call runs when roles remain or nothing was sent yet. So a user with
                    // no matching roles still makes one call, with an empty role string.
                    if (builder.Length > 0 || result == null)
                    {
                        result = dbRequest.Execute(command, new MetaParameter("p_id_session", userId), new MetaParameter("p_user_credits", builder.ToString()));
                        if (userId == null)
                            userId = result["p_result"];
                    }
                    if ((result.State & DbState.Canceled) == DbState.Canceled)
                        return 0UL;
                    // The session id returned by the metabase is converted with DbParse.ToUInt64
                    // and stored for the user through DbCache.AddCredits, which also yields the id
                    // returned.
                    id = DbCache.AddCredits(dbRequest, user, DbParse.ToUInt64(userId));
                }
                finally
                {
                    // The finally runs on every exit, the early 0 returns included, so the helper
                    // request is always unregistered and closed.
                    DbCache.RemoveRequest(dbRequest);
                    dbRequest.m_Canceled = true;
                    dbRequest.Close();
                }
            }
            return id;
        }

        private CachedCommand Initialize(ref StringBuilder input, ref CachedResult cachedResult, ref Exception error)
        {
            if (m_Canceled || (!m_Meta && ((m_Id > DbCache.m_CacheLifetime * 10240) || (DbLog.HasPerformanceCounter && DbLog.RequestsTotal.RawValue > DbCache.m_CacheLifetime * 10240))))
                return null;

            DbConnection baseConnection;
            DbCommand baseCommand;
            if (m_Connection is DbConnection)
            {
                // A non-meta user needs DbCache.CheckDirectAccess to send provider-level commands
                // directly.
                if (!m_Meta && !DbCache.CheckDirectAccess(m_User))
                {
                    error = new Exception("Insufficient privileges.");
                    m_Canceled = true;
                    return null;
                }
                baseConnection = (DbConnection)m_Connection;
                baseCommand = m_Command as DbCommand;

                // Get provider
                m_Provider = DbCache.GetProvider(baseConnection.Provider);
                // An unknown provider name cancels the request with an error instead of failing
                // later.
                if (m_Provider == null)
                {
                    error = new Exception("Unable to find the requested .NET Framework Data Provider. It may not be installed.");
                    m_Canceled = true;
                    return null;
                }

                // An empty connection string leaves m_DbConnection null, so Execute finds nothing
                // to open or run.
                if (!String.IsNullOrEmpty(baseConnection.Connection))
                {
                    // Create connection
                    if (m_DbConnection == null)
                    {
                        // An existing connection is kept, which is how a transaction opened by an
                        // earlier command carries over to this one.
                        m_DbConnection = m_Provider.CreateConnection();
                        m_DbConnection.ConnectionString = baseConnection.Connection;
                    }

                    // Without command text, only the connection is prepared. Execute can then
                    // still open it and commit or roll back a pending transaction.
                    if (baseCommand != null && !String.IsNullOrEmpty(baseCommand.Text))
                    {
                        // Set command timings
                        if (!m_Meta)
                        {
                            // Meta requests keep these budgets at 0 and rely on m_Meta in Read
                            // instead. MaxRecords is passed with a lower bound of -1.
                            m_ReaderTimeout = DbParse.GetLimits(DbCache.m_MinReaderTimeout, DbCache.m_MaxReaderTimeout, m_Command.ReaderTimeout);
                            m_MaxRecordsPerCall = DbParse.GetLimits(DbCache.m_MinRecords, DbCache.m_MaxRecordsPerCall, m_Command.MaxRecordsPerCall);
                            m_MaxRecords = DbParse.GetLimits(-1, DbCache.m_MaxRecords, m_Command.MaxRecords);
                        }

                        // Create command
                        m_DbCommand = m_Provider.CreateCommand();
                        m_DbCommand.Connection = m_DbConnection;
                        m_DbCommand.CommandText = baseCommand.Text;
                        m_DbCommand.CommandType = baseCommand.Type;

                        // Set command's parameters
                        if (baseCommand.Parameters != null)
                        {
                            // Providers whose parameter collection derives from
                            // DbParameterCollection receive all parameters in one AddRange call.
                            // Other providers get them one by one through Add.
                            int count = baseCommand.Parameters.Length;
                            if (count > 0)
                            {
                                List<IDataParameter> parameters = null;
                                IDataParameterCollection dbParameters = m_DbCommand.Parameters;
                                DbParameterCollection collection = dbParameters as DbParameterCollection;
                                if (collection != null)
                                    parameters = new List<IDataParameter>(count);
                                for (int i = 0; i < count; i++)
                                {
                                    MetaParameter parameter = baseCommand.Parameters[i];
                                    IDbDataParameter p = null;
                                    DbParameter baseParameter = parameter as DbParameter;
                                    // Null and DBNull inputs both become DBNull.Value.
                                    Object value = parameter.Value == null || parameter.Value is DBNull ? DBNull.Value : parameter.Value;
                                    // A typed DbParameter keeps its DbType and direction, and its
                                    // size, scale and precision are copied only when positive. A
                                    // plain MetaParameter becomes a String input parameter.
                                    if (baseParameter != null)
                                    {
                                        p = m_Provider.CreateParameter(baseParameter.DbType, value);
                                        if (p != null)
                                        {
                                            p.Direction = baseParameter.Direction;
                                            if (baseParameter.Size > 0)
                                                p.Size = baseParameter.Size;
                                            if (baseParameter.Scale > 0)
                                                p.Scale = baseParameter.Scale;
                                            if (baseParameter.Precision > 0)
                                                p.Precision = baseParameter.Precision;
                                        }
                                    }
                                    else
                                    {
                                        p = m_Provider.CreateParameter(DbType.String, value);
                                        if (p != null)
                                            p.Direction = ParameterDirection.Input;
                                    }
                                    // If the provider's CreateParameter returns null, that
                                    // parameter is dropped.
                                    if (p != null)
                                    {
                                        p.ParameterName = parameter.Name;
                                        if (collection == null)
                                            dbParameters.Add(p);
                                        else
                                            parameters.Add(p);
                                    }
                                }
                                if (collection != null && parameters.Count > 0)
                                    collection.AddRange(parameters.ToArray());
                            }
                        }
                    }
                }

                // Direct requests have no CachedCommand.
                return null;
            }

            // Build request string
            String requestString = GetRequestString();

            // Is it valid command string?
            if (requestString.Length == 0)
                return null;

            // Build request string
            String requestCached = String.Concat(m_User, '@', requestString);

            // Find cached command

            CachedCommand command = DbCache.GetCommand(requestCached);
            // A cached definition skips both the access check and the metabase. UpdateRequest
            // fills the audit text and may supply a cached result.
            if (command != null)
            {
                input = command.UpdateRequest(this, ref cachedResult, ref error);
                return command;
            }

            // Check access

            Boolean? access = DbCache.GetAccess(requestCached);
            // A cached denial ends preparation with no command and no error.
            if (access == false)
                return null;
            // With no cached decision, a throwaway meta request carrying this user runs
            // CheckAccess, which also unregisters and closes it.
            if (access == null)
            {
                if (!new DbRequest(true, null) { m_User = m_User }.CheckAccess(requestString))
                    return null;
            }

            // Read command
            bool primaryMetabase = DbCache.m_PrimaryMetabase;
            // Two attempts. A failed credits lookup, a canceled metabase call or an exception on
            // the first attempt switches DbCache to the other metabase and tries again. Any
            // failure on the second attempt returns null.
            for (int retry = 0; retry < 2; retry++)
            {
                UInt64 creditsId = GetCredits(m_User, primaryMetabase);
                if (creditsId == 0)
                {
                    if (retry == 0)
                        DbCache.SwitchMetabase(primaryMetabase = !primaryMetabase);
                    else
                        return null;
                }
                else
                {
                    DbConnection connection;
                    DbCommand metaCommand;
                    // "GetCommand" returns the command definition as output parameters, plus a
                    // table with one row per parameter.
                    DbCache.GetMetaCommand(primaryMetabase, "GetCommand", DbOperation.ExecuteReader, out connection, out metaCommand);
                    if (metaCommand == null)
                        return null;
                    DbRequest dbRequest = new DbRequest(true, connection);
                    try
                    {
                        DbResult result = dbRequest.Execute(metaCommand, new MetaParameter("p_id_credits", creditsId), new MetaParameter("p_param_string", requestString));
                        if ((result.State & DbState.Canceled) == DbState.Canceled)
                        {
                            if (retry == 0)
                                DbCache.SwitchMetabase(primaryMetabase = !primaryMetabase);
                            else
                                return null;
                        }
                        else
                        {
                            // An empty provider name or a missing data set yields null without
                            // setting error.
                            String provider = result.AsString("p_provider");
                            if (provider.Length == 0 || result.DataSet == null)
                                return null;
                            // Command-level audit is on only for "Y". A parameter is audited only
                            // when both the command and its own "is_audit" flag allow it, and that
                            // flag counts as on unless it is "N".
                            Boolean needOutput = false, needAudit = result.AsString("p_audit") == "Y";
                            CachedParameter[] parameters = null;
                            DataTable dataTable = result.DataSet.Tables[0];
                            int count = dataTable.Rows.Count;
                            if (count > 0)
                            {
                                parameters = new CachedParameter[count];
                                DataRowCollection rows = dataTable.Rows;
                                for (int param = 0; param < count; param++)
                                {
                                    DataRow row = rows[param];
                                    Boolean parameterAudit = DbParse.ToString(row["is_audit"]) != "N";
                                    Object systemValue = row["sys_value"];
                                    // sys_value has three states: missing gives null, "Y" gives
                                    // true, anything else false. GetParameters treats true as a
                                    // computed system value and false as a fixed value returned as
                                    // stored.
                                    Nullable<Boolean> parameterSystem = systemValue == null || Convert.IsDBNull(systemValue) ? null : (Boolean?)(DbParse.ToString(systemValue) == "Y");
                                    ParameterDirection parameterDirection = DbParse.ParseEnum(row["direction"], ParameterDirection.Input);
                                    // needOutput turns on for any Output, InputOutput or
                                    // ReturnValue parameter. GetParameters reads outputs only when
                                    // it is set.
                                    if ((!needOutput && parameterDirection == ParameterDirection.Output) || parameterDirection == ParameterDirection.InputOutput || parameterDirection == ParameterDirection.ReturnValue)
                                        needOutput = true;
                                    CachedParameter parameter = new CachedParameter
                                    (
                                        DbParse.ToString(row["s_name"]),
                                        DbParse.ParseEnum(row["param_type"], DbType.String),
                                        parameterDirection,
                                        row["default_value"],
                                        DbParse.ToInt32(row["param_size"]),
                                        DbParse.ToByte(row["scale"]),
                                        DbParse.ToByte(row["prec"]),
                                        DbParse.ToString(row["name"]),
                                        parameterSystem,
                                        DbParse.ToString(row["acl"]) == "Y",
                                        needAudit && parameterAudit,
                                        parameterAudit
                                    );
                                    // Default values of non-system parameters are converted to
                                    // their DbType up front. System parameters keep the text that
                                    // GetParameters later passes to GetSystemValue.
                                    if ((parameter.System == false || parameter.System == null) && (parameter.Value != null && !(parameter.Value is DBNull)))
                                        DbParse.ConvertValue(parameter.DbType, ref parameter.Value);
                                    parameters[param] = parameter;
                                }
                            }
                            // "p_cache" has three states: "Y" gives true, "N" gives false,
                            // anything else null.
                            String cache = result.AsString("p_cache");
                            // Lifetimes and timeouts are multiplied by 1000. A missing maximum
                            // defaults to Int32.MaxValue / 1000 = 2147483, which becomes
                            // 2147483000 after scaling and still fits in an Int32. Record counts
                            // and reader timeouts are taken unscaled.
                            DbCache.AddCommand
                            (
                                creditsId,
                                m_User,
                                requestCached,
                                command = new CachedCommand
                                (
                                    creditsId,
                                    m_User,
                                    requestString,
                                    provider,
                                    result.AsString("p_connection"),
                                    result.AsString("p_user_keys"),
                                    result.AsString("p_mapping"),
                                    result.AsString("p_command_text"),
                                    DbParse.ParseEnum(result.AsString("p_command_type"), CommandType.StoredProcedure),
                                    parameters,
                                    needOutput,
                                    needAudit,
                                    result.AsString("p_stat") == "Y",
                                    result.AsString("p_impersonate") == "Y",
                                    DbParse.ToInt32(result["p_min_lifetime"], 1) * 1000,
                                    DbParse.ToInt32(result["p_max_lifetime"], Int32.MaxValue / 1000) * 1000,
                                    DbParse.ToInt32(result["p_min_access_timeout"], 1) * 1000,
                                    DbParse.ToInt32(result["p_max_access_timeout"], Int32.MaxValue / 1000) * 1000,
                                    DbParse.ToInt32(result["p_min_timeout"], 1) * 1000,
                                    DbParse.ToInt32(result["p_max_timeout"], Int32.MaxValue / 1000) * 1000,
                                    DbParse.ToInt32(result["p_min_records_per_call"], 1),
                                    DbParse.ToInt32(result["p_max_records_per_call"], Int32.MaxValue),
                                    DbParse.ToInt32(result["p_max_records"], Int32.MaxValue),
                                    DbParse.ToInt32(result["p_min_reader_timeout"], 1),
                                    DbParse.ToInt32(result["p_max_reader_timeout"], Int32.MaxValue),
                                    DbParse.ToInt32(result["p_start_record"]),
                                    cache == "Y" ? (Boolean?)true : (cache == "N" ? (Boolean?)false : null),
                                    result.AsString("p_cache_in_memory") != "N",
                                    DbParse.ToInt32(result["p_cache_lifetime"], 0),
                                    DbParse.ToInt32(result["p_max_cached_results"], 1),
                                    DbParse.ToInt32(result["p_max_cached_rows"], 0),
                                    result.AsString("p_cache_triggers")
                                )
                            );
                            // The new definition is applied to this request the same way as a
                            // cache hit.
                            input = command.UpdateRequest(this, ref cachedResult, ref error);
                            return command;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Metabase errors are logged against this request. On the first attempt,
                        // the other metabase is tried next.
                        Log(exception, DbLog.MetaErrorEvent);
                        if (retry == 0)
                            DbCache.SwitchMetabase(primaryMetabase = !primaryMetabase);
                    }
                    finally
                    {
                        // The helper request is unregistered and closed whether the lookup
                        // succeeded or not.
                        DbCache.RemoveRequest(dbRequest);
                        dbRequest.Close();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns whether the user may run the named request "connection.text". A cached decision
        /// answers at once. Otherwise this request itself is borrowed to run the metabase
        /// "CheckAccess" command, and the answer is stored through DbCache.AddAccess. On every exit
        /// the request is unregistered from DbCache and closed, so callers pass a request they no
        /// longer need, as Initialize does. Exceptions are logged and answer false.
        /// </summary>
        public Boolean CheckAccess(String command)
        {
            Monitor.Enter(m_SyncExecute);
            try
            {
                // m_Meta is restored in the finally; m_Connection keeps the metabase connection
                // assigned below.
                Boolean meta = m_Meta;
                try
                {
                    // Is it valid command string?
                    if (String.IsNullOrEmpty(command))
                        return false;

                    // Build request string
                    String requestCached = String.Concat(m_User, '@', command);

                    // Find cached access
                    Boolean? access = DbCache.GetAccess(requestCached);
                    if (access != null)
                        return access.Value;

                    // Read access
                    bool primaryMetabase = DbCache.m_PrimaryMetabase;
                    // Same two-attempt scheme as Initialize: a failure on the first attempt
                    // switches metabase, a failure on the second answers false.
                    for (int retry = 0; retry < 2; retry++)
                    {
                        UInt64 id = GetCredits(m_User, primaryMetabase);
                        if (id == 0)
                        {
                            if (retry == 0)
                                DbCache.SwitchMetabase(primaryMetabase = !primaryMetabase);
                            else
                                return false;
                        }
                        else
                        {
                            DbConnection connection;
                            DbCommand metaCommand;
                            DbCache.GetMetaCommand(primaryMetabase, "CheckAccess", DbOperation.ExecuteNonQuery, out connection, out metaCommand);
                            if (metaCommand == null)
                                return false;

                            // The request is switched to the metabase connection and to meta mode,
                            // so Execute runs it as an internal call.
                            m_Connection = connection;
                            m_Meta = true;

                            // Execute assigns these parameters by name, so their order here does
                            // not matter.
                            DbResult result = Execute(metaCommand, new MetaParameter("p_param_string", command), new MetaParameter("p_id_credits", id));
                            if ((result.State & DbState.Canceled) == DbState.Canceled)
                            {
                                if (retry == 0)
                                    DbCache.SwitchMetabase(primaryMetabase = !primaryMetabase);
                                else
                                    return false;
                            }
                            else
                                return DbCache.AddAccess(requestCached, result.AsString("p_result") == "1" && m_Id < DbCache.m_MaxErrorsPerRequest * 100 * 1024 && (!DbLog.HasPerformanceCounter || DbLog.RequestsTotal.RawValue < DbCache.m_MaxErrorsPerRequest * 100 * 1024));
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception is logged, and the method answers false after the finally
                    // block.
                    Log(exception, DbLog.MetaErrorEvent);
                }
                finally
                {
                    m_Meta = meta;
                    DbCache.RemoveRequest(this);
                    Close();
                }
            }
            finally
            {
                Monitor.Exit(m_SyncExecute);
            }
            // Reached only after a caught exception, since every branch of the second attempt
            // returns.
            return false;
        }

        /// <summary>
        /// Turns an output value into a form that can be returned as data. Null and DBNull stay as
        /// they are. Types not marked serializable become their ToString text. IXmlSerializable
        /// values, and serializable reference types other than String and Byte[], become
        /// XmlSerializer text. Primitives, strings, byte arrays and value types pass through
        /// unchanged.
        /// </summary>
        private void GetValue(ref Object value)
        {
            if (value == null || value is DBNull)
                return;

            Type type = value.GetType();
            if (!type.IsSerializable)
            {
                value = value.ToString();
                return;
            }

            IXmlSerializable serializable = value as IXmlSerializable;
            if (serializable != null)
            {
                StringWriter writer = new StringWriter();
                new XmlSerializer(type).Serialize(writer, value);
                value = writer.ToString();
                return;
            }

            do
            {
                // The do/while(false) only provides a block that break can leave early.
                if (type.IsPrimitive || type == typeof(String) || type == typeof(Byte[]) || type.IsValueType)
                    break;
                using (StringWriter writer = new StringWriter())
                {
                    new XmlSerializer(type).Serialize(writer, value);
                    value = writer.ToString();
                }
            }
            while (false);
        }

        /// <summary>
        /// Rewrites a filled table to the cached column mapping. Each entry's key is the target
        /// name, and its ColumnMap.Name is a source column given either as a name or as an Int32
        /// ordinal. Mapped columns are renamed in mapping order, and every unmapped column is
        /// removed.
        /// </summary>
        private void MapColumns(DataTable table)
        {
            DataColumnCollection columns = table.Columns;
            int count = columns.Count;
            if (count > 0)
            {
                int columnsCount = 0;
                int[] sourceIndexes = new int[count];
                Dictionary<String, int> hash = new Dictionary<String, int>(count);
                foreach (KeyValuePair<String, ColumnMap> pair in m_CachedCommand.m_ColumnMapping)
                {
                    int ordinal;
                    // Ordinals outside 0..count-1 are skipped. A missing name gives -1 from
                    // IndexOf and is skipped by the check below.
                    if (pair.Value.Name is Int32)
                    {
                        ordinal = (Int32)pair.Value.Name;
                        if (ordinal < 0)
                            continue;
                        if (ordinal >= count)
                            continue;
                    }
                    else
                        ordinal = columns.IndexOf(pair.Value.Name.ToString());
                    // Each source column is taken by the first mapping only; sourceIndexes holds
                    // the order plus one.
                    if (ordinal >= 0 && sourceIndexes[ordinal] == 0)
                    {
                        String columnName = pair.Key;
                        // Target names are made unique case-insensitively through GenerateColumn,
                        // so two entries targeting "Name" yield "Name" and "Name1".
                        GenerateColumn(hash, ref columnName);
                        // A column that already holds the target name is first moved aside to a
                        // new Guid name, because names in a DataColumnCollection must be unique.
                        // That column is later renamed by its own mapping or removed as unmapped.
                        DataColumn column = columns[columnName];
                        if (column != null)
                            column.ColumnName = Guid.NewGuid().ToString();
                        // Marks the source as taken, so a later entry pointing at the same column
                        // is ignored.
                        sourceIndexes[ordinal] = ++columnsCount;
                        columns[ordinal].ColumnName = columnName;
                    }
                }
                // Unmapped columns are collected first and removed afterwards, so removal does not
                // shift the indexes still being scanned. With 5 columns and 3 mapped, 2 are
                // removed.
                if (columnsCount < count)
                {
                    int p = 0, deletedCount = count - columnsCount;
                    DataColumn[] deleteList = new DataColumn[deletedCount];
                    for (int i = 0; i < count; i++)
                        if (sourceIndexes[i] < 1)
                            deleteList[p++] = columns[i];
                    for (int i = 0; i < deletedCount; i++)
                        columns.Remove(deleteList[i]);
                }
            }
        }

        /// <summary>
        /// Applies paging to a filled table: first drops the start rows, then trims from the end
        /// down to m_MaxRecords.
        /// </summary>
        private void TruncateTable(DataTable table)
        {
            DataRowCollection rows = table.Rows;
            // The start is the definition's StartRecord plus the command's. With 2 and 1 and a
            // 10-row table, three rows are removed and 7 remain.
            int startRecord = (m_CachedCommand == null ? 0 : m_CachedCommand.m_StartRecord) + m_Command.StartRecord,
                count = rows.Count;
            // count tracks the rows left, so a start beyond the table stops once the table is
            // empty.
            while (startRecord-- > 0 && count-- > 0)
                table.Rows.RemoveAt(0);
            // A limit of 0 leaves the tail untouched, and a positive limit trims to that many
            // rows. A negative limit empties the table: with -1 and 3 rows, count goes 2, 1, 0,
            // removing rows 2, 1 and 0; then it drops to -1 without removing anything, and the
            // loop stops.
            if (m_MaxRecords > 0 || m_MaxRecords < 0)
                while (count > m_MaxRecords)
                    if (--count >= 0)
                        rows.RemoveAt(count);
        }

        /// <summary>
        /// Makes columnName unique within hash, comparing in lowercase. A name seen for the first
        /// time is kept and stored with counter 0; a repeat gets the next free numeric suffix.
        /// "Id", "id", "Id" become "Id", "id1", "Id2". Empty names become "Column1", "Column2" and
        /// so on.
        /// </summary>
        private void GenerateColumn(Dictionary<string, int> hash, ref string columnName)
        {
            bool isEmpty;
            if (isEmpty = String.IsNullOrEmpty(columnName))
                columnName = "Column";

            int count;
            String key = columnName.ToLower();
            String name;
            // isEmpty forces a suffix even on first use, because "column" itself is never stored
            // in hash.
            if (hash.TryGetValue(key, out count) || isEmpty)
            {
                do
                    key = (name = columnName + (++count)).ToLower();
                while (hash.ContainsKey(key));
                // The counter is stored under the suffixed key while the base key keeps its old
                // counter, so later repeats probe upward past names already taken.
                hash[key] = count;
                columnName = name;
            }
            else
                hash[key] = 0;
        }

        /// <summary>
        /// Puts a cursor's table into the result. For reader and query operations it becomes
        /// result.DataSet after mapping and paging, and result.Value becomes its row count; a table
        /// with no columns leaves DataSet null and Value 0. For ExecuteScalar, the first cell is
        /// used unless a value is already set.
        /// </summary>
        private void FillTable(DataTable table, DbResult result)
        {
            if (m_Command.Operation != DbOperation.ExecuteScalar)
            {
                DataSet ds = new DataSet();
                ds.Tables.Add(table);
                result.DataSet = ds;
                // A budget of -2 skips mapping, and TruncateTable then removes every row, leaving
                // only the columns.
                if (m_CachedCommand != null && m_CachedCommand.m_ColumnMapping != null && m_MaxRecords != -2)
                    MapColumns(table);
                m_ColumnsAffected = table.Columns.Count;
                if (m_ColumnsAffected > 0)
                {
                    TruncateTable(table);
                    result.Value = m_CallRecordsAffected = table.Rows.Count;
                }
                else
                {
                    result.Value = m_CallRecordsAffected = 0;
                    result.DataSet = null;
                }
            }
            else
            {
                if (result.Value == null)
                    result.Value = table.Rows.Count > 0 && table.Columns.Count > 0 ? table.Rows[0][0] : null;
            }
        }

        /// <summary>
        /// Converts the value of a cursor-typed output parameter. For reader operations with no
        /// DataSet yet, and for ExecuteScalar with no Value yet, a DataTable, the first table of a
        /// DataSet, or XML text with an ArrayOfEntity root becomes the result table or scalar. For
        /// ExecuteQuery with no ResultSet yet, the value becomes XML text. These null checks mean
        /// only the first cursor parameter fills each result.
        /// </summary>
        private void GetCursor(Object value, DbResult result)
        {
            if (((m_Command.Operation == DbOperation.ExecuteReader || m_Command.Operation == DbOperation.ExecuteReaderWithFillSchema) && result.DataSet == null) || (m_Command.Operation == DbOperation.ExecuteScalar && result.Value == null))
            {
                DataTable table = value as DataTable;
                if (table != null)
                {
                    FillTable(table, result);
                    return;
                }

                // The table is detached from its DataSet before FillTable adds it to a new one,
                // because a DataTable can belong to only one DataSet.
                DataSet dataSet = value as DataSet;
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    table = dataSet.Tables[0];
                    dataSet.Tables.Remove(table);
                    FillTable(table, result);
                    return;
                }

                if (value is String)
                {
                    using (XmlReader reader = XmlReader.Create(new StringReader((String)value), Serializer.XmlReaderSettings))
                    {
                        reader.MoveToContent();
                        // Only an ArrayOfEntity root with at least one entity element is read; any
                        // other string leaves the result unchanged.
                        if (reader.Name == Serializer.ArrayOfEntity && reader.ReadToDescendant(Serializer.EntityName))
                        {
                            int i;
                            // Start entities are skipped using the definition's and the command's
                            // StartRecord together, as TruncateTable does.
                            for (i = 0; i < (m_CachedCommand == null ? 0 : m_CachedCommand.m_StartRecord) + m_Command.StartRecord; i++)
                                reader.Skip();

                            bool isEntryRead = false;
                            table = new DataTable();
                            DataColumnCollection columns = table.Columns;
                            Dictionary<String, int> hash = new Dictionary<String, int>();
                            Dictionary<String, Object> values = new Dictionary<String, Object>();
                            Dictionary<String, Type> types = new Dictionary<String, Type>();
                            Object[] fields = null;

                            // A budget of -2 disables mapping here, as it does in FillTable.
                            bool needMapping = m_CachedCommand != null && m_CachedCommand.m_ColumnMapping != null && m_MaxRecords != -2;
                            String[] cachedColumns = needMapping ? new String[m_CachedCommand.m_ColumnMapping.Count] : null;
                            Dictionary<String, ColumnMap> mapping = needMapping ? new Dictionary<String, ColumnMap>(m_CachedCommand.m_ColumnMapping.Count) : null;
                            if (needMapping)
                                foreach (KeyValuePair<String, ColumnMap> pair in m_CachedCommand.m_ColumnMapping)
                                {
                                    ColumnMap map = new ColumnMap();
                                    map.Name = pair.Key;
                                    map.Type = pair.Value.Type;
                                    // The map is keyed by lowercased source name and holds the
                                    // target name and the declared type.
                                    mapping[pair.Value.Name.ToString().ToLower()] = map;
                                }

                            // recordsLeft counts down from m_MaxRecords, and the loaded count at
                            // the end is m_MaxRecords - recordsLeft.
                            int recordsLeft = m_MaxRecords;
                            table.BeginLoadData();
                            try
                            {
                                bool exit = false, first = true;
                                while (!reader.EOF && !exit)
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Element:
                                            // A new entity at depth 1 while the previous one is
                                            // still marked open adds an empty row and counts it
                                            // against the budget. This happens after an empty
                                            // <Entity/>, which has no end tag.
                                            if (reader.Depth == 1 && reader.Name == Serializer.EntityName)
                                            {
                                                if (isEntryRead)
                                                {
                                                    table.Rows.Add(new Object[] { });
                                                    if (--recordsLeft <= 0)
                                                    {
                                                        exit = true;
                                                        continue;
                                                    }
                                                    break;
                                                }
                                                isEntryRead = true;
                                                values.Clear();
                                            }
                                            else if (isEntryRead && reader.Depth == 2)
                                            {
                                                // The field type defaults to String. The xsi:type
                                                // attribute replaces it if present, and a mapped
                                                // type replaces it again when mapping supplies one.
                                                Type type = typeof(String);
                                                if (reader.HasAttributes)
                                                {
                                                    for (i = 0; i < reader.AttributeCount; i++)
                                                    {
                                                        if (!reader.MoveToNextAttribute())
                                                            break;
                                                        if (reader.Name == "xsi:type")
                                                        {
                                                            type = Serializer.Xsi2ClrType(reader.Value);
                                                            break;
                                                        }
                                                    }
                                                    reader.MoveToElement();
                                                }
                                                String columnName = reader.Name;
                                                if (needMapping)
                                                {
                                                    ColumnMap map;
                                                    mapping.TryGetValue(columnName.ToLower(), out map);
                                                    if (map != null && map.Type != null)
                                                        type = map.Type;
                                                }
                                                // With mapping, values are keyed by lowercase name
                                                // to match cachedColumns; otherwise by the element
                                                // name as written.
                                                values[needMapping ? columnName.ToLower() : columnName] = Serializer.GetValue(reader, type);
                                                // The first entity defines the columns.
                                                // ExecuteScalar takes its first field and stops
                                                // reading.
                                                if (first)
                                                {
                                                    if (m_Command.Operation == DbOperation.ExecuteScalar)
                                                    {
                                                        result.Value = values[needMapping ? columnName.ToLower() : columnName];
                                                        exit = true;
                                                        continue;
                                                    }
                                                    if (!needMapping)
                                                        GenerateColumn(hash, columns, columnName, type);
                                                    else
                                                        types[columnName.ToLower()] = type;
                                                }
                                                else
                                                {
                                                    // Later entities may add columns only when there is
                                                    // no mapping, and fields is regrown to the new
                                                    // column count.
                                                    if (needMapping || hash.ContainsKey(columnName.ToLower()))
                                                        continue;
                                                    GenerateColumn(hash, columns, columnName, type);
                                                    fields = new Object[m_ColumnsAffected = m_ColumnsAffected + 1];
                                                }
                                                // continue bypasses the reader.Read() at the end of
                                                // the loop, so the next pass sees the reader where
                                                // Serializer.GetValue left it.
                                                continue;
                                            }
                                            break;
                                        case XmlNodeType.EndElement:
                                            // The end of an entity at depth 1 turns the collected
                                            // values into a row.
                                            if (reader.Depth == 1)
                                            {
                                                if (isEntryRead)
                                                {
                                                    isEntryRead = false;
                                                    if (first)
                                                    {
                                                        first = false;
                                                        // At the end of the first entity, mapped columns are
                                                        // created in mapping order. Each is typed by its
                                                        // map, else by the type seen in that entity, else as
                                                        // String.
                                                        if (needMapping)
                                                        {
                                                            int index = 0;
                                                            foreach (KeyValuePair<String, ColumnMap> pair in m_CachedCommand.m_ColumnMapping)
                                                            {
                                                                String name = pair.Value.Name.ToString().ToLower();
                                                                cachedColumns[index++] = name;
                                                                Type type = pair.Value.Type;
                                                                if (type == null)
                                                                    types.TryGetValue(name, out type);
                                                                GenerateColumn(hash, columns, pair.Key, type ?? typeof(String));
                                                            }
                                                        }
                                                        m_ColumnsAffected = columns.Count;
                                                        // A budget of -2 keeps the columns and loads no
                                                        // rows. Other negative budgets stop reading with an
                                                        // empty table.
                                                        if (m_MaxRecords == -2)
                                                            break;
                                                        if (recordsLeft < 0)
                                                        {
                                                            exit = true;
                                                            continue;
                                                        }
                                                        fields = new Object[m_ColumnsAffected];
                                                    }
                                                    else
                                                        if (m_MaxRecords == -2)
                                                            break;
                                                    // Each column takes the value stored under its name;
                                                    // fields missing from the entity stay null.
                                                    for (i = 0; i < m_ColumnsAffected; i++)
                                                    {
                                                        Object fieldValue;
                                                        values.TryGetValue(needMapping ? cachedColumns[i] : columns[i].ColumnName, out fieldValue);
                                                        fields[i] = fieldValue;
                                                    }
                                                    table.LoadDataRow(fields, true);
                                                    if (--recordsLeft <= 0)
                                                    {
                                                        exit = true;
                                                        continue;
                                                    }
                                                }
                                            }
                                            break;
                                    }
                                    reader.Read();
                                }
                                // An entity still open at the end of input adds an empty row.
                                if (isEntryRead)
                                {
                                    table.Rows.Add(new Object[] { });
                                    recordsLeft--;
                                }
                            }
                            finally
                            {
                                table.EndLoadData();
                            }
                            if (columns.Count > 0)
                            {
                                // A table with columns is returned, with Value set to the rows
                                // loaded. With a budget of 10 and 4 entities, recordsLeft ends at
                                // 6, so Value is 4.
                                result.Value = m_CallRecordsAffected = m_MaxRecords - recordsLeft;
                                result.DataSet = new DataSet();
                                result.DataSet.Tables.Add(table);
                            }
                            return;
                        }
                    }
                }
                else
                    if (result.Value == null)
                        result.Value = m_Command.Operation == DbOperation.ExecuteScalar ? null : (Object)0;
                return;
            }
            // For ExecuteQuery the result is XML text. The first cursor sets it, and later cursors
            // are ignored.
            if (m_Command.Operation == DbOperation.ExecuteQuery && result.ResultSet == null)
            {
                // A string value is taken as is, then rewritten below if mapping, a start record
                // or a budget applies.
                result.ResultSet = value as String;
                if (result.ResultSet == null)
                {
                    // A table, or the first table of a DataSet, is serialized row by row from the
                    // combined start record.
                    DataTable table = value as DataTable;
                    if (table == null)
                    {
                        DataSet ds = value as DataSet;
                        if (ds != null && ds.Tables.Count > 0)
                            table = ds.Tables[0];
                    }
                    if (table != null)
                    {
                        int findings = 0, fieldCount = table.Columns.Count;
                        DataColumnCollection columns = table.Columns;
                        DataRowCollection rows = table.Rows;
                        List<String> finalFields = new List<String>(fieldCount);
                        List<Type> finalTypes = new List<Type>(fieldCount);
                        bool needMapping = m_CachedCommand != null && m_CachedCommand.m_ColumnMapping != null && m_MaxRecords != -2;
                        int[] sourceIndexes = null, targetIndexes = null;
                        if (needMapping)
                        {
                            sourceIndexes = new int[fieldCount];
                            foreach (KeyValuePair<String, ColumnMap> pair in m_CachedCommand.m_ColumnMapping)
                            {
                                int sourceIndex;
                                if (pair.Value.Name is Int32)
                                {
                                    sourceIndex = (Int32)pair.Value.Name;
                                    if (sourceIndex < 0)
                                        continue;
                                    if (sourceIndex >= fieldCount)
                                        continue;
                                }
                                else
                                    sourceIndex = columns.IndexOf(pair.Value.Name.ToString());
                                if (sourceIndex >= 0 && sourceIndexes[sourceIndex] == 0)
                                {
                                    finalFields.Add(pair.Key);
                                    // A mapped column takes its declared type, or else the
                                    // DataType of its source column.
                                    finalTypes.Add(pair.Value.Type ?? columns[sourceIndex].DataType);
                                    sourceIndexes[sourceIndex] = ++findings;
                                }
                            }
                            if (findings > 0)
                            {
                                // targetIndexes inverts sourceIndexes. Mapping sources 3 and then
                                // 1 gives sourceIndexes[3] = 1 and sourceIndexes[1] = 2, so
                                // targetIndexes = {3, 1}: the source column for each output
                                // position.
                                targetIndexes = new int[findings];
                                int n;
                                for (int i = 0; i < fieldCount; i++)
                                    if ((n = sourceIndexes[i]) > 0)
                                        targetIndexes[--n] = i;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < fieldCount; i++)
                            {
                                finalFields.Add(columns[i].ColumnName);
                                finalTypes.Add(columns[i].DataType);
                            }
                        }
                        // Counts output columns before rows are written, so it is set even when
                        // nothing gets serialized.
                        m_ColumnsAffected = finalFields.Count;
                        int recordsLeft = m_MaxRecords;
                        // With mapping but no match, nothing is serialized, ResultSet stays null
                        // and Value becomes 0.
                        if (!needMapping || findings > 0)
                        {
                            int count = rows.Count;
                            Serializer serializer = new Serializer(finalTypes, finalFields);
                            serializer.StartSerialize();
                            Object[] nativeValues = needMapping ? new Object[findings] : null;
                            try
                            {
                                // recordsLeft-- > 0 stops at the budget, so a budget of 0 or less
                                // serializes nothing.
                                for (int index = (m_CachedCommand == null ? 0 : m_CachedCommand.m_StartRecord) + m_Command.StartRecord; index < count && recordsLeft-- > 0; index++)
                                {
                                    if (needMapping)
                                        for (int i = 0; i < findings; i++)
                                            nativeValues[i] = rows[index][targetIndexes[i]];
                                    // Only start indexes below the row count are serialized; a
                                    // start of 3 on a 2-row table writes nothing and the count
                                    // stays m_MaxRecords - recordsLeft = 0.
                                    serializer.SerializeElement(needMapping ? nativeValues : rows[index].ItemArray);
                                }
                            }
                            finally
                            {
                                result.ResultSet = serializer.EndSerialize();
                            }
                        }
                        result.Value = m_CallRecordsAffected = m_MaxRecords - recordsLeft;
                        return;
                    }
                }
                else
                {
                    // A string result is streamed through an XmlReader into a new document,
                    // applying the start record, the budget and column renaming along the way.
                    bool needMapping = m_CachedCommand != null && m_CachedCommand.m_ColumnMapping != null && m_MaxRecords != -2;
                    int start = (m_CachedCommand == null ? 0 : m_CachedCommand.m_StartRecord) + m_Command.StartRecord;
                    // With no mapping, a budget of 0 and a start of 0, the string is returned as
                    // received.
                    if (needMapping || m_MaxRecords != 0 || start != 0)
                    {
                        int recordsLeft = m_MaxRecords;
                        Dictionary<String, ColumnMap> mapping = needMapping ? new Dictionary<String, ColumnMap>(m_CachedCommand.m_ColumnMapping.Count) : null;
                        if (needMapping)
                            foreach (KeyValuePair<String, ColumnMap> pair in m_CachedCommand.m_ColumnMapping)
                            {
                                ColumnMap map = new ColumnMap();
                                map.Name = pair.Key;
                                map.Type = pair.Value.Type;
                                mapping[pair.Value.Name.ToString().ToLower()] = map;
                            }
                        // readStart marks being inside the ArrayOfEntity root, readElement that
                        // the start skip is done, and readRecord being inside an entity. reread
                        // marks that Skip already moved the reader, so Read is not called.
                        bool readStart = false, readElement = false, readRecord = false, reread = false;
                        StringBuilder resultSet = new StringBuilder();
                        using (XmlReader reader = XmlReader.Create(new StringReader(result.ResultSet), Serializer.XmlReaderSettings))
                        using (XmlWriter writer = XmlWriter.Create(resultSet, Serializer.XmlWriterSettings))
                            while (reread || reader.Read())
                            {
                                reread = false;
                                if (reader.Depth == 0 && reader.NodeType == XmlNodeType.Element)
                                    readStart = reader.Name == Serializer.ArrayOfEntity;
                                // At the first entity, the start entities are skipped once.
                                if (readStart && !readElement && reader.Depth == 1 && reader.NodeType == XmlNodeType.Element)
                                {
                                    readElement = true;
                                    for (int i = 0; i < start; i++)
                                        reader.Skip();
                                }
                                if (readStart)
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Element:
                                            if (reader.Depth == 1 && reader.Name == Serializer.EntityName)
                                            {
                                                // A new entity while one is still open follows an
                                                // empty element and spends one record. When the
                                                // budget runs out, that element is written and the
                                                // rest at depth 1 are skipped.
                                                if (readRecord)
                                                {
                                                    if (--recordsLeft > 0)
                                                        break;
                                                    Serializer.WriteShallowNode(reader, writer);
                                                    while (!reader.EOF && reader.Depth == 1)
                                                        reader.Skip();
                                                    break;
                                                }
                                                readRecord = true;
                                                break;
                                            }
                                            else if (readRecord && reader.Depth == 2 && needMapping)
                                            {
                                                ColumnMap map;
                                                // A mapped field is written under its target name
                                                // with its attributes; its content and end tag are
                                                // copied by the following passes. continue keeps the
                                                // original start tag from also being copied at the
                                                // end of the loop.
                                                if (mapping.TryGetValue(reader.LocalName.ToLower(), out map))
                                                {
                                                    writer.WriteStartElement(reader.Prefix, map.Name.ToString(), reader.NamespaceURI);
                                                    writer.WriteAttributes(reader, true);
                                                    if (reader.IsEmptyElement)
                                                        writer.WriteEndElement();
                                                    continue;
                                                }
                                                else
                                                {
                                                    // Unmapped fields are dropped together with their
                                                    // content.
                                                    reader.Skip();
                                                    reread = !reader.EOF;
                                                    continue;
                                                }
                                            }
                                            break;
                                        case XmlNodeType.EndElement:
                                            // Closing an entity spends one record. When the budget
                                            // runs out, the end tag is written and the remaining
                                            // entities at depth 1 are skipped.
                                            if (reader.Depth == 1)
                                            {
                                                if (readRecord)
                                                {
                                                    readRecord = false;
                                                    if (--recordsLeft <= 0)
                                                    {
                                                        Serializer.WriteShallowNode(reader, writer);
                                                        while (!reader.EOF && reader.Depth == 1)
                                                            reader.Skip();
                                                    }
                                                }
                                            }
                                            break;
                                    }
                                // Every other node is copied unchanged.
                                Serializer.WriteShallowNode(reader, writer);
                            }
                        // Value is the number of records written. A budget of 2 over 5 entities
                        // ends with recordsLeft at 0, so Value is 2.
                        result.Value = m_CallRecordsAffected = m_MaxRecords - recordsLeft;
                        result.ResultSet = resultSet.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Fills result.Parameters from output-side parameters after execution, or after the reader
        /// closes. With a cached definition, each Output, InputOutput or ReturnValue entry is
        /// resolved through its access, system and audit flags. Without one, every output-side
        /// provider parameter is returned. A canceled request gets no parameters.
        /// </summary>
        private void GetParameters(DbResult result, StringBuilder output)
        {
            if (!m_Canceled)
            {
                // With a definition, outputs are read only if it has parameters and needOutput was
                // set when it was loaded.
                if (m_CachedCommand == null || m_CachedCommand.m_Parameters != null && m_CachedCommand.m_Output)
                {
                    IDataParameterCollection parameters = m_DbCommand.Parameters;
                    List<MetaParameter> list = new List<MetaParameter>(m_CachedCommand == null ? parameters.Count : m_CachedCommand.m_Parameters.Length);
                    if (m_CachedCommand != null)
                    {
                        Boolean doCache = true;
                        for (int i = m_CachedCommand.m_Parameters.Length, item = 0; item < i; item++)
                        {
                            CachedParameter parameter = m_CachedCommand.m_Parameters[item];
                            ParameterDirection direction = parameter.Direction;
                            if (direction == ParameterDirection.Output || direction == ParameterDirection.InputOutput || direction == ParameterDirection.ReturnValue)
                            {
                                IDbDataParameter dbParameter;
                                try
                                {
                                    // Providers differ in how they report a missing name; either
                                    // exception skips the entry.
                                    dbParameter = !String.IsNullOrEmpty(parameter.Name) ? (IDbDataParameter)parameters[parameter.Name] : null;
                                }
                                catch (ArgumentOutOfRangeException) { continue; }
                                catch (IndexOutOfRangeException) { continue; }
                                // A cursor entry without access clears any data already in the
                                // result; otherwise GetCursor converts the cursor.
                                if (parameter.DbType == DbType.Cursor)
                                {
                                    if (!parameter.Access)
                                    {
                                        result.DataSet = null;
                                        result.ResultSet = null;
                                        result.Value = null;
                                    }
                                    else
                                        if (dbParameter != null)
                                            GetCursor(dbParameter.Value, result);
                                }
                                else
                                {
                                    Object value = null;
                                    if (parameter.Access)
                                    {
                                        // A system entry, unless it is InputOutput, takes a value
                                        // computed by CachedCommand.GetSystemValue from the name
                                        // stored as its value.
                                        if (parameter.System == true && direction != ParameterDirection.InputOutput)
                                        {
                                            if (parameter.Value != null)
                                            {
                                                String system = parameter.Value.ToString();
                                                if (m_CachedCommand.GetSystemValue(system, this, out value))
                                                    list.Add(new MetaParameter(parameter.ParameterName, value));
                                                else
                                                    if (doCache && dbParameter == null && m_CachedCommand.m_Id.StartsWith("*.*.obnolia.metabase."))
                                                    {
                                                        // For metabase commands, whose ids start with
                                                        // "*.*.obnolia.metabase.", a system name that has no
                                                        // value and no matching provider parameter selects
                                                        // an administrative action on DbCache.
                                                        switch (system)
                                                        {
                                                            case "cache":
                                                                // The "cache" action is skipped while the command
                                                                // opens a transaction. The "self" argument is
                                                                // compared case-insensitively with "machine:process
                                                                // id" of this process. A mismatch or a missing
                                                                // "self" calls ClearCache(false) and turns off
                                                                // further actions in this call; a command with no
                                                                // "self" also gets a plain ClearCache().
                                                                if (m_Command == null || m_Command.Transaction != DbTransaction.Begin)
                                                                {
                                                                    Object self = m_Command != null ? m_Command["self"] : null;
                                                                    if (self == null || String.Compare(self.ToString(), Environment.MachineName + ':' + Process.GetCurrentProcess().Id, true) != 0)
                                                                        DbCache.ClearCache(doCache = false);
                                                                    if (m_Command != null && self == null)
                                                                        DbCache.ClearCache();
                                                                }
                                                                break;
                                                            case "reset": DbCache.Reset(); break;
                                                            case "switch": DbCache.SwitchMetabase(!DbCache.m_PrimaryMetabase); break;
                                                            case "stat": result.DataSet = DbCache.GetCache(); break;
                                                            case "info": result.DataSet = DbCache.GetInfo(); break;
                                                        }
                                                    }
                                            }
                                        }
                                        else
                                            if (parameter.System == false && direction != ParameterDirection.InputOutput)
                                                list.Add(new MetaParameter(parameter.ParameterName, value = parameter.Value));
                                            else
                                                if (dbParameter != null && m_Provider.MapValue(dbParameter, out value))
                                                {
                                                    // System-null and InputOutput entries take the
                                                    // provider value through m_Provider.MapValue,
                                                    // converted by GetValue. Entries whose System flag
                                                    // is false return their stored value instead.
                                                    GetValue(ref value);
                                                    list.Add(new MetaParameter(parameter.ParameterName, value));
                                                }

                                        // Audited entries are written to output together with the
                                        // value returned, which stays null when nothing was found.
                                        if (parameter.Audit)
                                            DbLog.AddParameter(output, parameter, dbParameter, value, true);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Direct requests return every output-side parameter that MapValue maps.
                        int i = parameters.Count;
                        DbCommand command = m_Command as DbCommand;
                        for (int item = 0; item < i; item++)
                        {
                            IDbDataParameter parameter = (IDbDataParameter)parameters[item];
                            String name = parameter.ParameterName;
                            ParameterDirection direction = parameter.Direction;
                            if (direction == ParameterDirection.Output || direction == ParameterDirection.InputOutput || direction == ParameterDirection.ReturnValue)
                            {
                                Object value;
                                if (m_Provider.MapValue(parameter, out value))
                                {
                                    if (!m_Meta)
                                    {
                                        if (command != null && command.Parameters != null)
                                        {
                                            DbParameter baseParameter = null;
                                            // The matching MetaParameter is searched from the end
                                            // with a case-sensitive compare, so the last one with
                                            // that name decides whether the value is a cursor.
                                            for (int n = command.Parameters.Length - 1; n >= 0; n--)
                                            {
                                                MetaParameter param = command.Parameters[n];
                                                if (param != null && String.Compare(param.Name, name, false) == 0)
                                                {
                                                    baseParameter = param as DbParameter;
                                                    break;
                                                }
                                            }
                                            // Cursor parameters feed the result data instead of
                                            // the parameter list.
                                            if (baseParameter != null && baseParameter.DbType == DbType.Cursor)
                                            {
                                                GetCursor(value, result);
                                                continue;
                                            }
                                        }
                                        // Meta requests keep raw provider values; other requests
                                        // have them converted by GetValue.
                                        GetValue(ref value);
                                    }
                                    list.Add(new MetaParameter(name, value));
                                }
                            }
                        }
                    }
                    if (list.Count > 0)
                        result.Parameters = list.ToArray();
                }
            }
        }

        /// <summary>
        /// Prepares and runs one command under m_SyncExecute and returns its first result. The args
        /// are assigned by name to the prepared provider parameters. If a reader is left open, its
        /// first page is read at once through Read; otherwise Finalize sets the state and may close
        /// the request. Errors raised while preparing or running the command are returned in
        /// DbResult.Exception.
        /// </summary>
        public DbResult Execute(MetaCommand command, params MetaParameter[] args)
        {
            lock (m_SyncExecute)
            {
                long start = 0L;
                Boolean success = true;
                StringBuilder input = null, output = null;
                Nullable<DateTime> time = null;
                // Per-command state is reset, so nothing from an earlier command leaks into this
                // one.
                m_CachedCommand = null;
                m_CachedTable = null;
                m_CachedResultSet = null;
                CachedResult cachedResult = null;
                DbResult result = new DbResult(m_Id);
                Exception error = null;
                try
                {
                    // A failing performance counter turns all counters off and is logged, without
                    // stopping the request.
                    if (!m_Meta && DbLog.HasPerformanceCounter)
                        try { DbLog.RequestsExecuting.Increment(); }
                        catch (Exception exception) { DbLog.HasPerformanceCounter = false; Log(exception, DbLog.DiagnosticsErrorEvent); }
                    // Closes the previous reader and command and sets the timeout for this
                    // command.
                    SetCommand(command);
                    m_Accessed = m_Executed = Environment.TickCount & Int32.MaxValue;
                    m_Executing = true;
                    m_ReturnData = true;

                    try
                    {
                        if (!m_Meta && m_RequestId > 100000)
                            throw new Exception("Maximum count of the requests for Demo Version is reached.");

                        // Preparation is skipped only when a connection already exists and either
                        // there is no command, or the command has empty text and a transaction
                        // setting other than None. That lets a follow-up command act on the
                        // pending transaction without rebuilding anything.
                        if (m_DbConnection == null || (m_Command != null && ((m_Command.Transaction == DbTransaction.None) || !String.IsNullOrEmpty(m_Command.Text))))
                            if ((m_CachedCommand = Initialize(ref input, ref cachedResult, ref error)) != null)
                                if (m_CachedCommand.m_Audit && cachedResult == null || m_CachedCommand.m_Stat)
                                    time = DateTime.Now;
                        // start feeds the duration in the log entry. time, set above when the
                        // definition asks for audit without a cached result or for statistics,
                        // becomes the entry's timestamp.
                        start = Timer.Current();
                        if (error != null)
                            result.Exception = new DbException(error.Message, null);

                        // A cached result answers without touching the database.
                        if (cachedResult != null)
                        {
                            result.ResultSet = cachedResult.ResultSet;
                            result.DataSet = cachedResult.DataSet;
                            result.Value = cachedResult.Value;
                            result.Parameters = cachedResult.Output;
                        }

                        // Execute command

                        if (!m_Canceled && m_DbConnection != null && cachedResult == null)
                        {
                            // The connection is opened once; later commands on the same request
                            // reuse it.
                            if (m_DbConnection.State != ConnectionState.Open)
                            {
                                IDisposable impersonationContext = null;
                                try
                                {
                                    // The impersonation flag comes from the definition, or from a
                                    // direct DbConnection when there is no definition.
                                    DbConnection connection = m_CachedCommand == null ? m_Connection as DbConnection : null;
                                    if ((m_CachedCommand != null && m_CachedCommand.m_Impersonate) || (connection != null && connection.Impersonate))
                                    {
                                        WindowsIdentity identity = null;
                                        OperationContext context = OperationContext.Current;
                                        if (context != null)
                                        {
                                            ServiceSecurityContext securityContext = context.ServiceSecurityContext;
                                            if (securityContext != null)
                                                identity = securityContext.WindowsIdentity;
                                        }
                                        // Impersonation needs a Windows identity from the WCF
                                        // security context. Without one, or with a level below
                                        // Impersonation, the request is canceled with an error and
                                        // the connection is not opened.
                                        if (identity == null)
                                        {
                                            result.Exception = new DbException("The caller cannot be mapped to a WindowsIdentity for the impersonation action.", String.Empty);
                                            m_Canceled = true;
                                        }
                                        else
                                        {
                                            TokenImpersonationLevel level = identity.ImpersonationLevel;
                                            if (level != TokenImpersonationLevel.Delegation && level != TokenImpersonationLevel.Impersonation)
                                            {
                                                result.Exception = new DbException("ImpersonationLevel is not high enough to perform caller impersonation.", String.Empty);
                                                m_Canceled = true;
                                            }
                                            else
                                                impersonationContext = identity.Impersonate();
                                        }
                                    }
                                    if (!m_Canceled)
                                        m_DbConnection.Open();
                                }
                                finally
                                {
                                    // Impersonation covers only Open; the context is undone right
                                    // after.
                                    if (impersonationContext != null)
                                        impersonationContext.Dispose();
                                }
                            }

                            // A transaction is begun once per connection when the command asks for
                            // Begin, but not for definitions whose id starts with the metabase
                            // prefix. The isolation level comes from the MetaConnection, or is
                            // ReadCommitted without one.
                            if (!m_Canceled && m_Command != null && m_Command.Transaction == DbTransaction.Begin && m_DbTransaction == null && (m_DbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                                if (m_CachedCommand == null || m_CachedCommand.m_Id == null || !m_CachedCommand.m_Id.StartsWith("*.*.obnolia.metabase."))
                                    // Initialize the database transaction
                                    m_DbTransaction = m_DbConnection.BeginTransaction(m_Connection == null ? IsolationLevel.ReadCommitted : m_Connection.IsolationLevel);

                            if (!m_Canceled && m_DbCommand != null && m_Command.Operation != DbOperation.None)
                            {
                                // Milliseconds are turned into whole seconds, so 30500 gives 30.
                                // Below 1000, the provider's default timeout stays.
                                if (m_Timeout >= 1000)
                                    m_DbCommand.CommandTimeout = m_Timeout / 1000;

                                // Initialize the database transaction for the command
                                if (m_DbTransaction != null)
                                    m_DbCommand.Transaction = m_DbTransaction;

                                // Set the parameters values
                                IDataParameterCollection parameters = m_DbCommand.Parameters;
                                // Each arg must name a parameter already in the command, and null
                                // becomes DBNull.Value.
                                for (int i = 0; i < args.Length; i++)
                                {
                                    MetaParameter param = args[i];
                                    ((IDataParameter)parameters[param.Name]).Value = param.Value == null ? DBNull.Value : param.Value;
                                }

                                // Execute command    
                                switch (m_Command.Operation)
                                {
                                    case DbOperation.ExecuteScalar:
                                        Object value = m_DbCommand.ExecuteScalar();
                                        GetValue(ref value);
                                        result.Value = value; 
                                        break;
                                    case DbOperation.ExecuteNonQuery: 
                                        result.Value = m_DbCommand.ExecuteNonQuery(); 
                                        break;
                                    case DbOperation.ExecuteQuery:
                                    case DbOperation.ExecuteReader:
                                    case DbOperation.ExecuteReaderWithFillSchema:
                                        m_CallRecordsAffected = m_RecordsAffected = m_ColumnsAffected = 0;
                                        // SingleResult reads only the first result set.
                                        // SequentialAccess is added only without a column mapping,
                                        // because mapped reads fetch columns by index in mapping
                                        // order, not left to right. KeyInfo is added when schema
                                        // details are wanted.
                                        CommandBehavior behavior = CommandBehavior.SingleResult;
                                        if (m_CachedCommand == null || m_CachedCommand.m_ColumnMapping == null)
                                            behavior |= CommandBehavior.SequentialAccess;
                                        if (m_Command.Operation == DbOperation.ExecuteReaderWithFillSchema)
                                            behavior |= CommandBehavior.KeyInfo;
                                        m_DbReader = m_DbCommand.ExecuteReader(behavior);
                                        break;
                                }

                                // Without a reader, output parameters are collected now. With one,
                                // Read collects them after closing the reader, when ADO.NET
                                // providers fill them in.
                                if (m_DbReader == null)
                                {
                                    if (m_CachedCommand != null && m_CachedCommand.m_Audit)
                                        DbLog.AddValue(output = new StringBuilder().Append("\t\t\t"), result.Value);
                                    GetParameters(result, output);
                                }
                            }
                            else
                                if (m_DbCommand == null && !m_Canceled && m_Command != null && !(m_Command is DbCommand) && !String.IsNullOrEmpty(m_Command.Text))
                                {
                                    // A named command for which no provider command was created is
                                    // reported as missing.
                                    result.Exception = new DbException("Command does not exist:\n" + GetRequestString(), String.Empty);
                                    m_Canceled = true;
                                    success = false;
                                }

                            // Commit the database transaction
                            if (!m_Canceled && m_DbTransaction != null)
                            {
                                if ((m_DbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                                {
                                    // The transaction is committed when there is no command, when
                                    // the command asks for Commit, or under CloseOnSuccess when
                                    // the command does not also include Begin. Rollback undoes it.
                                    // In any other case it stays open for later commands on this
                                    // request.
                                    if (m_Command == null || m_Command.Transaction == DbTransaction.Commit || (((m_Command.Behavior & DbBehavior.CloseOnSuccess) == DbBehavior.CloseOnSuccess) && (m_Command.Transaction & DbTransaction.Begin) != DbTransaction.Begin))
                                    {
                                        m_DbTransaction.Commit();
                                        m_DbTransaction.Dispose();
                                        m_DbTransaction = null;
                                    }
                                    else
                                        if (m_Command.Transaction == DbTransaction.Rollback)
                                        {
                                            m_DbTransaction.Rollback();
                                            m_DbTransaction.Dispose();
                                            m_DbTransaction = null;
                                        }
                                }
                                else
                                {
                                    // If the connection is no longer open, the transaction is only
                                    // disposed.
                                    m_DbTransaction.Dispose();
                                    m_DbTransaction = null;
                                }
                            }
                        }
                        else
                            if (m_DbConnection == null && !m_Canceled && cachedResult == null)
                                if ((m_Connection != null && !(m_Connection is DbConnection)) || (m_Command != null && !(m_Command is DbCommand)))
                                {
                                    // With no connection at all, a named connection or command is
                                    // reported as missing.
                                    result.Exception = new DbException("Command does not exist:\n" + GetRequestString(), String.Empty);
                                    m_Canceled = true;
                                    success = false;
                                }
                    }
                    catch (Exception exception)
                    {
                        String text = null;
                        try
                        {
                            // The provider may claim an exception and supply its own text.
                            // Unclaimed ones are logged here only for direct requests; requests
                            // with a definition are logged through LogParams in the finally.
                            if (m_Provider == null || !m_Provider.HandleException(exception, ref text))
                            {
                                if (m_CachedCommand == null)
                                    Log(text, exception, m_CachedCommand, DbLog.ExecuteErrorEvent);
                                if (!m_Canceled)
                                {
                                    m_Canceled = true;
                                    // Provider text becomes the message and the exception text the
                                    // extended message. Without provider text, the exception text
                                    // is the message.
                                    result.Exception = new DbException(text == null ? DbLog.GetExceptionMessage(exception) : text, text == null ? String.Empty : DbLog.GetExceptionMessage(exception));
                                }
                            }
                        }
                        catch (Exception handlerException)
                        {
                            Log(handlerException, DbLog.ProviderErrorEvent);
                            result.Exception = new DbException(handlerException.Message, String.Empty);
                        }
                    }
                }
                finally
                {
                    // Errors are counted on the definition and globally, except for metabase
                    // commands.
                    if (m_CachedCommand != null && result.Exception != null)
                        if (m_CachedCommand.m_Id == null || !m_CachedCommand.m_Id.StartsWith("*.*.obnolia.metabase."))
                        {
                            m_CachedCommand.m_Errors++;
                            DbLog.IncError();
                        }

                    if (!m_Meta && DbLog.HasPerformanceCounter)
                        try { DbLog.RequestsExecuting.Decrement(); }
                        catch (Exception exception) { DbLog.HasPerformanceCounter = false; Log(exception, DbLog.DiagnosticsErrorEvent); }

                    LogParams logParams = null;
                    // A log entry is built when timing was requested, or when a non-metabase
                    // definition was canceled.
                    if (time != null || (m_CachedCommand != null && m_Canceled && m_CachedCommand.m_Id != null && !m_CachedCommand.m_Id.StartsWith("*.*.obnolia.metabase.")))
                    {
                        if (success)
                        {
                            if (m_Canceled)
                            {
                                // Without a start time, one is derived by subtracting
                                // DbCache.Time(m_Executed) milliseconds from now.
                                if (time == null)
                                    time = DateTime.Now.Subtract(TimeSpan.FromMilliseconds(DbCache.Time(m_Executed)));
                                // A canceled command that has no input audit yet logs the inputs
                                // flagged for error audit.
                                if (input == null && m_DbCommand != null && m_CachedCommand.m_Parameters != null && !m_CachedCommand.m_Audit)
                                    for (int i = 0; i < m_CachedCommand.m_Parameters.Length; i++)
                                    {
                                        CachedParameter parameter = m_CachedCommand.m_Parameters[i];
                                        if (parameter.Direction == ParameterDirection.Input || parameter.Direction == ParameterDirection.InputOutput)
                                            if (parameter.ErrorAudit)
                                            {
                                                if (input == null)
                                                    input = new StringBuilder();
                                                DbLog.AddParameter(input, parameter, String.IsNullOrEmpty(parameter.Name) ? null : (IDataParameter)m_DbCommand.Parameters[parameter.Name], null, false);
                                            }
                                    }
                            }
                            // Unaudited successful runs, and cache hits that were not canceled,
                            // get a short statistics entry. Everything else gets a full entry with
                            // the user, inputs, error text, provider, masked connection, command
                            // type and text, and outputs.
                            logParams = (!m_CachedCommand.m_Audit || cachedResult != null) && !m_Canceled ? new LogParams(time.Value, 0L, null, m_CachedCommand.m_Id, null, null, null, null, 1, cachedResult == null ? 0 : 1) :
                                new LogParams(time.Value, m_Id, m_User, m_CachedCommand.m_Id, input == null ? null : input.ToString(), result.Exception != null ? String.IsNullOrEmpty(result.Exception.ExtendedErrorMessage) ? result.Exception.Message : result.Exception.ExtendedErrorMessage : null, new StringBuilder(m_CachedCommand.m_ProviderName).Append('\t').Append(m_CachedCommand.m_Provider == null ? null : m_CachedCommand.m_Provider.GetType().FullName).Append('\t').Append(HidePassword(m_DbConnection == null ? m_CachedCommand.m_Connection : m_DbConnection.ConnectionString)).Append('\t').Append((int)m_CachedCommand.m_Type).Append('\t').Append(m_DbCommand == null ? m_CachedCommand.m_Text : m_DbCommand.CommandText).ToString(), output == null ? null : output.ToString(), m_CachedCommand.m_Stat ? 2 : 0, cachedResult == null ? 0 : 1);
                        }
                    }

                    // With no reader open the result is final. Finalize closes it when the
                    // connection, command or reader is missing or the reader is closed.
                    if (m_Command == null || m_Canceled || m_DbReader == null)
                    {
                        Finalize(result, m_DbConnection == null || m_DbCommand == null || m_DbReader == null || m_DbReader.IsClosed);
                        if (logParams != null)
                        {
                            logParams.Time = Timer.Duration(start);
                            logParams.SetState(this, m_Command != null ? m_Command.Operation : (DbOperation?)null, m_DbTransaction != null, result);
                            DbLog.Log(logParams);
                        }
                    }
                    else
                    {
                        // Get data reader
                        if (logParams != null)
                        {
                            // With a reader open, the log shows Open|Executing, and Read fetches
                            // the first page, skipping the combined start rows, then finalizes the
                            // packet.
                            result.State = DbState.Open | DbState.Executing;
                            logParams.Time = Timer.Duration(start);
                            logParams.SetState(this, m_Command.Operation, m_DbTransaction != null, result);
                            DbLog.Log(logParams);
                        }
                        Read(result, (m_CachedCommand == null ? 0 : m_CachedCommand.m_StartRecord) + m_Command.StartRecord);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Adds a column. Meta requests add names and types exactly as given. Other requests first
        /// make the name unique, as the two-argument overload does, and normalize the type: null,
        /// XmlReader and Object become String, IDataAdapter becomes Int32, and non-serializable
        /// types become String.
        /// </summary>
        private void GenerateColumn(Dictionary<string, int> hash, DataColumnCollection columns, String columnName, Type type)
        {
            if (!m_Meta)
            {
                bool isEmpty;
                if (isEmpty = String.IsNullOrEmpty(columnName))
                    columnName = "Column";

                int count;
                String name, key = columnName.ToLower();
                if (hash.TryGetValue(key, out count) || isEmpty)
                {
                    do
                        key = (name = columnName + (++count)).ToLower();
                    while (hash.ContainsKey(key));
                    hash[key] = count;
                    columnName = name;
                }
                else
                    hash[key] = 0;

                if (type == null || typeof(XmlReader).IsAssignableFrom(type) || type == typeof(Object))
                    type = typeof(String);
                else
                    if (typeof(IDataAdapter).IsAssignableFrom(type))
                        type = typeof(Int32);
                    else
                        if (!type.IsSerializable)
                            type = typeof(String);
            }
            columns.Add(columnName, type);
        }

        /// <summary>
        /// Fetches the next page of an open reader, with no start rows to skip.
        /// </summary>
        public DbResult Read()
        {
            DbResult result = new DbResult(m_Id);
            Read(result, 0);
            return result;
        }

        /// <summary>
        /// Reads the next page from the open reader into packet, as a DataTable or, for
        /// ExecuteQuery, as XML text. Columns are rebuilt on each call from the reader, through the
        /// mapping when there is one. Reading stops at the request budget, which ends the request,
        /// or at the per-call limit or reader timeout, which leave the reader open. When the reader
        /// ends or the request is canceled, the reader is closed, output parameters are collected
        /// and Finalize sets the packet state.
        /// </summary>
        public void Read(DbResult packet, int start)
        {
            // count is the total before this call. It yields m_CallRecordsAffected and limits
            // schema loading to the first page.
            int count = m_RecordsAffected;
            long time = 0L;
            Nullable<DateTime> executed = null;
            StringBuilder output = null;
            Boolean hasRows, isQuery;
            Monitor.Enter(m_SyncExecute);
            try
            {
                if (!m_Meta && DbLog.HasPerformanceCounter)
                    try { DbLog.RequestsExecuting.Increment(); }
                    catch (Exception exception) { DbLog.HasPerformanceCounter = false; Log(exception, DbLog.DiagnosticsErrorEvent); }
                m_Accessed = m_Executed = Environment.TickCount & Int32.MaxValue;
                m_Executing = true;
                m_ReturnData = true;
                // Meta requests read rows regardless of budget.
                hasRows = m_MaxRecords > 0 || m_Meta;
                isQuery = m_Command != null && m_Command.Operation == DbOperation.ExecuteQuery;

                try
                {
                    if (!m_Canceled && m_DbReader != null && !m_DbReader.IsClosed)
                    {
                        // With no budget, a non-query command that has produced no rows yet still
                        // goes on, so the caller gets its columns.
                        if (hasRows || (m_RecordsAffected == 0 && !isQuery))
                        {
                            if (m_CachedCommand != null)
                                if (m_CachedCommand.m_Audit || m_CachedCommand.m_Stat)
                                    executed = DateTime.Now;
                            time = Timer.Current();
                            // Start rows are read and dropped: a start of 2 reads two rows. If the
                            // reader ends first, hasRows becomes false.
                            if (start > 0)
                            {
                                bool read;
                                do
                                {
                                    if (start-- <= 0)
                                        break;
                                    read = m_DbReader.Read();
                                    hasRows = read;
                                }
                                while (read && !m_Canceled);
                            }
                            // start is reused to hold the tick count at which row loading begins.
                            start = Environment.TickCount & Int32.MaxValue;
                            int fieldCount = m_DbReader.FieldCount;
                            // The first row is read here. A non-query first page with no budget
                            // goes on without reading, to build columns only.
                            if (!m_Canceled && (hasRows && (hasRows = m_DbReader.Read()) || (m_RecordsAffected == 0 && !isQuery)))
                                if (!m_Canceled && fieldCount > 0)
                                {
                                    int findings = 0;
                                    DataTable table = isQuery ? null : new DataTable();
                                    DataColumnCollection columns = isQuery ? null : table.Columns;
                                    List<String> finalFields = isQuery ? new List<String>(fieldCount) : null;
                                    List<Type> finalTypes = isQuery ? new List<Type>(fieldCount) : null;
                                    Dictionary<String, int> hash = new Dictionary<String, int>(fieldCount);
                                    bool needMapping = m_CachedCommand != null && m_CachedCommand.m_ColumnMapping != null && m_MaxRecords != -2;
                                    int[] sourceIndexes = null, targetIndexes = null;
                                    if (needMapping)
                                    {
                                        sourceIndexes = new int[fieldCount];
                                        foreach (KeyValuePair<String, ColumnMap> pair in m_CachedCommand.m_ColumnMapping)
                                        {
                                            int sourceIndex;
                                            if (pair.Value.Name is Int32)
                                            {
                                                sourceIndex = (Int32)pair.Value.Name;
                                                if (sourceIndex < 0)
                                                    continue;
                                                if (sourceIndex >= fieldCount)
                                                    continue;
                                            }
                                            else
                                                try { sourceIndex = m_DbReader.GetOrdinal(pair.Value.Name.ToString()); }
                                                catch (ArgumentOutOfRangeException) { continue; }
                                                catch (IndexOutOfRangeException) { continue; }
                                            // A source column already used by an earlier mapping
                                            // entry is skipped, so the first entry wins.
                                            if (sourceIndexes[sourceIndex] == 0)
                                            {
                                                // The mapped type, when given, overrides the
                                                // reader's field type.
                                                Type type = pair.Value.Type ?? m_DbReader.GetFieldType(sourceIndex);
                                                if (isQuery)
                                                {
                                                    String name = pair.Key;
                                                    GenerateColumn(hash, ref name);
                                                    finalFields.Add(name);
                                                    finalTypes.Add(type);
                                                }
                                                else
                                                    GenerateColumn(hash, columns, pair.Key, type);
                                                sourceIndexes[sourceIndex] = ++findings;
                                            }
                                        }
                                        // When no mapping matches any reader column, hasRows is
                                        // cleared so that the reader is closed and no rows are
                                        // produced.
                                        if (findings > 0)
                                        {
                                            targetIndexes = new int[findings];
                                            int p;
                                            for (int i = 0; i < fieldCount; i++)
                                                if ((p = sourceIndexes[i]) > 0)
                                                    targetIndexes[--p] = i;
                                        }
                                        else
                                            hasRows = false;
                                    }
                                    else
                                        for (int i = 0; i < fieldCount; i++)
                                        {
                                            String name = m_DbReader.GetName(i);
                                            Type type = m_DbReader.GetFieldType(i);
                                            if (isQuery)
                                            {
                                                GenerateColumn(hash, ref name);
                                                finalFields.Add(name);
                                                finalTypes.Add(type);
                                            }
                                            else
                                                GenerateColumn(hash, columns, name, type);
                                        }
                                    m_ColumnsAffected = isQuery ? finalFields.Count : columns.Count;

                                    // Schema details are applied only on the first page of
                                    // ExecuteReaderWithFillSchema, and only when some column
                                    // exists to receive them.
                                    if (m_Command != null && m_Command.Operation == DbOperation.ExecuteReaderWithFillSchema && count == 0)
                                        if (!needMapping || findings > 0)
                                            try
                                            {
                                                DataTable schemaTable = m_DbReader.GetSchemaTable();
                                                DataColumnCollection schemaColumns = schemaTable.Columns;
                                                // Schema rows are sorted by ColumnOrdinal, so j is
                                                // the source ordinal. With mapping, sourceIndexes
                                                // turns it into the target column, and unmapped
                                                // sources are skipped.
                                                DataRow[] rows = schemaTable.Select(null, "ColumnOrdinal ASC", DataViewRowState.CurrentRows);
                                                int readOnlyColumnIndex = schemaColumns.IndexOf("IsReadOnly"),
                                                    allowDBNullColumnIndex = schemaColumns.IndexOf("AllowDBNull"),
                                                    columnSizeIndex = schemaColumns.IndexOf("ColumnSize"),
                                                    uniqueColumnIndex = schemaColumns.IndexOf("IsUnique");
                                                for (int i = rows.Length, j = 0; j < i; j++)
                                                {
                                                    DataRow row = rows[j];
                                                    int p;
                                                    DataColumn column;
                                                    if (needMapping)
                                                    {
                                                        if ((p = sourceIndexes[j]) <= 0)
                                                            continue;
                                                        column = columns[--p];
                                                    }
                                                    else
                                                        column = columns[j];
                                                    Type type = column.DataType;
                                                    // MaxLength is copied only for string columns with a
                                                    // positive size.
                                                    if (type == typeof(String) && columnSizeIndex >= 0 && !Convert.IsDBNull(row[columnSizeIndex]) && (int)row[columnSizeIndex] > 0)
                                                        column.MaxLength = (int)row[columnSizeIndex];
                                                    if (readOnlyColumnIndex >= 0 && !Convert.IsDBNull(row[readOnlyColumnIndex]) && (Boolean)row[readOnlyColumnIndex])
                                                        column.ReadOnly = true;
                                                    // AllowDBNull is cleared only for writable columns.
                                                    // Unique columns, array types excepted, also become
                                                    // non-null.
                                                    if (allowDBNullColumnIndex >= 0 && !Convert.IsDBNull(row[allowDBNullColumnIndex]) && !(Boolean)row[allowDBNullColumnIndex] && !column.ReadOnly)
                                                        column.AllowDBNull = false;
                                                    if (uniqueColumnIndex >= 0 && !Convert.IsDBNull(row[uniqueColumnIndex]) && (Boolean)row[uniqueColumnIndex] && !type.IsArray)
                                                    {
                                                        column.Unique = true;
                                                        column.AllowDBNull = false;
                                                    }
                                                }
                                            }
                                            catch (Exception exception) { Log(exception, DbLog.SchemaErrorEvent); }
                                    
                                    String result = String.Empty;
                                    if (hasRows)
                                    {
                                        // Per-call copies: maxRecordsPerCall and readerTimeout
                                        // restart on every call, while m_MaxRecords keeps counting
                                        // across calls.
                                        int readerTimeout = m_ReaderTimeout, maxRecordsPerCall = m_MaxRecordsPerCall;
                                        object[] values = new Object[needMapping ? findings : fieldCount];
                                        Serializer serializer = isQuery ? new Serializer(finalTypes, finalFields) : null;
                                        if (isQuery)
                                            serializer.StartSerialize();
                                        else
                                            table.BeginLoadData();
                                        try
                                        {
                                            do
                                            {
                                                // With mapping, values are fetched by index in
                                                // mapping order; otherwise GetValues fills all
                                                // fields at once.
                                                if (needMapping)
                                                    for (int i = 0; i < findings; i++)
                                                        values[i] = m_DbReader.GetValue(targetIndexes[i]);
                                                else
                                                    m_DbReader.GetValues(values);
                                                // A cancel between rows drops the row just read.
                                                if (m_Canceled)
                                                    break;
                                                if (isQuery)
                                                    serializer.SerializeElement(values);
                                                else
                                                    table.LoadDataRow(values, true);
                                                m_Executed = m_Accessed = Environment.TickCount & Int32.MaxValue;
                                                m_RecordsAffected++;
                                                if (!m_Meta)
                                                {
                                                    // The span is corrected once for the masked tick
                                                    // count wrapping. A start of 2147483000 and a
                                                    // current count of 200 give -2147482800, corrected
                                                    // to 847.
                                                    int span = m_Accessed - start;
                                                    if (span < 0)
                                                        span += Int32.MaxValue;
                                                    // Using up the request budget ends the request;
                                                    // hasRows is cleared so the reader is closed below.
                                                    if (--m_MaxRecords <= 0)
                                                    {
                                                        hasRows = false;
                                                        break;
                                                    }
                                                    // Hitting the per-call limit or the reader timeout
                                                    // ends only this call; the reader stays open for the
                                                    // next Read.
                                                    if (--maxRecordsPerCall <= 0 || span >= readerTimeout)
                                                        break;
                                                }
                                            }
                                            while ((hasRows = m_DbReader.Read()) && !m_Canceled);
                                        }
                                        finally
                                        {
                                            if (isQuery)
                                                result = serializer.EndSerialize();
                                            else
                                                table.EndLoadData();
                                            // The rows produced by this call alone.
                                            m_CallRecordsAffected = m_RecordsAffected - count;
                                        }
                                    }
                                    // Value is the total across all calls, not this page's count.
                                    packet.Value = m_RecordsAffected;
                                    if (isQuery)
                                        packet.ResultSet = result;
                                    else
                                        if (columns.Count > 0)
                                        {
                                            packet.DataSet = new DataSet();
                                            packet.DataSet.Tables.Add(table);
                                        }
                                }
                            // A reader with no fields has nothing more to return.
                            if (fieldCount <= 0)
                                hasRows = false;
                        }
                    }
                    if (m_CachedCommand != null && m_CachedCommand.m_Audit)
                        DbLog.AddValue(output = new StringBuilder().Append("\t\t\t"), packet.Value);
                    // The reader is closed before GetParameters, because ADO.NET providers fill
                    // output parameters once the reader closes. The finally collects them even if
                    // Close throws.
                    if (m_Canceled || !hasRows)
                        try
                        {
                            if (m_DbReader != null)
                            {
                                m_DbReader.Close();
                                m_DbReader = null;
                            }
                        }
                        finally
                        {
                            GetParameters(packet, output);
                        }
                    // Pages are collected for the result cache. An XML page adds the text from its
                    // first entity tag up to its closing ArrayOfEntity tag, inserted before the
                    // closing tag of the collected text. A table page has its rows loaded into the
                    // collected table. The first page is kept as it is.
                    if (m_NeedCached)
                    {
                        if (isQuery)
                        {
                            if (packet.ResultSet != null)
                                if (m_CachedResultSet != null)
                                {
                                    int index = packet.ResultSet.IndexOf(Serializer.EntityTag);
                                    m_CachedResultSet = m_CachedResultSet.Insert(m_CachedResultSet.LastIndexOf(Serializer.ArrayOfEntityTag), packet.ResultSet.Substring(index, packet.ResultSet.LastIndexOf(Serializer.ArrayOfEntityTag) - index));
                                }
                                else
                                    m_CachedResultSet = packet.ResultSet;
                        }
                        else
                            if (packet.DataSet != null)
                            {
                                DataTable newTable = packet.DataSet.Tables[0];
                                if (m_CachedTable != null)
                                {
                                    m_CachedTable.BeginLoadData();
                                    try
                                    {
                                        foreach (DataRow row in newTable.Rows)
                                            m_CachedTable.LoadDataRow(row.ItemArray, true);
                                    }
                                    finally
                                    {
                                        m_CachedTable.EndLoadData();
                                    }
                                }
                                else
                                    m_CachedTable = newTable;
                            }
                    }
                }
                catch (Exception exception)
                {
                    String text = null;
                    try
                    {
                        // Same exception handling as Execute: unclaimed errors are logged here
                        // only for direct requests.
                        if (m_Provider == null || !m_Provider.HandleException(exception, ref text))
                        {
                            if (m_CachedCommand == null)
                                Log(text, exception, DbLog.ReadErrorEvent);
                            if (!m_Canceled)
                            {
                                m_Canceled = true;
                                packet.Exception = new DbException(text == null ? DbLog.GetExceptionMessage(exception) : text, text == null ? String.Empty : DbLog.GetExceptionMessage(exception));
                            }
                        }
                    }
                    catch (Exception handlerException)
                    {
                        Log(handlerException, DbLog.ProviderErrorEvent);
                    }
                }
                finally
                {
                    // Finalize calls Close, which resets m_Canceled, so the cancel state is
                    // captured first for the log entry.
                    bool stopped = m_Canceled;

                    if (m_CachedCommand != null && packet.Exception != null)
                        if (m_CachedCommand.m_Id == null || !m_CachedCommand.m_Id.StartsWith("*.*.obnolia.metabase."))
                        {
                            m_CachedCommand.m_Errors++;
                            DbLog.IncError();
                        }

                    if (!m_Meta && DbLog.HasPerformanceCounter)
                        try { DbLog.RequestsExecuting.Decrement(); }
                        catch (Exception exception) { DbLog.HasPerformanceCounter = false; Log(exception, DbLog.DiagnosticsErrorEvent); }
                    packet.HasRows = hasRows;
                    // The packet closes when no rows remain or when this call produced no data.
                    Finalize(packet, !hasRows || (!isQuery && packet.DataSet == null) || (isQuery && packet.ResultSet == null));
                    // A canceled call on a non-metabase definition is logged even without audit or
                    // statistics.
                    if (executed != null || (m_CachedCommand != null && stopped && m_CachedCommand.m_Id != null && !m_CachedCommand.m_Id.StartsWith("*.*.obnolia.metabase.")))
                    {
                        if (executed == null)
                            executed = DateTime.Now.Subtract(TimeSpan.FromMilliseconds(DbCache.Time(m_Executed)));
                        LogParams logParams = (m_CachedCommand.m_Audit || stopped) ? new LogParams(executed.Value, m_Id, m_User, m_CachedCommand.m_Id, null, packet.Exception != null ? String.IsNullOrEmpty(packet.Exception.ExtendedErrorMessage) ? packet.Exception.Message : packet.Exception.ExtendedErrorMessage : null, null, output == null ? null : output.ToString(), m_CachedCommand.m_Stat ? 2 : 0, 0) : new LogParams(executed.Value, 0L, null, m_CachedCommand.m_Id, null, null, null, null, 1, 0);
                        logParams.Time = Timer.Duration(time);
                        logParams.SetState(this, null, m_DbTransaction != null, packet);
                        DbLog.Log(logParams);
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncExecute);
            }
        }

        /// <summary>
        /// Completes a command. It marks the request idle, clears caches tied to a trigger command,
        /// and drops the data if Cancel(false) was used. On cancel or close it also sets the packet
        /// state, closes the provider objects and, when asked, stores the result in the cache.
        /// </summary>
        private void Finalize(DbResult packet, bool close)
        {
            m_Executing = false;
            m_Accessed = Environment.TickCount & Int32.MaxValue;
            // A trigger definition clears the cached results of every command registered under its
            // id.
            if (m_CachedCommand != null && m_CachedCommand.m_IsTrigger)
            {
                // Clear cached request on trigger
                List<CachedCommand> commands = DbCache.GetCachedCommands(m_CachedCommand.m_Id);
                if (commands != null)
                    for (int i = commands.Count - 1; i >= 0; i--)
                        commands[i].ClearCache();
            }

            if (!m_ReturnData)
            {
                packet.DataSet = null;
                packet.ResultSet = null;
            }

            // The request leaves DbCache and reports Closed when there is no command, on a clean
            // finish with no open transaction under CloseOnSuccess, on cancel under CloseOnCancel,
            // or on an error under CloseOnFault. Otherwise it stays registered and reports Open
            // for later commands, even though its reader and command are closed.
            if (m_Canceled || close)
            {
                if (m_Command == null || ((packet.Exception == null && !m_Canceled && m_DbTransaction == null && (m_Command.Behavior & DbBehavior.CloseOnSuccess) == DbBehavior.CloseOnSuccess) ||
                    ((m_Canceled && (m_Command.Behavior & DbBehavior.CloseOnCancel) == DbBehavior.CloseOnCancel) || (packet.Exception != null && (m_Command.Behavior & DbBehavior.CloseOnFault) == DbBehavior.CloseOnFault))))
                {
                    DbCache.RemoveRequest(this);
                    packet.State = DbState.Closed;
                }
                else
                    packet.State = DbState.Open;
                // Canceled is added on top of Closed or Open.
                if (m_Canceled)
                    packet.State |= DbState.Canceled;
                Close();
                // Caching happens after Close, from the pages collected in m_CachedTable or
                // m_CachedResultSet.
                if (m_NeedCached)
                    m_CachedCommand.AddToCache(this, packet);
            }
            else
                packet.State = DbState.Open;
            // A transaction still open is flagged in the state.
            if (m_DbTransaction != null)
                packet.State |= DbState.Transaction;
        }

        /// <summary>
        /// Keeps the current m_ReturnData setting.
        /// </summary>
        public void Cancel()
        {
            Cancel(m_ReturnData);
        }

        /// <summary>
        /// Marks the request canceled. If a command is running on an open connection and the
        /// provider can cancel, it asks the provider to cancel that command. Only the instance is
        /// locked, not m_SyncExecute, so this can run while Execute or Read is waiting inside the
        /// provider. Exceptions from the provider's Cancel are logged.
        /// </summary>
        public void Cancel(bool returnData)
        {
            if (!m_Canceled)
                lock (this)
                {
                    m_Canceled = true;
                    m_ReturnData = returnData;
                    if (m_Executing && m_DbCommand != null && m_DbConnection != null && m_Provider.CanCancel && (m_DbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                        try { m_DbCommand.Cancel(); }
                        catch (Exception exception) { Log(exception, DbLog.FinalizeErrorEvent); }
                }
        }

        /// <summary>
        /// Releases provider objects in order: the reader; then the transaction, rolled back if the
        /// request was canceled and the connection is open; then the command with any disposable
        /// parameter values; then the connection. The connection and its transaction are kept while
        /// a transaction is open on an open connection. Errors are logged rather than passed on.
        /// </summary>
        public void Close()
        {
            lock (m_SyncExecute)
            {
                lock (this)
                {
                    try
                    {
                        try
                        {
                            try
                            {
                                if (m_DbReader != null)
                                {
                                    m_DbReader.Close();
                                    m_DbReader = null;
                                }
                            }
                            catch (Exception exception) { m_DbReader = null; Log(exception, DbLog.FinalizeErrorEvent); }
                            if (m_Canceled && m_DbTransaction != null && m_DbConnection != null)
                                try
                                {
                                    if ((m_DbConnection.State & ConnectionState.Open) == ConnectionState.Open)
                                        m_DbTransaction.Rollback();
                                }
                                catch (Exception exception) { Log(exception, DbLog.FinalizeErrorEvent); }
                                finally
                                {
                                    m_DbTransaction.Dispose();
                                    m_DbTransaction = null;
                                }
                            if (m_DbCommand != null)
                            {
                                // A command still marked as executing is canceled before it is
                                // disposed.
                                if (!m_Canceled && m_Executing)
                                    Cancel();
                                try
                                {
                                    // Parameter values that implement IDisposable are disposed
                                    // along with the command.
                                    IDataParameterCollection parameters = m_DbCommand.Parameters;
                                    int count = parameters.Count;
                                    for (int i = 0; i < count; i++)
                                    {
                                        IDisposable value = ((IDataParameter)parameters[i]).Value as IDisposable;
                                        if (value != null)
                                            value.Dispose();
                                    }
                                }
                                finally
                                {
                                    m_DbCommand.Dispose();
                                    m_DbCommand = null;
                                }
                            }
                        }
                        finally
                        {
                            // The cancel flag is reset here, since Interlocked.Increment starts
                            // ids at 1, so the request can run its next command.
                            m_Canceled = m_Id == 0L;
                            // The connection is kept while a transaction is open on it; a
                            // transaction on a closed connection is disposed together with the
                            // connection.
                            if (m_DbConnection != null)
                                if (m_DbTransaction == null || (m_DbConnection.State & ConnectionState.Open) != ConnectionState.Open)
                                {
                                    if (m_DbTransaction != null)
                                    {
                                        m_DbTransaction.Dispose();
                                        m_DbTransaction = null;
                                    }
                                    m_DbConnection.Close();
                                    m_DbConnection = null;
                                }
                        }
                    }
                    catch (Exception exception) { m_DbCommand = null; m_DbReader = null; Log(exception, DbLog.FinalizeErrorEvent); }
                }
            }
        }

        #endregion
    }
}    
