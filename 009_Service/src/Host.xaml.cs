/*
 * Code-behind for a WPF page that collects hosting settings. The host type is read from a radio
 * button, while the server, account and user values are dependency properties that the page's XAML
 * can bind to, with defaults set in the constructor.
 */
namespace Service
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Host.xaml
	/// </summary>
	public partial class Host : Page
	{
		public static readonly DependencyProperty ServerProperty = DependencyProperty.Register("Server", typeof(string), typeof(Host));
		public static readonly DependencyProperty AccountProperty = DependencyProperty.Register("Account", typeof(int), typeof(Host));
		public static readonly DependencyProperty UserProperty = DependencyProperty.Register("User", typeof(string), typeof(Host));

		/// <summary>
		/// Yields 0 only when RadioIIS is checked; unchecked or indeterminate (null) gives 1.
		/// </summary>
		public int HostType
		{
			get
			{
				if (RadioIIS.IsChecked == true)
				{
					return 0;
				}
				else
				{
					return 1;
				}
			}
		}

		public string Server
		{
			get
			{
				return (string)GetValue(ServerProperty);
			}
			set
			{
				SetValue(ServerProperty, value);
			}
		}

		public int Account
		{
			get
			{
				return (int)GetValue(AccountProperty);
			}
			set
			{
				SetValue(AccountProperty, value);
			}
		}

		public string User
		{
			get
			{
				return (string)GetValue(UserProperty);
			}
			set
			{
				SetValue(UserProperty, value);
			}
		}

		public Host()
		{
			InitializeComponent();
			// Registers the page under the name Page so that XAML bindings can refer to it.
			RegisterName("Page", this);
			User = "ObnoLia";
			Server = "localhost";
			Account = 0;
		}
	}
}
