using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Metabase
{
	public partial class SQLSchema : Page
	{
		public static readonly DependencyProperty DatabaseProperty =
			DependencyProperty.Register(
				"Database", typeof(string), typeof(Metabase.SQLSchema));
		public string Database
		{
			get { return (string)GetValue(DatabaseProperty); }
			set { SetValue(DatabaseProperty, value); }
		}

		public static readonly DependencyProperty CollationProperty =
			DependencyProperty.Register(
				"Collation", typeof(string), typeof(Metabase.SQLSchema));
		public string Collation
		{
			get { return (string)GetValue(CollationProperty); }
			set { SetValue(CollationProperty, value); }
		}

		public static readonly DependencyProperty UserProperty =
			DependencyProperty.Register(
				"User", typeof(string), typeof(Metabase.SQLSchema));
		public string User
		{
			get { return (string)GetValue(UserProperty); }
			set { SetValue(UserProperty, value); }
		}

		/// <summary>
		/// 0 for Windows authentication, otherwise a SQL Server login with its own password.
		/// </summary>
		public static readonly DependencyProperty AuthenticationProperty =
			DependencyProperty.Register(
				"Authentication", typeof(int), typeof(Metabase.SQLSchema), new PropertyMetadata(1));
		public int Authentication
		{
			get { return (int)GetValue(AuthenticationProperty); }
			set { SetValue(AuthenticationProperty, value); }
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
		/// Feeds the collation drop-down; an empty Collation keeps the server's default.
		/// </summary>
		public void SetCollation(List<string> collations)
		{
			ListCollations.ItemsSource = collations;
		}

		public SQLSchema()
		{
			InitializeComponent();

			// hack to make control name work on ContentControl
			RegisterName("Page", this);

			Database = "ObnoLia";
			User = "ObnoLia";
			Collation = "";
		}
	}
}
