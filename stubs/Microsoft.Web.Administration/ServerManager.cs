// Stand-in for Microsoft.Web.Administration, the IIS 7+ configuration API, which NuGet does
// not serve. Only the members the service setup wizard (009_Service) calls. It reads and writes
// IIS's applicationHost.config as plain XML: %windir%\system32\inetsrv\config\applicationHost.config,
// or the file named by the environment variable OBNOLIA_APPHOST_CONFIG. With no such file there
// are no sites, which the wizard takes as "no IIS 7".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
	public sealed class ServerManager : IDisposable
	{
		private readonly string m_Path;
		private readonly XmlDocument m_Document = new XmlDocument();

		public ServerManager()
		{
			m_Path = Environment.GetEnvironmentVariable("OBNOLIA_APPHOST_CONFIG");
			if (string.IsNullOrEmpty(m_Path))
				m_Path = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? string.Empty, @"system32\inetsrv\config\applicationHost.config");
			if (File.Exists(m_Path))
				m_Document.Load(m_Path);
		}

		public SiteCollection Sites
		{
			get { return new SiteCollection(m_Document.SelectNodes("configuration/system.applicationHost/sites/site")); }
		}

		public Configuration GetApplicationHostConfiguration()
		{
			return new Configuration(m_Document);
		}

		public void CommitChanges()
		{
			m_Document.Save(m_Path);
		}

		/// <summary>
		/// This does nothing in the stub. The real ServerManager releases its configuration objects
		/// here.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public sealed class SiteCollection : IEnumerable<Site>
	{
		private readonly List<Site> m_Sites = new List<Site>();

		internal SiteCollection(XmlNodeList nodes)
		{
			foreach (XmlElement node in nodes)
				m_Sites.Add(new Site(node));
		}

		public IEnumerator<Site> GetEnumerator()
		{
			return m_Sites.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public sealed class Site
	{
		private readonly XmlElement m_Element;

		internal Site(XmlElement element)
		{
			m_Element = element;
		}

		public string Name
		{
			get { return m_Element.GetAttribute("name"); }
		}

		public ApplicationCollection Applications
		{
			get { return new ApplicationCollection(m_Element); }
		}
	}

	public sealed class Application
	{
		internal readonly XmlElement Element;

		internal Application(XmlElement element)
		{
			Element = element;
		}
	}

	public sealed class ApplicationCollection
	{
		private readonly XmlElement m_Site;

		internal ApplicationCollection(XmlElement site)
		{
			m_Site = site;
		}

		/// <summary>The application with this path, or null.</summary>
		public Application this[string path]
		{
			get
			{
				foreach (XmlElement element in m_Site.SelectNodes("application"))
					if (string.Equals(element.GetAttribute("path"), path, StringComparison.OrdinalIgnoreCase))
						return new Application(element);
				return null;
			}
		}

		public Application Add(string path, string physicalPath)
		{
			XmlElement application = m_Site.OwnerDocument.CreateElement("application");
			application.SetAttribute("path", path);
			XmlElement directory = m_Site.OwnerDocument.CreateElement("virtualDirectory");
			directory.SetAttribute("path", "/");
			directory.SetAttribute("physicalPath", physicalPath);
			application.AppendChild(directory);
			m_Site.AppendChild(application);
			return new Application(application);
		}

		public void Remove(Application application)
		{
			m_Site.RemoveChild(application.Element);
		}
	}

	public sealed class Configuration
	{
		private readonly XmlDocument m_Document;

		internal Configuration(XmlDocument document)
		{
			m_Document = document;
		}

		/// <summary>
		/// The section at sectionPath inside &lt;location path="locationPath"&gt;, created when missing.
		/// </summary>
		public ConfigurationSection GetSection(string sectionPath, string locationPath)
		{
			XmlElement root = m_Document.DocumentElement;
			if (root == null)
				root = (XmlElement)m_Document.AppendChild(m_Document.CreateElement("configuration"));
			XmlElement parent = null;
			foreach (XmlElement location in root.SelectNodes("location"))
				if (location.GetAttribute("path") == locationPath)
					parent = location;
			if (parent == null)
			{
				parent = m_Document.CreateElement("location");
				parent.SetAttribute("path", locationPath);
				root.AppendChild(parent);
			}
			foreach (string name in sectionPath.Split('/'))
			{
				XmlElement child = parent[name];
				parent = child ?? (XmlElement)parent.AppendChild(m_Document.CreateElement(name));
			}
			return new ConfigurationSection(parent);
		}
	}

	public sealed class ConfigurationSection
	{
		private readonly XmlElement m_Element;

		internal ConfigurationSection(XmlElement element)
		{
			m_Element = element;
		}

		/// <summary>
		/// This stub writes any attribute name, unlike IIS, whose SetAttributeValue rejects
		/// attributes outside the section's schema.
		/// </summary>
		public void SetAttributeValue(string attributeName, object value)
		{
			m_Element.SetAttribute(attributeName, value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
