/*
 * Holds the service's process-wide caches: provider instances, metabase commands and connections,
 * authorization decisions, user credits, cached commands with their results and triggers, and the
 * table of live requests. Settings come from the "ObnoLia/Service" configuration section, and the
 * selected service profile supplies the timeouts, record limits and authorization rules.
 * CheckAccess and CheckDirectAccess walk those rules once per caller and store the answer. Each
 * DbRequest is registered with AddRequest so a background thread can close requests that pass
 * their limits. ClearCache empties the caches, asks the metabase to remove stored credits, and
 * resets the old providers, by default only once no requests remain.
 */
namespace ObnoLia
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.Common;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Configuration;
    using System.Text;
    using System.Threading;
    using System.Web;
    using System.Web.Security;
    using System.Xml;

    /// <summary>
    /// Кэш метабазы сервиса.
    /// </summary>
    public static class DbCache
    {
        #region Private Fields

        /// <summary>
        /// Анонимное SID основной учетной записи.
        /// </summary>
        private static readonly SecurityIdentifier m_Anonymous = new SecurityIdentifier(WellKnownSidType.AnonymousSid, null);

        /// <summary>
        /// Правила доступа к сервису.
        /// </summary>
        internal static List<AuthorizationRule> m_Rules = new List<AuthorizationRule>();

        /// <summary>
        /// Правила прямого доступа к сервису.
        /// </summary>
        internal static List<AuthorizationRule> m_DirectAccessRules = new List<AuthorizationRule>();

        /// <summary>
        /// Кэшированные провайдеры сервиса.
        /// </summary>
        internal static string[] m_ProviderList;

        /// <summary>
        /// Кэшированные роли сервиса.
        /// </summary>
        internal static string[] m_RoleList;

        /// <summary>
        /// Используется основная или резервная метабаза.
        /// </summary>
        public static bool m_PrimaryMetabase = true;

        /// <summary>
        /// Кэшированные роли метабазы.
        /// </summary>
        private static bool m_CachedRoles;

        /// <summary>
        /// Соединение с метабазой.
        /// </summary>
        private static DbConnection m_MetaConnection;

        /// <summary>
        /// Список ролей.
        /// </summary>
        private static List<string> m_Roles = new List<string>();

        /// <summary>
        /// Словарь пользовательских групп.
        /// </summary>
        private static Dictionary<string, SecurityIdentifier> m_Groups = new Dictionary<string, SecurityIdentifier>();

        /// <summary>
        /// Правила роли.
        /// </summary>
        private static Dictionary<string, List<AuthorizationRule>> m_MapRole = new Dictionary<string, List<AuthorizationRule>>();

        /// <summary>
        /// Имена пользователей.
        /// </summary>
        private static Dictionary<SecurityIdentifier, string> m_Users = new Dictionary<SecurityIdentifier, string>();

        /// <summary>
        /// Доступ пользователя Windows.
        /// </summary>
        private static Dictionary<SecurityIdentifier, bool> m_AccessCoreWindows = new Dictionary<SecurityIdentifier, bool>();

        /// <summary>
        /// Доступ пользователя IIS.
        /// </summary>
        private static Dictionary<string, bool> m_AccessCore = new Dictionary<string, bool>();

        /// <summary>
        /// Доступ к сервису методами сервиса.
        /// </summary>
        private static Dictionary<string, bool> m_DirectAccess = new Dictionary<string, bool>();

        /// <summary>
        /// Команды метабазы.
        /// </summary>
        private static Dictionary<string, DbCommand> m_MetaCommand = new Dictionary<string, DbCommand>();

        /// <summary>
        /// Провайдеры.
        /// </summary>
        private static Dictionary<string, IDbProvider> m_Providers = new Dictionary<string, IDbProvider>();

        /// <summary>
        /// Команды.
        /// </summary>
        private static Dictionary<string, CachedCommand> m_Command = new Dictionary<string, CachedCommand>();

        /// <summary>
        /// Запросы.
        /// </summary>
        private static Dictionary<long, DbRequest> m_Request = new Dictionary<long, DbRequest>();

        /// <summary>
        /// Доступы.
        /// </summary>
        private static Dictionary<string, bool> m_Access = new Dictionary<string, bool>();

        /// <summary>
        /// Идентификаторы сессий пользователей.
        /// </summary>
        private static Dictionary<string, ulong> m_Credits = new Dictionary<string, ulong>();

        /// <summary>
        /// Роли пользователей.
        /// </summary>
        private static Dictionary<string, string> m_UserRoles = new Dictionary<string, string>();

        /// <summary>
        /// Кэшированные результаты команд.
        /// </summary>
        private static Dictionary<string, List<CachedResult>> m_CachedResults = new Dictionary<string, List<CachedResult>>();

        /// <summary>
        /// Триггеры команд.
        /// </summary>
        private static Dictionary<string, List<CachedCommand>> m_Triggers = new Dictionary<string, List<CachedCommand>>();

        /// <summary>
        /// Синхронизация доступа к кешу.
        /// </summary>
        private static object m_SyncRoot = new object();

        /// <summary>
        /// Синхронизация доступа к метабазе.
        /// </summary>
        private static object m_SyncMeta = new object();

        /// <summary>
        /// Синхронизация очистки.
        /// </summary>
        private static object m_SyncClear = new object();

        /// <summary>
        /// Поток очистки запросов.
        /// </summary>
        private static Thread m_Cleanup = new Thread(CleanupThread);

        #endregion

        #region Public/Internal Fields

        /// <summary>
        /// Время перезагрузки кэша.
        /// </summary>
        internal static DateTime m_CacheDate = DateTime.UtcNow;

        /// <summary>
        /// Время жизни кэша в минутах.
        /// </summary>
        internal static volatile int m_CacheLifetime = 60;

        /// <summary>
        /// Таймаут сна потока очистки.
        /// </summary>
        internal static volatile int m_CleanupSleep = 60000;

        /// <summary>
        /// Максимум ошибок по одному запросу.
        /// </summary>
        internal static volatile int m_MaxErrorsPerRequest = 5;

        /// <summary>
        /// Минимальное время жизни запроса.
        /// </summary>
        internal static int m_MinRequestLifetime = 600000;

        /// <summary>
        /// Максимальное время жизни запроса.
        /// </summary>
        internal static int m_MaxRequestLifetime = 600000;

        /// <summary>
        /// Минимальное время отклика запроса.
        /// </summary>
        internal static int m_MinRequestTimeout = 300000;

        /// <summary>
        /// Максимальное время отклика запроса.
        /// </summary>
        internal static int m_MaxRequestTimeout = 300000;

        /// <summary>
        /// Минимальное время ожидания обращения к запросу.
        /// </summary>
        internal static int m_MinRequestAccessTimeout = 60000;

        /// <summary>
        /// Максимальное время ожидания обращения к запросу.
        /// </summary>
        internal static int m_MaxRequestAccessTimeout = 60000;

        /// <summary>
        /// Минимальное число строк в одном ответе.
        /// </summary>
        internal static int m_MinRecords = 100;

        /// <summary>
        /// Максимальное число строк в ответе.
        /// </summary>
        internal static int m_MaxRecords = 50000;

        /// <summary>
        /// Максимальное число строк в одном ответе.
        /// </summary>
        internal static int m_MaxRecordsPerCall = 500;

        /// <summary>
        /// Минимальное время отклика между получением строк.
        /// </summary>
        internal static int m_MinReaderTimeout = 100;

        /// <summary>
        /// Максимальное время отклика между получением строк.
        /// </summary>
        internal static int m_MaxReaderTimeout = 1000;

        #endregion

        #region Constructor

        /// <summary>
        /// The profile is loaded before the cleanup thread starts, so the first sleep already uses
        /// the configured CleanupTimeout. The thread is a background thread, so it does not keep
        /// the process alive.
        /// </summary>
        static DbCache()
        {
            LoadServiceProfile();
            m_Cleanup.IsBackground = true;
            m_Cleanup.Start();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the cached list when there is one. Otherwise it joins the invariant names of the
        /// registered ADO.NET factories with the Provider names from the configuration, skipping
        /// any configured name that matches an earlier entry ignoring case. For example, a factory
        /// "System.Data.SqlClient" and a configured "system.data.sqlclient" give one entry, with
        /// the factory's spelling. The result stays cached until ClearCache sets m_ProviderList
        /// back to null.
        /// </summary>
        internal static string[] GetProviders()
        {
            string[] providers = m_ProviderList;
            if (providers == null)
            {
                XmlDocument xml = LoadXml();
                if (xml != null)
                {
                    List<string> list = new List<string>();
                    // Keys are upper-cased, so the set detects duplicates regardless of case while
                    // the list keeps each name's original spelling.
                    Dictionary<string, bool> set = new Dictionary<string, bool>();
                    DataTable schema = DbProviderFactories.GetFactoryClasses();
                    string key;
                    foreach (DataRow dataRow in schema.Rows)
                    {
                        key = dataRow["InvariantName"].ToString();
                        list.Add(key);
                        set[key.ToUpper()] = true;
                    }
                    string name;
                    foreach (XmlElement element in xml.SelectNodes("Service/Providers/Provider"))
                    {
                        name = element.ParseString("Name");
                        key = name.ToUpper();
                        if (!String.IsNullOrEmpty(name) &&
                            !set.ContainsKey(key))
                        {
                            list.Add(name);
                            set[key] = true;
                        }
                    }
                    providers = list.ToArray();
                }
                // An empty array rather than null is cached, so an empty lookup is not repeated
                // until the cache is cleared.
                m_ProviderList = providers = (providers ?? new string[0]);
            }
            return providers;
        }

        /// <summary>
        /// Roles come from the service host's role provider when one is configured, otherwise from
        /// the ASP.NET Roles API, whose exceptions are swallowed. When there is no
        /// OperationContext, an empty array is cached and stays until ClearCache resets m_RoleList.
        /// </summary>
        internal static string[] GetRoles()
        {
            string[] roles = m_RoleList;
            if (roles == null)
            {
                OperationContext context = OperationContext.Current;
                if (context != null)
                {
                    ServiceHostBase host = context.Host;
                    if (host != null &&
                        host.Authorization != null &&
                        host.Authorization.RoleProvider != null)
                    {
                        roles = host.Authorization.RoleProvider.GetAllRoles();
                    }
                    else
                    {
                        try
                        {
                            roles = Roles.GetAllRoles();
                        }
                        catch { }
                    }
                }
                m_RoleList = roles = (roles ?? new string[0]);
            }
            return roles;
        }

        /// <summary>
        /// Builds two NAME/VALUE tables. Information holds managed memory and, when counters are
        /// available, one reading of each performance counter; Configuration holds the current
        /// settings. Millisecond settings are divided by 1000 to show seconds, so
        /// m_MinRequestLifetime 600000 is shown as 600. Reader timeouts and record counts are shown
        /// unchanged.
        /// </summary>
        internal static DataSet GetInfo()
        {
            DataSet result = new DataSet();
            DataTable informationTable = new DataTable("Information");
            DataTable configurationTable = new DataTable("Configuration");

            informationTable.Columns.AddRange(new DataColumn[] {
                new DataColumn("NAME", typeof(String)),
                new DataColumn("VALUE", typeof(String)) });
            configurationTable.Columns.AddRange(new DataColumn[] {
                new DataColumn("NAME", typeof(String)),
                new DataColumn("VALUE", typeof(String)) });

            informationTable.BeginLoadData();
            try
            {
                informationTable.LoadDataRow(new object[] {
                    "Memory", GC.GetTotalMemory(false) }, true);
                // A failure in any counter read stops the remaining reads and turns counters off
                // for the whole service. Rows loaded before the failure stay in the table.
                if (DbLog.HasPerformanceCounter)
                {
                    try
                    {
                        informationTable.LoadDataRow(new object[] {
                            "Processor", DbLog.ProcessorTime.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Cleanup Threads", DbLog.CleanupThreads.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Errors", DbLog.Errors.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Errors/Sec", DbLog.ErrorsPerSecond.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Request Execution Time", DbLog.RequestExecutionTime.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests", DbLog.RequestsCount.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests Executing", DbLog.RequestsExecuting.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests Killed", DbLog.RequestsKilled.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests Killed/Sec", DbLog.RequestsKilledPerSecond.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests Log", DbLog.RequestsLog.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests Log/Sec", DbLog.RequestsLogPerSecond.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests Total", DbLog.RequestsTotal.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Requests/Sec", DbLog.RequestsPerSecond.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Rows", DbLog.Rows.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Rows Total", DbLog.RowsTotal.NextValue() }, true);
                        informationTable.LoadDataRow(new object[] {
                            "Rows/Sec", DbLog.RowsPerSecond.NextValue() }, true);
                    }
                    catch
                    {
                        DbLog.HasPerformanceCounter = false;
                    }
                }
            }
            finally
            {
                informationTable.EndLoadData();
            }

            configurationTable.BeginLoadData();
            try
            {
                configurationTable.LoadDataRow(new object[] {
                    "Metabase", m_PrimaryMetabase ? "Primary" : "Standby" }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Cleanup timeout", m_CleanupSleep / 1000 }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Cache date", m_CacheDate.ToLocalTime() }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Cache lifetime", m_CacheLifetime }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Max errors per connection", m_MaxErrorsPerRequest }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Min connection lifetime", m_MinRequestLifetime / 1000 }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Max connection lifetime", m_MaxRequestLifetime / 1000 }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Min connection access timeout", m_MinRequestAccessTimeout / 1000 }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Max connection access timeout", m_MaxRequestAccessTimeout / 1000 }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Min request timeout", m_MinRequestTimeout / 1000 }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Max request timeout", m_MaxRequestTimeout / 1000 }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Min reader timeout", m_MinReaderTimeout }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Max reader timeout", m_MaxReaderTimeout }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Min records per call", m_MinRecords }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Max records per call", m_MaxRecordsPerCall }, true);
                configurationTable.LoadDataRow(new object[] {
                    "Max records", m_MaxRecords }, true);
            }
            finally
            {
                configurationTable.EndLoadData();
            }

            result.Tables.AddRange(new DataTable[] { informationTable, configurationTable });
            return result;
        }

        /// <summary>
        /// Builds four tables describing the current cache contents: loaded providers with their
        /// type and assembly, users with their access decision and roles, cached commands with
        /// their statistics, and per-request access entries.
        /// </summary>
        internal static DataSet GetCache()
        {
            DataSet result = new DataSet();
            DataTable usersTable = new DataTable("Users");
            DataTable providersTable = new DataTable("Providers");
            DataTable commandsTable = new DataTable("Commands");
            DataTable accessTable = new DataTable("Access");

            providersTable.Columns.AddRange(new DataColumn[] {
                new DataColumn("NAME", typeof(String)),
                new DataColumn("WRAPPER", typeof(String)),
                new DataColumn("ASSEMBLY", typeof(String)),
                new DataColumn("LOCATION", typeof(String)) });
            usersTable.Columns.AddRange(new DataColumn[] {
                new DataColumn("NAME", typeof(String)),
                new DataColumn("SID", typeof(String)),
                new DataColumn("ROLES", typeof(String)),
                new DataColumn("ACCESS", typeof(bool)) });
            commandsTable.Columns.AddRange(new DataColumn[] {
                new DataColumn("USER", typeof(String)),
                new DataColumn("REQUEST", typeof(String)),
                new DataColumn("PROVIDER", typeof(String)),
                new DataColumn("CONNECTION", typeof(String)),
                new DataColumn("TEXT", typeof(String)),
                new DataColumn("AUDIT", typeof(bool)),
                new DataColumn("STAT", typeof(bool)),
                new DataColumn("IMPERSONATE", typeof(bool)),
                new DataColumn("COUNT", typeof(int)),
                new DataColumn("CACHE", typeof(int)),
                new DataColumn("ERRORS", typeof(int)) });
            accessTable.Columns.AddRange(new DataColumn[] {
                new DataColumn("USER", typeof(String)),
                new DataColumn("REQUEST", typeof(String)),
                new DataColumn("ACCESS", typeof(bool)) });


            // Each dictionary is copied under its own lock, one after another, so the tables are
            // built from snapshots without holding any cache lock. The snapshots are not taken
            // together, so they can differ slightly from each other.
            Dictionary<string, IDbProvider> providers;
            // The field is assigned to the local first so the lock is taken on the live
            // dictionary; the local is then replaced by the copy.
            lock ((providers = m_Providers))
                providers = new Dictionary<string, IDbProvider>(m_Providers);
            Dictionary<SecurityIdentifier, string> users;
            lock ((users = m_Users))
                users = new Dictionary<SecurityIdentifier, string>(m_Users);
            Dictionary<SecurityIdentifier, bool> userCoreWindowsAccess;
            lock ((userCoreWindowsAccess = m_AccessCoreWindows))
                userCoreWindowsAccess = new Dictionary<SecurityIdentifier, bool>(m_AccessCoreWindows);
            Dictionary<string, bool> userCoreAccess;
            lock ((userCoreAccess = m_AccessCore))
                userCoreAccess = new Dictionary<string, bool>(m_AccessCore);
            Dictionary<string, string> userRoles;
            lock ((userRoles = m_UserRoles))
                userRoles = new Dictionary<string, string>(m_UserRoles);
            Dictionary<string, bool> accessCache;
            lock ((accessCache = m_Access))
                accessCache = new Dictionary<string, bool>(m_Access);
            Dictionary<string, CachedCommand> commands;
            lock ((commands = m_Command))
                commands = new Dictionary<string, CachedCommand>(m_Command);

            // One values array is reused for every row of a table. LoadDataRow copies the values
            // into the new row, so overwriting the array for the next row does not change earlier
            // rows.
            object[] values = new object[providersTable.Columns.Count];
            providersTable.BeginLoadData();
            try
            {
                Type type;
                foreach (KeyValuePair<string, IDbProvider> kvp in providers)
                {
                    type = kvp.Value.GetType();
                    values[0] = kvp.Key;
                    values[1] = type.FullName;
                    values[2] = type.Assembly.FullName;
                    values[3] = type.Assembly.CodeBase;
                    providersTable.LoadDataRow(values, true);
                }
            }
            finally
            {
                providersTable.EndLoadData();
            }
            usersTable.BeginLoadData();
            try
            {
                string role;
                // Users identified by name carry no SID, so column 1 is set to null explicitly;
                // otherwise the array would still hold the previous row's value.
                foreach (KeyValuePair<string, bool> kvp in userCoreAccess)
                {
                    values[0] = kvp.Key;
                    values[1] = null;
                    userRoles.TryGetValue(kvp.Key, out role);
                    values[2] = role;
                    values[3] = kvp.Value;
                    usersTable.LoadDataRow(values, true);
                }
                string name;
                // Windows users are keyed by SID. The anonymous SID and any SID that cannot be
                // translated get an empty name, and the role lookup then uses that empty name.
                foreach (KeyValuePair<SecurityIdentifier, bool> kvp in userCoreWindowsAccess)
                {
                    name = String.Empty;
                    if (kvp.Key != m_Anonymous)
                    {
                        try
                        {
                            name = kvp.Key.Translate(typeof(NTAccount)).Value;
                        }
                        catch (SystemException)
                        {
                            name = String.Empty;
                        }
                    }
                    values[0] = name;
                    userRoles.TryGetValue(name, out role);
                    values[2] = role;
                    values[1] = kvp.Key.Value;
                    values[3] = kvp.Value;
                    usersTable.LoadDataRow(values, true);
                }
            }
            finally
            {
                usersTable.EndLoadData();
            }
            values = new object[commandsTable.Columns.Count];
            commandsTable.BeginLoadData();
            try
            {
                CachedCommand command;
                foreach (KeyValuePair<string, CachedCommand> kvp in commands)
                {
                    command = kvp.Value;
                    values[0] = command.m_User;
                    values[1] = command.m_Id;
                    values[2] = command.m_ProviderName;
                    values[3] = command.m_Connection;
                    values[4] = command.m_Text;
                    values[5] = command.m_Audit;
                    values[6] = command.m_Stat;
                    values[7] = command.m_Impersonate;
                    values[8] = command.m_Count;
                    values[9] = command.m_CacheHits;
                    values[10] = command.m_Errors;
                    commandsTable.LoadDataRow(values, true);
                }
            }
            finally
            {
                commandsTable.EndLoadData();
            }
            values = new object[accessTable.Columns.Count];
            accessTable.BeginLoadData();
            try
            {
                int index;
                foreach (KeyValuePair<string, bool> kvp in accessCache)
                {
                    // Access keys hold the user and the request id joined by '@'. The text before
                    // the first '@' becomes USER and the rest becomes REQUEST, so "bob@q1" gives
                    // "bob" and "q1".
                    index = kvp.Key.IndexOf('@');
                    values[0] = kvp.Key.Substring(0, index);
                    values[1] = kvp.Key.Substring(index + 1);
                    values[2] = kvp.Value;
                    accessTable.LoadDataRow(values, true);
                }
            }
            finally
            {
                accessTable.EndLoadData();
            }

            result.Tables.AddRange(new DataTable[] { providersTable, usersTable, commandsTable, accessTable });
            return result;
        }

        /// <summary>
        /// Runs the metabase removal command once for each stored credit, passing it as
        /// "p_id_session". Without wait, the thread first polls every millisecond until the request
        /// table is empty, so removal starts only after running requests are gone; the synchronous
        /// path skips the poll. The removal request is closed whatever happens, and the counter
        /// raised in ClearCredits is lowered at the end.
        /// </summary>
        private static void ClearCreditsThread(object arg)
        {
            try
            {
                ClearCreditsParam param = (ClearCreditsParam)arg;
                if (!param.Wait)
                    while (m_Request.Count > 0)
                        Thread.Sleep(1);
                try
                {
                    // Holding m_SyncClear keeps credit removal and the provider reset in
                    // ClearProvidersThread from running at the same time.
                    lock (m_SyncClear)
                        foreach (ulong id in param.Credits)
                            param.Request.Execute(param.Request.m_Command, new MetaParameter("p_id_session", id));
                }
                catch (Exception ex)
                {
                    DbLog.Log(ex, DbLog.FinalizeErrorEvent);
                }
                finally
                {
                    param.Request.Close();
                }
            }
            finally
            {
                if (DbLog.HasPerformanceCounter)
                {
                    try
                    {
                        DbLog.CleanupThreads.Decrement();
                    }
                    catch (Exception ex)
                    {
                        DbLog.HasPerformanceCounter = false;
                        DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the "RemoveUserCredits" command for the metabase currently in use. If it is not
        /// configured, the credits already taken out of m_Credits are dropped without any metabase
        /// call. Otherwise the removal runs on the calling thread when wait is true, or on a new
        /// thread.
        /// </summary>
        private static void ClearCredits(List<ulong> credits, bool wait)
        {
            DbConnection connection;
            DbCommand command;
            GetMetaCommand(m_PrimaryMetabase,
                "RemoveUserCredits", DbOperation.ExecuteNonQuery, out connection, out command);
            if (command == null)
                return;
            DbRequest request = new DbRequest(true, connection);
            request.m_Command = command;
            // The request is removed before the thread starts, so if it is present in m_Request,
            // the wait loop in ClearCreditsThread is not kept waiting for the very request that
            // performs the removal.
            RemoveRequest(request);
            if (DbLog.HasPerformanceCounter)
            {
                try
                {
                    DbLog.CleanupThreads.Increment();
                }
                catch (Exception ex)
                {
                    DbLog.HasPerformanceCounter = false;
                    DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                }
            }
            // A thread start passes a single object, so the request, the credit list and the wait
            // flag travel together in one ClearCreditsParam.
            object param = new ClearCreditsParam(request, credits, wait);
            if (wait)
                ClearCreditsThread(param);
            else
                new Thread(ClearCreditsThread).Start(param);
        }

        /// <summary>
        /// Waits until no request is registered, then calls Reset on every provider in the list
        /// taken by ClearCache. The count is checked under m_SyncClear and checked again after
        /// m_Providers and m_Command are taken. A request added between the two checks therefore
        /// delays the reset to a later pass, and the thread sleeps one millisecond between passes.
        /// </summary>
        private static void ClearProvidersThread(object arg)
        {
            try
            {
                List<IDbProvider> providers = (List<IDbProvider>)arg;
                while (true)
                {
                    // Locks are taken here in the order m_SyncClear, m_Providers, m_Command. Code
                    // that holds one of these locks must not wait for an earlier one in this
                    // order.
                    lock (m_SyncClear)
                        if (m_Request.Count == 0)
                            lock (m_Providers)
                                lock (m_Command)
                                    if (m_Request.Count == 0)
                                    {
                                        foreach (IDbProvider provider in providers)
                                            provider.Reset();
                                        break;
                                    }
                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                DbLog.Log(ex, DbLog.FinalizeErrorEvent);
            }
            finally
            {
                if (DbLog.HasPerformanceCounter)
                {
                    try
                    {
                        DbLog.CleanupThreads.Decrement();
                    }
                    catch (Exception ex)
                    {
                        DbLog.HasPerformanceCounter = false;
                        DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the reset thread in the cleanup-thread counter before starting it.
        /// ClearProvidersThread lowers the counter when it ends, whether the reset succeeded or
        /// failed.
        /// </summary>
        private static void ClearProviders(object arg)
        {
            if (DbLog.HasPerformanceCounter)
            {
                try
                {
                    DbLog.CleanupThreads.Increment();
                }
                catch (Exception ex)
                {
                    DbLog.HasPerformanceCounter = false;
                    DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                }
            }
            new Thread(ClearProvidersThread).Start(arg);
        }

        /// <summary>
        /// Runs on the thread pool after Close queues it. It cancels any running work of the
        /// request and then closes it, logging failures so they do not escape the pool thread.
        /// </summary>
        private static void CloseRequestThread(object arg)
        {
            try
            {
                DbRequest request = (DbRequest)arg;
                request.Cancel();
                request.Close();
            }
            catch (Exception ex)
            {
                DbLog.Log(ex, DbLog.FinalizeErrorEvent);
            }
            finally
            {
                if (DbLog.HasPerformanceCounter)
                {
                    try
                    {
                        DbLog.CleanupThreads.Decrement();
                    }
                    catch (Exception ex)
                    {
                        DbLog.HasPerformanceCounter = false;
                        DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Wakes every m_CleanupSleep milliseconds, or earlier when Cleanup interrupts the sleep.
        /// Each pass first clears the whole cache if it is older than m_CacheLifetime minutes. It
        /// then closes every registered request that broke one of its limits and logs a summary.
        /// The sleep length is read again on each pass, so a new CleanupTimeout takes effect from
        /// the next sleep.
        /// </summary>
        private static void CleanupThread()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        // An interrupt from Cleanup ends the sleep early, and the pass runs at
                        // once.
                        Thread.Sleep(m_CleanupSleep);
                    }
                    catch (ThreadInterruptedException) { }

                    // With the default of 60, a cache last reset 61 minutes ago is cleared on this
                    // pass without waiting for providers. ClearCache resets m_CacheDate, so the
                    // next expiry comes another 60 minutes later.
                    if ((DateTime.UtcNow - m_CacheDate).TotalMinutes >= m_CacheLifetime)
                        ClearCache(false);

                    List<DbRequest> requests;
                    lock (m_SyncRoot)
                    {
                        // The request list is copied under m_Request so requests can be closed
                        // without holding that lock. Because this pass holds m_SyncRoot, Cleanup
                        // cannot send its interrupt in the middle of the pass.
                        lock (m_Request)
                            requests = new List<DbRequest>(m_Request.Values);
                        int remain = 0;
                        int removed = 0;
                        int executing = 0;
                        StringBuilder message = null;

                        foreach (DbRequest request in requests)
                        {
                            // A request is removed when any limit is passed: total age above
                            // m_Lifetime, a running execution longer than m_Timeout, idle time
                            // above m_AccessTimeout while not executing, or more errors than
                            // m_MaxErrorsPerRequest. With a lifetime of 600000 ms, a request
                            // created 700000 ms ago is removed even while it is still executing.
                            // All ages go through Time, so they stay correct when the tick counter
                            // wraps.
                            if (Time(request.m_Created) > request.m_Lifetime ||
                                request.m_Executing && Time(request.m_Executed) > request.m_Timeout ||
                                !request.m_Executing && Time(request.m_Accessed) > request.m_AccessTimeout ||
                                request.m_Errors > m_MaxErrorsPerRequest)
                            {
                                // The request leaves the table first, so GetRequest no longer
                                // returns it. Close then cancels and closes it on the thread pool,
                                // so this loop does not block.
                                RemoveRequest(request);
                                Close(request);
                                ++removed;

                                if (message == null)
                                    message = new StringBuilder("\n\nRemoved requests:\n");
                                // The length is checked before appending, so the text can exceed
                                // 30000 characters by one request string, but no further requests
                                // are added after that.
                                if (message.Length < 30000)
                                {
                                    message.AppendLine();
                                    message.Append(request.GetRequestString());
                                }

                                if (DbLog.HasPerformanceCounter)
                                {
                                    try
                                    {
                                        DbLog.RequestsKilled.Increment();
                                        DbLog.RequestsKilledPerSecond.Increment();
                                    }
                                    catch (Exception ex)
                                    {
                                        DbLog.HasPerformanceCounter = false;
                                        DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                                    }
                                }
                            }
                            else
                            {
                                ++remain;
                                if (request.m_Executing)
                                    ++executing;
                            }
                        }
                        // A pass that removes nothing writes no log entry.
                        if (removed > 0)
                            DbLog.Log(EventLogEntryType.Information,
                                String.Format("{0} requests alive, {1} removed, {2} active{3}", remain, removed, executing,
                                    message == null ? String.Empty : message.ToString()), DbLog.CleanupEvent);
                    }
                }
            }
            catch (ThreadAbortException) { }
        }

        /// <summary>
        /// The call does nothing when the requested metabase is already active. ClearCache runs
        /// while m_PrimaryMetabase still names the old metabase, so stored credits are removed
        /// through the old metabase's "RemoveUserCredits" command. The flag changes only after the
        /// profile has been reloaded.
        /// </summary>
        public static void SwitchMetabase(bool primary)
        {
            // m_SyncRoot is taken before m_SyncMeta, the order Reset takes them in.
            lock (m_SyncRoot)
            lock (m_SyncMeta)
                if (m_PrimaryMetabase != primary)
                {
                    ClearCache(false);
                    // This thread already holds both locks, and Monitor locks are reentrant, so
                    // neither the nested lock nor LoadServiceProfile's own lock on m_SyncMeta
                    // blocks.
                    lock (m_SyncRoot)
                        LoadServiceProfile();
                    m_PrimaryMetabase = primary;
                    DbLog.Log(EventLogEntryType.Warning,
                        String.Format("Switch to {0} Metabase", m_PrimaryMetabase ? "Primary" : "Standby"), DbLog.SwitchMetaBaseEvent);
                }
        }

        /// <summary>
        /// Never returns null. When the section is missing, empty or fails to load, the error is
        /// logged and an empty XmlDocument is returned.
        /// </summary>
        private static XmlDocument LoadXml()
        {
            XmlDocument xml = new XmlDocument();
            try
            {
                ServiceSection section = ConfigurationManager.GetSection("ObnoLia/Service") as ServiceSection;
                if (section != null && !String.IsNullOrEmpty(section.RawXml))
                    xml.LoadXml(section.RawXml);
                else
                    DbLog.Log(EventLogEntryType.Error,
                        "Can not load ObnoLia Service configuration section.", DbLog.ConfigErrorEvent);
            }
            catch (Exception ex)
            {
                DbLog.Log("Can not load ObnoLia Service configuration section.", ex, DbLog.ConfigErrorEvent);
            }
            return xml;
        }

        /// <summary>
        /// The document element names which Metabase entry is primary and which is standby. The
        /// entry whose Name equals that value, compared with exact case, is returned, or null when
        /// none matches.
        /// </summary>
        private static XmlNode GetMetabaseNode(XmlDocument xml, bool primary)
        {
            string name = xml.DocumentElement.ParseString(
                primary ? "PrimaryMetabase" : "StandbyMetabase");
            foreach (XmlNode node in xml.SelectNodes("Service/Metabases/Metabase"))
                if (node.ParseString("Name") == name)
                    return node;
            return null;
        }

        /// <summary>
        /// Finds the Provider entry whose Name equals the given name exactly, case included, or
        /// returns null.
        /// </summary>
        private static XmlNode GetProviderNode(XmlDocument xml, string provider)
        {
            foreach (XmlNode node in xml.SelectNodes("Service/Providers/Provider"))
                if (node.ParseString("Name") == provider)
                    return node;
            return null;
        }

        /// <summary>
        /// Only Allow and Deny elements become rules; Roles entries are added before Users entries.
        /// A ".\" in a name (the local machine) is replaced with the machine name and "\"; other
        /// dots stay.
        /// </summary>
        private static void AddRule(List<AuthorizationRule> list, XmlNode node, bool map)
        {
            // Any element other than Allow or Deny adds nothing.
            bool allow = node.Name == "Allow";
            if (!allow && node.Name != "Deny")
                return;
            bool role;
            string name;
            AuthorizationRule rule;
            foreach (XmlAttribute attr in new XmlAttribute[] {
                node.Attributes["Roles"], node.Attributes["Users"] })
                if (attr != null && !String.IsNullOrEmpty(attr.Value))
                {
                    role = attr.Name == "Roles";
                    // Entries are separated by commas; blank entries are dropped and the rest are
                    // trimmed. For example, Users="a, ,.\b" yields rules for "a" and for the
                    // machine name followed by "\b".
                    foreach (string item in attr.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        name = item.Trim().Replace(@".\", Environment.MachineName + @"\");
                        list.Add(rule = new AuthorizationRule(allow, role, name));
                        // A SID is looked up for every rule inside a role map, and elsewhere only
                        // for names that are not mapped roles. "*" and "?" are wildcards and are
                        // never translated. A name that cannot be translated keeps a null Sid, and
                        // in a role map such a Role entry never matches a Windows principal.
                        if ((map || !m_MapRole.ContainsKey(name)) && (name != "*" && name != "?"))
                            try
                            {
                                rule.Sid = (SecurityIdentifier)new NTAccount(name).Translate(
                                    typeof(SecurityIdentifier));
                            }
                            catch (SystemException) { }
                    }
                }
        }

        /// <summary>
        /// Clears the cached metabase connection and commands, then reads the profile named by the
        /// document's Profile value and copies its settings into the static fields. Only the first
        /// matching profile is read, and only its first Behavior and first Reader elements. When no
        /// profile matches, all settings and rules keep their previous values.
        /// </summary>
        private static void LoadServiceProfile()
        {
            lock (m_SyncMeta)
            {
                m_MetaConnection = null;
                m_MetaCommand.Clear();

                XmlDocument xml = LoadXml();
                string profile = xml.DocumentElement.ParseString("Profile");
                foreach (XmlNode node in xml.SelectNodes("Service/Profiles/ServiceProfiles/Profile"))
                    if (node.ParseString("Name") == profile)
                    {
                        foreach (XmlNode item in node.SelectNodes("Behavior"))
                        {
                            // Timeouts are configured in seconds and stored in milliseconds, and
                            // the current value converted back to seconds is passed as the
                            // fallback. For example, CleanupTimeout="30" stores 30000.
                            m_CleanupSleep = item.ParseInt32("CleanupTimeout", m_CleanupSleep / 1000) * 1000;
                            m_CacheLifetime = item.ParseInt32("CacheLifetime", m_CacheLifetime);
                            m_MinRequestLifetime = item.ParseInt32("MinConnectionLifetime", m_MinRequestLifetime / 1000) * 1000;
                            m_MinRequestTimeout = item.ParseInt32("MinRequestTimeout", m_MinRequestTimeout / 1000) * 1000;
                            m_MinRequestAccessTimeout = item.ParseInt32("MinConnectionAccessTimeout", m_MinRequestAccessTimeout / 1000) * 1000;
                            m_MaxRequestLifetime = item.ParseInt32("MaxConnectionLifetime", m_MaxRequestLifetime / 1000) * 1000;
                            m_MaxRequestTimeout = item.ParseInt32("MaxRequestTimeout", m_MaxRequestTimeout / 1000) * 1000;
                            m_MaxRequestAccessTimeout = item.ParseInt32("MaxConnectionAccessTimeout", m_MaxRequestAccessTimeout / 1000) * 1000;
                            // The MaxConnectionPerRequest value becomes the error limit that
                            // CleanupThread compares with each request's error count.
                            m_MaxErrorsPerRequest = item.ParseInt32("MaxConnectionPerRequest", m_MaxErrorsPerRequest);
                            break;
                        }
                        foreach (XmlNode item in node.SelectNodes("Reader"))
                        {
                            m_MinRecords = item.ParseInt32("MinRecords", m_MinRecords);
                            m_MaxRecords = item.ParseInt32("MaxRecords", m_MaxRecords);
                            m_MaxRecordsPerCall = item.ParseInt32("MaxRecordsPerCall", m_MaxRecordsPerCall);
                            m_MinReaderTimeout = item.ParseInt32("MinTimeout", m_MinReaderTimeout);
                            m_MaxReaderTimeout = item.ParseInt32("MaxTimeout", m_MaxReaderTimeout);
                            break;
                        }
                        // The new map is built completely before it replaces m_MapRole, so readers
                        // see the old map or the new one, never a partial one. Role names get the
                        // same ".\" replacement as rule names, so lookups in IsInRole match.
                        var map = new Dictionary<string, List<AuthorizationRule>>();
                        foreach (XmlNode item in node.SelectNodes("Map/Role"))
                        {
                            List<AuthorizationRule> rules = new List<AuthorizationRule>();
                            foreach (XmlNode use in item.SelectNodes("*"))
                                AddRule(rules, use, true);
                            map[item.ParseString("Name").Trim().Replace(@".\", Environment.MachineName + @"\")] = rules;
                        }
                        // m_MapRole is assigned before the Authorization and DirectAccess rules
                        // are built, because AddRule reads it to skip SID lookups for mapped role
                        // names.
                        m_MapRole = map;

                        // Rules keep document order, and CheckAccess returns the first rule that
                        // matches, so an earlier Deny wins over a later Allow for the same caller.
                        List<AuthorizationRule> newRules = new List<AuthorizationRule>();
                        foreach (XmlNode item in node.SelectNodes("Authorization/*"))
                            AddRule(newRules, item, false);
                        m_Rules = newRules;

                        newRules = new List<AuthorizationRule>();
                        foreach (XmlNode item in node.SelectNodes("DirectAccess/*"))
                            AddRule(newRules, item, false);
                        m_DirectAccessRules = newRules;
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns a metabase command and the connection to run it on. For the active metabase, a
        /// cached connection and command are returned when present. Otherwise the command is read
        /// from the configuration: from the metabase entry to its Provider, then to that provider's
        /// Profile, then to the named Commands/Command in the provider profile. Commands and
        /// connections for the other metabase are built on every call and never cached. When the
        /// name is not found, command is null and connection may still hold the cached connection.
        /// </summary>
        internal static void GetMetaCommand(bool primary,
            string name, DbOperation operation, out DbConnection connection, out DbCommand command)
        {
            lock (m_SyncMeta)
            {
                // primary is compared with the active flag because the cache holds entries for the
                // active metabase only.
                if (primary == m_PrimaryMetabase && m_MetaConnection != null)
                {
                    connection = m_MetaConnection;
                    m_MetaCommand.TryGetValue(name, out command);
                    if (command != null)
                        return;
                }
                else
                    connection = null;

                XmlDocument xml = LoadXml();
                XmlNode metabase = GetMetabaseNode(xml, primary);
                string profile = GetProviderNode(xml, metabase.ParseString("Provider")).ParseString("Profile");

                foreach (XmlNode items in xml.SelectNodes("Service/Profiles/ProviderProfiles/Profile"))
                    if (items.ParseString("Name") == profile)
                    {
                        foreach (XmlNode item in items.SelectNodes("Commands/Command"))
                            if (item.ParseString("Name") == name)
                            {
                                DbParameter[] parameters = null;
                                XmlNodeList nodes = item.SelectNodes("Parameters/Parameter");
                                int count = nodes.Count;
                                // A command with no Parameter elements gets a null array rather
                                // than an empty one.
                                if (count > 0)
                                {
                                    parameters = new DbParameter[count];
                                    XmlNode node;
                                    DbParameter parameter;
                                    for (int i = 0; i < count; ++i)
                                    {
                                        node = nodes[i];
                                        // String and Input are passed to ParseEnum as the defaults
                                        // for Type and Direction.
                                        parameter = new DbParameter(
                                            node.ParseString("Name"),
                                            node.ParseEnum("Type", DbType.String),
                                            node.ParseEnum("Direction", ParameterDirection.Input),
                                            node.ParseString("Value"),
                                            node.ParseInt32("Size"),
                                            node.ParseByte("Scale"),
                                            node.ParseByte("Precision"));
                                        parameters[i] = parameter;
                                    }
                                }
                                // A cached connection found above is reused. A new connection is
                                // cached only when it belongs to the active metabase.
                                if (connection == null)
                                {
                                    connection = new DbConnection(
                                        metabase.ParseString("Provider"), metabase.ParseString("Connection"));
                                    if (primary == m_PrimaryMetabase)
                                        m_MetaConnection = connection;
                                }
                                // The command type defaults to StoredProcedure, and the operation
                                // comes from the caller. The cache key is the name alone, so a
                                // later call for the same name gets this command with the
                                // operation given here.
                                command = new DbCommand(
                                    item.ParseString("Text"),
                                    item.ParseEnum("Type", CommandType.StoredProcedure),
                                    operation,
                                    parameters);
                                command.Behavior = DbBehavior.None;
                                if (primary == m_PrimaryMetabase)
                                    m_MetaCommand[name] = command;
                                return;
                            }
                        break;
                    }
                command = null;
            }
        }

        /// <summary>
        /// Finds the name a provider instance is cached under, by a linear scan using Equals.
        /// Returns null for a null or uncached provider.
        /// </summary>
        internal static string GetProviderName(IDbProvider provider)
        {
            if (provider != null)
                lock (m_Providers)
                    foreach (KeyValuePair<string, IDbProvider> kvp in m_Providers)
                        if (kvp.Value.Equals(provider))
                            return kvp.Key;
            return null;
        }

        /// <summary>
        /// Returns the cached provider for the name, or loads one. It first tries the Assembly set
        /// on the configured Provider entry. That path is expanded for environment variables and
        /// taken relative to the application base directory, and the first type implementing an
        /// interface named IDbProvider with a public parameterless constructor is created. Failing
        /// that, a registered ADO.NET factory with this invariant name is wrapped in DbProvider.
        /// Errors are logged, and null is returned when nothing loads.
        /// </summary>
        internal static IDbProvider GetProvider(string provider)
        {
            if (String.IsNullOrEmpty(provider))
                return null;

            IDbProvider result;
            lock (m_Providers)
                m_Providers.TryGetValue(provider, out result);
            // The lock is released before loading, so two callers asking for the same new name can
            // each build a provider. The later assignment is the one that stays in the cache.
            if (result != null)
                return result;

            try
            {
                string assembly = GetProviderNode(LoadXml(), provider).ParseString("Assembly");
                if (!String.IsNullOrEmpty(assembly))
                {
                    AssemblyName assemblyName = new AssemblyName();
                    string codebase = AppDomain.CurrentDomain.BaseDirectory;

                    string privateBinPath = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
                    // When PrivateBinPath is set, the assembly path is taken under that folder of
                    // the base directory instead of the base directory itself.
                    if (privateBinPath != null)
                        codebase = Path.Combine(codebase, privateBinPath);

                    assemblyName.CodeBase = Path.Combine(codebase, Environment.ExpandEnvironmentVariables(assembly));
                    foreach (Type type in Assembly.Load(assemblyName).GetTypes())
                        if (type.FindInterfaces(Module.FilterTypeName, "IDbProvider").Length > 0)
                        {
                            ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
                            if (constructor != null)
                            {
                                result = constructor.Invoke(new object[0]) as IDbProvider;
                                if (result != null)
                                {
                                    lock (m_Providers)
                                        m_Providers[provider] = result;
                                    return result;
                                }
                            }
                        }
                }

                DbProviderFactory factory = null;
                try
                {
                    // GetFactory throws for unknown names, which is treated as no factory and
                    // leaves result null.
                    factory = DbProviderFactories.GetFactory(provider);
                }
                catch { }

                if (factory != null)
                    lock (m_Providers)
                        m_Providers[provider] = result = new DbProvider(factory);
            }
            catch (Exception ex)
            {
                DbLog.Log(ex, DbLog.ServiceErrorEvent);
            }

            return result;
        }

        /// <summary>
        /// Decides whether the caller may use the service and caches the answer per caller. The
        /// identity comes from the WCF security context, except that under ASP.NET an anonymous WCF
        /// context gives way to the HTTP user. Windows callers are cached by SID and other callers
        /// by lower-cased name, with "" when there is no identity. The first rule in m_Rules that
        /// matches decides, and no match denies. The decision is logged only when it is first
        /// stored.
        /// </summary>
        internal static bool CheckAccess(OperationContext operationContext)
        {
            bool result;
            bool accessChanged = false;
            IPrincipal principal = null;
            SecurityIdentifier sid = null;

            ServiceSecurityContext security = operationContext == null ?
                null : operationContext.ServiceSecurityContext;
            // The WCF identity is used when there is no HttpContext or the WCF caller is not
            // anonymous. Otherwise the HTTP user's identity is used if present, and failing that
            // the WCF identity, which may be anonymous or null.
            IIdentity identity =
                (security != null && (HttpContext.Current == null || !security.IsAnonymous)) ?
                    security.PrimaryIdentity :
                HttpContext.Current != null && HttpContext.Current.User != null ?
                    HttpContext.Current.User.Identity :
                security == null ? null : security.PrimaryIdentity;

            WindowsIdentity windowsIdentity = identity as WindowsIdentity;
            string userIis = null;
            if (windowsIdentity != null)
            {
                // A Windows identity without a user SID is treated as the anonymous SID, so all
                // such callers share one cache entry.
                sid = windowsIdentity.User;
                if (sid == null)
                    sid = m_Anonymous;

                lock (m_AccessCoreWindows)
                    if (m_AccessCoreWindows.TryGetValue(sid, out result))
                        return result;
                principal = new WindowsPrincipal(windowsIdentity);
            }
            else
            {
                // For example, "Bob" and "BOB" share the cache entry "bob".
                userIis = (identity == null || identity.Name == null ? String.Empty : identity.Name).ToLower();

                lock (m_AccessCore)
                    if (m_AccessCore.TryGetValue(userIis, out result))
                        return result;

                // From here on identity is never null. A GenericIdentity with an empty name is not
                // authenticated, so the "?" rule matches such callers.
                if (identity == null)
                    identity = new GenericIdentity(String.Empty);

                // Under ASP.NET with an anonymous or missing WCF context, the HTTP user becomes
                // the principal for role checks. Otherwise a non-Windows caller has no principal
                // here, and IsInRole falls back to the host's role provider.
                if (HttpContext.Current != null)
                    if (security == null || security.IsAnonymous)
                        principal = HttpContext.Current.User;
            }
            AuthorizationRule rule;
            for (int i = 0, count = m_Rules.Count; i < count; ++i)
            {
                rule = m_Rules[i];
                // A Role rule matches through IsInRole, which also expands mapped roles. A user
                // rule matches everyone for "*", unauthenticated callers for "?", or the caller's
                // name compared ignoring case.
                if ((rule.Role && (IsInRole(security, principal, rule.Name))) ||
                    (!rule.Role && (rule.Name == "*" || (rule.Name == "?" && (identity == null || !identity.IsAuthenticated)) ||
                        (identity != null && String.Compare(rule.Name, identity.Name, true, System.Globalization.CultureInfo.CurrentCulture) == 0))))
                {
                    if (sid != null)
                    {
                        // ContainsKey is checked before storing, so a concurrent call that stored
                        // first keeps its value. Only the call that actually stored a value logs
                        // it.
                        lock (m_AccessCoreWindows)
                            if (accessChanged = !m_AccessCoreWindows.ContainsKey(sid))
                                m_AccessCoreWindows[sid] = rule.Allow;
                    }
                    else if (userIis != null)
                    {
                        lock (m_AccessCore)
                            if (accessChanged = !m_AccessCore.ContainsKey(userIis))
                                m_AccessCore[userIis] = rule.Allow;
                    }
                    if (accessChanged)
                        LogAccess(sid == null ? null : sid.ToString(), rule.Allow);
                    return rule.Allow;
                }
            }
            // When no rule matches, access is denied, and the denial is cached like any other
            // decision.
            if (sid != null)
            {
                lock (m_AccessCoreWindows)
                    if (accessChanged = !m_AccessCoreWindows.ContainsKey(sid))
                        m_AccessCoreWindows[sid] = false;
                if (accessChanged)
                    LogAccess(sid.ToString(), false);
            }
            else if (userIis != null)
            {
                lock (m_AccessCore)
                    if (accessChanged = !m_AccessCore.ContainsKey(userIis))
                        m_AccessCore[userIis] = false;
                if (accessChanged)
                    LogAccess(null, false);
            }
            return false;
        }

        /// <summary>
        /// Writes an access log entry for the current user. The message holds an optional SID line
        /// and, when the remote endpoint is available, the caller's IP and port. The entry's state
        /// depends on whether access was granted.
        /// </summary>
        internal static void LogAccess(string message, bool access)
        {
            // The channel address is read from OperationContext.Current when there is one.
            // Credits are also looked up for the user.
            string name = User;
            // A SID produces the line "SID: " plus the value and a new line, and the IP part is
            // appended after it.
            if (message != null)
                message = String.Format("SID: {0}{1}", message, Environment.NewLine);

            OperationContext context = OperationContext.Current;
                            
            if (context != null && context.IncomingMessageProperties != null)
                try
                {
                    // Failures while reading the remote endpoint are swallowed, and the message is
                    // then logged without an IP.
                    RemoteEndpointMessageProperty endpoint = context.IncomingMessageProperties[
                        RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                    if (endpoint != null)
                        message = String.Format("{0}IP: {1}:{2}",
                            message, endpoint.Address, endpoint.Port);
                }
                catch { }

            LogParams log = new LogParams(DateTime.Now, 0L, name,
                context == null ? null : context.Channel.LocalAddress.Uri.AbsoluteUri, null, message, null, null, 2, 0);
            log.State = access ? "OZ" : "CZ";
            DbRequest.GetCredits(name, m_PrimaryMetabase);
            DbLog.Log(log);
        }

        /// <summary>
        /// Works like CheckAccess but uses m_DirectAccessRules, and the cache is keyed by the user
        /// string passed in rather than by SID. Name rules compare against that string, while Role
        /// rules use the current principal.
        /// </summary>
        internal static bool CheckDirectAccess(string user)
        {
            bool result;
            lock (m_DirectAccess)
                if (m_DirectAccess.TryGetValue(user, out result))
                    return result;

            OperationContext context = OperationContext.Current;
            ServiceSecurityContext security = context == null ? null :
                context.ServiceSecurityContext;
            IPrincipal principal = null;
            IIdentity identity =
                (security != null && (HttpContext.Current == null || !security.IsAnonymous)) ?
                    security.PrimaryIdentity :
                    HttpContext.Current != null && HttpContext.Current.User != null ?
                        HttpContext.Current.User.Identity :
                        security == null ? null : security.PrimaryIdentity;
            WindowsIdentity windowsIdentity = identity as WindowsIdentity;

            if (windowsIdentity != null)
                principal = new WindowsPrincipal(windowsIdentity);
            else if (HttpContext.Current != null)
                if (security == null || security.IsAnonymous)
                    principal = HttpContext.Current.User;

            AuthorizationRule rule;
            for (int i = 0, count = m_DirectAccessRules.Count; i < count; ++i)
            {
                rule = m_DirectAccessRules[i];
                // "*" matches anyone, and "?" matches when the current identity is missing or
                // unauthenticated. A name rule matches the given user ignoring case, and an empty
                // user never matches a name rule.
                if ((rule.Role && (IsInRole(security, principal, rule.Name))) ||
                    (!rule.Role && (rule.Name == "*" || (rule.Name == "?" && (identity == null || !identity.IsAuthenticated)) ||
                        (!String.IsNullOrEmpty(user) && String.Compare(rule.Name, user, true, System.Globalization.CultureInfo.CurrentCulture) == 0))))
                {
                    lock (m_DirectAccess)
                        m_DirectAccess[user] = rule.Allow;
                    return rule.Allow;
                }
            }
            // When no rule matches, access is denied and the denial is cached for this user
            // string.
            lock (m_DirectAccess)
                m_DirectAccess[user] = false;
            return false;
        }

        /// <summary>
        /// Tests whether the caller belongs to role. For a role named in the profile's role map,
        /// the map's Allow/Deny rules are checked in order, the first match decides, and no match
        /// means no. Other roles are checked against Windows groups, the host's role provider, or
        /// the principal itself.
        /// </summary>
        internal static bool IsInRole(
            ServiceSecurityContext context, IPrincipal principal, string role)
        {
            WindowsPrincipal principalWindows = principal as WindowsPrincipal;
            RoleProvider provider = null;
            // The host's role provider is fetched only for non-Windows principals; Windows
            // principals are checked against group SIDs first.
            if (principalWindows == null && OperationContext.Current != null)
                provider = OperationContext.Current.Host.Authorization.RoleProvider;
            IIdentity identity = principal == null ?
                (context == null ? null : context.PrimaryIdentity) :
                principal.Identity;

            List<AuthorizationRule> rules;
            m_MapRole.TryGetValue(role, out rules);
            if (rules == null)
            {
                if (principalWindows != null)
                {
                    SecurityIdentifier sid;
                    // m_Groups holds SIDs that GetRoles(bool) resolved for role names found in the
                    // metabase. A role with such a SID is decided by Windows group membership
                    // alone.
                    m_Groups.TryGetValue(role, out sid);
                    if (sid != null)
                        return principalWindows.IsInRole(sid);
                    if (provider == null || identity == null)
                        return false;
                    return provider.IsUserInRole(identity.Name, role);
                }
                // Without a Windows principal, the provider decides when one is available.
                // Otherwise the principal's own IsInRole decides, and no principal means no.
                if (provider != null && identity != null)
                    return provider.IsUserInRole(identity.Name, role);
                return principal != null && principal.IsInRole(role);
            }

            AuthorizationRule rule;
            for (int i = 0, count = rules.Count; i < count; ++i)
            {
                rule = rules[i];
                // Inside a map, Role entries are matched directly and not expanded through the map
                // again. They match by SID for Windows principals, so an entry without a SID never
                // matches, and by the role provider or the principal otherwise. User entries
                // follow the same "*", "?" and name rules as CheckAccess.
                if ((rule.Role && ((principalWindows != null && rule.Sid != null && principalWindows.IsInRole(rule.Sid)) ||
                    (principalWindows == null && ((provider != null && identity != null && provider.IsUserInRole(identity.Name, rule.Name)) ||
                        (provider == null && principal != null && principal.IsInRole(rule.Name)))))) ||
                    (!rule.Role && (rule.Name == "*" || (rule.Name == "?" && (identity == null || !identity.IsAuthenticated)) ||
                        (identity != null && String.Compare(rule.Name, identity.Name, true, System.Globalization.CultureInfo.CurrentCulture) == 0))))
                    return rule.Allow;
            }

            return false;
        }

        /// <summary>
        /// Loads the metabase's role names once through the "GetRoles" command and keeps them until
        /// ClearCache resets m_CachedRoles. Returns null when the command is not configured, the
        /// call was canceled or no data came back. In the last two cases empty lists are still
        /// stored, and the flag stays false, so the next call tries again.
        /// </summary>
        internal static List<string> GetRoles(bool primaryMetabase)
        {
            lock (m_SyncMeta)
            {
                if (!m_CachedRoles)
                {
                    DbConnection connection;
                    DbCommand command;
                    GetMetaCommand(primaryMetabase, "GetRoles", DbOperation.ExecuteReader, out connection, out command);
                    if (command == null)
                        return null;

                    List<string> roles = new List<string>();
                    Dictionary<string, SecurityIdentifier> groups = new Dictionary<string, SecurityIdentifier>();
                    DbRequest request = new DbRequest(true, connection);
                    try
                    {
                        DbResult dbResult = request.Execute(command);
                        if ((dbResult.State & DbState.Canceled) == DbState.Canceled || dbResult.DataSet == null)
                            return null;
                        DataTable table = dbResult.DataSet.Tables[0];
                        string item;
                        string name;
                        foreach (DataRow row in table.Rows)
                        {
                            item = row["name"].ToString().Trim();
                            // The role is listed with its original name, while the SID lookup uses
                            // the name with ".\" replaced by the machine name and "\".
                            name = item.IndexOf('.') >= 0 ? item.Replace(@".\", Environment.MachineName + @"\") : item;
                            roles.Add(item);
                            // SIDs are resolved only for names that are not mapped roles, because
                            // IsInRole decides mapped roles by their rules and never reads
                            // m_Groups for them. Names that fail translation are left out of the
                            // groups.
                            if (!m_MapRole.ContainsKey(name))
                                try
                                {
                                    groups[name] = (SecurityIdentifier)new NTAccount(name).Translate(
                                        typeof(SecurityIdentifier));
                                }
                                catch (SystemException) { }
                        }
                        // The flag is set only after every row has been read, so an exception
                        // leaves it false and the next call reloads. The rows read before the
                        // failure are still stored by the finally block.
                        m_CachedRoles = true;
                    }
                    catch (Exception ex)
                    {
                        DbLog.Log(ex, DbLog.MetaErrorEvent);
                    }
                    finally
                    {
                        // The new lists replace the old ones in single assignments, so readers see
                        // a whole list, old or new.
                        m_Roles = roles;
                        m_Groups = groups;
                        RemoveRequest(request);
                        request.Close();
                    }
                }
                return m_Roles;
            }
        }

        /// <summary>
        /// Пробудить процесс очистки запросов.
        /// </summary>
        public static void Cleanup()
        {
            // The interrupt cannot be sent while a cleanup pass holds m_SyncRoot. A thread that is
            // not blocked when interrupted receives the interrupt at its next sleep.
            lock (m_SyncRoot)
                m_Cleanup.Interrupt();
        }

        /// <summary>
        /// Перезагрузить конфигурацию сервиса.
        /// </summary>
        public static void Reset()
        {
            // The steps run in this order: the cache is cleared, then the configuration section is
            // refreshed so LoadXml reads the current file, and only then is the profile reloaded
            // from it.
            Clear();
            ConfigurationManager.RefreshSection("ObnoLia/Service");
            lock (m_SyncRoot)
                LoadServiceProfile();
            GC.Collect();
            DbLog.Log(EventLogEntryType.Information, "Service is reseted.", DbLog.ResetEvent);
        }

        /// <summary>
        /// Asks every client endpoint configured under system.serviceModel/client to clear its
        /// cache. Each endpoint gets its own new thread, so a slow or failing endpoint does not
        /// hold up the others. Each call sends this process's machine name and process id as
        /// "self", and failures are logged per endpoint.
        /// </summary>
        internal static void ClearCache()
        {
            try
            {
                ClientSection section = ConfigurationManager.GetSection(
                    "system.serviceModel/client") as ClientSection;
                if (section != null)
                {
                    foreach (ChannelEndpointElement element in section.Endpoints)
                    {
                        // The copy gives each delegate its own endpoint, however the compiler
                        // scopes the foreach variable.
                        ChannelEndpointElement endpoint = element;
                        string self = Environment.MachineName + ':' + System.Diagnostics.Process.GetCurrentProcess().Id;
                        new Thread(delegate(object arg)
                        {
                            try
                            {
                                DbServiceClient client = new DbServiceClient(endpoint.Name);
                                try
                                {
                                    client.OpenExecute(null, new MetaCommand(
                                        "*.*.obnolia.metabase.cache.clear", new MetaParameter("self", self)));
                                }
                                finally
                                {
                                    // If Close fails, Abort tears the channel down without a
                                    // graceful close.
                                    try { client.Close(); }
                                    catch { client.Abort(); }
                                }
                            }
                            catch (Exception ex)
                            {
                                DbLog.Log("Clear cache at: " + endpoint.Address.AbsoluteUri, ex, DbLog.ServiceErrorEvent);
                            }
                        }).Start();
                    }
                }
            }
            catch (Exception ex)
            {
                DbLog.Log(ex, DbLog.ConfigErrorEvent);
            }
        }

        /// <summary>
        /// Очистить кэш метабазы сервиса.
        /// </summary>
        public static void ClearCache(bool wait)
        {
            // The cache date is reset first, so CleanupThread counts the cache age from this
            // clear.
            m_CacheDate = DateTime.UtcNow;
            // Null marks the provider and role name lists to be rebuilt on the next GetProviders
            // or GetRoles call.
            m_ProviderList = null;
            m_RoleList = null;
            lock (m_AccessCore)
                m_AccessCore.Clear();
            lock (m_AccessCoreWindows)
                m_AccessCoreWindows.Clear();
            lock (m_DirectAccess)
                m_DirectAccess.Clear();
            lock (m_Users)
                m_Users.Clear();
            List<IDbProvider> providers;
            lock (m_Providers)
            {
                // Without wait, the old providers are reset later on a thread that first waits for
                // active requests to finish. With wait, they are reset at the end of this call.
                providers = new List<IDbProvider>(m_Providers.Values);
                if (!wait)
                    ClearProviders(providers);
                m_Providers.Clear();
            }
            // Resetting the flag makes the next GetRoles(bool) reload roles and group SIDs from
            // the metabase.
            lock (m_SyncMeta)
                m_CachedRoles = false;
            List<ulong> credits;
            // Credits are taken and cleared while m_Command is held, the same lock under which
            // AddCommand checks credits. A command prepared with credits 42 is then refused,
            // because GetCredits returns 0 for that user after this point.
            lock (m_Command)
            {
                m_Command.Clear();
                lock (m_CachedResults)
                    m_CachedResults.Clear();
                lock (m_Triggers)
                    m_Triggers.Clear();
                lock (m_Access)
                    m_Access.Clear();
                lock (m_Credits)
                {
                    credits = new List<ulong>(m_Credits.Values);
                    m_Credits.Clear();
                }
            }
            // Outside m_Command: the removal takes m_SyncClear, which the provider reset thread
            // holds while it waits for m_Command.
            ClearCredits(credits, wait);
            // Holding m_Providers during the reset makes GetProvider lookups wait until the old
            // instances have been reset.
            if (wait)
                lock (m_Providers)
                    foreach (IDbProvider provider in providers)
                        provider.Reset();
            DbLog.Log(EventLogEntryType.Information, "Cache is empty.", DbLog.EmptyCacheEvent);
        }

        /// <summary>
        /// Очистить кэш метабазы сервиса.
        /// </summary>
        public static void Clear()
        {
            // This is the form without wait: old providers are reset, and credits removed, on
            // background threads after the running requests finish.
            ClearCache(false);
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Имя текущего пользователя.
        /// </summary>
        internal static string User
        {
            // Returns the current caller's name. It uses the WCF identity unless the context is
            // anonymous or missing, in which case it uses the HTTP user's identity. Windows names
            // keep their case and are cached by SID in m_Users, while other names are lower-cased.
            // Without an OperationContext the result is "", even under ASP.NET.
            get
            {
                OperationContext context = OperationContext.Current;
                if (context != null)
                {
                    ServiceSecurityContext security = context.ServiceSecurityContext;
                    IIdentity identity = (security == null || security.IsAnonymous) ?
                        HttpContext.Current != null && HttpContext.Current.User != null ?
                            HttpContext.Current.User.Identity : null :
                        security.PrimaryIdentity;
                    if (identity != null)
                    {
                        WindowsIdentity windows = identity as WindowsIdentity;
                        if (windows != null)
                        {
                            SecurityIdentifier sid = windows.User;
                            // A Windows identity without a user SID yields "", whereas CheckAccess
                            // maps such an identity to the anonymous SID.
                            if (sid == null)
                                return String.Empty;
                            string name;
                            lock (m_Users)
                                if (m_Users.TryGetValue(sid, out name))
                                    return name;
                            name = identity.Name ?? String.Empty;
                            lock (m_Users)
                                m_Users[sid] = name;
                            return name;
                        }
                        return (identity.Name ?? String.Empty).ToLower();
                    }
                }
                return String.Empty;
            }
        }

        #endregion

        #region Internal Methods

        internal static int TickCount
        {
            // Take a look at http://msdn.microsoft.com/en-us/library/system.environment.tickcount.aspx

            get
            {
                // Clearing the sign bit keeps the value in 0..Int32.MaxValue. A raw tick count of
                // -1 becomes 2147483647, and Int32.MinValue becomes 0.
                return Environment.TickCount & Int32.MaxValue;
            }
        }

        /// <summary>
        /// Returns the milliseconds since start, a value taken from TickCount, and corrects for the
        /// wrap from Int32.MaxValue back to 0. For example, start 2147483000 and a current count of
        /// 500 give -2147482500, and adding Int32.MaxValue gives 1147.
        /// </summary>
        internal static int Time(int start)
        {
            int time = DbCache.TickCount - start;
            if (time < 0)
                time += Int32.MaxValue;
            return time;
        }

        /// <summary>
        /// Counts the close as a cleanup thread, then queues CloseRequestThread on the thread pool,
        /// which lowers the counter when done. The caller does not wait for the close.
        /// </summary>
        internal static void Close(DbRequest request)
        {
            if (DbLog.HasPerformanceCounter)
            {
                try
                {
                    DbLog.CleanupThreads.Increment();
                }
                catch (Exception ex)
                {
                    DbLog.HasPerformanceCounter = false;
                    DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                }
            }
            ThreadPool.QueueUserWorkItem(CloseRequestThread, request);
        }

        /// <summary>
        /// Registers the request by id, replacing any request with the same id. Requests flagged
        /// m_Meta are tracked for cleanup like the others but are left out of the request counters.
        /// </summary>
        internal static void AddRequest(DbRequest request)
        {
            lock (m_Request)
                m_Request[request.m_Id] = request;
            if (!request.m_Meta && DbLog.HasPerformanceCounter)
            {
                try
                {
                    DbLog.RequestsTotal.Increment();
                    DbLog.RequestsCount.Increment();
                    DbLog.RequestsPerSecond.Increment();
                }
                catch (Exception ex)
                {
                    DbLog.HasPerformanceCounter = false;
                    DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                }
            }
        }

        /// <summary>
        /// The counter is lowered only when the id was actually in the table, so removing the same
        /// request twice counts it once.
        /// </summary>
        internal static void RemoveRequest(DbRequest request)
        {
            bool remove = false;
            lock (m_Request)
                remove = m_Request.Remove(request.m_Id);
            if (remove && !request.m_Meta && DbLog.HasPerformanceCounter)
            {
                try
                {
                    DbLog.RequestsCount.Decrement();
                }
                catch (Exception ex)
                {
                    DbLog.HasPerformanceCounter = false;
                    DbLog.Log(ex, DbLog.DiagnosticsErrorEvent);
                }
            }
        }

        /// <summary>
        /// Returns the request only to the user who owns it. Unknown ids, meta requests and
        /// requests of another user all give null.
        /// </summary>
        internal static DbRequest GetRequest(long id)
        {
            DbRequest request;
            lock (m_Request)
                m_Request.TryGetValue(id, out request);
            return request == null || request.m_Meta || request.m_User != User ? null : request;
        }

        /// <summary>
        /// Returns the list stored in m_Triggers itself, not a copy, or null when no command uses
        /// the trigger.
        /// </summary>
        internal static List<CachedCommand> GetCachedCommands(string trigger)
        {
            List<CachedCommand> result;
            lock (m_Triggers)
                m_Triggers.TryGetValue(trigger, out result);
            return result;
        }

        /// <summary>
        /// Creates and stores an empty list with capacity maxResults on first use, so callers
        /// always get a list.
        /// </summary>
        internal static List<CachedResult> GetResults(string command, int maxResults)
        {
            List<CachedResult> results;
            lock (m_CachedResults)
                if (!m_CachedResults.TryGetValue(command, out results))
                    m_CachedResults[command] = results = new List<CachedResult>(maxResults);
            return results;
        }

        /// <summary>
        /// The list is emptied in place under its own lock and stays registered, so anyone holding
        /// it from GetResults sees it empty.
        /// </summary>
        internal static void ClearResults(string command)
        {
            List<CachedResult> results;
            lock (m_CachedResults)
                m_CachedResults.TryGetValue(command, out results);
            if (results != null)
                lock (results)
                    results.Clear();
        }

        /// <summary>
        /// Keeps at most maxResults entries by dropping the oldest: with maxResults 3, adding d to
        /// [a, b, c] gives [b, c, d]. The dictionary lock is released before the list's own lock is
        /// taken, so writers for different commands do not block each other.
        /// </summary>
        internal static void AddResult(string command, CachedResult result, int maxResults)
        {
            List<CachedResult> results;
            lock (m_CachedResults)
                if (!m_CachedResults.TryGetValue(command, out results))
                    m_CachedResults[command] = results = new List<CachedResult>(maxResults);
            lock (results)
            {
                if (results.Count == maxResults)
                    results.RemoveAt(0);
                results.Add(result);
            }
        }

        /// <summary>
        /// Stores the command only when the credits it was built with still match the user's
        /// current credits, so nothing is stored after ClearCache has cleared them. Locks are taken
        /// in the order m_Command, then m_Triggers.
        /// </summary>
        internal static void AddCommand(ulong credits, string user, string id, CachedCommand command)
        {
            lock (m_Command)
                if (DbCache.GetCredits(user) == credits)
                {
                    m_Command[id] = command;

                    string[] triggers = command.m_Triggers;
                    lock (m_Triggers)
                    {
                        // Each trigger name lists the commands that depend on it. For example,
                        // adding command "A" with triggers ["T"] appends "A" under "T", and a
                        // cached command whose id is "T" is flagged as a trigger.
                        if (triggers != null)
                            for (int i = triggers.Length - 1; i >= 0; --i)
                            {
                                string trigger = triggers[i];
                                List<CachedCommand> commands;
                                if (m_Triggers.TryGetValue(trigger, out commands))
                                    commands.Add(command);
                                else
                                {
                                    commands = new List<CachedCommand>();
                                    commands.Add(command);
                                    m_Triggers[trigger] = commands;
                                }
                                foreach (CachedCommand item in m_Command.Values)
                                    if (!item.m_IsTrigger && item.m_Id == trigger)
                                        item.m_IsTrigger = true;
                            }
                        // The new command is also flagged when its own id is already a trigger
                        // name, so the flags come out the same whichever of the two commands
                        // arrives first.
                        foreach (string trigger in m_Triggers.Keys)
                            if (command.m_Id == trigger)
                            {
                                command.m_IsTrigger = true;
                                break;
                            }
                    }
                }
        }

        internal static CachedCommand GetCommand(string id)
        {
            CachedCommand result;
            lock (m_Command)
                m_Command.TryGetValue(id, out result);
            return result;
        }

        /// <summary>
        /// Returns the stored value, so a caller can store and return a decision in one expression.
        /// Keys have the form user@request, which GetCache splits at '@'.
        /// </summary>
        internal static bool AddAccess(string id, bool access)
        {
            lock (m_Access)
                m_Access[id] = access;
            return access;
        }

        /// <summary>
        /// null means no decision is cached for the key, which differs from a cached false.
        /// </summary>
        internal static bool? GetAccess(string id)
        {
            bool result;
            lock (m_Access)
                if (m_Access.TryGetValue(id, out result))
                    return result;
            return null;
        }

        /// <summary>
        /// Replaces any roles stored for the id. GetCache looks them up by user name when listing
        /// users.
        /// </summary>
        internal static void AddRoles(string id, string roles)
        {
            lock (m_UserRoles)
                m_UserRoles[id] = roles;
        }

        internal static string GetRoles(string id)
        {
            string result;
            lock (m_UserRoles)
                m_UserRoles.TryGetValue(id, out result);
            return result;
        }

        /// <summary>
        /// Stores credits for a user only when none are stored, with a stored 0 counting as none,
        /// and executes the request while still holding m_Credits. A later call gets the stored
        /// value back, its own credits are ignored and its request is not executed. For example, a
        /// first call with 7 stores and returns 7, and a second call with 9 also returns 7.
        /// </summary>
        internal static ulong AddCredits(DbRequest request, string user, ulong credits)
        {
            lock (m_Credits)
            {
                ulong result;
                m_Credits.TryGetValue(user, out result);
                if (result == 0ul)
                {
                    request.Execute(null);
                    return m_Credits[user] = credits;
                }
                return result;
            }
        }

        /// <summary>
        /// Returns 0 when the user has no stored credits, the same value AddCredits treats as
        /// absent.
        /// </summary>
        internal static ulong GetCredits(string user)
        {
            ulong result;
            lock (m_Credits)
                m_Credits.TryGetValue(user, out result);
            return result;
        }

        #endregion

        #region ClearCreditsParam

        /// <summary>
        /// Carries the arguments of ClearCreditsThread, which a thread start can pass only as one
        /// object.
        /// </summary>
        private class ClearCreditsParam
        {
            public DbRequest Request;
            public List<ulong> Credits;
            public bool Wait;

            public ClearCreditsParam(DbRequest request, List<ulong> credits, bool wait)
            {
                this.Request = request;
                this.Credits = credits;
                this.Wait = wait;
            }
        }

        #endregion
    }
}
