/*
 * Non-generic database request built on MetaRequest, with the same members and behavior as
 * DbQRequest<T>: a stored command type, database-typed Connection and Parameters views, access to
 * parameter values by name, and a DbCommand factory.
 */
using System.Data;

namespace ObnoLia
{
    public class DbRequest : MetaRequest
    {
        /// <summary>
        /// Written fully qualified here; this value is handed to every DbCommand that GetCommand
        /// builds.
        /// </summary>
        private System.Data.CommandType m_Type;

        #region Constructors

        public DbRequest() :
            this(null, string.Empty, CommandType.Text)
        {
        }
        public DbRequest(string text) :
            this(null, text, CommandType.Text)
        {
        }
        public DbRequest(DbConnection connection) :
            this(connection, string.Empty, CommandType.Text)
        {
        }
        public DbRequest(DbConnection connection, string text) :
            this(connection, text, CommandType.Text)
        {
        }
        /// <summary>
        /// Target of all other constructors, which default the connection to null, the text to
        /// empty and the type to CommandType.Text; the base always gets a new
        /// DbParameterCollection, so the Parameters cast succeeds.
        /// </summary>
        public DbRequest(
            DbConnection connection,
            string text,
            CommandType type) :
            base(connection, text, new DbParameterCollection())
        {
            m_Type = type;
        }

        #endregion
        #region Public Properties

        public CommandType Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
        /// <summary>
        /// The cast in the getter throws InvalidCastException when the base field holds some other
        /// type.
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
        
        #endregion

        public override object this[string parameterName]
        {
            get
            {
                // A missing parameter and a parameter holding null both read back as null.
                MetaParameter parameter = m_Parameters[parameterName];

                if (parameter != null)
                {
                    return parameter.Value;
                }

                return null;
            }
            set
            {
                // Names that are null or empty are dropped without error; otherwise the first
                // assignment adds a DbParameter and later ones overwrite its value, so no
                // duplicate is created.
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
        protected override MetaCommand GetCommand(
            DbTransaction transaction,
            DbOperation operation,
            DbBehavior behavior,
            int readerTimeout,
            int startRecord,
            int maxRecordsPerCall,
            int maxRecords)
        {
            // Timeout is read from the request itself; readerTimeout, startRecord,
            // maxRecordsPerCall and maxRecords are passed straight through from the caller.
            return new DbCommand(
                Text,
                m_Type,
                operation,
                behavior,
                transaction,
                Timeout,
                readerTimeout,
                startRecord,
                maxRecordsPerCall,
                maxRecords,
                m_Parameters.GetParameters());
        }
    }
}
