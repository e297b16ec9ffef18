/*
 * Serializable description of a command to run: its text, operation kind, parameters, behavior and
 * transaction mode, plus timeouts and paging limits. The public constructors chain toward the
 * four-argument one, which sets Behavior to Default and leaves the timeouts, start record and
 * record limits at 0. Only the internal constructor sets every field. The KnownType and XmlInclude
 * attributes let a DbCommand stand in for this type and let Parameters hold DbParameter items when
 * serialized.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace ObnoLia
{
	[DataContract]
	[KnownType(typeof(DbCommand))]
	[KnownType(typeof(DbParameter))]
	[XmlInclude(typeof(DbCommand))]
	[XmlInclude(typeof(DbParameter))]
	public class MetaCommand
	{
		private string m_Text;
		private DbOperation m_Operation;
		private MetaParameter[] m_Parameters;
		private DbBehavior m_Behavior;
		private DbTransaction m_Transaction;
		private int m_Timeout;
		private int m_ReaderTimeout;
		private int m_StartRecord;
		private int m_MaxRecordsPerCall;
		private int m_MaxRecords;

		/// <summary>
		/// Uses an empty array rather than null for Parameters, so code reading the parameters of a
		/// default-built command gets zero items; Text stays null and the operation is
		/// ExecuteNonQuery.
		/// </summary>
		public MetaCommand() : this(null, DbOperation.ExecuteNonQuery, new MetaParameter[] { } ) {}

		public MetaCommand(
			string text,
			params MetaParameter[] parameters)
			: this(text, DbOperation.ExecuteNonQuery, parameters) {}

		/// <summary>
		/// The transaction mode defaults to DbTransaction.None.
		/// </summary>
		public MetaCommand(
			string text,
			DbOperation operation,
			params MetaParameter[] parameters)
			: this(text, operation, DbTransaction.None, parameters)
		{}

		/// <summary>
		/// The timeout, reader timeout, start record and both record limits keep their default of 0
		/// here and can only be set afterwards through their properties.
		/// </summary>
		public MetaCommand(
			string text,
			DbOperation operation,
			DbTransaction transaction,
			params MetaParameter[] parameters)
		{
			m_Text = text;
			m_Operation = operation;
			// The array reference is stored as passed, so later changes the caller makes to the
			// same array appear in Parameters.
			m_Parameters = parameters;
			m_Behavior = DbBehavior.Default;
			m_Transaction = transaction;
		}

		/// <summary>
		/// Sets every field, including behavior and all numeric limits, from its arguments; none
		/// are defaulted.
		/// </summary>
		internal MetaCommand(
			string text,
			DbOperation operation,
			DbBehavior behavior,
			DbTransaction transaction,
			int timeout,
			int readerTimeout,
			int startRecord,
			int maxRecordsPerCall,
			int maxRecords,
			MetaParameter[] parameters)
		{
			m_Text = text;
			m_Operation = operation;
			m_Parameters = parameters;
			m_Behavior = behavior;
			m_Transaction = transaction;
			m_Timeout = timeout;
			m_ReaderTimeout = readerTimeout;
			m_StartRecord = startRecord;
			m_MaxRecordsPerCall = maxRecordsPerCall;
			m_MaxRecords = maxRecords;
		}

		[DataMember]
		public string Text
		{
			get { return m_Text; }
			set { m_Text = value; }
		}

		[DataMember]
		public DbBehavior Behavior
		{
			get { return m_Behavior; }
			set { m_Behavior = value; }
		}

		[DataMember]
		public DbTransaction Transaction
		{
			get { return m_Transaction; }
			set { m_Transaction = value; }
		}

		[DataMember]
		public DbOperation Operation
		{
			get { return m_Operation; }
			set { m_Operation = value; }
		}

		[DataMember]
		public MetaParameter[] Parameters
		{
			get { return m_Parameters; }
			set { m_Parameters = value; }
		}

		[DataMember]
		public int Timeout
		{
			get { return m_Timeout; }
			set { m_Timeout = value; }
		}

		[DataMember]
		public int ReaderTimeout
		{
			get { return m_ReaderTimeout; }
			set { m_ReaderTimeout = value; }
		}

		[DataMember]
		public int StartRecord
		{
			get { return m_StartRecord; }
			set { m_StartRecord = value; }
		}

		[DataMember]
		public int MaxRecordsPerCall
		{
			get { return m_MaxRecordsPerCall; }
			set { m_MaxRecordsPerCall = value; }
		}

		[DataMember]
		public int MaxRecords
		{
			get { return m_MaxRecords; }
			set { m_MaxRecords = value; }
		}

	}
}
