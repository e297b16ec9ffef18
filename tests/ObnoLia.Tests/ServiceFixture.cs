using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Xunit;

namespace ObnoLia.Tests
{
	/// <summary>
	/// Starts the service the way users do: mono-service on ObnoLia.exe built in 002_ObnoLia/bin/Debug
	/// (copied to a temporary folder, its ObnoLia.exe.config listening on a free port: Address),
	/// event log in EventLogDir through MONO_EVENTLOG_TYPE=local:EventLogDir; waits until it answers
	/// and stops it after the collection's tests.
	/// Use: mark a test class [Collection(ServiceCollection.Name)] and take a ServiceFixture in its
	/// constructor; then call the service with fixture.CreateClient() or through MetaRequest and its
	/// kin (MetaRequest.DefaultClient points at the service). Tests that run named commands need
	/// MariaDB with the stubs loaded (bash stubs/mariadb/setup.sh).
	/// </summary>
	public sealed class ServiceFixture : IDisposable
	{
		public readonly string Address;
		public readonly string EventLogDir;
		private readonly string m_Temp;
		private readonly string m_LockFile;

		public ServiceFixture()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "ObnoLia.sln")))
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			m_Temp = Path.Combine(Path.GetTempPath(), "obnolia-tests-" + Guid.NewGuid().ToString("N"));
			EventLogDir = Path.Combine(m_Temp, "eventlog");
			Directory.CreateDirectory(EventLogDir);
			m_LockFile = Path.Combine(m_Temp, "obnolia.lock");

			// A copy of the built service on a port of its own, so that test runs side by side don't
			// meet: only the endpoint addresses of ObnoLia.exe.config change.
			string bin = Path.Combine(m_Temp, "service");
			Directory.CreateDirectory(bin);
			foreach (string file in Directory.GetFiles(Path.Combine(root, "002_ObnoLia", "bin", "Debug")))
				File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
			TcpListener free = new TcpListener(IPAddress.Loopback, 0), free2 = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			free2.Start();
			Address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/ObnoLia";
			string tcp = "net.tcp://127.0.0.1:" + ((IPEndPoint)free2.LocalEndpoint).Port + "/ObnoLia";
			free.Stop();
			free2.Stop();
			string config = Path.Combine(bin, "ObnoLia.exe.config");
			File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:5558/ObnoLia", Address).Replace("net.tcp://127.0.0.1:5555/ObnoLia", tcp));

			ProcessStartInfo info = new ProcessStartInfo("mono-service", "-d:" + bin + " -l:" + m_LockFile + " -m:ObnoLia ObnoLia.exe");
			info.UseShellExecute = false;
			info.WorkingDirectory = bin;
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogDir;
			// mono-service puts the service in the background and returns.
			Process.Start(info).WaitForExit();
			// The port opens while the host is still opening: wait for a first answer.
			for (int i = 0; !Answers(); i++)
				if (i < 300)
					Thread.Sleep(100);
				else
				{
					// xunit does not dispose a fixture whose constructor threw: stop the service here.
					Dispose();
					throw new InvalidOperationException("The service did not answer on " + Address + ".");
				}
			MetaRequest.DefaultClient = CreateClient();
		}

		/// <summary>
		/// A client signed in as user (stubs/SignIn takes any user name; the profile maps "admin" to
		/// ObnoLia Administrators and everyone to ObnoLia Users).
		/// </summary>
		public DbServiceClient CreateClient(string user = "user")
		{
			BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
			binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
			binding.MaxReceivedMessageSize = 64 * 1024 * 1024;
			// Mono's client reuses kept-alive connections that its listener has already dropped
			// (ReceiveFailure): each call gets a connection of its own.
			CustomBinding custom = new CustomBinding(binding);
			custom.Elements.Find<HttpTransportBindingElement>().KeepAliveEnabled = false;
			DbServiceClient client = new DbServiceClient(custom, new EndpointAddress(Address));
			client.ClientCredentials.UserName.UserName = user;
			client.ClientCredentials.UserName.Password = String.Empty;
			return client;
		}

		/// <summary>
		/// All event log entries written so far, oldest first.
		/// </summary>
		public string ReadEventLog()
		{
			string[] files = Directory.GetFiles(EventLogDir, "*.log", SearchOption.AllDirectories);
			Array.Sort(files, (a, b) => int.Parse(Path.GetFileNameWithoutExtension(a)).CompareTo(int.Parse(Path.GetFileNameWithoutExtension(b))));
			string text = String.Empty;
			foreach (string file in files)
				text += File.ReadAllText(file) + "\n";
			return text;
		}

		private bool Answers()
		{
			DbServiceClient client = CreateClient();
			try
			{
				client.GetProviders();
				client.Close();
				return true;
			}
			catch (Exception)
			{
				// Mono drops the first connections while the host is still opening (a plain
				// WebException, not a CommunicationException).
				client.Abort();
				return false;
			}
		}

		public void Dispose()
		{
			Process process = Process.GetProcessById(int.Parse(File.ReadAllText(m_LockFile).Trim()));
			Process.Start("kill", process.Id.ToString()).WaitForExit();
			process.WaitForExit(15000);
			Directory.Delete(m_Temp, true);
		}
	}

	[CollectionDefinition(Name)]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
		public const string Name = "Service";
	}
}
