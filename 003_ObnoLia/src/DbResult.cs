/*
 * Holds the outcome of a database call as serializable data: an id, a state, an error record, a
 * DataSet, a single value, a result-set string and the returned parameters. Table and the string
 * indexer are read-only conveniences over the DataSet and the parameter array.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace ObnoLia
{
[DataContract]
[XmlInclude(typeof(System.DBNull))]
[XmlInclude(typeof(DbParameter))]
[KnownType(typeof(System.DBNull))]
[KnownType(typeof(DbParameter))]
public class DbResult : System.ICloneable
{
	private ulong m_Id;
	private bool m_HasRows;
	private DbState m_State;
	private DbException m_Exception;
	private System.Data.DataSet m_DataSet;
	private object m_Value;
	private string m_ResultSet;
	private MetaParameter[] m_Parameters;
	[DataMember]
	public System.Data.DataSet DataSet
	{
		get
		{
			return m_DataSet;
		}
		set
		{
			m_DataSet = value;
		}
	}
	/// <summary>
	/// Not a DataMember, so it is recomputed from DataSet each time. It gives the first table, or
	/// null when there is no DataSet or the DataSet has no tables.
	/// </summary>
	public System.Data.DataTable Table
	{
		get
		{
			if (m_DataSet == null || m_DataSet.Tables.Count <= 0)
			{
				return null;
			}
			return m_DataSet.Tables[0];
		}
	}
	public DbResult()
	{
	}
	[DataMember]
	public ulong Id
	{
		get
		{
			return m_Id;
		}
		set
		{
			m_Id = value;
		}
	}
	[DataMember]
	public bool HasRows
	{
		get
		{
			return m_HasRows;
		}
		set
		{
			m_HasRows = value;
		}
	}
	[DataMember]
	public DbState State
	{
		get
		{
			return m_State;
		}
		set
		{
			m_State = value;
		}
	}
	[DataMember]
	public DbException Exception
	{
		get
		{
			return m_Exception;
		}
		set
		{
			m_Exception = value;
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
	public object Value
	{
		get
		{
			return m_Value;
		}
		set
		{
			m_Value = value;
		}
	}
	[DataMember]
	public string ResultSet
	{
		get
		{
			return m_ResultSet;
		}
		set
		{
			m_ResultSet = value;
		}
	}
	public object Clone()
	{
		// The copy shares the DataSet, Exception and Value objects with the original; only the
		// parameter array is rebuilt, from each element's Clone.
		DbResult result = (DbResult)MemberwiseClone();
		if (m_Parameters != null)
		{
			result.m_Parameters = new MetaParameter[m_Parameters.Length];
			for (int i = 0; i < m_Parameters.Length; i++)
			{
				result.Parameters[i] = (MetaParameter)m_Parameters[i].Clone();
			}
		}
		return result;
	}
	/// <summary>
	/// Returns the value of the first parameter whose name matches exactly, case-sensitively, by
	/// a culture compare; null if there are no parameters, the index is null or
	/// nothing matches, so a null result cannot tell a missing name from a null value.
	/// </summary>
	public object this[string index]
	{
		get
		{
			if (Parameters != null && index != null)
			{
				foreach (MetaParameter parameter in m_Parameters)
				{
					// A parameter with a null name never matches, because index is non-null at
					// this point. When names are duplicated, the first match wins and later
					// parameters are never reached.
					if (string.Compare(parameter.Name,index) == 0)
					{
						return parameter.Value;
					}
				}
			}
			return null;
		}
	}
}
}
