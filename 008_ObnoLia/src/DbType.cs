/*
 * Enumerates database value types, grouped as boolean, integers, floating and decimal numbers,
 * strings, date and time, objects, and large or special types; IDbProvider.CreateParameter takes
 * this enum.
 */
namespace ObnoLia {
    /// <summary>
    /// Database value types, modelled on the System.Data.DbType enumeration.
    /// </summary>
    /// <see cref="System.Data.DbType"/>
    public enum DbType {
        /// <summary>
        /// Values are implicit from zero in declaration order, so reordering or inserting members
        /// changes their numbers.
        /// </summary>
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

        String,
        AnsiString,
        StringFixedLength,
        AnsiStringFixedLength,

        Time,
        Date,
        DateTime,
        Timestamp,

        Object,
        Binary,
        Guid,
        Array,

        Blob,
        Clob,
        NClob,
        Xml,
        Cursor
    }
}
