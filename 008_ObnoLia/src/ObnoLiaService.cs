/*
 * Hosts the service's entry points. ServiceSection keeps a configuration section as the raw XML of
 * its element and writes that XML back unchanged. AuthorizationManager hands each service access
 * check to DbCache.CheckAccess. ObnoLiaService is a remoting object, created in a given AppDomain,
 * that forwards connection and command calls to DbInterface. Its ExecuteQuery and ExecuteReader
 * overloads run a command, then call Read on the same id until no rows remain, merging every batch
 * into the first result; calls that start execution first check stack depth against a fixed frame
 * limit.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Xml;

[assembly: SuppressMessage("Microsoft.Usage", "CA2210:AssembliesShouldHaveValidStrongNames", Justification = "strong name is defined in AssemblyInfo.cs as SHA1")]
namespace ObnoLia
{
	public class ServiceSection : ConfigurationSection
	{
		/// <summary>
		/// Shared by all instances and left empty, so the base class maps no typed attributes and
		/// the element is read only through DeserializeSection.
		/// </summary>
		private static ConfigurationPropertyCollection m_Properties;

		public ServiceSection()
		{
			m_RawXml = string.Empty;
			EnsureStaticPropertyBag();
		}

		private static ConfigurationPropertyCollection EnsureStaticPropertyBag()
		{
			if (m_Properties != null)
				return m_Properties;
			return m_Properties = new ConfigurationPropertyCollection();
		}

		/// <summary>
		/// Reads the first node, which must be an element, and stores its full outer XML without
		/// validating the content; the section is then flagged as modified.
		/// </summary>
		protected override void DeserializeSection(XmlReader xmlReader)
		{
			if (!xmlReader.Read() || xmlReader.NodeType != XmlNodeType.Element)
			{ throw new ConfigurationErrorsException("Configuration expected to find element.", xmlReader); }

			m_RawXml = xmlReader.ReadOuterXml();
			m_IsModified = true;
		}

		protected override ConfigurationPropertyCollection Properties
		{ get { return EnsureStaticPropertyBag();} }

		/// <summary>
		/// Returns the stored XML as it is, ignoring the parent section, name and save mode.
		/// </summary>
		protected override string SerializeSection(ConfigurationElement parentSection, string name, ConfigurationSaveMode saveMode)
		{ return m_RawXml; }

		protected override void ResetModified()
		{ m_IsModified = false; }

		protected override void Reset(ConfigurationElement parentSection)
		{
			m_RawXml = string.Empty;
			m_IsModified = false;
		}

		protected override bool IsModified()
		{ return m_IsModified; }

		public string RawXml
		{ get { return m_RawXml; } }

		private string m_RawXml;
		private bool m_IsModified;
	}

	public class AuthorizationManager : System.ServiceModel.ServiceAuthorizationManager
	{
		protected override bool CheckAccessCore(System.ServiceModel.OperationContext operationContext)
		{ return DbCache.CheckAccess(operationContext); }
	}

	public class ObnoLiaService : MarshalByRefObject, ISponsor, IDisposable
	{
		/// <summary>
		/// Each renewal request from a lease this object sponsors extends that lease by five
		/// minutes.
		/// </summary>
		public TimeSpan Renewal(ILease lease)
		{ return TimeSpan.FromMinutes(5.0); }

		/// <summary>
		/// Loads this type's assembly in the given domain, creates an instance through its public
		/// parameterless constructor and returns a proxy, so calls on the result run in that
		/// domain.
		/// </summary>
		public static ObnoLiaService Create(AppDomain domain)
		{ return (ObnoLiaService)domain.CreateInstanceAndUnwrap(typeof(ObnoLiaService).Assembly.FullName, typeof(ObnoLiaService).FullName, true, BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance, null, null, null, null, null); }

		/// <summary>
		/// Accepts a server certificate only when SSL validation reported no policy errors.
		/// </summary>
		public static bool RemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		/// <summary>
		/// Disconnects the object from remoting, after which proxies to it can no longer reach it.
		/// </summary>
		public void Dispose()
		{ RemotingServices.Disconnect(this); }

		/// <summary>
		/// A null lease gives the object an unlimited lifetime, so it stays reachable until Dispose
		/// disconnects it.
		/// </summary>
		public override object InitializeLifetimeService()
		{ return null; }

		public bool CheckAccess(string command)
		{ return DbInterface.CheckAccess(command); }

		public long Open(MetaConnection connection)
		{ return DbInterface.Open(connection); }

		public DbState GetState(long id)
		{ return DbInterface.GetState(id); }

		public DbResult OpenExecute(MetaConnection connection, MetaCommand command)
		{
			// Throws when the current stack is deeper than m_MaxFrameCount frames, so reentrant
			// calls fail early with an exception the caller can catch instead of growing the stack
			// further.
			if (new StackTrace().FrameCount > m_MaxFrameCount)
				throw new StackOverflowException();
			return DbInterface.OpenExecute(connection, command);
		}

		public DbResult Execute(long id, MetaCommand command)
		{
			if (new StackTrace().FrameCount > m_MaxFrameCount)
				throw new StackOverflowException();
			return DbInterface.Execute(id, command);
		}

		public DbResult Read(long id)
		{ return DbInterface.Read(id); }

		public void Cancel(long id, bool returnData)
		{ DbInterface.Cancel(id, returnData); }

		public void Close(long id, bool returnData)
		{ DbInterface.Close(id, returnData); }

		public DbResult ExecuteQuery(long id, MetaCommand command)
		{ return ExecuteQuery(id, null, command); }

		public DbResult ExecuteQuery(MetaConnection connection, MetaCommand command)
		{ return ExecuteQuery(0L, connection, command); }

		/// <summary>
		/// An id of 0 opens a new connection from connection; any other id runs on that open
		/// connection. The command's Operation is overwritten on the caller's object. Each later
		/// Read result is spliced in: its text from the first EntityTag up to its last
		/// ArrayOfEntityTag is inserted before the last ArrayOfEntityTag of the accumulated text,
		/// so the output stays one array. The result returned is the last Read, carrying the merged
		/// text.
		/// </summary>
		public DbResult ExecuteQuery(long id, MetaConnection connection, MetaCommand command)
		{
			if (new StackTrace().FrameCount > m_MaxFrameCount)
				throw new StackOverflowException();

			command.Operation = DbOperation.ExecuteQuery;
			DbResult result = (id == 0L) ? DbInterface.OpenExecute(connection, command) : DbInterface.Execute(id, command);
			if (result.HasRows && (result.State & DbState.Open) == DbState.Open && result.Exception == null && result.ResultSet != null)
			{
				string content = result.ResultSet;
				do
				{
					result = DbInterface.Read(result.Id);
					if (result.ResultSet != null)
					{
						int index = result.ResultSet.IndexOf(Serializer.EntityTag);
						content = content.Insert(content.LastIndexOf(Serializer.ArrayOfEntityTag), result.ResultSet.Substring(index, result.ResultSet.LastIndexOf(Serializer.ArrayOfEntityTag) - index));
					}
				} while (result.HasRows && (result.State & DbState.Open) == DbState.Open && result.Exception == null);

				result.ResultSet = content;
			}
			return result;
		}

		public DbResult ExecuteReader(long id, MetaCommand command)
		{ return ExecuteReader(id, null, command); }

		public DbResult ExecuteReader(MetaConnection connection, MetaCommand command)
		{ return ExecuteReader(0L, connection, command); }

		/// <summary>
		/// Keeps ExecuteReaderWithFillSchema if the caller asked for it and otherwise forces
		/// ExecuteReader. Rows of each later batch are loaded into the first table with their
		/// changes accepted. EndLoadData runs in finally, so load mode ends even if loading fails.
		/// </summary>
		private DbResult ExecuteReader(long id, MetaConnection connection, MetaCommand command)
		{
			if (new StackTrace().FrameCount > m_MaxFrameCount)
				throw new StackOverflowException();

			if (command.Operation != DbOperation.ExecuteReaderWithFillSchema)
				command.Operation = DbOperation.ExecuteReader;

			DbResult result = (id == 0L) ? DbInterface.OpenExecute(connection, command) : DbInterface.Execute(id, command);
			if (result.HasRows && (result.State & DbState.Open) == DbState.Open && result.Exception == null && result.Table != null)
			{
				DataTable table = result.Table;
				do
				{
					result = DbInterface.Read(result.Id);
					if (result.Table != null)
					{
						table.BeginLoadData();
						try
						{
							foreach (DataRow row in result.Table.Rows)
							{ table.LoadDataRow(row.ItemArray, true); }
						}
						finally
						{ table.EndLoadData(); }
					}
				} while (result.HasRows && (result.State & DbState.Open) == DbState.Open && result.Exception == null);

				// A DataTable can belong to only one DataSet, so the merged table is removed from
				// its own set before it is placed in a new set on the last result.
				DataSet set = new DataSet();
				table.DataSet.Tables.Remove(table);
				set.Tables.Add(table);
				result.DataSet = set;
			}
			return result;
		}

		/// <summary>
		/// Limit for the depth check, counted over the whole current stack and not only the frames
		/// of this class.
		/// </summary>
		private static readonly int m_MaxFrameCount = 256;
	}
}
