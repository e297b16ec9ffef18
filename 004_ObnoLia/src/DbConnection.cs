/*
 * Serializable connection description that adds an impersonation flag to MetaConnection. Provider
 * and Connection forward to the base class so they are part of the data contract. The shorter
 * constructors chain down, passing false for impersonation and 0 for lifetime and access timeout.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace ObnoLia
{
	[DataContract]
	public class DbConnection : MetaConnection
	{
		private bool m_Impersonate;

		public DbConnection()
		{
		}


		public DbConnection(string provider, string connection)
			: this(provider, connection, false, 0, 0) { }
		
		public DbConnection(string provider, string connection, bool impersonate)
			: this(provider, connection, impersonate, 0, 0) { }

		/// <summary>
		/// The base constructor takes connection before provider, the reverse of this constructor's
		/// order, so the arguments are swapped when passed on.
		/// </summary>
		public DbConnection(string provider,
			string connection,
			bool impersonate,
			int lifetime,
			int accessTimeout) : base(connection, provider, lifetime, accessTimeout)
		{
			m_Impersonate = impersonate;
		}

		/// <summary>
		/// Forwards to the base class's Provider so the value is serialized as a data member of
		/// this contract.
		/// </summary>
		[DataMember]
		public string Provider
		{
			get { return base.Provider; }
			set { base.Provider = value; }
		}

		[DataMember]
		public string Connection
		{
			get { return base.Connection; }
			set { base.Connection = value; }
		}

		[DataMember]
		public bool Impersonate
		{
			get { return m_Impersonate; }
			set { m_Impersonate = value; }
		}
	}
}
