/*
 * Library-wide set of database value types; inside namespace ObnoLia the name DbType means this
 * enum, not System.Data.DbType. Members take implicit sequential values from Boolean = 0, so SByte
 * is 1 and Int32 is 4, and inserting a member renumbers every later one.
 */
using System.Data;
using System.Runtime.InteropServices;

namespace ObnoLia
{
    public enum DbType
    {
        // Exact numeric.

        Boolean,
        SByte,
        Byte,
        Int16,
        Int32,
        Int64,
        UInt16,
        UInt32,
        UInt64,
        Single,
        Double,
        Decimal,
        Number,
        Currency,

        // Character string.

        String,
        AnsiString,
        StringFixedLength,
        AnsiStringFixedLength,

        // Datetime.
            
        Time,
        Date,
        DateTime,
        Timestamp,

        Object,

        // Binary string.

        Binary,
        Guid,

        Array,

        // Large object.
        Blob,
        Clob,
        NClob,
        Xml,

        Cursor,

        Unknown,
        VarNumeric,
        Variant,
        Time2,
        DateTime2,
        DateTimeOffset,
        RowVersion,
        ByteArray
    }
}
