/*
 * Database request whose result is typed by T. It keeps a command type beside the text, connection
 * and parameters held by MetaQRequest<T>, and exposes those under database-specific types. Callers
 * can read or write parameter values by name, and GetCommand packs everything into a DbCommand.
 */
using System;
using System.Data;

namespace ObnoLia
{
    public class DbQRequest<T> : MetaQRequest<T>
    {
        private CommandType m_Type;

        #region Constructors

        public DbQRequest() :
            this(null, string.Empty, CommandType.Text)
        {
        }
        public DbQRequest(string text) :
            this(null, text, CommandType.Text)
        {
        }
        public DbQRequest(DbConnection connection) :
            this(connection, string.Empty, CommandType.Text)
        {
        }
        public DbQRequest(DbConnection connection, string text) :
            this(connection, text, CommandType.Text)
        {
        }
        /// <summary>
        /// Every shorter constructor chains here, filling in a null connection, empty text or
        /// CommandType.Text; a fresh DbParameterCollection is always passed to the base, which the
        /// Parameters cast relies on.
        /// </summary>
        public DbQRequest(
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
        /// The getter casts the base field, so it throws InvalidCastException if that field holds
        /// an object of another type.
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
                // Null comes back both for an unknown name and for a parameter whose value is
                // null, so the two cases cannot be told apart here.
                MetaParameter parameter = m_Parameters[parameterName];

                if (parameter != null)
                {
                    return parameter.Value;
                }

                return null;
            }
            set
            {
                // A null or empty name is silently ignored; an unknown name adds a new
                // DbParameter, while a known one only has its value replaced, so assigning the
                // same name twice updates instead of adding.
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
            // The command timeout is the request's own Timeout property, while the reader timeout,
            // paging values and transaction mode come from the caller.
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
