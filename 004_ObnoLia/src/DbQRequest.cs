/*
 * Builds a database request that returns typed rows: the MetaQRequest<T> variant holding a
 * DbConnection, a DbParameterCollection and a CommandType. Every constructor funnels into the
 * three-argument one, which creates the parameter collection. Callers set parameters by name
 * through the indexer, and GetCommand later packs text, command type, timeouts, paging limits and
 * parameters into a DbCommand.
 */
namespace ObnoLia
{
    using System.Data;

    public class DbQRequest<T> : MetaQRequest<T>
    {
        private CommandType m_Type;

        public DbQRequest()
            : this(null, string.Empty, CommandType.Text)
        {
        }

        public DbQRequest(string text)
            : this(null, text, CommandType.Text)
        {
        }

        public DbQRequest(DbConnection connection)
            : this(connection, string.Empty, CommandType.Text)
        {
        }

        public DbQRequest(DbConnection connection, string text)
            : this(connection, text, CommandType.Text)
        {
        }

        /// <summary>
        /// The collection created here is what lets the Parameters property cast m_Parameters to
        /// DbParameterCollection.
        /// </summary>
        public DbQRequest(DbConnection connection, string text, CommandType type)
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
        /// Hides the base property with a typed one; the getter's cast relies on m_Connection
        /// holding a DbConnection.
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
        /// Reading an unknown name returns null, the same as reading a parameter whose value is
        /// null.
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
                // Null or empty names are ignored. An unknown name adds a new DbParameter, and a
                // known one only has its value replaced.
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
        /// Arguments are passed on in a different order than received: Timeout follows transaction,
        /// and maxRecordsPerCall comes before maxRecords.
        /// </summary>
        protected override MetaCommand GetCommand(DbTransaction transaction, DbOperation operation, DbBehavior behavior, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords)
        {
            return new DbCommand(Text, m_Type, operation, behavior, transaction, Timeout, readerTimeout, startRecord, maxRecordsPerCall, maxRecords, m_Parameters.GetParameters());
        }
    }
}
