/*
 * Runs a setup wizard that walks the user through choosing Oracle or SQL Server, entering
 * connection details and picking a hosting mode, then configures either an IIS application or a
 * standalone Windows service. The Frame property holds the current page, and the Next, Back and
 * Cancel command handlers compare it with the page instances to choose the next page and the work
 * to run. The constructor prefills the connection pages from command-line switches. The database
 * step writes a datasource row and builds ConnectionString, which UpdateConfig later copies into
 * the chosen configuration file. The host step registers logging, counters and local groups, then
 * either lists IIS sites for the IIS page or launches a service install script and moves to the
 * finish page.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml;

using System.Windows.Data;

using System.Windows.Documents;


using System.Windows.Media.Animation;


namespace Service {
	public partial class MainWindow: Window {
		/// <summary>
		/// Frame is a dependency property, so assigning it raises change notifications that
		/// bindings to the current page can observe.
		/// </summary>
		public static readonly DependencyProperty FrameProperty =
			DependencyProperty.Register("Frame", typeof(Page), typeof(MainWindow));

		/// <summary>
		/// Each page is created once and reused, so values typed on a page survive moving Back and
		/// Next. Navigation compares Frame with these instances by reference.
		/// </summary>
		private Welcome Welcome = new Welcome();
		private OracleConnect OracleConnect = new OracleConnect();
		private SQLConnect SQLConnect = new SQLConnect();
		private Finish Finish = new Finish();
		private Host Host = new Host();
		private IIS IIS = new IIS();

		/// <summary>
		/// Set during the database step from the server version query. UpdateConfig uses it to
		/// choose the parameter Size values.
		/// </summary>
		private bool m_SQL2000 = false;
		/// <summary>
		/// True when ServerManager listed at least one site. It decides which API the IIS step uses
		/// to create the application.
		/// </summary>
		private bool m_IIS7 = false;

		/// <summary>
		/// Built when the connection page succeeds, then written to every Metabase Connection
		/// attribute by UpdateConfig. It is null until that step has run.
		/// </summary>
		private string ConnectionString;

		/// <summary>
		/// Rebuilt each time the host step runs in IIS mode, then handed to the IIS page.
		/// </summary>
		internal static List<Site> Sites;

		public Page Frame {
			get { return (Page)GetValue(FrameProperty); }
			set { SetValue(FrameProperty, value); }
		}

		public MainWindow () {
			InitializeComponent();

			Next.Content = "Next >";
			Back.Content = "< Back";

			this.RegisterName("Window", this);

			Frame = Welcome;

			App application = App.Current as App;

			if (application != null) {
				// Each argument has the form /switch=value, and unknown switches are skipped.
				// Order matters: /connection, /login and /password are routed by Welcome.Database
				// as it stands when they are read, so a /connection placed before /database can
				// land on the other page.
				for (int index = 0; index < application.Args.Length; index++) {
					string arg = application.Args[index];

					bool database = false;
					bool connection = false;
					bool login = false;
					bool password = false;
					bool catalog = false;
					bool authentication = false;

					// The assignments short-circuit, so the chain stops at the first matching
					// prefix and leaves the later flags false. The prefix match is case-sensitive.
					if ((!(database = arg.StartsWith("/database="))) && (!(connection = arg.StartsWith("/connection="))) && (!(login = arg.StartsWith("/login="))) && (!(password = arg.StartsWith("/password="))) && (!(catalog = arg.StartsWith("/catalog="))) && (!(authentication = arg.StartsWith("/authentication=")))) {
						continue;
					}

					try {
						// The value is everything after the first '=', so "/password=a=b" yields
						// "a=b".
						arg = arg.Substring(arg.IndexOf('=') + 1);
					} catch {
						continue;
					}

					if (database) {
						// The comparison ignores case. "oracle" maps to 0; any other value,
						// including an empty one, maps to 1, which the wizard treats as SQL
						// Server.
						Welcome.Database = string.Compare("oracle", arg, true) == 0 ? 0 : 1;
					}

					if (connection) {
						if (Welcome.Database == 0) {
							OracleConnect.Connection = arg;
						} else {
							SQLConnect.Connection = arg;
						}
					} else if (login) {
						if (Welcome.Database == 0) {
							OracleConnect.User = arg;
						} else {
							SQLConnect.User = arg;
						}
					} else if (password) {
						if (Welcome.Database == 0) {
							OracleConnect.Password = arg;
						} else {
							SQLConnect.Password = arg;
						}
					} else if (catalog) {
						// Catalog and authentication exist only on the SQL Server page. An
						// authentication value of "0" selects integrated security, and anything
						// else selects login and password.
						SQLConnect.Catalog = arg;
					} else if (authentication) {
						SQLConnect.Authentication = arg == "0" ? 0 : 1;
					}
				}
			}
		}

		/// <summary>
		/// Back retraces the forward order Welcome, connection page, Host, IIS. From Host it
		/// returns to whichever connection page matches the current database choice.
		/// </summary>
		private void BackExecuted (object sender, ExecutedRoutedEventArgs e) {
			if (Frame == Host) {
				Frame = Welcome.Database == 0 ? OracleConnect as Page : SQLConnect;
			} else if ((Frame == SQLConnect) || (Frame == OracleConnect)) {
				Frame = Welcome;
			} else if (Frame == IIS) {
				Frame = Host;
			}
		}

		private void BackCanExecute (object sender, CanExecuteRoutedEventArgs e) {
			// There is no Back from Welcome because it is the first page, nor from Finish because
			// setup has already been applied.
			e.CanExecute = (Frame != Welcome) && (Frame != Finish);
		}

		/// <summary>
		/// Each sample file sits in its own try block, so a missing or malformed first file does
		/// not stop the second. Errors in either are silently ignored.
		/// </summary>
		private void UpdateSampleConfig (string name, string address, string basicHttpAddress) {
			try {
				string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples\\Northwind\\Web.config");

				XmlDocument config = new XmlDocument();

				config.Load(file);

				foreach (XmlNode node in config.SelectNodes("configuration/system.serviceModel/client/endpoint")) {
					node.Attributes["address"].Value = address;

					// Only the first client endpoint is changed. Its name, binding and
					// bindingConfiguration all receive the same value, for example
					// "netTcpBinding".
					node.Attributes["name"].Value = node.Attributes["binding"].Value = node.Attributes["bindingConfiguration"].Value = name;

					break;
				}

				foreach (XmlNode node in config.SelectNodes("configuration/appSettings/add")) {
					if (node.Attributes["key"].Value == "ObnoLiaProxy.ObnoLia") {
						node.Attributes["value"].Value = basicHttpAddress;

						break;
					}
				}

				config.Save(file);
			} catch {
			}

			try {
				string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples\\Silverlight\\Silverlight\\ServiceReferences.ClientConfig");

				XmlDocument config = new XmlDocument();

				config.Load(file);

				foreach (XmlNode node in config.SelectNodes("configuration/system.serviceModel/client/endpoint")) {
					node.Attributes["address"].Value = basicHttpAddress;

					break;
				}

				config.Save(file);
			} catch {
			}
		}

		/// <summary>
		/// Any failure here shows a message box but does not stop the caller, which continues to
		/// the next step. ConnectionString must already be set by the database step.
		/// </summary>
		private void UpdateConfig (string fileName) {
			try {
				XmlDocument configuration = new XmlDocument();

				configuration.Load(fileName);

				foreach (XmlNode metabase in configuration.SelectNodes("configuration/ObnoLia/Service/Metabases/Metabase")) {
					metabase.Attributes["Provider"].Value = Welcome.Database == 0 ? "System.Data.OracleClient" : "System.Data.SqlClient";
					metabase.Attributes["Connection"].Value = ConnectionString;
				}

				foreach (XmlNode profile in configuration.SelectNodes("configuration/ObnoLia/Service/Profiles/ServiceProfiles/Profile")) {
					foreach (XmlElement role in profile.SelectNodes("Map/Role")) {
						if (role.Attributes["Name"].Value == "ObnoLia Administrators") {
							// RemoveAll drops the attributes as well as the children, so Name is
							// written back. The Allow list then holds the local group, the
							// built-in Administrators account under its translated name, and the
							// current user. Only the first matching role in each profile is
							// rebuilt.
							role.RemoveAll();
							role.SetAttribute("Name", "ObnoLia Administrators");

							XmlElement allow = configuration.CreateElement("Allow");

							allow.SetAttribute("Roles", ".\\ObnoLia Administrators, " + new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value + ", " + WindowsIdentity.GetCurrent().Name);

							role.AppendChild(allow);

							break;
						}
					}
				}

				foreach (XmlNode profile in configuration.SelectNodes("configuration/ObnoLia/Service/Profiles/ProviderProfiles/Profile")) {
					if (profile.Attributes["Name"].Value == "SQL") {
						foreach (XmlElement command in profile.SelectNodes("Commands/Command")) {
							if (command.Attributes["Name"].Value == "GetCommand") {
								foreach (XmlElement parameter in command.SelectNodes("Parameters/Parameter")) {
									switch (parameter.Attributes["Name"].Value) {
									case "p_command_text":
									case "p_mapping":
									case "p_cache_triggers":
										// Only the first GetCommand of the first profile named SQL
										// is touched. Its three listed parameters get a Size
										// chosen by m_SQL2000.
										parameter.SetAttribute("Size", m_SQL2000 ? "4000" : "30000");

										break;
									}
								}

								break;
							}
						}

						break;
					}
				}

				configuration.Save(fileName);
			} catch (Exception exception) {
				MessageBox.Show(this, exception.Message, exception.Source, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Works through IDbCommand, so the same helper serves both providers. The name is given
		/// without a marker; the marker appears only in the command text.
		/// </summary>
		private static void AddParameter (IDbCommand command, string name, string value) {
			IDbDataParameter parameter = command.CreateParameter();

			parameter.ParameterName = name;
			parameter.Value = value;

			command.Parameters.Add(parameter);
		}

		private void NextExecuted (object sender, ExecutedRoutedEventArgs e) {
			if (Frame == Welcome) {
				Frame = Welcome.Database == 0 ? OracleConnect as Page : SQLConnect;
				return;
			}

			if ((Frame == SQLConnect) || (Frame == OracleConnect)) {
				IDbConnection connection = null;
				IDbCommand command = null;

				// Oracle always uses a login and password, so its authentication is fixed at 1.
				int authentication = Frame == SQLConnect ? SQLConnect.Authentication : 1;

				string host = Frame == SQLConnect ? SQLConnect.Connection : OracleConnect.Connection;
				string catalog = Frame == SQLConnect ? SQLConnect.Catalog.Trim() : string.Empty;
				string login = Frame == SQLConnect ? SQLConnect.User : OracleConnect.User;
				string password = Frame == SQLConnect ? SQLConnect.Password : OracleConnect.Password;

				// Doubling quotes escapes them inside the quoted connection-string values, so a"b
				// is written as "a""b". Oracle logins are also upper-cased.
				login = login.Trim().Replace("\"", "\"\"");

				if (Frame == OracleConnect) {
					login = login.ToUpper();
				}

				password = password.Replace("\"", "\"\"");

				// For host srv, catalog db, login sa and password x, the string becomes Data
				// Source="srv";User Id="sa";Password="x";Initial Catalog="db"; followed by the
				// pooling suffix.
				ConnectionString = "Data Source=\"" + host.Replace("\"", "\"\"") + "\";";

				if (authentication == 0) {
					ConnectionString += "Integrated Security=SSPI;";
				} else {
					ConnectionString += "User Id=\"" + login + "\";Password=\"" + password + "\";";
				}

				if (!string.IsNullOrEmpty(catalog)) {
					ConnectionString += "Initial Catalog=\"" + catalog.Replace("\"", "\"\"") + "\";";
				}

				ConnectionString += ";Pooling=true";

				try {
					connection = Welcome.Database == 0 ? (IDbConnection)new System.Data.OracleClient.OracleConnection(ConnectionString) : new System.Data.SqlClient.SqlConnection(ConnectionString);

					connection.Open();

					command = connection.CreateCommand();

					command.CommandType = CommandType.Text;

					// Oracle marks parameters with ":" and SQL Server with "@", so the same
					// statement text works for both providers.
					string prefix = Welcome.Database == 0 ? ":" : "@";

					command.CommandText = "update datasource set connection = " + prefix + "connection, default_login = " + prefix + "login, provider = " + prefix + "provider where ref_object = 2";

					// The stored connection value leaves out credentials. The login part goes into
					// its own column, either as integrated security or as a quoted user and
					// password.
					AddParameter(command, "connection", "Data Source=\"" + host.Replace("\"", "\"\"") + (string.IsNullOrEmpty(catalog) ? string.Empty : "\";Initial Catalog=\"" + catalog.Replace("\"", "\"\"")) + "\";Pooling=true");

					if (authentication == 0) {
						AddParameter(command, "login", "Integrated Security=SSPI");
					} else {
						AddParameter(command, "login", "User Id=\"" + login + "\";Password=\"" + password + "\"");
					}

					AddParameter(command, "provider", Welcome.Database == 0 ? "System.Data.OracleClient" : "System.Data.SqlClient");

					command.ExecuteNonQuery();

					// The parameters are cleared so the same command can be reused for the version
					// query, which takes none.
					command.Parameters.Clear();

					m_SQL2000 = false;

					if (Welcome.Database == 1) {
						try {
							// Reads the single character right after the first " - " in @@version
							// and sets m_SQL2000 when it is "8". Any failure leaves m_SQL2000
							// false.
							command.CommandText = "select substring(@@version, charindex(' - ', @@version) + 3, 1)";

							object result = command.ExecuteScalar();

							m_SQL2000 = (result != null) && (result.ToString() == "8");
						} catch {
						}
					}

					// The wizard reaches Host only when the update succeeds. On failure it stays
					// on the connection page, and finally disposes the command and closes the
					// connection either way.
					Frame = Host;
				} catch (Exception exception) {
					MessageBox.Show(this, exception.Message, exception.Source, MessageBoxButton.OK, MessageBoxImage.Error);
				} finally {
					if (command != null) {
						command.Dispose();
					}

					if (connection != null) {
						connection.Close();
					}
				}
			} else if (Frame == Host) {
				try {
					// A failure in Setup or in binding the WinNT machine entry aborts the step
					// with a message box and keeps the Host page.
					Setup();

					// Find throws when a group is missing, which leaves group null and leads to
					// creating the group. Creation errors are ignored.
					DirectoryEntry machine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",computer");

					DirectoryEntry group = null;

					try {
						// Find throws when the group is missing, so group stays null and the group
						// is created. Failures to create it are ignored.
						group = machine.Children.Find("ObnoLia Users", "group");
					} catch {
					}

					if (group == null) {
						try {
							group = machine.Children.Add("ObnoLia Users", "group");

							group.CommitChanges();
						} catch {
						}
					}

					// The variable is reset so that a failed lookup of the administrators group
					// cannot leave it pointing at the users group.
					group = null;

					try {
						group = machine.Children.Find("ObnoLia Administrators", "group");
					} catch {
					}

					if (group == null) {
						try {
							group = machine.Children.Add("ObnoLia Administrators", "group");

							group.CommitChanges();
						} catch {
						}
					}

					if (group != null) {
						try {
							string user = System.Environment.UserDomainName + "\\" + System.Environment.UserName;

							group.Invoke("Add", new object[] { "WinNT://" + user.Replace('\\', '/')});

							group.CommitChanges();
						} catch {
						}
					}

					machine.Close();
				} catch (Exception exception) {
					MessageBox.Show(this, exception.Message, exception.Source, MessageBoxButton.OK, MessageBoxImage.Error);

					return;
				}

				// HostType 0 selects hosting in IIS; any other value installs the standalone
				// service.
				if (Host.HostType == 0) {
					UpdateConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iis\\Web.config"));

					Sites = new List<Site>();

					try {
						using (var manager = new Microsoft.Web.Administration.ServerManager()) {
							foreach (var site in manager.Sites) {
								Sites.Add(new Site(site.Name, site.Name, site.Name, site.Name));
							}

							m_IIS7 = Sites.Count > 0;
						}
					} catch {
					}

					if (Sites.Count == 0) {
						try {
							DirectoryEntry iis = null;

							try {
								iis = new DirectoryEntry("IIS://" + Host.Server + "/W3SVC");

								// Each IIsWebServer child yields a Site built from its
								// ServerComment, a label of the Root path plus that comment, the
								// Root physical path, and the site's directory path.
								foreach (DirectoryEntry site in iis.Children) {
									if (site.SchemaClassName == "IIsWebServer") {
										DirectoryEntry document = new DirectoryEntry(site.Path + "/Root");

										Sites.Add(new Site(site.Properties["ServerComment"].Value.ToString(), document.Path + " - " + site.Properties["ServerComment"].Value.ToString(), document.Properties["Path"].Value.ToString(), site.Path));

										document.Close();
									}
								}
							} catch {
								// Any failure while listing is reported as IIS not installed, and
								// the wizard stays on Host.
								if (iis != null) {
									iis.Close();
								}

								MessageBox.Show(this, "IIS is not installed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

								return;
							}

							if (iis != null) {
								iis.Close();
							}

							if (Sites.Count == 0) {
								MessageBox.Show(this, "IIS is not installed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

								return;
							}
						} catch (Exception exception) {
							MessageBox.Show(this, exception.Message, exception.Source, MessageBoxButton.OK, MessageBoxImage.Error);

							return;
						}
					}

					IIS.Sites = Sites;
					// The first site is preselected. The list cannot be empty here, because every
					// empty case returns earlier.
					IIS.Site = Sites.Count > 0 ? Sites[0] : null;

					Frame = IIS;
				} else {
					// The service path writes the service config and points the samples at TCP and
					// HTTP addresses on localhost. It then starts setup.cmd, and Start does not
					// wait, so Finish can appear while the script is still running.
					UpdateConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service\\ObnoLia.exe.config"));

					UpdateSampleConfig("netTcpBinding", "net.tcp://localhost:5555/ObnoLia", "http://localhost:5558/ObnoLia");

					using (Process process = new Process()) {
						process.StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service\\setup.cmd"));

						process.StartInfo.WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service");

						// setup.cmd installs the service with the account chosen on the Host page.
						process.StartInfo.Arguments = Host.Account + " \"" + Host.User.Trim() + "\"";

						try {
							process.Start();

							// Relabels Next, so pressing it on the Finish page ends the
							// application. The Oracle note is shown only when Oracle was chosen.
							Next.Content = "Finish";

							Finish.OracleNote.Visibility = (Welcome.Database == 0 ? Visibility.Visible : Visibility.Hidden);

							Frame = Finish;
						} catch (Exception exception) {
							MessageBox.Show(this, exception.Message, exception.Source, MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}
				}
			} else if (Frame == IIS) {
				try {
					// m_IIS7 comes from the host step. ServerManager is used when it found sites,
					// and the metabase provider otherwise.
					if (m_IIS7) {
						try {
							using (var manager = new Microsoft.Web.Administration.ServerManager()) {
								foreach (var site in manager.Sites) {
									if (site.Name == IIS.Site.Name) {
										// Any existing application at the same path is removed and
										// re-added, pointing at the iis folder under the base
										// directory. The changes are committed before the Windows
										// authentication section for site/vdir is opened and
										// enabled, then committed again.
										var application = site.Applications["/" + IIS.VDirName];

										if (application != null) {
											site.Applications.Remove(application);
										}

										application = site.Applications.Add("/" + IIS.VDirName, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iis"));

										manager.CommitChanges();

										var hostConfiguration = manager.GetApplicationHostConfiguration();

										var authentication = hostConfiguration.GetSection("system.webServer/security/authentication/windowsAuthentication", site.Name + "/" + IIS.VDirName);

										authentication.SetAttributeValue("enabled", true);

										manager.CommitChanges();
										
										break;
									}
								}
							}
						} catch {
							throw;
						}
					} else {
						// Deletes any child of Root whose name matches case-insensitively. It then
						// creates a virtual directory with read and script access, NTLM, no
						// browsing and no default document, and turns it into an application named
						// after the directory.
						DirectoryEntry entry = new DirectoryEntry(IIS.Site.IISPath);

						DirectoryEntry parent = entry.Children.Find("Root", "IIsWebVirtualDir");

						try {
							foreach (DirectoryEntry child in parent.Children) {
								if (string.Compare(child.Name, IIS.VDirName, true) == 0) {
									parent.Invoke("Delete", new object[] { "IIsWebVirtualDir", IIS.VDirName});

									parent.CommitChanges();
								}
							}
						} catch {
						}

						DirectoryEntry virtualDirectory = parent.Children.Add(IIS.VDirName, "IIsWebVirtualDir");

						virtualDirectory.Properties["AccessRead"][0] = true;
						virtualDirectory.Properties["AccessWrite"][0] = false;
						virtualDirectory.Properties["AccessExecute"][0] = false;
						virtualDirectory.Properties["AccessScript"][0] = true;
						virtualDirectory.Properties["EnableDirBrowsing"][0] = false;
						virtualDirectory.Properties["EnableDefaultDoc"][0] = false;
						virtualDirectory.Properties["AuthNTLM"][0] = true;
						virtualDirectory.Properties["AspEnableParentPaths"][0] = true;
						virtualDirectory.Properties["Path"][0] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iis");

						virtualDirectory.CommitChanges();

						virtualDirectory.Invoke("AppCreate", new object[] { 1});

						virtualDirectory.Properties["AppFriendlyName"][0] = IIS.VDirName;

						virtualDirectory.CommitChanges();

						entry.Close();
					}

					try {
						var configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObnoLia.Explorer.exe"));

						var group = ServiceModelSectionGroup.GetSectionGroup(configuration);

						foreach (ChannelEndpointElement endpoint in group.Client.Endpoints) {
							if (endpoint.Binding == "wsHttpBinding") {
								endpoint.Address = new Uri("http://localhost/" + IIS.VDirName + "/ObnoLia.svc/wsHttp");
							}
						}

						configuration.Save();
					} catch {
						throw;
					}

					UpdateSampleConfig("wsHttpBinding", "http://localhost/" + IIS.VDirName + "/ObnoLia.svc/wsHttp", "http://localhost/" + IIS.VDirName + "/ObnoLia.svc/httpt");

					Next.Content = "Finish";

					Finish.OracleNote.Visibility = (Welcome.Database == 0 ? Visibility.Visible : Visibility.Hidden);

					Frame = Finish;
				} catch (Exception exception) {
					MessageBox.Show(this, exception.Message, exception.Source, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			} else if (Frame == Finish) {
				// Shutdown closes the window, which triggers WindowClosed.
				Application.Current.Shutdown();
			}
		}

		private void WindowClosed (object sender, EventArgs e) {
			// Explorer is launched only when the window closes on the Finish page with
			// Finish.Setup set. Its switch matches the hosting mode, and a failed start is
			// ignored.
			if ((Frame == Finish) && Finish.Setup) {
				using (Process explorer = new Process()) {
					string folder = AppDomain.CurrentDomain.BaseDirectory;

					explorer.StartInfo = new ProcessStartInfo(Path.Combine(folder, "ObnoLia.Explorer.exe"));

					explorer.StartInfo.Arguments = Host.HostType == 0 ? "/d=wsHttpBinding" : "/d=netTcpBinding";

					explorer.StartInfo.WorkingDirectory = folder;

					try {
						explorer.Start();
					} catch {
					}
				}
			}
		}

		private void NextCanExecute (object sender, CanExecuteRoutedEventArgs e) {
			// Each clause constrains only its own page. For example, an empty Server field
			// disables Next on Host even in service mode, while Welcome and Finish always allow
			// Next.
			e.CanExecute = (Frame != Host || Host.Server.Trim().Length > 0) && (Frame != IIS || IIS.VDirName.Trim().Length > 0) && (Frame != SQLConnect || SQLConnect.Connection.Trim().Length > 0) && (Frame != OracleConnect || OracleConnect.Connection.Trim().Length > 0);
		}

		private void CancelExecuted (object sender, ExecutedRoutedEventArgs e) {
			if (MessageBox.Show(this, "Do you wish to quit wizard now ?", "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) {
				Application.Current.Shutdown();
			}
		}

		private void CancelCanExecute (object sender, CanExecuteRoutedEventArgs e) {
			// Cancel is disabled on Finish, where Next has become Finish and closes the wizard.
			e.CanExecute = (Frame != Finish);
		}

		/// <summary>
		/// The event source and the counter category are each created only when absent. An existing
		/// category is left as it is, even if its counter set differs, and the category is created
		/// as multi-instance.
		/// </summary>
		private static void Setup () {
			if (!EventLog.SourceExists("ObnoLia")) {
				EventLog.CreateEventSource("ObnoLia", "ObnoLia");
			}

			if (!PerformanceCounterCategory.Exists("ObnoLia")) {
				CounterCreationDataCollection counters = new CounterCreationDataCollection();

				counters.Add(new CounterCreationData("Requests Total", "The total number of requests since the service was started.", PerformanceCounterType.NumberOfItems64));
				counters.Add(new CounterCreationData("Requests", "The number of requests.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Requests/Sec", "The number of requests per second.", PerformanceCounterType.RateOfCountsPerSecond32));
				counters.Add(new CounterCreationData("Requests Executing", "The number of requests currently executing.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Request Execution Time", "The number of milliseconds that it took to execute the most recent request.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Requests Killed", "The total number of killed requests since the service was started.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Requests Killed/Sec", "The number of killed requests per second.", PerformanceCounterType.RateOfCountsPerSecond32));
				counters.Add(new CounterCreationData("Errors", "The total number of errors since the service was started.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Errors/Sec", "The number of errors per second.", PerformanceCounterType.RateOfCountsPerSecond32));
				counters.Add(new CounterCreationData("Requests Log", "The number of log threads currently executing.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Requests Log/Sec", "The number of log threads per second.", PerformanceCounterType.RateOfCountsPerSecond32));
				counters.Add(new CounterCreationData("Cleanup Threads", "The number of cleanup threads currently executing.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Rows Total", "The total number of rows that fetched since the service was started.", PerformanceCounterType.NumberOfItems64));
				counters.Add(new CounterCreationData("Rows", "The number of rows that it fetched by the most recent request.", PerformanceCounterType.NumberOfItems32));
				counters.Add(new CounterCreationData("Rows/Sec", "The number of rows per second.", PerformanceCounterType.RateOfCountsPerSecond32));

				PerformanceCounterCategory.Create("ObnoLia", "A set of counters for the ObnoLia Service.", PerformanceCounterCategoryType.MultiInstance, counters);
			}
		}
	}
}
