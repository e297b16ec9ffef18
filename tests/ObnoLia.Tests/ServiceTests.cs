using System;
using System.Data;
using System.Linq;
using System.Threading;
using Xunit;

namespace ObnoLia.Tests
{
	[Collection(ServiceCollection.Name)]
	public class ServiceTests
	{
		private readonly ServiceFixture m_Service;

		public ServiceTests(ServiceFixture service)
		{
			m_Service = service;
		}

		[Fact]
		public void HostOpensFromConfig()
		{
			string log = m_Service.ReadEventLog();
			Assert.Contains("ObnoLia Service is listening", log);
			// The log names the endpoint address together with its binding.
			Assert.Contains(m_Service.Address + ", BasicHttpBinding", log);
		}

		[Fact]
		public void GetProvidersThroughWcf()
		{
			DbServiceClient client = m_Service.CreateClient();
			string[] providers = client.GetProviders();
			client.Close();
			Assert.Contains("MySqlConnector", providers);
		}

		private const string Sample = "Server=127.0.0.1;Database=obnolia_sample;User ID=obnolia;Password=obnolia";

		[Fact]
		public void DirectAccessRunsSqlWithParameters()
		{
			DbRequest request = new DbRequest(new DbConnection("MySqlConnector", Sample), "select @a + 1 as v");
			request.Client = m_Service.CreateClient();
			request["@a"] = 41;
			// The error message is passed as the assertion message, so a failure shows the
			// server's reason.
			Assert.True(request.ExecuteReader(), request.Error == null ? null : request.Error.Message);
			Assert.Equal(42L, Convert.ToInt64(request.Table.Rows[0]["v"]));
		}

		[Fact]
		public void DirectAccessRefusedByProfile()
		{
			DbRequest request = new DbRequest(new DbConnection("MySqlConnector", Sample), "select 1");
			// The guest profile has no right to run direct SQL.
			request.Client = m_Service.CreateClient("guest");
			Assert.False(request.ExecuteReader());
			Assert.Equal("Insufficient privileges.", request.Error.Message);
		}

		// Named commands of stubs/mariadb/metabase.sql on the sample database (1200 items).
		private static readonly MetaConnection Items = new MetaConnection("*.*.sample.demo.items");

		public class Entity
		{
			public int id;
			public string name;
			public decimal price;
		}

		private MetaRequest Named(string text, string user = "user")
		{
			MetaRequest request = new MetaRequest(Items, text);
			request.Client = m_Service.CreateClient(user);
			return request;
		}

		[Fact]
		public void NamedCommandPagesTypedRows()
		{
			MetaRequest request = Named("list");
			Assert.True(request.ExecuteReader(), request.Error == null ? null : request.Error.Message);
			// More rows than MaxRecordsPerCall (500): the rest came through Read.
			Assert.True(request.Table.Rows.Count >= 1200);
			Assert.Equal(typeof(decimal), request.Table.Columns["price"].DataType);

			MetaQRequest<Entity> query = new MetaQRequest<Entity>(Items, "list");
			query.Client = m_Service.CreateClient();
			Assert.True(query.ExecuteQuery(), query.Error == null ? null : query.Error.Message);
			// The typed query must return exactly as many rows as the untyped reader.
			Assert.Equal(request.Table.Rows.Count, query.ResultSet.Count);
			Assert.Equal("Item 2", query.ResultSet[1].name);
			Assert.Equal(2.5m, query.ResultSet[1].price);

			DbQRequest<Entity> direct = new DbQRequest<Entity>(new DbConnection("MySqlConnector", Sample), "select id, name, price from items where id <= 3 order by id");
			direct.Client = m_Service.CreateClient();
			Assert.True(direct.ExecuteQuery(), direct.Error == null ? null : direct.Error.Message);
			Assert.Equal(new[] { 1, 2, 3 }, direct.ResultSet.ConvertAll(item => item.id));
		}

		[Fact]
		public void NamedCommandReturnsOutputParameter()
		{
			MetaRequest request = Named("count");
			request["min_price"] = 50;
			Assert.True(request.ExecuteNonQuery(), request.Error == null ? null : request.Error.Message);
			Assert.True(Convert.ToInt32(request["count"]) >= 600);
		}

		[Fact]
		public void NamedCommandWithoutRightIsRefused()
		{
			MetaRequest request = Named("secret");
			Assert.False(request.ExecuteReader());
			// A command the user has no right to is reported the same way as one that does not
			// exist.
			Assert.Equal("Command does not exist:\n*.*.sample.demo.items.secret", request.Error.Message);
		}

		[Fact]
		public void NamedCommandMapsColumns()
		{
			// A command over items_top whose mapping renames "name", takes column 0 by position and
			// drops the rest.
			string name = "mapped" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// The definition is written to the obnolia database, not to obnolia_sample.
			DbRequest define = new DbRequest(new DbConnection("MySqlConnector", Sample.Replace("obnolia_sample", "obnolia")),
				"call mb_def_command(44, @name, 'StoredProcedure', 'items_top'); call mb_def_param('count', 'p_count', 'Int32', 'Input', null, '2'); " +
				"update commands set mapping = 'Title:string = name; Position = 0' where ref_object = (select max(id_object) from objects where name = @name)");
			define.Client = m_Service.CreateClient();
			define["@name"] = name;
			Assert.True(define.ExecuteNonQuery(), define.Error == null ? null : define.Error.Message);

			MetaRequest request = Named(name);
			Assert.True(request.ExecuteReader(), request.Error == null ? null : request.Error.Message);
			Assert.Equal(new[] { "Title", "Position" }, request.Table.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
			Assert.Equal(typeof(int), request.Table.Columns["Position"].DataType);
			Assert.Equal("Item 99", request.Table.Rows[0]["Title"]);
			Assert.Equal(99, request.Table.Rows[0]["Position"]);
		}

		[Fact]
		public void GetStateCancelAndCloseActOnOpenSession()
		{
			DbServiceClient client = m_Service.CreateClient();
			MetaCommand command = new MetaCommand("list", DbOperation.ExecuteReader);
			// With 100 rows per call, the first Execute leaves rows unread, so the session stays
			// open.
			command.MaxRecordsPerCall = 100;
			foreach (bool cancel in new[] { true, false })
			{
				ulong id = client.Open(Items);
				Assert.True(client.Execute(id, command).HasRows);
				Assert.Equal(DbState.Open, client.GetState(id));
				if (cancel)
				{
					// The rows left are dropped: the next read has none.
					client.Cancel(id, false);
					// The cancel is given time to take effect before the next read.
					Thread.Sleep(500);
					Assert.Null(client.Read(id).DataSet);
				}
				else
				{
					client.Close(id, false);
					// Close is polled for up to 5 seconds (50 × 100 ms), because the session may
					// still show as open right after Close.
					for (int i = 0; i < 50 && client.GetState(id) != DbState.Closed; i++)
						Thread.Sleep(100);
					Assert.Equal(DbState.Closed, client.GetState(id));
				}
			}
			client.Close();
		}

		private bool ItemExists(string name)
		{
			DbRequest request = new DbRequest(new DbConnection("MySqlConnector", Sample), "select count(*) from items where name = @name");
			request.Client = m_Service.CreateClient();
			request["@name"] = name;
			// BeginExecuteScalar followed by EndExecute waits for the run, so Result is set before
			// it is read.
			request.BeginExecuteScalar();
			request.EndExecute();
			return Convert.ToInt32(request.Result) > 0;
		}

		[Fact]
		public void ClientTransactionCommitsAndRollsBack()
		{
			foreach (bool commit in new[] { false, true })
			{
				string name = "tx " + Guid.NewGuid().ToString("N");
				MetaRequest request = Named("add");
				// Opening with true starts a transaction. EndExecute waits for the open to finish
				// before IsInTransaction is checked.
				request.BeginOpen(true);
				request.EndExecute();
				Assert.True(request.IsInTransaction, request.Error == null ? null : request.Error.ToString());
				// The transaction is held by the request's session and not by the client object,
				// so each step can run on a fresh client.
				request.Client = m_Service.CreateClient();
				request["name"] = name;
				Assert.True(request.ExecuteNonQuery(), request.Error == null ? null : request.Error.Message);
				Assert.True(Convert.ToInt32(request["id"]) > 0);
				// ItemExists runs on a separate connection. The uncommitted insert must not be
				// visible there yet.
				Assert.False(ItemExists(name));
				request.Client = m_Service.CreateClient();
				if (commit)
					request.BeginCommit();
				else
					request.BeginRollback();
				request.EndExecute();
				Assert.Null(request.Error);
				Assert.Equal(commit, ItemExists(name));
			}
		}

		[Fact]
		public void TransactionModeRunsTheCommandWhenTheOpenCompletes()
		{
			// Explorer's Test page (Test.xaml.cs RequestExecuted): open in a transaction, start the command when the
			// open completes idle, then roll back; the rollback's completion ends it.
			string name = "idle " + Guid.NewGuid().ToString("N");
			MetaRequest request = Named("add");
			request["name"] = name;
			var completions = new System.Collections.Generic.List<RunBehavior>();
			ManualResetEvent done = new ManualResetEvent(false);
			request.ExecuteCompleted += delegate(object sender, ExecuteCompletedEventArgs e)
			{
				completions.Add(e.Behavior);
				request.Client = m_Service.CreateClient();
				// Three completions are expected. The cap of 5 stops the handler from chaining
				// runs forever if the behaviors come out differently.
				if (request.IsOpen && completions.Count < 5)
				{
					// The page's dispatcher runs this once the run has ended; the thread pool may run it sooner.
					request.EndExecute();
					if (e.Behavior == RunBehavior.OnIdle)
						request.BeginExecuteReader();
					else
						request.BeginRollback(DbBehavior.OpenOnIdle | DbBehavior.CloseOnSuccess, null, e.UserState);
					return;
				}
				done.Set();
			};
			request.BeginOpen(true);
			Assert.True(done.WaitOne(30000));
			// The open completes idle, then the command completes, then the rollback.
			Assert.Equal("OnIdle Execute Rollback", String.Join(" ", completions));
			// The id output parameter is filled even though the insert is rolled back afterwards.
			Assert.True(Convert.ToInt32(request["id"]) > 0);
			Assert.False(ItemExists(name));
		}

		[Fact]
		public void RequestRunsAgainOnItsClient()
		{
			// The client set once serves every run of the request.
			MetaRequest request = Named("count");
			request["min_price"] = 50;
			for (int i = 0; i < 2; i++)
				Assert.True(request.ExecuteNonQuery(), request.Error == null ? null : request.Error.Message);
		}

		private int CacheHits(string user)
		{
			MetaRequest info = new MetaRequest(new MetaConnection("*.*.obnolia"), "metabase.cache.info");
			info.Client = m_Service.CreateClient("admin");
			Assert.True(info.ExecuteReader(), info.Error == null ? null : info.Error.Message);
			return info.Table.DataSet.Tables["Commands"].Rows.Cast<DataRow>()
				.Where(row => row["USER"].ToString() == user && row["REQUEST"].ToString() == "*.*.sample.demo.items.top")
				.Sum(row => Convert.ToInt32(row["CACHE"]));
		}

		[Fact]
		public void CachedCommandAnswersFromCacheUntilItsTriggerRuns()
		{
			// items.top is cached; items.add names it in its cache triggers.
			string user = "cache" + Guid.NewGuid().ToString("N").Substring(0, 8);
			for (int i = 0; i < 2; i++)
			{
				MetaRequest top = Named("top", user);
				top["count"] = 4;
				Assert.True(top.ExecuteReader(), top.Error == null ? null : top.Error.Message);
				Assert.Equal(4, top.Table.Rows.Count);
			}
			int hits = CacheHits(user);
			Assert.True(hits >= 1);

			MetaRequest add = Named("add", user);
			add["name"] = "cache " + user;
			Assert.True(add.ExecuteNonQuery(), add.Error == null ? null : add.Error.Message);
			MetaRequest again = Named("top", user);
			again["count"] = 4;
			Assert.True(again.ExecuteReader(), again.Error == null ? null : again.Error.Message);
			// An unchanged hit count means the run after the add was not answered from the cache,
			// because the add's trigger dropped the cached entry.
			Assert.Equal(hits, CacheHits(user));
		}

		[Fact]
		public void FailedRequestGoesToTheEventLog()
		{
			DbRequest request = new DbRequest(new DbConnection("MySqlConnector", Sample), "selec broken");
			request.Client = m_Service.CreateClient();
			Assert.False(request.ExecuteNonQuery());
			Assert.Contains("Command Text: selec broken", m_Service.ReadEventLog());
		}

		[Fact]
		public void CleanupEndsRequestsPastTheirAccessTimeout()
		{
			DbServiceClient client = m_Service.CreateClient();
			MetaConnection connection = new MetaConnection(Items.Connection);
			connection.AccessTimeout = 1;
			// A direct request whose text holds braces goes into the same removal message.
			DbConnection direct = new DbConnection("MySqlConnector", Sample);
			direct.AccessTimeout = 1;
			ulong[] ids = { client.Open(connection), client.Open(direct) };
			MetaCommand command = new MetaCommand("list", DbOperation.ExecuteReader);
			DbCommand text = new DbCommand("select concat('{', name, '}') as name from items", CommandType.Text, DbOperation.ExecuteReader);
			// A partial fetch leaves both sessions open, so only the access timeout can end them.
			command.MaxRecordsPerCall = text.MaxRecordsPerCall = 100;
			Assert.True(client.Execute(ids[0], command).HasRows);
			Assert.True(client.Execute(ids[1], text).HasRows);
			// The profile's cleanup runs every 5 seconds.
			for (int i = 0; i < 150 && ids.Any(id => client.GetState(id) != DbState.Closed); i++)
				Thread.Sleep(100);
			Assert.All(ids, id => Assert.Equal(DbState.Closed, client.GetState(id)));
			Assert.Contains("Removed requests:", m_Service.ReadEventLog());
			// The braces of the command text must appear in the log exactly as written.
			Assert.Contains("concat('{', name, '}')", m_Service.ReadEventLog());
			client.Close();
		}
	}
}
