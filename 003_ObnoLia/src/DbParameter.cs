/*
 * Describes one command parameter as serializable data, adding an ADO.NET DbType, direction, size,
 * scale and precision to the name and value kept by MetaParameter. The DBNull registration lets
 * the serializers carry DBNull.Value as a parameter value. Every constructor chains to the
 * seven-argument one.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace ObnoLia
{
[DataContract]
[XmlInclude(typeof(System.DBNull))]
[KnownType(typeof(System.DBNull))]
[XmlType(Namespace = "ObnoLia")]
public class DbParameter : MetaParameter
{
	private int m_Size;
	private byte m_Scale;
	private byte m_Precision;
	private DbType m_DbType;
	private System.Data.ParameterDirection m_Direction;
	/// <summary>
	/// Defaults are DbType.String, ParameterDirection.Input, a null value and zero size, scale and
	/// precision.
	/// </summary>
	public DbParameter() : this(null, DbType.String, ParameterDirection.Input, null, 0, 0, 0)
	{
	}
	public DbParameter(string name) : this(name, DbType.String, ParameterDirection.Input, null, 0, 0, 0)
	{
	}
	public DbParameter(string name, DbType type) : this(name, type, ParameterDirection.Input, null, 0, 0, 0)
	{
	}
	public DbParameter(string name, ParameterDirection direction) : this(name, DbType.String, direction, null, 0, 0, 0)
	{
	}
	/// <summary>
	/// For enum arguments, overload resolution prefers the DbType and ParameterDirection overloads
	/// over this one, so DbParameter("x", DbType.Int32) sets the type, not the value. To pass such
	/// an enum as the value, cast it to object.
	/// </summary>
	public DbParameter(string name, object value) : this(name, DbType.String, ParameterDirection.Input, value, 0, 0, 0)
	{
	}
	public DbParameter(string name, DbType type, ParameterDirection direction) : this(name, type, direction, null, 0, 0, 0)
	{
	}
	public DbParameter(string name, ParameterDirection direction, object value) : this(name, DbType.String, direction, value, 0, 0, 0)
	{
	}
	public DbParameter(string name, DbType type, object value) : this(name, type, ParameterDirection.Input, value, 0, 0, 0)
	{
	}
	public DbParameter(string name, DbType type, ParameterDirection direction, object value) : this(name, type, direction, value, 0, 0, 0)
	{
	}
	public DbParameter(string name, DbType type, ParameterDirection direction, object value, int size) : this(name, type, direction, value, size, 0, 0)
	{
	}
	/// <summary>
	/// Scale and precision are bytes, so they range from 0 to 255; size is stored as given, with no
	/// check.
	/// </summary>
	public DbParameter(string name, DbType type, ParameterDirection direction, object value, int size, byte scale, byte precision) : base(name, value)
	{
		m_DbType = type;
		m_Direction = direction;
		m_Size = size;
		m_Scale = scale;
		m_Precision = precision;
	}
	[DataMember]
	public DbType DbType
	{
		get
		{
			return m_DbType;
		}
		set
		{
			m_DbType = value;
		}
	}
	[DataMember]
	public System.Data.ParameterDirection Direction
	{
		get
		{
			return m_Direction;
		}
		set
		{
			m_Direction = value;
		}
	}
	[DataMember]
	public int Size
	{
		get
		{
			return m_Size;
		}
		set
		{
			m_Size = value;
		}
	}
	[DataMember]
	public byte Scale
	{
		get
		{
			return m_Scale;
		}
		set
		{
			m_Scale = value;
		}
	}
	[DataMember]
	public byte Precision
	{
		get
		{
			return m_Precision;
		}
		set
		{
			m_Precision = value;
		}
	}
}
}
