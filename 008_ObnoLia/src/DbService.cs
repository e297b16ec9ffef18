/*
 * Hosts the database operations as a WCF service with one shared instance and concurrent calls;
 * every operation forwards directly to DbInterface. The constructor sets a process-wide
 * certificate validation callback, raises the worker-thread limit and logs the start. Dispose
 * clears the cache and writes the stop message before disposing DbLog.
 */
using System;
using System.Configuration.Assemblies;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading;

namespace ObnoLia
{
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed), ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class DbService : IDbService, IDisposable
	{
		public DbService()
		{
			// This static setting affects every outgoing TLS connection in the process, not just
			// this service.
			ServicePointManager.ServerCertificateValidationCallback = ObnoLiaService.RemoteCertificateValidationCallback;
			int worker, port;
			ThreadPool.GetMaxThreads(out worker, out port);
			// The limit is only ever raised, to 256; a higher existing maximum is left alone.
			if (worker < 256)
			{ ThreadPool.SetMaxThreads(256, port); }
			DbLog.Log(EventLogEntryType.Information, "Service is started.", DbContext.Service);
		}

		public void Dispose()
		{
			// DbLog is disposed last, after the cache is cleared and the stop message is written.
			DbCache.ClearCache(true);
			DbLog.Log(EventLogEntryType.Information, "Service is stopped.", DbContext.Cache);
			DbLog.Dispose();
		}

		public bool CheckAccess(string command)
		{ return DbInterface.CheckAccess(command); }

		public long Open(MetaConnection connection)
		{ return DbInterface.Open(connection); }

		public DbState GetState(long id)
		{ return DbInterface.GetState(id); }

		public DbResult OpenExecute(MetaConnection connection, MetaCommand command)
		{ return DbInterface.OpenExecute(connection, command); }

		public DbResult Execute(long id, MetaCommand command)
		{ return DbInterface.Execute(id, command); }

		public DbResult Read(long id)
		{ return DbInterface.Read(id); }

		public void Cancel(long id, bool returnData)
		{ DbInterface.Cancel(id, returnData); }

		public void Close(long id, bool returnData)
		{ DbInterface.Close(id, returnData); }

		public string[] GetRoles()
		{ return DbInterface.GetRoles(); }

		public string[] GetProviders()
		{ return DbInterface.GetProviders(); }
	}
}
