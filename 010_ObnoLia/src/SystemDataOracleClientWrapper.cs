/*
 * Adapts System.Data.OracleClient to the IDbProvider contract: it creates Oracle connections,
 * commands and parameters, converts the library's DbType values to ADO.NET or Oracle types,
 * unwraps LOB values read back from parameters, and trims Oracle error text down to its message
 * body. CreateParameter asks DbProvider.MapNetDbType first and uses the local MapDbType table only
 * when that call returns false.
 */
using System;
using System.Data;
using System.Data.OracleClient;

namespace ObnoLia
{
	public class SystemDataOracleClientWrapper : IDbProvider
	{
		public void Reset()
		{
			// Empties every Oracle connection pool, so later connections are opened afresh.
			OracleConnection.ClearAllPools();
		}

		public bool CanCancel
		{
			get
			{
				return true;
			}
		}

		public bool HandleException( Exception exception, ref string message )
		{
			// Any exception raised while slicing the text is swallowed, and message keeps whatever
			// it held at that point.
			try
			{
				OracleException err = exception as OracleException;
				// Code 1013 returns true and leaves message untouched; every other path returns
				// false.
				if( err != null && err.Code == 1013 )
				{
					return true;
				}
				if( err != null )
				{
					message = exception.Message;
					// Only text shaped like "ORA-nnnnn: ..." is trimmed: the 11-character prefix
					// goes and only the first line stays, so "ORA-00942: table or view does not
					// exist\n..." becomes "table or view does not exist".
					if( message.Length > 10 && message.StartsWith( "ORA-" ) && message.Substring( 9, 2 ) == ": " )
					{
						int last = message.IndexOf
						( '\n' );
						if( last == -1 )
						{
							last = message.Length;
						}
						// For 06550 the first line is dropped, and the same 11-character cut is
						// applied to the second line.
						if( message.Substring( 4, 5 ) == "06550" )
						{
							message = message.Substring( last + 1, message.Length - last - 1 );
							last = message.IndexOf( '\n' );
							if( last == -1 )
							{
								last = message.Length;
							}
						}
						message = message.Substring
						( 11, last - 11 );
					}
				}
			}
			catch
			{
			}
			return false;
		}

		public IDbConnection CreateConnection()
		{
			return new OracleConnection();
		}

		public IDbCommand CreateCommand()
		{
			return new OracleCommand();
		}

		public IDbDataParameter CreateParameter
		( DbType type, object value )
		{
			OracleParameter parameter = new
			OracleParameter();
			System.Data.DbType netDbType;
			if( DbProvider.MapNetDbType( type, out netDbType ) )
			{
				parameter.DbType = netDbType;
			}
			else
			{
				parameter.OracleType =
				MapDbType( type );
			}
			switch( type )
			{
				case DbType.String:
				case DbType.StringFixedLength:
				case DbType.AnsiString:
				case DbType.AnsiStringFixedLength:
					// String types always get a size of 4000, whatever the value's length.
					parameter.Size = 4000;
					break;
				case DbType.Clob:
				case DbType.NClob:
					string s = value as string;
					// An empty string for a CLOB or NCLOB is sent as DBNull.
					if( s != null && s.Length == 0 )
					{
						value = DBNull.Value;
					}
					break;
			}
			parameter.Value = value;
			return parameter;
		}

		public bool MapValue( IDbDataParameter parameter, out object result )
		{
			result = parameter.Value;
			// A LOB value is replaced by its contents: byte[] for a BLOB, string for any other LOB
			// type.
			OracleLob lob = result as OracleLob;
			if( lob != null )
			{
				if( lob.LobType == OracleType.Blob )
				{
					result = lob.Value as byte[];
				}
				else
				{
					result = lob.Value as string;
				}
			}
			return true;
		}

		private static OracleType MapDbType( DbType type )
		{
			switch( type )
			{
				//Map general types.
				case DbType.Binary:
				case DbType.Array:
				case DbType.Blob:
				case DbType.Object:
					return OracleType.Blob;
				case DbType.Xml:
				case DbType.Clob:
					return OracleType.Clob;
				case DbType.NClob:
					return OracleType.NClob;
				case DbType.Cursor:
					return OracleType.Cursor;
				case DbType.DateTime:
				case DbType.Date:
				case DbType.Time:
					return OracleType.DateTime;
				case DbType.Timestamp:
					return OracleType.Timestamp;
				case DbType.Int16:
				case DbType.Int32:
				case DbType.Int64:
				case DbType.UInt16:
				case DbType.Decimal:
				case DbType.UInt32:
				case DbType.UInt64:
					return OracleType.Number;
				case DbType.Double:
					return OracleType.Double;
				case DbType.Single:
					return OracleType.Float;
				case DbType.Boolean:
					return OracleType.Byte;
				case DbType.SByte:
					return OracleType.Int16;
				case DbType.Byte:
					return OracleType.Int32;
				case DbType.Guid:
					return OracleType.Raw;
				case DbType.String:
					return OracleType.NVarChar;
				case DbType.AnsiString:
					return OracleType.VarChar;
				case DbType.StringFixedLength:
					return OracleType.NChar;
				case DbType.AnsiStringFixedLength:
					return OracleType.Char;
			}

			// Types not listed above fall back to NVarChar.
			return OracleType.NVarChar;
		}
	}
}
