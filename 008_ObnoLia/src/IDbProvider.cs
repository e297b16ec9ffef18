using System;
using System.Data;

namespace ObnoLia {
    /// <summary>
    /// Handles the translation of a MetaDb object graph to and from ADO.NET 2.0.
    /// </summary>
    public interface IDbProvider {
        void Reset();
        bool CanCancel { get; }
        /// <summary>
        /// May replace message; the return value tells whether this provider handled the exception.
        /// </summary>
        bool HandleException(Exception exception, ref string message);
        IDbConnection CreateConnection();
        IDbCommand CreateCommand();
        IDbDataParameter CreateParameter(DbType type, object value);
        /// <summary>
        /// Returns false when this provider does not map the parameter's value; result then should
        /// not be used.
        /// </summary>
        bool MapValue(IDbDataParameter parameter, out object result);
    }
}
