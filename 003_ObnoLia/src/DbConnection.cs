/*
 * Describes how to reach a database as serializable settings. MetaConnection holds the connection
 * string, provider name, lifetime, access timeout and isolation level, and DbConnection adds an
 * impersonation flag. Both types only store values, and Clone gives a field-by-field copy.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace ObnoLia
{
[DataContract]
[XmlInclude(typeof(DbConnection))]
[KnownType(typeof(DbConnection))]
[XmlType(Namespace = "ObnoLia")]
public class MetaConnection : System.ICloneable
{
	private string m_Provider;
	private string m_Connection;
	private int m_Lifetime;
	private int m_AccessTimeout;
	private System.Data.IsolationLevel m_IsolationLevel;
	public MetaConnection() : this(null, null, 0, 0)
	{
	}
	public MetaConnection(string connection) : this(connection, null, 0, 0)
	{
	}
	public MetaConnection(string connection, string provider) : this(connection, provider, 0, 0)
	{
	}
	/// <summary>
	/// IsolationLevel is set to ReadCommitted here, and every other constructor chains to this one,
	/// so that stays the default until the property is changed.
	/// </summary>
	public MetaConnection(string connection, string provider, int lifetime, int accessTimeout)
	{
		m_Connection = connection;
		m_Provider = provider;
		m_Lifetime = lifetime;
		m_AccessTimeout = accessTimeout;
		m_IsolationLevel = IsolationLevel.ReadCommitted;
	}
	[DataMember]
	public string Provider
	{
		get
		{
			return m_Provider;
		}
		set
		{
			m_Provider = value;
		}
	}
	[DataMember]
	public string Connection
	{
		get
		{
			return m_Connection;
		}
		set
		{
			m_Connection = value;
		}
	}
	[DataMember]
	public int Lifetime
	{
		get
		{
			return m_Lifetime;
		}
		set
		{
			m_Lifetime = value;
		}
	}
	[DataMember]
	public int AccessTimeout
	{
		get
		{
			return m_AccessTimeout;
		}
		set
		{
			m_AccessTimeout = value;
		}
	}
	[DataMember]
	public System.Data.IsolationLevel IsolationLevel
	{
		get
		{
			return m_IsolationLevel;
		}
		set
		{
			m_IsolationLevel = value;
		}
	}
	public object Clone()
	{
		// A shallow copy is enough because every field is a string, int or enum. The copy keeps
		// the runtime type, so a DbConnection clone keeps Impersonate too.
		return MemberwiseClone();
	}
}
[DataContract]
[XmlType(Namespace = "ObnoLia")]
public class DbConnection : MetaConnection
{
	private bool m_Impersonate;
	public DbConnection()
	{
	}
	public DbConnection(string provider, string connection) : this(provider, connection, false, 0, 0)
	{
	}
	public DbConnection(string provider, string connection, bool impersonate) : this(provider, connection, impersonate, 0, 0)
	{
	}
	/// <summary>
	/// Takes provider before connection but passes them to the base in the opposite order, to match
	/// its (connection, provider) signature; for example, DbConnection(p, c) and MetaConnection(c,
	/// p) hold the same values.
	/// </summary>
	public DbConnection(string provider, string connection, bool impersonate, int lifetime, int accessTimeout) : base(connection, provider, lifetime, accessTimeout)
	{
		m_Impersonate = impersonate;
	}
	[DataMember]
	public string Provider
	{
		get
		{
			return base.Provider;
		}
		set
		{
			base.Provider = value;
		}
	}
	[DataMember]
	public string Connection
	{
		get
		{
			return base.Connection;
		}
		set
		{
			base.Connection = value;
		}
	}
	[DataMember]
	public bool Impersonate
	{
		get
		{
			return m_Impersonate;
		}
		set
		{
			m_Impersonate = value;
		}
	}
}
}
