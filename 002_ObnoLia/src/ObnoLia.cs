/*
 * Runs a Windows service that hosts DbService over WCF and reports where it listens. Each start
 * retires any earlier host, lets Setup register the event log source and counter category if they
 * are absent, then builds a host under the "ObnoLia" namespace, opens it and has Log describe it.
 * OnStop closes the host and clears the shared m_ServiceHost field, which OnStart reads to decide
 * whether a leftover host must be closed or aborted. Main hands the service to the service control
 * manager.
 */
using System;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.ServiceModel.Dispatcher;
using System.Diagnostics;

namespace ObnoLia
{
	internal class ObnoLia
	: ServiceBase
	{
		/// <summary>
		/// Null before the first start and after a clean stop; a host that OnStop does not close
		/// stays here for the next OnStart to handle.
		/// </summary>
		private ServiceHost m_ServiceHost = null;

		public ObnoLia()
		{
			this.ServiceName = "ObnoLia Service";
		}

		protected override void OnStart(string[] args)
		{
			// A host left open by an earlier start is closed, and a faulted one aborted, before a
			// new one is built, so two hosts never hold the same addresses.
			if (m_ServiceHost != null)
			{
				if (m_ServiceHost.State == CommunicationState.Opened || m_ServiceHost.State == CommunicationState.Opening)
				{
					m_ServiceHost.Close();
				}
				else if (m_ServiceHost.State == CommunicationState.Faulted)
				{
					m_ServiceHost.Abort();
				}
			}

			Setup();
			m_ServiceHost = new ServiceHost(typeof(DbService));
			// Setting the namespace before Open keeps published metadata under "ObnoLia" rather
			// than the WCF default; changes after Open are not applied.
			m_ServiceHost.Description.Namespace = "ObnoLia";
			// Only endpoints already in the description are renamed, such as those read from
			// configuration when the host was built.
			foreach (ServiceEndpoint lEndpoint in m_ServiceHost.Description.Endpoints)
			{
				lEndpoint.Binding.Namespace = "ObnoLia";
			}

			// If Open throws, for example because an address is taken, the exception leaves
			// OnStart, the failed host stays in m_ServiceHost, and Log is skipped.
			m_ServiceHost.Open();
			Log(m_ServiceHost);
		}
		protected override void OnStop()
		{
			if (m_ServiceHost != null)
			{
				// Only an opened or opening host is closed and cleared; a faulted one stays
				// referenced until OnStart aborts it.
				if (m_ServiceHost.State == CommunicationState.Opened || m_ServiceHost.State == CommunicationState.Opening)
				{
					m_ServiceHost.Close();
					m_ServiceHost = null;
				}
			}
		}

		/// <summary>
		/// Any error, such as lacking rights to create the source or category, is swallowed, so the
		/// start carries on without them.
		/// </summary>
		private static void Setup()
		{
			try
			{
				if (!EventLog.SourceExists("ObnoLia"))
				{
					EventLog.CreateEventSource("ObnoLia", "ObnoLia");
				}

				if (!PerformanceCounterCategory.Exists("ObnoLia"))
				{
					CounterCreationDataCollection iCounters = new CounterCreationDataCollection();

					// NumberOfItems counters hold raw values, 64-bit for running totals;
					// RateOfCountsPerSecond32 counters show the change between two samples per
					// second, so a rise from 100 to 160 over 2 seconds reads 30.
					iCounters.Add(new CounterCreationData("Requests Total", "The total number of requests since the service was started.", PerformanceCounterType.NumberOfItems64));
					iCounters.Add(new CounterCreationData("Requests", "The number of requests.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Requests/Sec", "The number of requests per second.", PerformanceCounterType.RateOfCountsPerSecond32));
					iCounters.Add(new CounterCreationData("Requests Executing", "The number of requests currently executing.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Request Execution Time", "The number of milliseconds that it took to execute the most recent request.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Requests Killed", "The total number of killed requests since the service was started.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Requests Killed/Sec", "The number of killed requests per second.", PerformanceCounterType.RateOfCountsPerSecond32));
					iCounters.Add(new CounterCreationData("Errors", "The total number of errors since the service was started.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Errors/Sec", "The number of errors per second.", PerformanceCounterType.RateOfCountsPerSecond32));
					iCounters.Add(new CounterCreationData("Requests Log", "The number of log threads currently executing.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Requests Log/Sec", "The number of log threads per second.", PerformanceCounterType.RateOfCountsPerSecond32));
					iCounters.Add(new CounterCreationData("Cleanup Threads", "The number of cleanup threads currently executing.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Rows Total", "The total number of rows that fetched since the service was started.", PerformanceCounterType.NumberOfItems64));
					iCounters.Add(new CounterCreationData("Rows", "The number of rows that it fetched by the most recent request.", PerformanceCounterType.NumberOfItems32));
					iCounters.Add(new CounterCreationData("Rows/Sec", "The number of rows per second.", PerformanceCounterType.RateOfCountsPerSecond32));

					// The category is created only when absent, so editing the list above changes
					// nothing on a machine where it already exists until that category is deleted.
					PerformanceCounterCategory.Create("ObnoLia", "A set of counters for the ObnoLia Service.", PerformanceCounterCategoryType.MultiInstance, iCounters);
				}
			}
			catch { }
		}
		/// <summary>
		/// Writes through the "ObnoLia" source; if Setup never ran, the write fails and the catch
		/// drops the message.
		/// </summary>
		private static void Log(ServiceHost host)
		{
			try
			{
				using (System.Diagnostics.EventLog lLogger = new System.Diagnostics.EventLog("ObnoLia", ".", "ObnoLia"))
				{
					StringBuilder lMessage = new StringBuilder();

					lMessage.AppendLine("ObnoLia Service is listening...\n");
					lMessage.Append("Number of base addresses: ");
					lMessage.Append(host.BaseAddresses.Count);
					lMessage.AppendLine();
					// Each base address gets its own tab-indented line; with two addresses the
					// text reads "Number of base addresses: 2" followed by two such lines.
					foreach (Uri item in host.BaseAddresses)
					{
						lMessage.Append('\t');
						lMessage.Append(item);
						lMessage.AppendLine();
					}
					lMessage.Append("\nNumber of dispatchers (listeners): ");
					lMessage.Append(host.ChannelDispatchers.Count);
					lMessage.AppendLine();
					// Each channel dispatcher adds its listener URI and binding name, joined by a
					// comma.
					foreach (ChannelDispatcher item in host.ChannelDispatchers)
					{
						lMessage.Append('\t');
						lMessage.Append(item.Listener.Uri);
						lMessage.Append(", ");
						lMessage.AppendLine(item.BindingName);
					}

					lLogger.WriteEntry(lMessage.ToString(), EventLogEntryType.Information, 0);
				}
			}
			catch
			{ }

		}

		/// <summary>
		/// MultiDomainHost loads assemblies from the global assembly cache domain-neutral, shared
		/// across app domains; Run blocks until the service stops.
		/// </summary>
		[System.LoaderOptimization(LoaderOptimization.MultiDomainHost)]
		private static void Main()
		{
			ServiceBase.Run(new ObnoLia());
		}

	}


}
