/*
 * Code-behind for a WPF page that gathers SQL connection settings. Catalog, connection, user and
 * authentication mode are dependency properties that the page's XAML can bind to, while the
 * password is read straight from the PasswordBox control.
 */
namespace Service
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// SQLConnect.xaml
	/// </summary>
	public partial class SQLConnect : Page
	{
		public static readonly DependencyProperty CatalogProperty = DependencyProperty.Register("Catalog", typeof(string), typeof(SQLConnect));
		public static readonly DependencyProperty ConnectionProperty = DependencyProperty.Register("Connection", typeof(string), typeof(SQLConnect));
		public static readonly DependencyProperty UserProperty = DependencyProperty.Register("User", typeof(string), typeof(SQLConnect));
		/// <summary>
		/// The metadata default is 0, but the constructor replaces it with 1 on every new page.
		/// </summary>
		public static readonly DependencyProperty AuthenticationProperty = DependencyProperty.Register("Authentication", typeof(int), typeof(SQLConnect), new PropertyMetadata(0));

		public string Catalog
		{
			get
			{
				return (string)GetValue(CatalogProperty);
			}
			set
			{
				SetValue(CatalogProperty, value);
			}
		}

		public string Connection
		{
			get
			{
				return (string)GetValue(ConnectionProperty);
			}
			set
			{
				SetValue(ConnectionProperty, value);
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

		public int Authentication
		{
			get
			{
				return (int)GetValue(AuthenticationProperty);
			}
			set
			{
				SetValue(AuthenticationProperty, value);
			}
		}

		/// <summary>
		/// Plain CLR property that passes through to PasswordBox, whose Password is not a
		/// dependency property and so cannot be bound.
		/// </summary>
		public string Password
		{
			get
			{
				return PasswordBox.Password;
			}
			set
			{
				PasswordBox.Password = value;
			}
		}

		public SQLConnect()
		{
			InitializeComponent();
			RegisterName("Page", this);
			Authentication = 1;
			User = "ObnoLia";
			// Starts as an empty string rather than null.
			Connection = "";
			Catalog = "ObnoLia";
		}
	}
}
