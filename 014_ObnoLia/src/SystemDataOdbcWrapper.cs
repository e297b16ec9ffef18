/*
 * Lets the library work through ODBC by creating ODBC connections, commands and parameters behind
 * the IDbProvider interface. CreateParameter turns the library's own DbType into a parameter type.
 * It first tries DbProvider.MapNetDbType for a System.Data.DbType, and only if that fails falls
 * back to the OdbcType switch in MapDbType. The wrapper keeps no state. Exceptions are never
 * handled here, and values pass through MapValue unchanged.
 */
using System;
using System.Data;
using System.Data.Odbc;

namespace ObnoLia
{
    public class SystemDataOdbcWrapper : IDbProvider 
    {
        /// <summary>
        /// Nothing to clear, because the class has no fields.
        /// </summary>
        public void Reset() { }

        public bool CanCancel
        {
            get { return true; }
        }

        /// <summary>
        /// Declines every exception by returning false and leaves message untouched, so the caller
        /// deals with the error.
        /// </summary>
        public bool HandleException(Exception exception, ref string message)
        {
            return false;
        }

        public IDbConnection CreateConnection() { return new OdbcConnection(); }
        public IDbCommand CreateCommand() { return new OdbcCommand(); }

        /// <summary>
        /// Always reports success and returns the parameter's Value as is, with no conversion.
        /// </summary>
        public bool MapValue(IDbDataParameter parameter, out object result)
        {
            result = parameter.Value;
            return true;
        }

        /// <summary>
        /// For DbType.Object no parameter is built and null is returned, so callers must allow for
        /// a null result.
        /// </summary>
        public IDbDataParameter CreateParameter(DbType type, object value)
        {
            if (type == DbType.Object)
                return null;

            var parameter = new OdbcParameter();
            System.Data.DbType netDbType;

            // The ODBC-specific type from MapDbType is used only when MapNetDbType returns false;
            // otherwise the generic DbType it gives is set.
            if (DbProvider.MapNetDbType(type, out netDbType))
            {
                parameter.DbType = netDbType;
            }
            else
            {
                parameter.OdbcType = MapDbType(type);
            }

            // The four string kinds get Size 4000 whichever branch chose their type; every other
            // type keeps the parameter's default size.
            switch (type)
            {
                case DbType.String:
                case DbType.AnsiString:
                case DbType.StringFixedLength:
                case DbType.AnsiStringFixedLength:
                    parameter.Size = 4000;
                    break;
            }

            parameter.Value = value;

            return parameter;
        }

        /// <summary>
        /// Pure lookup with no side effects. A value with no case here reaches the NVarChar default
        /// at the end, so an unmapped type quietly becomes a Unicode string.
        /// </summary>
        private static OdbcType MapDbType(DbType type)
        {
            switch (type)
            {
                case DbType.Blob:
                    return OdbcType.Image;

                case DbType.Binary:
                case DbType.Array:
                    return OdbcType.VarBinary;

                case DbType.Cursor:
                    return OdbcType.Binary;

                case DbType.Clob:
                    return OdbcType.Text;

                case DbType.NClob:
                    return OdbcType.NText;

                case DbType.Boolean:
                    return OdbcType.Bit;

                case DbType.Time:
                    return OdbcType.Time;

                case DbType.Date:
                    return OdbcType.Date;

                case DbType.DateTime:
                case DbType.Timestamp:
                    return OdbcType.DateTime;

                case DbType.Decimal:
                case DbType.UInt64:
                    return OdbcType.Decimal;

                // Currency, UInt32 and Number all map to Numeric, while Decimal and UInt64 map to
                // Decimal.
                case DbType.Currency:
                case DbType.UInt32:
                case DbType.Number:
                    return OdbcType.Numeric;

                case DbType.Double:
                    return OdbcType.Double;

                // Single maps to Real and Double to Double, so the two keep different precision.
                case DbType.Single:
                    return OdbcType.Real;

                case DbType.Byte:
                case DbType.SByte:
                    return OdbcType.TinyInt;

                case DbType.Int16:
                    return OdbcType.SmallInt;

                case DbType.Int32:
                    return OdbcType.Int;

                case DbType.Int64:
                    return OdbcType.BigInt;

                case DbType.Guid:
                    return OdbcType.UniqueIdentifier;

                case DbType.String:
                case DbType.Xml:
                    return OdbcType.NVarChar;

                case DbType.AnsiString:
                    return OdbcType.VarChar;

                case DbType.StringFixedLength:
                    return OdbcType.NChar;

                case DbType.AnsiStringFixedLength:
                    return OdbcType.Char;
            }

            // Fallback for any DbType value not listed above.
            return OdbcType.NVarChar;
        }
    }
}
