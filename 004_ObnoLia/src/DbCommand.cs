/*
 * Describes a database command for serialization by adding a System.Data CommandType to
 * MetaCommand. The public constructors pass text, operation, transaction and parameters to the
 * base. Options not given default to stored procedure, ExecuteNonQuery and DbTransaction.None. An
 * internal constructor also forwards behavior, timeout and record-range settings. KnownType and
 * XmlInclude let DbParameter instances travel where only the base parameter type is declared.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ObnoLia {
	[KnownType(typeof(DbParameter))]
	[XmlInclude(typeof(DbParameter))]
	[DataContract]
	public class DbCommand : MetaCommand {
		private CommandType m_Type;

		public DbCommand() : this(null, CommandType.StoredProcedure, DbOperation.ExecuteNonQuery, DbTransaction.None) { }
		public DbCommand(string text, params DbParameter[] parameters) : this(text, CommandType.StoredProcedure, DbOperation.ExecuteNonQuery, DbTransaction.None, parameters) { }
		public DbCommand(string text, CommandType type, params DbParameter[] parameters) : this(text, type, DbOperation.ExecuteNonQuery, DbTransaction.None, parameters) { }
		public DbCommand(string text, DbOperation operation, params DbParameter[] parameters) : this(text, CommandType.StoredProcedure, operation, DbTransaction.None, parameters) { }
		public DbCommand(string text, CommandType type, DbOperation operation, params DbParameter[] parameters) : this(text, type, operation, DbTransaction.None, parameters) { }
		/// <summary>
		/// Every public overload ends here, and only the command type is stored locally.
		/// </summary>
		public DbCommand(string text, CommandType type, DbOperation operation, DbTransaction transaction, params DbParameter[] parameters) : base(text, operation, transaction, parameters) {
			m_Type = type;
		}
		internal DbCommand(string text, CommandType type, DbOperation operation, DbBehavior behavior, DbTransaction transaction, int timeout, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords, MetaParameter[] parameters) : base(text, operation, behavior, transaction, timeout, readerTimeout, startRecord, maxRecordsPerCall, maxRecords, parameters) {
			m_Type = type;
		}


		[DataMember]
		public CommandType Type {
			get { return m_Type; }
			set { m_Type = value; }
		}

		/// <summary>
		/// Redeclared with new so the text is a data member of this contract; it still reads and
		/// writes the base Text.
		/// </summary>
		[DataMember]
		public new string Text {
			get { return base.Text; }
			set { base.Text = value; }
		}
	}
}
