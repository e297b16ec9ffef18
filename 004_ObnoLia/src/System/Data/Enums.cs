/*
 * Defines CommandType, IsolationLevel and ParameterDirection in System.Data itself, for the enum
 * values these request types use.
 */
namespace System.Data
{
    public enum CommandType
    {
        Text,
        StoredProcedure,
    }

    public enum IsolationLevel
    {
        Unspecified,
        Chaos,
        ReadUncommitted,
        ReadCommitted,
        RepeatableRead,
        Serializable,
        Snapshot,
    }

    public enum ParameterDirection
    {
        Input,
        Output,
        InputOutput,
        ReturnValue,
    }
}
