/*
 * Page collecting an Oracle connection string, user and password. Connection and User are
 * dependency properties for binding, while Password is read and written straight through the
 * PasswordBox control.
 */
using System.Windows;
using System.Windows.Controls;

namespace Service
{
	public partial class OracleConnect : Page
	{
		public static readonly DependencyProperty ConnectionProperty =
			DependencyProperty.Register(
				"Connection", typeof(string), typeof(Service.OracleConnect));
		public string Connection
		{
			get { return (string)GetValue(ConnectionProperty); }
			set { SetValue(ConnectionProperty, value); }
		}

		public static readonly DependencyProperty UserProperty =
			DependencyProperty.Register(
				"User", typeof(string), typeof(Service.OracleConnect));
		public string User
		{
			get { return (string)GetValue(UserProperty); }
			set { SetValue(UserProperty, value); }
		}

		/// <summary>
		/// PasswordBox.Password is not a dependency property, so this wraps the control directly
		/// instead of registering one.
		/// </summary>
		public string Password
		{
			get { return PasswordBox.Password; }
			set { PasswordBox.Password = value; }
		}

		public OracleConnect()
		{
			InitializeComponent();

			// hack to make control name work on ContentControl
			RegisterName("Page", this);

			User = "ObnoLia";
			Connection = "";
		}
	}
}
