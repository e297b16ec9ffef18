/*
 * Enumerations that describe operations, transactions, session states and behaviors for requests,
 * plus a set of parameter data types.
 */
namespace ObnoLia
{
    using System;

    public enum DbOperation
    {
        Open,
        ExecuteScalar,
        ExecuteNonQuery,
        ExecuteQuery,
        ExecuteReader,
        ExecuteReaderWithFillSchema,
    }

    public enum DbTransaction
    {
        None,
        Begin,
        Commit,
        Rollback,
    }

    /// <summary>
    /// Flags, so one state can combine several values, for example Open | Executing = 9.
    /// </summary>
    [Flags]
    public enum DbState
    {
        Open = 1,
        Closed = 2,
        Canceled = 4,
        Executing = 8,
        Transaction = 16
    }

    [Flags]
    public enum DbBehavior
    {
        None = 0,
        CloseOnSuccess = 1,
        CloseOnFault = 2,
        CloseOnCancel = 4,
        /// <summary>
        /// Default sets all three close flags: 1 | 2 | 4 = 7.
        /// </summary>
        Default = CloseOnSuccess | CloseOnFault | CloseOnCancel
    }

    /// <summary>
    /// Members are distinct powers of two, but without the Flags attribute combined values are not
    /// printed or parsed as flag sets.
    /// </summary>
    public enum RunBehavior
    {
        CheckAccess = 1,
        Open = 2,
        Execute = 4,
        Commit = 8,
        Rollback = 16
    }

    /// <summary>
    /// Explicit numbers pin each member's value, so adding members elsewhere does not shift
    /// existing ones.
    /// </summary>
    public enum DbType
    {
        Boolean = 0,
        SByte = 1,
        Byte = 2,
        Int16 = 3,
        Int32 = 4,
        Int64 = 5,
        UInt16 = 6,
        UInt32 = 7,
        UInt64 = 8,
        Single = 9,
        Double = 10,
        Decimal = 11,
        Number = 12,
        Currency = 13,
        String = 14,
        AnsiString = 15,
        StringFixedLength = 16,
        AnsiStringFixedLength = 17,
        Time = 18,
        Date = 19,
        DateTime = 20,
        Timestamp = 21,
        Object = 22,
        Binary = 23,
        Guid = 24,
        Array = 25,
        Blob = 26,
        Clob = 27,
        NClob = 28,
        Xml = 29,
        Cursor = 30,
    }
}
