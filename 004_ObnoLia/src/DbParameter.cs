/*
 * Describes one command parameter for serialization, adding a DbType, direction, size, scale and
 * precision to the name and value held by MetaParameter. Every constructor chains to the
 * seven-argument one. Gaps are filled with DbType.String, ParameterDirection.Input, a null value
 * and zeros. DBNull is registered as a known type so DBNull.Value can be carried as a parameter
 * value.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ObnoLia {
	[XmlInclude(typeof(DBNull))]
	[KnownType(typeof(DBNull))]
	[DataContract]
	public class DbParameter : MetaParameter {
		private int m_Size;
		/// <summary>
		/// Scale and precision are bytes, so they range from 0 to 255, and zero is the default when
		/// they are not given.
		/// </summary>
		private byte m_Scale;
		private byte m_Precision;
		private DbType m_DbType;
		private ParameterDirection m_Direction;

		public DbParameter() : this(null, DbType.String, ParameterDirection.Input, null, 0, 0, 0) { }
		public DbParameter(string name) : this(name, DbType.String, ParameterDirection.Input, null, 0, 0, 0) { }
		public DbParameter(string name, DbType type) : this(name, type, ParameterDirection.Input, null, 0, 0, 0) { }
		public DbParameter(string name, ParameterDirection direction) : this(name, DbType.String, direction, null, 0, 0, 0) { }
		public DbParameter(string name, object value) : this(name, DbType.String, ParameterDirection.Input, value, 0, 0, 0) { }
		public DbParameter(string name, DbType type, ParameterDirection direction) : this(name, type, direction, null, 0, 0, 0) { }
		public DbParameter(string name, ParameterDirection direction, object value) : this(name, DbType.String, direction, value, 0, 0, 0) { }
		public DbParameter(string name, DbType type, object value) : this(name, type, ParameterDirection.Input, value, 0, 0, 0) { }
		public DbParameter(string name, DbType type, ParameterDirection direction, object value) : this(name, type, direction, value, 0, 0, 0) { }
		public DbParameter(string name, DbType type, ParameterDirection direction, object value, int size) : this(name, type, direction, value, size, 0, 0) { }
		public DbParameter(string name, DbType type, ParameterDirection direction, object value, int size, byte scale, byte precision) : base(name, value) {
			m_DbType = type;
			m_Direction = direction;
			m_Size = size;
			m_Scale = scale;
			m_Precision = precision;
		}

		[DataMember]
		public DbType DbType {
			get { return m_DbType; }
			set { m_DbType = value; }
		}

		[DataMember]
		public ParameterDirection Direction {
			get { return m_Direction; }
			set { m_Direction = value; }
		}

		[DataMember]
		public int Size {
			get { return m_Size; }
			set { m_Size = value; }
		}

		[DataMember]
		public byte Scale {
			get { return m_Scale; }
			set { m_Scale = value; }
		}

		[DataMember]
		public byte Precision {
			get { return m_Precision; }
			set { m_Precision = value; }
		}
	}
}
