/*
 * Builds an untyped database request on top of MetaRequest, holding a DbConnection, a
 * DbParameterCollection and a CommandType. All constructors chain to the three-argument one, which
 * supplies a fresh parameter collection and defaults to CommandType.Text. Parameters are filled
 * through the name indexer, and GetCommand turns the request into a DbCommand that carries the
 * current text, type, timeouts, paging limits and a snapshot from GetParameters.
 */
namespace ObnoLia
{
    using System.Data;

    public class DbRequest : MetaRequest
    {
        private CommandType m_Type;

        public DbRequest()
            : this(null, string.Empty, CommandType.Text)
        {
        }

        public DbRequest(string text)
            : this(null, text, CommandType.Text)
        {
        }

        public DbRequest(DbConnection connection)
            : this(connection, string.Empty, CommandType.Text)
        {
        }

        public DbRequest(DbConnection connection, string text)
            : this(connection, text, CommandType.Text)
        {
        }

        /// <summary>
        /// The DbParameterCollection passed to the base here is what the Parameters getter's cast
        /// depends on.
        /// </summary>
        public DbRequest(DbConnection connection, string text, CommandType type)
            : base(connection, text, new DbParameterCollection())
        {
            m_Type = type;
        }
        
        public CommandType Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        /// <summary>
        /// Hides the base Connection with a typed view; the setter accepts only a DbConnection.
        /// </summary>
        public new DbConnection Connection
        {
            get { return (DbConnection)m_Connection; }
            set { m_Connection = value; }
        }

        public new DbParameterCollection Parameters
        {
            get { return (DbParameterCollection)m_Parameters; }
        }

        public new string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        /// <summary>
        /// Getter returns null both for a missing name and for a null value.
        /// </summary>
        public override object this[string parameterName]
        {
            get
            {
                MetaParameter parameter = m_Parameters[parameterName];
                if (parameter != null)
                {
                    return parameter.Value;
                }

                return null;
            }

            set
            {
                // Writes with a null or empty name do nothing. Other writes either add a
                // DbParameter or overwrite the existing value.
                if (!string.IsNullOrEmpty(parameterName))
                {
                    MetaParameter parameter = m_Parameters[parameterName];
                    if (parameter == null)
                    {
                        m_Parameters.Add(new DbParameter(parameterName, value));
                    }
                    else
                    {
                        parameter.Value = value;
                    }
                }
            }
        }

        /// <summary>
        /// DbCommand receives Timeout right after transaction, and maxRecordsPerCall ahead of
        /// maxRecords.
        /// </summary>
        protected override MetaCommand GetCommand(DbTransaction transaction, DbOperation operation, DbBehavior behavior, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords)
        {
            return new DbCommand(Text, m_Type, operation, behavior, transaction, Timeout, readerTimeout, startRecord, maxRecordsPerCall, maxRecords, m_Parameters.GetParameters());
        }
    }
}
