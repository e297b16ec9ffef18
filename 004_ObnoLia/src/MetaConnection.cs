/*
 * Describes a database connection for serialization: connection value, provider name, lifetime,
 * access timeout and isolation level. Constructors default the missing values to null or zero and
 * always set ReadCommitted, which only the property can change. DbConnection is registered as a
 * known type so it can stand where MetaConnection is declared.
 */
using System.Data;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ObnoLia {
	[XmlInclude(typeof(DbConnection))]
	[KnownType(typeof(DbConnection))]
	[DataContract]
	public class MetaConnection {
		private string m_Provider;
		private string m_Connection;
		private int m_Lifetime;
		private int m_AccessTimeout;
		private IsolationLevel m_IsolationLevel;

		public MetaConnection() : this(null, null, 0, 0) { }
		public MetaConnection(string connection) : this(connection, null, 0, 0) { }
		public MetaConnection(string connection, string provider) : this(connection, provider, 0, 0) { }
		public MetaConnection(string connection, string provider, int lifetime, int accessTimeout) {
			m_Connection = connection;
			m_Provider = provider;
			m_Lifetime = lifetime;
			m_AccessTimeout = accessTimeout;
			// DataContractSerializer runs no constructor when deserializing, so there the
			// isolation level comes only from the payload.
			m_IsolationLevel = IsolationLevel.ReadCommitted;
		}

		[DataMember]
		public string Provider {
			get { return m_Provider; }
			set { m_Provider = value; }
		}

		[DataMember]
		public string Connection {
			get { return m_Connection; }
			set { m_Connection = value; }
		}

		[DataMember]
		public int Lifetime {
			get { return m_Lifetime; }
			set { m_Lifetime = value; }
		}

		[DataMember]
		public int AccessTimeout {
			get { return m_AccessTimeout; }
			set { m_AccessTimeout = value; }
		}

		[DataMember]
		public IsolationLevel IsolationLevel {
			get { return m_IsolationLevel; }
			set { m_IsolationLevel = value; }
		}
	}
}
