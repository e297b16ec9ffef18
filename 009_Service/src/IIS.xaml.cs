/*
 * Page that lists sites and holds a chosen Site and a virtual directory name in dependency
 * properties, so XAML bindings can read and update them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Service
{
	public partial class IIS : Page
	{
		/// <summary>
		/// Reads come from the shared MainWindow.Sites, but assigning only rebinds the ListSites
		/// control and leaves MainWindow.Sites unchanged.
		/// </summary>
		public List<Site> Sites
		{
			get { return MainWindow.Sites; }
			set { ListSites.ItemsSource = value; }
		}

		public static readonly DependencyProperty VDirNameProperty = DependencyProperty.Register("VDirName", typeof(string), typeof(IIS));
		public string VDirName
		{
			get { return (string)GetValue(VDirNameProperty); }
			set
			{
				SetValue(VDirNameProperty, value);
			}
		}

		public static readonly DependencyProperty SiteProperty = DependencyProperty.Register("Site", typeof(Site), typeof(IIS));
		public Site Site
		{
			get { return (Site)GetValue(SiteProperty); }
			set
			{
				SetValue(SiteProperty, value);
			}
		}
		
		#region Constructors
		public IIS()
		{
			InitializeComponent();

			// hack to make control name work on ContentControl
			RegisterName("Page", this);

			VDirName = "ObnoLia";
		}
		#endregion // Constructors
	}
}
