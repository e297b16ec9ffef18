/*
 * Holds one site's name, display name, path and IIS path. The values are fixed in the constructor,
 * with no setters and no validation, so null values pass through unchanged.
 */
using Microsoft.Win32;

namespace Service
{
	public class Site
	{
		private string m_Name;
		public string Name
		{
			get { return m_Name; }
		}

		private string m_DisplayName;
		public string DisplayName
		{
			get { return m_DisplayName; }
		}

		private string m_Path;
		public string Path
		{
			get { return m_Path; }
		}

		private string m_IISPath;
		public string IISPath
		{
			get { return m_IISPath; }
		}

		#region Constructors
		public Site(string name, string displayName, string path, string iisPath)
		{
			m_Name = name;
			m_DisplayName = displayName;
			m_Path = path;
			m_IISPath = iisPath;
		}
		#endregion
	}
}
