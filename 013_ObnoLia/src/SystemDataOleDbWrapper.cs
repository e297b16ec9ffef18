/*
 * Adapts the OLE DB classes to the program's provider interface, creating connections, commands
 * and parameters for callers. Parameter creation first tries the shared mapping in DbProvider and
 * only falls back to this class's own OleDbType table when that mapping fails. Values read back
 * from parameters are passed through unchanged, Reset does nothing, and exceptions are never
 * handled here.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace ObnoLia {

public class SystemDataOleDbWrapper : IDbProvider {

    public void Reset() {
    }

    /// <summary>
    /// Always true, so callers may treat OLE DB commands as cancellable.
    /// </summary>
    public bool CanCancel {
        get {
            return true;
        }
    }

    /// <summary>
    /// Returning false leaves both the exception and message untouched, so the caller keeps its own
    /// handling.
    /// </summary>
    public bool HandleException(Exception exception, ref string message) {
        return false;
    }

    public IDbConnection CreateConnection() {
        return new OleDbConnection();
    }

    public IDbCommand CreateCommand() {
        return new OleDbCommand();
    }

    /// <summary>
    /// The value is copied out as is with no conversion, and success is always reported.
    /// </summary>
    public bool MapValue(IDbDataParameter parameter, out object result) {
        result = parameter.Value;
        return true;
    }

    public IDbDataParameter CreateParameter(DbType type, object value) {
        // Cursor parameters have no OLE DB equivalent here, so callers must expect null for this
        // type.
        if (type == DbType.Cursor) {
            return null;
        }

        OleDbParameter p = new OleDbParameter();
        System.Data.DbType netDbType;
        // Setting DbType lets OLE DB infer its own OleDbType. Only types the shared mapping
        // rejects get an explicit OleDbType from the local table.
        if (DbProvider.MapNetDbType(type, out netDbType)) {
            p.DbType = netDbType;
        }
        else {
            p.OleDbType = MapDbType(type);
        }

        // Each of the four string types gets a fixed Size of 4000, whatever the value's length.
        // For example, a three-character String value still gets Size 4000.
        switch (type) {
            case DbType.String:
            case DbType.AnsiString:
            case DbType.StringFixedLength:
            case DbType.AnsiStringFixedLength:
                p.Size = 4000;
                break;
        }

        p.Value = value;

        return p;
    }

    /// <summary>
    /// Fallback table for types that have no System.Data.DbType mapping. Any type not listed
    /// becomes VarWChar, a variable-length Unicode string.
    /// </summary>
    private static OleDbType MapDbType(DbType type) {
        switch (type) {
            case DbType.Object:
                return OleDbType.Variant;
            case DbType.Binary:
            case DbType.Blob:
                return OleDbType.LongVarBinary;
            case DbType.Array:
                return OleDbType.VarBinary;
            case DbType.Clob:
                return OleDbType.LongVarChar;
            case DbType.NClob:
                return OleDbType.LongVarWChar;
            case DbType.Boolean:
                return OleDbType.Boolean;
            case DbType.Time:
                return OleDbType.DBTime;
            case DbType.Date:
                return OleDbType.DBDate;
            case DbType.DateTime:
            case DbType.Timestamp:
                return OleDbType.DBTimeStamp;
            case DbType.Decimal:
                return OleDbType.Decimal;
            case DbType.Number:
                return OleDbType.VarNumeric;
            case DbType.Currency:
                return OleDbType.Currency;
            case DbType.Double:
                return OleDbType.Double;
            case DbType.Single:
                return OleDbType.Single;
            case DbType.Byte:
                return OleDbType.UnsignedTinyInt;
            case DbType.SByte:
                return OleDbType.TinyInt;
            case DbType.Int16:
                return OleDbType.SmallInt;
            case DbType.Int32:
                return OleDbType.Integer;
            case DbType.Int64:
                return OleDbType.BigInt;
            case DbType.UInt16:
                return OleDbType.UnsignedSmallInt;
            case DbType.UInt32:
                return OleDbType.UnsignedInt;
            case DbType.UInt64:
                return OleDbType.UnsignedBigInt;
            case DbType.Guid:
                return OleDbType.Guid;
            case DbType.String:
            // Xml shares VarWChar with String, so XML is sent as plain Unicode text.
            case DbType.Xml:
                return OleDbType.VarWChar;
            case DbType.AnsiString:
                return OleDbType.VarChar;
            case DbType.StringFixedLength:
                return OleDbType.WChar;
            case DbType.AnsiStringFixedLength:
                return OleDbType.Char;
            default:
                return OleDbType.VarWChar;
        }
    }
}

}
