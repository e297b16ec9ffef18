/*
 * Adapts SQL Server's ADO.NET client to the program's IDbProvider interface. It hands out new
 * SqlConnection and SqlCommand objects, builds SqlParameter values from the program's own DbType
 * enum, and passes values and exceptions through unchanged. CreateParameter first asks
 * DbProvider.MapNetDbType for a System.Data.DbType and falls back to the private MapDbType table
 * only when that call returns false.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace ObnoLia
{
    /// <summary>
    /// A plugin provider that supports SQL Server client (includes SQL and MSDE)
    /// </summary>
    public class SystemDataSqlClientWrapper : IDbProvider
    {
        public void Reset()
        {
            // Clears the pools of every SqlConnection in the process, not only those this provider
            // created, so later opens start new physical connections.
            SqlConnection.ClearAllPools();
        }

        /// <summary>
        /// Gets a value indicating whether this instance can cancel running queries.
        /// </summary>
        /// <value><c>true</c> if this instance can cancel; otherwise, <c>false</c>.</value>
        public bool CanCancel
        {
            get { return true; }
        }

        public bool HandleException(Exception exception, ref string message)
        {
            // Never handles an exception and leaves message as it was.
            return false;
        }

        public System.Data.IDbConnection CreateConnection()
        {
            return new SqlConnection();
        }

        public System.Data.IDbCommand CreateCommand()
        {
            return new SqlCommand();
        }

        public bool MapValue(System.Data.IDbDataParameter parameter, out object result)
        {
            // The stored value is passed back as is, and the true result reports every value as
            // mapped.
            result = parameter.Value;
            return true;
        }

        public IDbDataParameter CreateParameter(DbType type, object value)
        {
            // Object yields null instead of a parameter, so callers must allow for a null result,
            // and MapDbType's Variant case is never reached from here.
            if (type == DbType.Object)
                return null;

            var parameter = new SqlParameter();

            System.Data.DbType netDbType;
            // If the shared mapping succeeds, its standard type is set; otherwise SqlDbType comes
            // from MapDbType, for example Clob gives Text.
            if (DbProvider.MapNetDbType(type, out netDbType))
            {
                parameter.DbType = netDbType;
            }
            else
            {
                parameter.SqlDbType = MapDbType(type);
            }

            switch (type)
            {
                // Size is set only for these four string types: a 10-character string gets 4000, a
                // 5000-character one gets -1, and a non-string value gets 4000.
                case DbType.String:
                case DbType.AnsiString:
                case DbType.StringFixedLength:
                case DbType.AnsiStringFixedLength:
                    // Every string parameter up to 4000 characters gets the same fixed size, so it
                    // is declared the same way whatever the value's length; a longer value is sent
                    // whole, as (n)varchar(max).
                    parameter.Size = value is string && ((string)value).Length > 4000 ? -1 : 4000;
                    break;
            }

            parameter.Value = value;
            return parameter;
        }

        private static SqlDbType MapDbType(DbType type)
        {
            switch (type)
            {
                case DbType.Object: return SqlDbType.Variant;
                case DbType.Array: case DbType.Blob: return SqlDbType.Image;
                case DbType.Binary: return SqlDbType.Binary;
                case DbType.Clob: return SqlDbType.Text;
                case DbType.NClob: return SqlDbType.NText;
                case DbType.Boolean: return SqlDbType.Bit;
                // All four date and time kinds become DateTime, so a Date or Time value is sent
                // with a full date and time type.
                case DbType.Date: case DbType.DateTime: case DbType.Time: case DbType.Timestamp: return SqlDbType.DateTime;
                case DbType.UInt64: case DbType.Number: 
                // UInt16, UInt32, UInt64 and Number all go to Decimal rather than an integer type.
                case DbType.Decimal: case DbType.UInt16: case DbType.UInt32: return SqlDbType.Decimal;
                case DbType.Currency: return SqlDbType.Money;
                case DbType.Single: return SqlDbType.Float;
                case DbType.Double: return SqlDbType.Real;
                case DbType.Byte: return SqlDbType.TinyInt;
                case DbType.SByte: case DbType.Int16: return SqlDbType.SmallInt;
                case DbType.Int32: return SqlDbType.Int;
                case DbType.Int64: return SqlDbType.BigInt;
                case DbType.Guid: return SqlDbType.UniqueIdentifier;
                case DbType.String: return SqlDbType.NVarChar;
                case DbType.AnsiString: return SqlDbType.VarChar;
                case DbType.StringFixedLength: return SqlDbType.NChar;
                case DbType.AnsiStringFixedLength: return SqlDbType.Char;
                case DbType.Xml: return SqlDbType.Xml;
                // Any other enum value falls back to NVarChar.
                default: return SqlDbType.NVarChar;
            }
        }
    }
}
