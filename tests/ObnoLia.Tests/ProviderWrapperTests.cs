extern alias server;

using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Xunit;
using SDbType = server::ObnoLia.DbType;

namespace ObnoLia.Tests
{
	public class ProviderWrapperTests
	{
		[Fact]
		public void OracleMapsTypesAndSendsEmptyLobAsNull()
		{
			var provider = new SystemDataOracleClientWrapper();
			// An empty string for a LOB is sent as DBNull rather than as an empty value.
			var lob = (OracleParameter)provider.CreateParameter(SDbType.Clob, "");
			Assert.Equal(OracleType.Clob, lob.OracleType);
			Assert.Equal(DBNull.Value, lob.Value);
			Assert.Equal(OracleType.NClob, ((OracleParameter)provider.CreateParameter(SDbType.NClob, "x")).OracleType);
			// SByte widens to Int16, and Boolean is sent as Byte.
			Assert.Equal(OracleType.Int16, ((OracleParameter)provider.CreateParameter(SDbType.SByte, (sbyte)-1)).OracleType);
			Assert.Equal(OracleType.Byte, ((OracleParameter)provider.CreateParameter(SDbType.Boolean, true)).OracleType);
			Assert.Equal(OracleType.Timestamp, ((OracleParameter)provider.CreateParameter(SDbType.Timestamp, DateTime.Now)).OracleType);
			Assert.Equal(OracleType.Blob, ((OracleParameter)provider.CreateParameter(SDbType.Array, new byte[1])).OracleType);
			Assert.Equal(4000, provider.CreateParameter(SDbType.String, "x").Size);
		}

		[Fact]
		public void OracleShortensMessagesAndTakesCancelAsHandled()
		{
			var provider = new SystemDataOracleClientWrapper();
			string message = null;
			// The "ORA-nnnnn: " prefix and any later lines are dropped. false leaves the error to
			// be reported.
			Assert.False(provider.HandleException(Oracle(942, "ORA-00942: table or view does not exist\nmore"), ref message));
			Assert.Equal("table or view does not exist", message);
			message = null;
			// For 6550, the PLS line is kept rather than the first ORA line.
			Assert.False(provider.HandleException(Oracle(6550, "ORA-06550: line 1, column 7:\nPLS-00201: identifier 'X' must be declared\nORA-06550: line 1"), ref message));
			Assert.Equal("identifier 'X' must be declared", message);
			message = null;
			// A cancel counts as handled (true), and the message stays null.
			Assert.True(provider.HandleException(Oracle(1013, "ORA-01013: user requested cancel of current operation"), ref message));
			Assert.Null(message);
		}

		[Fact]
		public void SqlClientMapsTypes()
		{
			var provider = new SystemDataSqlClientWrapper();
			// A type with no mapping gives a null parameter rather than a default one.
			Assert.Null(provider.CreateParameter(SDbType.Object, 1));
			Assert.Equal(SqlDbType.Bit, ((SqlParameter)provider.CreateParameter(SDbType.Boolean, true)).SqlDbType);
			Assert.Equal(SqlDbType.TinyInt, ((SqlParameter)provider.CreateParameter(SDbType.Byte, (byte)1)).SqlDbType);
			Assert.Equal(SqlDbType.SmallInt, ((SqlParameter)provider.CreateParameter(SDbType.SByte, (sbyte)-1)).SqlDbType);
			Assert.Equal(SqlDbType.Money, ((SqlParameter)provider.CreateParameter(SDbType.Currency, 1m)).SqlDbType);
			// UInt32 has no unsigned SqlDbType, so it is sent as Decimal.
			Assert.Equal(SqlDbType.Decimal, ((SqlParameter)provider.CreateParameter(SDbType.UInt32, 1u)).SqlDbType);
			Assert.Equal(SqlDbType.NText, ((SqlParameter)provider.CreateParameter(SDbType.NClob, "x")).SqlDbType);
			Assert.Equal(SqlDbType.Image, ((SqlParameter)provider.CreateParameter(SDbType.Array, new byte[1])).SqlDbType);
			Assert.Equal(4000, provider.CreateParameter(SDbType.AnsiStringFixedLength, "x").Size);
			// Strings longer than 4000 characters get size -1 instead of 4000.
			Assert.Equal(-1, provider.CreateParameter(SDbType.String, new string('x', 4001)).Size);
		}

		[Fact]
		public void OleDbMapsTypes()
		{
			// Mono's OleDbParameter throws on reading its type, so the table is read directly.
			var map = typeof(SystemDataOleDbWrapper).GetMethod("MapDbType", BindingFlags.NonPublic | BindingFlags.Static);
			// MapDbType is private and static, so it is invoked with a null target.
			Func<SDbType, object> mapped = type => map.Invoke(null, new object[] { type });
			Assert.Null(new SystemDataOleDbWrapper().CreateParameter(SDbType.Cursor, null));
			Assert.Equal(OleDbType.LongVarBinary, mapped(SDbType.Blob));
			Assert.Equal(OleDbType.VarBinary, mapped(SDbType.Array));
			Assert.Equal(OleDbType.LongVarChar, mapped(SDbType.Clob));
			Assert.Equal(OleDbType.LongVarWChar, mapped(SDbType.NClob));
			Assert.Equal(OleDbType.DBTimeStamp, mapped(SDbType.Timestamp));
			Assert.Equal(OleDbType.VarNumeric, mapped(SDbType.Number));
			Assert.Equal(OleDbType.VarWChar, mapped(SDbType.Xml));
		}

		[Fact]
		public void OdbcMapsTypes()
		{
			var provider = new SystemDataOdbcWrapper();
			Assert.Null(provider.CreateParameter(SDbType.Object, 1));
			Assert.Equal(OdbcType.Bit, ((OdbcParameter)provider.CreateParameter(SDbType.Boolean, true)).OdbcType);
			Assert.Equal(OdbcType.Real, ((OdbcParameter)provider.CreateParameter(SDbType.Single, 1f)).OdbcType);
			Assert.Equal(OdbcType.Numeric, ((OdbcParameter)provider.CreateParameter(SDbType.Number, 1m)).OdbcType);
			Assert.Equal(OdbcType.Text, ((OdbcParameter)provider.CreateParameter(SDbType.Clob, "x")).OdbcType);
			Assert.Equal(OdbcType.Image, ((OdbcParameter)provider.CreateParameter(SDbType.Blob, new byte[1])).OdbcType);
			Assert.Equal(OdbcType.DateTime, ((OdbcParameter)provider.CreateParameter(SDbType.Timestamp, DateTime.Now)).OdbcType);
			Assert.Equal(4000, provider.CreateParameter(SDbType.StringFixedLength, "x").Size);
		}

		[Fact]
		public void OtherWrappersLeaveErrorsToTheService()
		{
			// These wrappers return false and leave the message null, so the service reports the
			// error itself.
			foreach (server::ObnoLia.IDbProvider provider in new server::ObnoLia.IDbProvider[] { new SystemDataSqlClientWrapper(), new SystemDataOleDbWrapper(), new SystemDataOdbcWrapper() })
			{
				string message = null;
				Assert.False(provider.HandleException(new InvalidOperationException("failed"), ref message));
				Assert.Null(message);
			}
		}

		private static Exception Oracle(int code, string message)
		{
			// OracleException has no public constructor; Mono's takes the code and the message.
			return (Exception)Activator.CreateInstance(typeof(OracleException), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { code, message }, null);
		}
	}

	[Collection(ServiceCollection.Name)]
	public class OdbcServiceTests
	{
		private readonly ServiceFixture m_Service;

		public OdbcServiceTests(ServiceFixture service)
		{
			m_Service = service;
		}

		[Fact]
		public void NamedCommandRunsThroughOdbcWithTypedParameters()
		{
			MetaRequest request = new MetaRequest(new MetaConnection("*.*.sample.odbc.items"), "find");
			request["min_price"] = 99.5m;
			request["name"] = "Item 1_99";
			Assert.True(request.ExecuteReader(), request.Error == null ? null : request.Error.Message);
			Assert.Equal(new[] { "id", "name", "price", "created" }, Array.ConvertAll(request.Table.Columns.Cast<DataColumn>().ToArray(), c => c.ColumnName));
			Assert.Equal(2, request.Table.Rows.Count);
			Assert.Equal(99.5m, Convert.ToDecimal(request.Table.Rows[0]["price"]));
			Assert.Equal("Item 1099", request.Table.Rows[0]["name"]);
			Assert.Equal(new DateTime(2020, 1, 1), request.Table.Rows[0]["created"]);

			// The service ran it through the wrapper that its Provider entry names, not through the ODBC factory.
			MetaRequest cache = new MetaRequest(new MetaConnection("*.*.obnolia"), "metabase.cache.info");
			cache.Client = m_Service.CreateClient("admin");
			Assert.True(cache.ExecuteReader(), cache.Error == null ? null : cache.Error.Message);
			// The Providers table names the wrapper class used for the System.Data.Odbc entry.
			Assert.Contains(cache.Table.DataSet.Tables["Providers"].Rows.Cast<DataRow>(), row => row["NAME"].ToString() == "System.Data.Odbc" && row["WRAPPER"].ToString() == typeof(SystemDataOdbcWrapper).FullName);
		}

		[Fact]
		public void OdbcErrorReachesTheClient()
		{
			MetaRequest request = new MetaRequest(new MetaConnection("*.*.sample.odbc.items"), "missing");
			Assert.False(request.ExecuteReader());
			// The database's own error text reaches the client.
			Assert.Contains("missing_items' doesn't exist", request.Error.Message);
		}
	}
}
