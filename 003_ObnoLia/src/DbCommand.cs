/*
 * Describes a database command as serializable data. MetaCommand holds the text, operation,
 * transaction mode, behavior, paging limits, timeouts and parameter array, and DbCommand adds an
 * ADO.NET CommandType. The XmlInclude and KnownType attributes register the subclasses, so the XML
 * and data contract serializers accept a DbCommand or DbParameter wherever a MetaCommand or
 * MetaParameter is declared. DbParameterCollection adds typed indexers over
 * MetaParameterCollection. The constructors only store values and validate nothing.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace ObnoLia
{
[DataContract]
[XmlInclude(typeof(DbParameter))]
[XmlInclude(typeof(DbCommand))]
[KnownType(typeof(DbParameter))]
[KnownType(typeof(DbCommand))]
[XmlType(Namespace = "ObnoLia")]
public class MetaCommand : System.ICloneable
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
	/// Defaults are null text, ExecuteNonQuery, no transaction, DbBehavior.Default, an empty
	/// parameter array and zero for every timeout and record limit.
	/// </summary>
	public MetaCommand() : this(null, DbOperation.ExecuteNonQuery, new MetaParameter[] {})
	{
	}
	public MetaCommand(string text, params MetaParameter[] parameters) : this(text, DbOperation.ExecuteNonQuery, parameters)
	{
	}
	public MetaCommand(string text, DbOperation operation, params MetaParameter[] parameters) : this(text, operation, DbTransaction.None, parameters)
	{
	}
	/// <summary>
	/// The public constructors leave Timeout, ReaderTimeout, StartRecord, MaxRecordsPerCall and
	/// MaxRecords at zero; only the internal constructor sets them.
	/// </summary>
	public MetaCommand(string text, DbOperation operation, DbTransaction transaction, params MetaParameter[] parameters)
	{
		m_Text = text;
		m_Operation = operation;
		// The array is stored by reference, so later changes to an array the caller passed in show
		// through Parameters.
		m_Parameters = parameters;
		m_Behavior = DbBehavior.Default;
		m_Transaction = transaction;
	}
	internal MetaCommand(string text, DbOperation operation, DbBehavior behavior, DbTransaction transaction, int timeout, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords, MetaParameter[] parameters)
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
		get
		{
			return m_Text;
		}
		set
		{
			m_Text = value;
		}
	}
	[DataMember]
	public DbBehavior Behavior
	{
		get
		{
			return m_Behavior;
		}
		set
		{
			m_Behavior = value;
		}
	}
	[DataMember]
	public DbTransaction Transaction
	{
		get
		{
			return m_Transaction;
		}
		set
		{
			m_Transaction = value;
		}
	}
	[DataMember]
	public DbOperation Operation
	{
		get
		{
			return m_Operation;
		}
		set
		{
			m_Operation = value;
		}
	}
	[DataMember]
	public MetaParameter[] Parameters
	{
		get
		{
			return m_Parameters;
		}
		set
		{
			m_Parameters = value;
		}
	}
	[DataMember]
	public int Timeout
	{
		get
		{
			return m_Timeout;
		}
		set
		{
			m_Timeout = value;
		}
	}
	[DataMember]
	public int ReaderTimeout
	{
		get
		{
			return m_ReaderTimeout;
		}
		set
		{
			m_ReaderTimeout = value;
		}
	}
	[DataMember]
	public int StartRecord
	{
		get
		{
			return m_StartRecord;
		}
		set
		{
			m_StartRecord = value;
		}
	}
	[DataMember]
	public int MaxRecordsPerCall
	{
		get
		{
			return m_MaxRecordsPerCall;
		}
		set
		{
			m_MaxRecordsPerCall = value;
		}
	}
	[DataMember]
	public int MaxRecords
	{
		get
		{
			return m_MaxRecords;
		}
		set
		{
			m_MaxRecords = value;
		}
	}
	public object Clone()
	{
		// MemberwiseClone copies the value fields and the text reference. The parameter array is
		// then replaced with a new array holding the result of each element's Clone, so the copy
		// does not share the original's array.
		MetaCommand result = (MetaCommand)MemberwiseClone();
		if (m_Parameters != null)
		{
			result.Parameters = new MetaParameter[m_Parameters.Length];
			for (int i = 0; i < m_Parameters.Length; i++)
			{
				result.Parameters[i] = (MetaParameter)m_Parameters[i].Clone();
			}
		}
		return result;
	}
}
[DataContract]
[XmlInclude(typeof(DbParameter))]
[KnownType(typeof(DbParameter))]
[XmlType(Namespace = "ObnoLia")]
public class DbCommand : MetaCommand
{
	private System.Data.CommandType m_Type;
	/// <summary>
	/// Unlike MetaCommand, every DbCommand constructor that omits a command type uses
	/// CommandType.StoredProcedure.
	/// </summary>
	public DbCommand() : this(null, System.Data.CommandType.StoredProcedure, DbOperation.ExecuteNonQuery, DbTransaction.None, new DbParameter[] {})
	{
	}
	public DbCommand(string text, params DbParameter[] parameters) : this(text, System.Data.CommandType.StoredProcedure, DbOperation.ExecuteNonQuery, DbTransaction.None, parameters)
	{
	}
	public DbCommand(string text, System.Data.CommandType type, params DbParameter[] parameters) : this(text, type, DbOperation.ExecuteNonQuery, DbTransaction.None, parameters)
	{
	}
	public DbCommand(string text, DbOperation operation, params DbParameter[] parameters) : this(text, System.Data.CommandType.StoredProcedure, operation, DbTransaction.None, parameters)
	{
	}
	public DbCommand(string text, System.Data.CommandType type, DbOperation operation, params DbParameter[] parameters) : this(text, type, operation, DbTransaction.None, parameters)
	{
	}
	/// <summary>
	/// The DbParameter[] passed here becomes the stored MetaParameter[] through array covariance,
	/// so its runtime type stays DbParameter[]. Writing a MetaParameter that is not a DbParameter
	/// into Parameters[i] therefore throws ArrayTypeMismatchException.
	/// </summary>
	public DbCommand(string text, System.Data.CommandType type, DbOperation operation, DbTransaction transaction, params DbParameter[] parameters) : base(text, operation, transaction, parameters)
	{
		m_Type = type;
	}
	internal DbCommand(string text, System.Data.CommandType type, DbOperation operation, DbBehavior behavior, DbTransaction transaction, int timeout, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords, MetaParameter[] parameters) : base(text, operation, behavior, transaction, timeout, readerTimeout, startRecord, maxRecordsPerCall, maxRecords, parameters)
	{
		m_Type = type;
	}
	[DataMember]
	public System.Data.CommandType Type
	{
		get
		{
			return m_Type;
		}
		set
		{
			m_Type = value;
		}
	}
	/// <summary>
	/// Redeclares Text with DataMember while storing it in the base field, so both class levels
	/// read and write the same value.
	/// </summary>
	[DataMember]
	public string Text
	{
		get
		{
			return base.Text;
		}
		set
		{
			base.Text = value;
		}
	}
}
public class DbParameterCollection : MetaParameterCollection
{
	public DbParameterCollection()
	{
	}
	/// <summary>
	/// Casts whatever the base indexer returns to DbParameter, so an entry of another MetaParameter
	/// type throws InvalidCastException, while null passes through.
	/// </summary>
	public DbParameter this[string parameterName]
	{
		get
		{
			return (DbParameter)base[parameterName];
		}
		set
		{
			base[parameterName] = value;
		}
	}
	public DbParameter this[int index]
	{
		get
		{
			return (DbParameter)base[index];
		}
		set
		{
			base[index] = value;
		}
	}
}
}
