/*
 * Registers the ObnoLia service with the service control manager when run by an installation tool:
 * the constructor sets up an automatic-start service under LocalSystem, and Install picks the
 * account from the "account" parameter before registering.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ObnoLia
{
	[RunInstaller(true)]
	public class ProjectInstaller
	: Installer
	{
		private ServiceProcessInstaller m_ProcessInstaller;

		public ProjectInstaller()
		{
			m_ProcessInstaller = new ServiceProcessInstaller();
			// Only a default; Install sets the account again before registering.
			m_ProcessInstaller.Account = ServiceAccount.LocalSystem;
			
			ServiceInstaller lInstaller = new ServiceInstaller();
			lInstaller.StartType = ServiceStartMode.Automatic;
			// Must match ServiceName set in the ObnoLia constructor, or the SCM entry and
			// running service disagree.
			lInstaller.ServiceName = "ObnoLia Service";

			Installers.Add(m_ProcessInstaller);
			Installers.Add(lInstaller);
		}


		public override void Install(IDictionary stateSaver)
		{
			// Parameters come from the install command line: /account=2 selects NetworkService,
			// and /account=3 with /user and /password selects a user account with those
			// credentials.
			if (Context.Parameters.ContainsKey("account"))
			{
				switch (Context.Parameters["account"])
				{
					case "1":
						m_ProcessInstaller.Account = ServiceAccount.LocalService;
						break;
					case "2":
						m_ProcessInstaller.Account = ServiceAccount.NetworkService;
						break;
					case "3":
						m_ProcessInstaller.Account = ServiceAccount.User;
						m_ProcessInstaller.Username = Context.Parameters["user"];
						m_ProcessInstaller.Password = Context.Parameters["password"];
						break;
					// Any other value, an empty one included, falls back to LocalSystem.
					default:
						m_ProcessInstaller.Account = ServiceAccount.LocalSystem;
						break;
				}
			}
			else
			{
				m_ProcessInstaller.Account = ServiceAccount.LocalSystem;
			}

			// Install errors reach the caller, which rolls the installation back.
			try
			{
				base.Install(stateSaver);
			}
			catch
			{
				throw;
			}
		}
		public override void Uninstall(IDictionary savedState)
		{
			try
			{
				// Errors are swallowed, so removal reports success even if the service entry was
				// not removed.
				base.Uninstall(savedState);
			}
			catch
			{ }
		}
	}
}
