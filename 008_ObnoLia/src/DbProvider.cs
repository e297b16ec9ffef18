/*
 * Adapts an ADO.NET DbProviderFactory to IDbProvider: connections, commands and parameters come
 * from the wrapped factory. Virtual members give a derived provider hooks for resetting,
 * cancellation, error messages and reading parameter values back. Parameter types arrive as the
 * ObnoLia DbType enumeration and are translated to System.Data.DbType by MapDbType before being
 * set on the created parameter. MapNetDbType is a narrower mapping that also reports whether a
 * type is one it handles.
 */
namespace ObnoLia
{
    using System.Data;
    using System.Data.Common;

    public class DbProvider : IDbProvider
    {
        private DbProviderFactory m_Provider;

        public DbProviderFactory ProviderFactory { get { return m_Provider; } }
        
        public DbProvider(DbProviderFactory providerFactory)
        {
            m_Provider = providerFactory;
        }

        /// <summary>
        /// No-op in the base class; it exists only as an override point.
        /// </summary>
        public virtual void Reset()
        {
        }

        /// <summary>
        /// Always true here; a derived provider may override it.
        /// </summary>
        public virtual bool CanCancel
        {
            get { return true; }
        }

        /// <summary>
        /// Returns false and leaves message as passed, so the base provider does no special
        /// handling; an override may rewrite message and return true.
        /// </summary>
        public virtual bool HandleException(
            System.Exception exception,
            ref string message
            )
        {
            return false;
        }

        public virtual IDbConnection CreateConnection()
        {
            return m_Provider.CreateConnection();
        }

        public virtual IDbCommand CreateCommand()
        {
            return m_Provider.CreateCommand();
        }

        /// <summary>
        /// Cursor yields no parameter at all, so callers must accept a null return for that type.
        /// Every other type goes through MapDbType, which never fails because it falls back to
        /// Object.
        /// </summary>
        public virtual IDbDataParameter CreateParameter(DbType type, object value)
        {
            if (type == DbType.Cursor)
            {
                return null;
            }

            System.Data.IDbDataParameter param = m_Provider.CreateParameter();
            param.DbType = MapDbType(type);
            param.Value = value;
            return param;
        }

        /// <summary>
        /// Passes the parameter's raw Value through unchanged and always reports success; an
        /// override can convert provider-specific values.
        /// </summary>
        public virtual bool MapValue(IDbDataParameter parameter, out object result)
        {
            result = parameter.Value;
            return true;
        }

        /// <summary>
        /// Covers only fourteen types that have a one-to-one counterpart. For anything else, such
        /// as Boolean or Blob, it returns false and sets result to String so the out value is still
        /// defined.
        /// </summary>
        public static bool MapNetDbType(DbType type, out System.Data.DbType result)
        {
            switch (type)
            {
                case DbType.Binary:
                    result = System.Data.DbType.Binary;
                    return true;

                case DbType.Guid:
                    result = System.Data.DbType.Guid;
                    return true;

                case DbType.DateTime:
                    result = System.Data.DbType.DateTime;
                    return true;

                case DbType.Decimal:
                    result = System.Data.DbType.Decimal;
                    return true;

                case DbType.Double:
                    result = System.Data.DbType.Double;
                    return true;

                case DbType.Single:
                    result = System.Data.DbType.Single;
                    return true;

                case DbType.Int16:
                    result = System.Data.DbType.Int16;
                    return true;

                case DbType.Int32:
                    result = System.Data.DbType.Int32;
                    return true;

                case DbType.Int64:
                    result = System.Data.DbType.Int64;
                    return true;

                case DbType.Byte:
                    result = System.Data.DbType.Byte;
                    return true;

                case DbType.String:
                    result = System.Data.DbType.String;
                    return true;

                case DbType.AnsiString:
                    result = System.Data.DbType.AnsiString;
                    return true;

                case DbType.StringFixedLength:
                    result = System.Data.DbType.StringFixedLength;
                    return true;

                case DbType.AnsiStringFixedLength:
                    result = System.Data.DbType.AnsiStringFixedLength;
                    return true;
            }

            result = System.Data.DbType.String;
            return false;
        }

        /// <summary>
        /// Total mapping: the large-object kinds Blob, Clob and NClob, together with Array,
        /// collapse to Binary. Timestamp becomes DateTime and Number becomes VarNumeric. Any value
        /// not listed, including Cursor, falls through to Object.
        /// </summary>
        public static System.Data.DbType MapDbType(DbType type)
        {
            switch (type)
            {
                case DbType.Object:
                    return System.Data.DbType.Object;

                case DbType.Blob:
                case DbType.NClob:
                case DbType.Clob:
                case DbType.Array:
                case DbType.Binary:
                    return System.Data.DbType.Binary;

                case DbType.Boolean:
                    return System.Data.DbType.Boolean;

                case DbType.Number:
                    return System.Data.DbType.VarNumeric;

                case DbType.Decimal:
                    return System.Data.DbType.Decimal;

                case DbType.Double:
                    return System.Data.DbType.Double;

                case DbType.Single:
                    return System.Data.DbType.Single;

                case DbType.Currency:
                    return System.Data.DbType.Currency;

                case DbType.SByte:
                    return System.Data.DbType.SByte;

                case DbType.Byte:
                    return System.Data.DbType.Byte;

                case DbType.Int16:
                    return System.Data.DbType.Int16;

                case DbType.Int32:
                    return System.Data.DbType.Int32;

                case DbType.Int64:
                    return System.Data.DbType.Int64;

                case DbType.UInt16:
                    return System.Data.DbType.UInt16;

                case DbType.UInt32:
                    return System.Data.DbType.UInt32;

                case DbType.UInt64:
                    return System.Data.DbType.UInt64;

                case DbType.Time:
                    return System.Data.DbType.Time;

                case DbType.Date:
                    return System.Data.DbType.Date;

                case DbType.DateTime:
                case DbType.Timestamp:
                    return System.Data.DbType.DateTime;

                case DbType.String:
                    return System.Data.DbType.String;

                case DbType.AnsiString:
                    return System.Data.DbType.AnsiString;

                case DbType.StringFixedLength:
                    return System.Data.DbType.StringFixedLength;

                case DbType.AnsiStringFixedLength:
                    return System.Data.DbType.AnsiStringFixedLength;

                case DbType.Guid:
                    return System.Data.DbType.Guid;

                case DbType.Xml:
                    return System.Data.DbType.Xml;
            }
            return System.Data.DbType.Object;
        }
    }
}
