/*
 * Registers an event log source and a multi-instance performance counter category for a service at
 * install time. The constructor builds both as child installers and adds them to the Installers
 * collection. The base Install and Uninstall then walk that collection. The overrides differ only
 * in how failures are handled: Install passes errors on, while Uninstall absorbs them.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;

namespace Setup
{
    /// <summary>
    /// RunInstaller(true) lets install tools such as InstallUtil find and instantiate this class.
    /// </summary>
    [RunInstaller(true)]
    public class ObnoLiaInstaller:Installer
    {
        private EventLogInstaller m_EventLogInstaller;
        private PerformanceCounterInstaller m_CounterInstaller;

        public ObnoLiaInstaller()
        {
            this.m_EventLogInstaller=new EventLogInstaller();
            // Source and Log share one name, so entries written through this source go to their
            // own log and not to Application.
            this.m_EventLogInstaller.Source="ObnoLia";
            this.m_EventLogInstaller.Log="ObnoLia";
            this.Installers.Add(this.m_EventLogInstaller);

            this.m_CounterInstaller=new PerformanceCounterInstaller();
            this.m_CounterInstaller.CategoryName="ObnoLia";
            this.m_CounterInstaller.CategoryHelp="A set of counters for the ObnoLia Service.";
            // With MultiInstance, every counter is opened with an instance name, so each service
            // instance keeps separate values.
            this.m_CounterInstaller.CategoryType=PerformanceCounterCategoryType.MultiInstance;
            // Totals
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests Total","The total number of requests since the service was started.",PerformanceCounterType.NumberOfItems64));
            // Requests
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests","The number of requests.",PerformanceCounterType.NumberOfItems32));
            // For rate counters the code only increments the value, and readers divide the change
            // by the time between samples; for example, 50 increments over 10 seconds read as 5
            // per second.
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests/Sec","The number of requests per second.",PerformanceCounterType.RateOfCountsPerSecond32));
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests Executing","The number of requests currently executing.",PerformanceCounterType.NumberOfItems32));
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Request Execution Time","The number of milliseconds that it took to execute the most recent request.",PerformanceCounterType.NumberOfItems32));
            // Killed
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests Killed","The total number of killed requests since the service was started.",PerformanceCounterType.NumberOfItems32));
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests Killed/Sec","The number of killed requests per second.",PerformanceCounterType.RateOfCountsPerSecond32));
            // Errors
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Errors","The total number of errors since the service was started.",PerformanceCounterType.NumberOfItems32));
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Errors/Sec","The number of errors per second.",PerformanceCounterType.RateOfCountsPerSecond32));
            // Log
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests Log","The number of log threads currently executing.",PerformanceCounterType.NumberOfItems32));
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Requests Log/Sec","The number of log threads per second.",PerformanceCounterType.RateOfCountsPerSecond32));
            // Cleanup
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Cleanup Threads","The number of cleanup threads currently executing.",PerformanceCounterType.NumberOfItems32));
            // Rows
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Rows Total","The total number of rows that fetched since the service was started.",PerformanceCounterType.NumberOfItems64));
            // The 64-bit Rows Total accumulates across requests, while Rows and the other
            // single-request values fit in 32-bit counts.
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Rows","The number of rows that it fetched by the most recent request.",PerformanceCounterType.NumberOfItems32));
            this.m_CounterInstaller.Counters.Add(new CounterCreationData("Rows/Sec","The number of rows per second.",PerformanceCounterType.RateOfCountsPerSecond32));

            // Added after every counter is defined, so the category is created with the full set
            // at once.
            this.Installers.Add(this.m_CounterInstaller);
        }

        /// <summary>
        /// Intentionally does nothing: all work runs through the Installer overrides that the
        /// install tool calls.
        /// </summary>
        public static void Main()
        {
        }

        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // Runs the child installers in the order they were added, event log first and then
                // counters.
                base.Install(stateSaver);
            }
            catch
            {
                // The bare throw keeps the original stack, so Install fails just as it would
                // without the try and the framework can roll back.
                throw;
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // Any exception from removing the log or the category is caught and discarded, so
                // Uninstall ends normally even when removal failed partway.
                base.Uninstall(savedState);
            }
            catch
            {
            }
        }
    }
}
