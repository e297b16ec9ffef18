using System;
using System.Data;
using System.Linq;
using System.Threading;
using Xunit;

namespace ObnoLia.Tests
{
	/// <summary>
	/// The metabase commands Explorer sends on "*.*.obnolia", called through the started service the
	/// way Explorer's pages call them (MetaRequest, Begin.../EndExecute; Migrate's MetabaseRequest for
	/// the Metabase transaction mode), against stubs/mariadb/metabase.sql. "admin" holds every right,
	/// "user" reads and executes only.
	/// </summary>
	[Collection(ServiceCollection.Name)]
	public class MetabaseCommandTests
	{
		private static readonly MetaConnection Connection = new MetaConnection("*.*.obnolia");
		private readonly ServiceFixture m_Service;

		public MetabaseCommandTests(ServiceFixture service)
		{
			m_Service = service;
		}

		/// <summary>
		/// Migrate's MetabaseRequest: every command runs in the Metabase transaction mode.
		/// </summary>
		private class MetabaseRequest : MetaRequest
		{
			public MetabaseRequest(string text) : base(MetabaseCommandTests.Connection, text) { }

			/// <summary>
			/// Every call is forced into the Metabase transaction mode, whatever the caller passed.
			/// All other arguments pass through unchanged.
			/// </summary>
			protected override MetaCommand GetCommand(DbTransaction transaction, DbOperation operation, DbBehavior behavior, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords)
			{
				return base.GetCommand(DbTransaction.Metabase, operation, behavior, readerTimeout, startRecord, maxRecordsPerCall, maxRecords);
			}
		}

		/// <summary>
		/// Parameters come as name/value pairs, so an odd count throws on parameters[i + 1]. The
		/// client carries the named user's rights.
		/// </summary>
		private MetaRequest Request(string text, string user, params object[] parameters)
		{
			MetaRequest request = new MetaRequest(Connection, text);
			request.Client = m_Service.CreateClient(user);
			for (int i = 0; i < parameters.Length; i += 2)
				request[(string)parameters[i]] = parameters[i + 1];
			return request;
		}

		/// <summary>
		/// Failures are checked through Error, and its message is used as the assert text.
		/// </summary>
		private static MetaRequest Read(MetaRequest request)
		{
			request.BeginExecuteReader();
			request.EndExecute();
			Assert.True(request.Error == null, request.Error == null ? null : request.Error.Message);
			return request;
		}

		private static MetaRequest Write(MetaRequest request)
		{
			request.BeginExecuteNonQuery();
			request.EndExecute();
			Assert.True(request.Error == null, request.Error == null ? null : request.Error.Message);
			return request;
		}

		private static DataRow[] Rows(MetaRequest request)
		{
			// Table is null when no result set came back. An empty array keeps Wait polling
			// instead of failing.
			return request.Table == null ? new DataRow[0] : request.Table.Rows.Cast<DataRow>().ToArray();
		}

		private DataRow Child(object parent, string name)
		{
			DataTable table = Read(Request("metabase.object.list", "admin", "object", parent)).Table;
			return table.Rows.Cast<DataRow>().First(row => row["name"].ToString() == name);
		}

		/// <summary>
		/// The solution "sample", as Explorer walks the tree from the top.
		/// </summary>
		private object Sample()
		{
			DataTable top = Read(Request("metabase.object.list", "admin")).Table;
			// At the top level, the row of type 0 is the solutions folder.
			object solutions = top.Rows.Cast<DataRow>().First(row => Convert.ToInt32(row["type"]) == 0)["id_object"];
			return Child(solutions, "sample")["id_object"];
		}

		private object Demo()
		{
			return Child(Sample(), "demo")["id_object"];
		}

		private object NewEntity(string name)
		{
			object result = Write(Request("metabase.object.insert", "admin", "parent", Demo(), "name", name, "note", "test", "audit", "0", "stat", "0"))["result"];
			Assert.NotNull(result);
			return result;
		}

		private object NewCommand(object entity, string name, string text, string audit)
		{
			// Every command column must be sent, and stat takes the same value as audit.
			// max_cached_results is read back as cache_max_results.
			MetaRequest insert = Request("metabase.command.insert", "admin", "parent", entity, "name", name, "note", null, "url", null,
				"audit", audit, "stat", audit, "type", "StoredProcedure", "text", text, "mapping", null, "start_record", 0, "max_records", 0,
				"cached", null, "cache_in_memory", "Y", "cache_lifetime", 0, "max_cached_results", 1, "max_cached_rows", 0, "cache_triggers", null);
			return Write(insert)["result"];
		}

		[Fact]
		public void ObjectListInfoInsertUpdate()
		{
			object demo = Demo();
			// Random names keep reruns against the same database from colliding.
			string name = "obj" + Guid.NewGuid().ToString("N").Substring(0, 8);
			object id = NewEntity(name);
			DataRow row = Read(Request("metabase.object.info", "admin", "object", id)).Table.Rows[0];
			Assert.Equal(name, row["name"]);
			// An entity created under demo has type 7, and admin holds all six right letters on
			// it.
			Assert.Equal(7, Convert.ToInt32(row["type"]));
			Assert.Equal("RWPXDA", row["priv_str"]);

			Write(Request("metabase.object.update", "admin", "object", id, "name", name + "b", "audit", "0", "stat", "0", "note", "changed", "url", null));
			row = Read(Request("metabase.object.info", "admin", "object", id)).Table.Rows[0];
			Assert.Equal(name + "b", row["name"]);
			Assert.Equal("changed", row["note"]);
			// Looking the entity up by its new name under demo shows the rename in the parent's
			// list as well.
			Assert.Equal(id.ToString(), Child(demo, name + "b")["id_object"].ToString());
		}

		[Fact]
		public void CommandInfoInsertUpdate()
		{
			object id = NewCommand(NewEntity("cmd" + Guid.NewGuid().ToString("N").Substring(0, 8)), "count", "items_count", "0");
			MetaRequest select = Request("metabase.command.info", "admin", "command", id);
			select.BeginExecuteReader(true, false, null, true);
			select.EndExecute();
			DataRow row = select.Table.Rows[0];
			Assert.Equal("items_count", row["text"]);
			Assert.Equal("StoredProcedure", row["type"]);
			Assert.Equal(1, Convert.ToInt32(row["cache_max_results"]));

			Write(Request("metabase.command.update", "admin", "command", id, "name", "count", "note", null, "url", null, "audit", "0", "stat", "0",
				"type", "Text", "text", "select count(*) from items", "mapping", null, "start_record", 0, "max_records", 10, "cached", "Y",
				"cache_in_memory", "Y", "cache_lifetime", 60, "max_cached_results", 2, "max_cached_rows", 0, "cache_triggers", null));
			row = Read(Request("metabase.command.info", "admin", "command", id)).Table.Rows[0];
			Assert.Equal("Text", row["type"]);
			Assert.Equal("select count(*) from items", row["text"]);
			Assert.Equal("Y", row["cache"]);
			Assert.Equal(10, Convert.ToInt32(row["max_records"]));
		}

		[Fact]
		public void ParameterListInfoInsertUpdate()
		{
			object command = NewCommand(NewEntity("par" + Guid.NewGuid().ToString("N").Substring(0, 8)), "count", "items_count", "0");
			// size is stored in the p_size column.
			object id = Write(Request("metabase.parameter.insert", "admin", "parent", command, "name", "min_price", "audit", "0", "note", null,
				"default_value", "1", "s_name", "p_min_price", "type", "Decimal", "direction", "Input", "size", 0, "scale", 0, "prec", 0, "sys_value", null))["result"];
			DataRow row = Read(Request("metabase.parameter.list", "admin", "command", command)).Table.Rows.Cast<DataRow>().Single();
			Assert.Equal("p_min_price", row["s_name"]);
			Assert.Equal("Decimal", row["type"]);
			Assert.Equal("Input", row["direction"]);
			// Export (Migrate.FillObjectAttributes, FillParameterAttributes) reads these columns of every row.
			foreach (string column in new[] { "id_object", "name", "note", "url", "is_audit", "is_stat", "ref_acl", "s_name", "type", "direction", "sys_value", "default_value", "p_size", "scale", "prec" })
				Assert.True(row.Table.Columns.Contains(column), column);

			Write(Request("metabase.parameter.update", "admin", "parameter", id, "name", "min_price", "audit", "0", "note", "lowest",
				"default_value", "5", "s_name", "p_min_price", "type", "Double", "direction", "Input", "size", 0, "scale", 2, "prec", 10, "sys_value", null));
			row = Read(Request("metabase.parameter.info", "admin", "parameter", id)).Table.Rows[0];
			Assert.Equal("Double", row["type"]);
			Assert.Equal("5", row["default_value"]);
			Assert.Equal(10, Convert.ToInt32(row["prec"]));
		}

		[Fact]
		public void DataSourceInfoInsertUpdate()
		{
			DataTable top = Read(Request("metabase.object.list", "admin")).Table;
			// At the top level, the row of type 1 holds the data sources, Metabase among them.
			object area = top.Rows.Cast<DataRow>().First(item => Convert.ToInt32(item["type"]) == 1)["id_object"];
			DataRow metabase = Child(area, "Metabase");
			DataRow row = Read(Request("metabase.datasource.info", "admin", "datasource", metabase["id_object"])).Table.Rows[0];
			Assert.Equal("MySqlConnector", row["provider"]);

			// The same limits go to both insert and update. max_records is then raised on the
			// update alone.
			object[] limits = { "min_timeout", -1, "max_timeout", 0, "min_access_timeout", -1, "max_access_timeout", 0, "min_lifetime", -1,
				"max_lifetime", 0, "min_records_per_call", -1, "max_records_per_call", 0, "max_records", 0, "min_reader_timeout", -1, "max_reader_timeout", 0 };
			MetaRequest insert = Request("metabase.datasource.insert", "admin", new object[] { "parent", area, "name", "ds" + Guid.NewGuid().ToString("N").Substring(0, 8),
				"audit", "0", "stat", "0", "url", null, "note", null, "connection", "Server=127.0.0.1;Database=obnolia_sample", "provider", "MySqlConnector",
				"user_keys", null, "login", "User ID=obnolia;Password=obnolia", "impersonate", "N" }.Concat(limits).ToArray());
			object id = Write(insert)["result"];
			MetaRequest update = Request("metabase.datasource.update", "admin", new object[] { "datasource", id, "name", "changed",
				"audit", "0", "stat", "0", "url", null, "note", null, "connection", "Server=localhost;Database=obnolia_sample", "provider", "MySqlConnector",
				"user_keys", "usr=User ID", "login", "User ID=obnolia;Password=obnolia", "impersonate", "N" }.Concat(limits).ToArray());
			update["max_records"] = 100;
			Write(update);
			row = Read(Request("metabase.datasource.info", "admin", "datasource", id)).Table.Rows[0];
			Assert.Equal("changed", row["name"]);
			Assert.Equal("Server=localhost;Database=obnolia_sample", row["connection"]);
			// user_keys is stored and read back as overridable_keys.
			Assert.Equal("usr=User ID", row["overridable_keys"]);
			Assert.Equal(100, Convert.ToInt32(row["max_records"]));
		}

		[Fact]
		public void UserListInfoInsertUpdate()
		{
			DataTable users = Read(Request("metabase.user.list", "admin")).Table;
			Assert.Contains(users.Rows.Cast<DataRow>(), item => item["name"].ToString() == "ObnoLia Users" && Convert.ToInt32(item["type"]) == 12);

			MetabaseRequest insert = new MetabaseRequest("metabase.user.insert");
			insert.Client = m_Service.CreateClient("admin");
			insert["name"] = "Role " + Guid.NewGuid().ToString("N").Substring(0, 8);
			insert["note"] = "imported";
			insert["audit"] = "0";
			insert["stat"] = "0";
			Assert.True(insert.ExecuteNonQuery(), insert.Error == null ? null : insert.Error.Message);
			object id = insert["result"];

			Write(Request("metabase.user.update", "admin", "user", id, "name", "Renamed role", "audit", "0", "stat", "0", "note", "changed"));
			DataRow row = Read(Request("metabase.user.info", "admin", "user", id)).Table.Rows[0];
			Assert.Equal("Renamed role", row["name"]);
			Assert.Equal("changed", row["note"]);
		}

		[Fact]
		public void RightsComeFromTheAclAndWriteNeedsW()
		{
			DataTable top = Read(Request("metabase.object.list", "user")).Table;
			Assert.All(top.Rows.Cast<DataRow>(), row => Assert.Equal("RX", row["priv_str"]));

			object id = NewEntity("acl" + Guid.NewGuid().ToString("N").Substring(0, 8));
			DataTable privs = Read(Request("metabase.object.privs", "admin", "object", id)).Table;
			DataRow[] users = privs.Rows.Cast<DataRow>().Where(row => row["name"].ToString() == "ObnoLia Users").ToArray();
			// The privileges list has one row per right letter for each user. A non-null priv
			// marks a granted letter, so a new entity gives users RX out of RWPXDA.
			Assert.Equal("RWPXDA", String.Concat(users.Select(row => row["priv_name"])));
			Assert.Equal("RX", String.Concat(users.Where(row => row["priv"] != DBNull.Value).Select(row => row["priv_name"])));
			object usersId = users[0]["id_user"];
			object adminsId = privs.Rows.Cast<DataRow>().First(row => row["name"].ToString() == "ObnoLia Administrators")["id_user"];

			// The ACL is written as "id;letters" entries joined by "|". It replaces the previous
			// grants, so users end with RW and lose X.
			MetaRequest acl = Write(Request("metabase.object.acl", "admin", "object", id, "acl", adminsId + ";RWPA|" + usersId + ";RW"));
			Assert.Equal("RWPA", acl["result"]);
			Assert.Equal("RW", Read(Request("metabase.object.info", "user", "object", id)).Table.Rows[0]["priv_str"]);

			// Back to read only for users: the update is refused, the info call still answers.
			Write(Request("metabase.object.acl", "admin", "object", id, "acl", adminsId + ";RWPA|" + usersId + ";R"));
			MetaRequest update = Request("metabase.object.update", "user", "object", id, "name", "renamed", "audit", "0", "stat", "0", "note", null, "url", null);
			update.BeginExecuteNonQuery();
			update.EndExecute();
			Assert.NotNull(update.Error);
			Assert.Contains("Insufficient privileges.", update.Error.Message);
			// The name stays unchanged, so the refused update wrote nothing.
			Assert.NotEqual("renamed", Read(Request("metabase.object.info", "user", "object", id)).Table.Rows[0]["name"]);
		}

		[Fact]
		public void CacheAndServiceAdminCommands()
		{
			DataSet cache = Read(Request("metabase.cache.info", "admin")).Table.DataSet;
			Assert.NotNull(cache.Tables["Commands"]);
			// The info call itself appears in the cache, under its full request name prefixed with
			// "*.*.obnolia.".
			Assert.Contains(cache.Tables["Commands"].Rows.Cast<DataRow>(), row => row["REQUEST"].ToString() == "*.*.obnolia.metabase.cache.info");
			DataSet info = Read(Request("metabase.service.info", "admin")).Table.DataSet;
			Assert.Contains(info.Tables["Configuration"].Rows.Cast<DataRow>(), row => row["NAME"].ToString() == "Metabase" && row["VALUE"].ToString() == "Primary");

			Write(Request("metabase.cache.clear", "admin"));
			cache = Read(Request("metabase.cache.info", "admin")).Table.DataSet;
			// Service.info was cached by the read above, and clearing the cache removes it from
			// the Commands table.
			Assert.DoesNotContain(cache.Tables["Commands"].Rows.Cast<DataRow>(), row => row["REQUEST"].ToString() == "*.*.obnolia.metabase.service.info");

			// Switch toggles Primary and Standby. It is called a second time, and reset follows,
			// so later tests in the collection see the Primary metabase again.
			Write(Request("metabase.service.switch", "admin"));
			info = Read(Request("metabase.service.info", "admin")).Table.DataSet;
			Assert.Contains(info.Tables["Configuration"].Rows.Cast<DataRow>(), row => row["NAME"].ToString() == "Metabase" && row["VALUE"].ToString() == "Standby");
			Write(Request("metabase.service.switch", "admin"));
			Write(Request("metabase.service.reset", "admin"));

			MetaRequest clear = Request("metabase.cache.clear", "user");
			clear.BeginExecuteNonQuery();
			clear.EndExecute();
			Assert.NotNull(clear.Error);
			Assert.Contains("Insufficient privileges.", clear.Error.Message);
		}

		/// <summary>
		/// The rows of a read of the log or the statistics, which the service writes on a pool thread: read again
		/// until there are some, for up to 10 s.
		/// </summary>
		private DataRow[] Wait(string text, params object[] parameters)
		{
			DataRow[] rows = new DataRow[0];
			// The sleep comes first because the service writes the log and statistics on a pool
			// thread. 50 × 200 ms is the 10 s limit, and an empty array comes back if nothing
			// appears.
			for (int i = 0; i < 50 && rows.Length == 0; i++)
			{
				Thread.Sleep(200);
				rows = Rows(Read(Request(text, "admin", parameters)));
			}
			return rows;
		}

		[Fact]
		public void AuditSavedOnTheEntityLogsItsCommands()
		{
			string entity = "au" + Guid.NewGuid().ToString("N").Substring(0, 8);
			object id = NewEntity(entity);
			NewCommand(id, "count", "items_list", "0");
			// PageEntity sends the Yes item's Tag.
			Write(Request("metabase.object.update", "admin", "object", id, "name", entity, "audit", "1", "stat", "0", "note", null, "url", null));
			// is_audit comes back as the string "1".
			Assert.Equal("1", Read(Request("metabase.object.info", "admin", "object", id)).Table.Rows[0]["is_audit"]);

			MetaRequest count = new MetaRequest(new MetaConnection("*.*.sample"), "demo." + entity + ".count");
			count.Client = m_Service.CreateClient("admin");
			Assert.True(count.ExecuteNonQuery(), count.Error == null ? null : count.Error.Message);
			// The window runs from today to tomorrow, and "%" matches any user.
			DataRow[] log = Wait("metabase.log.stat", "start", DateTime.Today, "end", DateTime.Today.AddDays(1), "user", "%", "request", "*.*.sample.demo." + entity + ".count");
			Assert.Equal("admin", log.Single()["user"]);
		}

		[Fact]
		public void ConnectionTestOpensTheDataSourceWithTheLogin()
		{
			// PageConnection adds logins under the sample's data source reference and tests "reference.login.solution".
			object reference = Child(Sample(), "Sample")["id_object"];
			// Each call adds a new login object under the data source reference, with the login
			// string as its url. The connection "Sample.<login>.sample" selects that login.
			MetaRequest Test(string url)
			{
				string login = "login" + Guid.NewGuid().ToString("N").Substring(0, 8);
				Write(Request("metabase.object.insert", "admin", "parent", reference, "name", login, "note", null, "url", url, "audit", "0", "stat", "0"));
				MetaRequest test = new MetaRequest(new MetaConnection("Sample." + login + ".sample"));
				test.Client = m_Service.CreateClient("admin");
				test.BeginExecuteNonQuery();
				test.EndExecute();
				return test;
			}

			MetaRequest good = Test("User ID=obnolia;Password=obnolia");
			Assert.True(good.Error == null, good.Error == null ? null : good.Error.Message);
			MetaRequest bad = Test("User ID=obnolia;Password=wrong");
			Assert.NotNull(bad.Error);
			Assert.Contains("Access denied", bad.Error.Message);
		}

		[Fact]
		public void StatisticsFromTheLog()
		{
			string entity = "st" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Audit and stat are set on the command itself ("1"), so the call is both logged and
			// counted.
			NewCommand(NewEntity(entity), "count", "items_list", "1");
			string request = "*.*.sample.demo." + entity + ".count";
			MetaRequest count = new MetaRequest(new MetaConnection("*.*.sample"), "demo." + entity + ".count");
			count.Client = m_Service.CreateClient("admin");
			Assert.True(count.ExecuteNonQuery(), count.Error == null ? null : count.Error.Message);

			DataRow[] log = Wait("metabase.log.stat", "start", DateTime.Today, "end", DateTime.Today.AddDays(1), "user", "%", "request", request);
			// Statistics take a single day (start = end), while the log read above spans today to
			// tomorrow.
			DataRow[] stat = Wait("metabase.stat.list", "start", DateTime.Today, "end", DateTime.Today, "request", request);
			DataRow row = log.Single();
			Assert.Equal("admin", row["user"]);
			Assert.Equal(0, Convert.ToInt32(row["canceled"]));
			row = stat.Single();
			Assert.Equal(1, Convert.ToInt32(row["count"]));
			Assert.Equal(0, Convert.ToInt32(row["failed"]));

			Write(Request("metabase.stat.clear", "admin", "start", DateTime.Today, "end", DateTime.Today, "request", request));
			Assert.Empty(Rows(Read(Request("metabase.stat.list", "admin", "start", DateTime.Today, "end", DateTime.Today, "request", request))));
		}
	}
}
