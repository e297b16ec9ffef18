/*
 * Serializable result of one executed command: an id, a state, a row flag, an optional error, a
 * scalar value, a result-set string and the returned parameters. The KnownType and XmlInclude
 * attributes let Value hold DBNull and let Parameters hold DbParameter instances through both
 * serializers.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace ObnoLia
{
	[DataContract]
	[KnownType(typeof(DBNull))]
	[KnownType(typeof(DbParameter))]
	[XmlInclude(typeof(DBNull))]
	[XmlInclude(typeof(DbParameter))]
	public class DbResult
	{
		private ulong m_Id;
		private bool m_HasRows;
		private DbState m_State;
		private DbException m_Exception;
		private object m_Value;
		private string m_ResultSet;
		private MetaParameter[] m_Parameters;

		public DbResult()
		{
		}

		[DataMember]
		public ulong Id
		{
			get { return m_Id; }
			set { m_Id = value; }
		}

		[DataMember]
		public bool HasRows
		{
			get { return m_HasRows; }
			set { m_HasRows = value; }
		}

		[DataMember]
		public DbState State
		{
			get { return m_State; }
			set { m_State = value; }
		}

		[DataMember]
		public DbException Exception
		{
			get { return m_Exception; }
			set { m_Exception = value; }
		}

		[DataMember]
		public MetaParameter[] Parameters
		{
			get { return m_Parameters; }
			set { m_Parameters = value; }
		}
		
		[DataMember]
		public object Value
		{
			get { return m_Value; }
			set { m_Value = value; }
		}
		
		[DataMember]
		public string ResultSet
		{
			get { return m_ResultSet; }
			set { m_ResultSet = value; }
		}

		/// <summary>
		/// Scans Parameters for the first name equal under a case-sensitive String.Compare and
		/// returns its value. A missing name and a matching parameter whose value is null both
		/// return null. Example: with parameters a=1 and b=2, this["b"] gives 2 and this["B"] gives
		/// null.
		/// </summary>
		public object this[string index]
		{
			get
			{
				if (Parameters != null && index != null)
				{
					foreach (MetaParameter param in m_Parameters)
					{
						if (String.Compare(param.Name, index) == 0)
							return param.Value;
					}
				}
				return null;
			}
		}	 
	}
}
