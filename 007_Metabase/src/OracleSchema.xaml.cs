using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Metabase
{
	public partial class OracleSchema : Page
	{
		/// <summary>
		/// These are plain registrations: the default is null, there is no change callback, and
		/// bindings are not two-way unless they say so.
		/// </summary>
		public static readonly DependencyProperty UserProperty =
			DependencyProperty.Register(
				"User", typeof(string), typeof(Metabase.OracleSchema));
		public string User
		{
			get { return (string)GetValue(UserProperty); }
			set { SetValue(UserProperty, value); }
		}

		public static readonly DependencyProperty TablespaceProperty =
			DependencyProperty.Register(
				"Tablespace", typeof(string), typeof(Metabase.OracleSchema));
		public string Tablespace
		{
			get { return (string)GetValue(TablespaceProperty); }
			set { SetValue(TablespaceProperty, value); }
		}

		public static readonly DependencyProperty ProfileProperty =
			DependencyProperty.Register(
				"Profile", typeof(string), typeof(Metabase.OracleSchema));
		public string Profile
		{
			get { return (string)GetValue(ProfileProperty); }
			set { SetValue(ProfileProperty, value); }
		}

		/// <summary>
		/// Pass through to the PasswordBoxes because PasswordBox.Password cannot be bound.
		/// </summary>
		public string Password
		{
			get { return PasswordBox.Password; }
			set { PasswordBox.Password = value; }
		}

		public string RePassword
		{
			get { return RePasswordBox.Password; }
			set { RePasswordBox.Password = value; }
		}

		/// <summary>
		/// Reads come from MainWindow.Tablespaces, while a set only feeds the drop-down.
		/// </summary>
		public List<string> Tablespaces
		{
			get { return MainWindow.Tablespaces; }
			set { ListTablespaces.ItemsSource = value; }
		}

		public List<string> Profiles
		{
			get { return MainWindow.Profiles; }
			set { ListProfiles.ItemsSource = value; }
		}

		public OracleSchema()
		{
			InitializeComponent();

			// hack to make control name work on ContentControl
			RegisterName("Page", this);

			User = "ObnoLia";
			Tablespace = "USERS";
			Profile = "DEFAULT";
		}
	}
}
