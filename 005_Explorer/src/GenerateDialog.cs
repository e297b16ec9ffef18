/*
 * Two WPF dialogs gather settings into dependency properties for XAML binding and close with a
 * DialogResult. GenerateDialog collects code-generation options: a CodeDom language provider, an
 * output file, a namespace, name prefixes and two flags, and its Apply command is enabled only
 * once a provider, file name and namespace are set. ConnectDatabase collects a server, user and
 * authentication mode and builds an Oracle or SQL Server connection string from them. Its Apply
 * command test-opens a connection and closes the dialog with true only when that succeeds. The
 * provider list is static and is filled from the installed compiler configuration during the first
 * GenerateDialog construction.
 */
using System;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Explorer
{
	public enum FormatModeOptions
	{
		Auto,
		XmlSerializer,
		DataContractSerializer
	}

	public partial class GenerateDialog : Window
	{
		/// <summary>
		/// These are registered without metadata, so they start at null or false, and the
		/// constructor assigns the starting values.
		/// </summary>
		public static readonly DependencyProperty LanguageProviderProperty = DependencyProperty.Register( "LanguageProvider", typeof( CodeDomProvider ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty FileNameProperty = DependencyProperty.Register( "FileName", typeof( string ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty NamespaceProperty = DependencyProperty.Register( "Namespace", typeof( string ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty SolutionPrefixProperty = DependencyProperty.Register( "SolutionPrefix", typeof( string ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty ProjectPrefixProperty = DependencyProperty.Register( "ProjectPrefix", typeof( string ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty EntityPrefixProperty = DependencyProperty.Register( "EntityPrefix", typeof( string ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty CommandPrefixProperty = DependencyProperty.Register( "CommandPrefix", typeof( string ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty ParameterPrefixProperty = DependencyProperty.Register( "ParameterPrefix", typeof( string ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty TypedParamsProperty = DependencyProperty.Register( "TypedParams", typeof( bool ), typeof( GenerateDialog ) );
		public static readonly DependencyProperty NotifyProperty = DependencyProperty.Register( "Notify", typeof( bool ), typeof( GenerateDialog ) );

		public CodeDomProvider LanguageProvider
		{
			get { return (CodeDomProvider)GetValue( LanguageProviderProperty ); }
			set { SetValue( LanguageProviderProperty, value ); }
		}

		public string FileName
		{
			get { return (string)GetValue( FileNameProperty ); }
			set { SetValue( FileNameProperty, value ); }
		}

		public string Namespace
		{
			get { return (string)GetValue( NamespaceProperty ); }
			set { SetValue( NamespaceProperty, value ); }
		}

		public string SolutionPrefix
		{
			get { return (string)GetValue( SolutionPrefixProperty ); }
			set { SetValue( SolutionPrefixProperty, value ); }
		}

		public string ProjectPrefix
		{
			get { return (string)GetValue( ProjectPrefixProperty ); }
			set { SetValue( ProjectPrefixProperty, value ); }
		}

		public string EntityPrefix
		{
			get { return (string)GetValue( EntityPrefixProperty ); }
			set { SetValue( EntityPrefixProperty, value ); }
		}

		public string CommandPrefix
		{
			get { return (string)GetValue( CommandPrefixProperty ); }
			set { SetValue( CommandPrefixProperty, value ); }
		}

		public string ParameterPrefix
		{
			get { return (string)GetValue( ParameterPrefixProperty ); }
			set { SetValue( ParameterPrefixProperty, value ); }
		}

		public bool TypedParams
		{
			get { return (bool)GetValue( TypedParamsProperty ); }
			set { SetValue( TypedParamsProperty, value ); }
		}

		public bool Notify
		{
			get { return (bool)GetValue( NotifyProperty ); }
			set { SetValue( NotifyProperty, value ); }
		}

		/// <summary>
		/// Static, so the list is built once and shared by every GenerateDialog instance.
		/// </summary>
		private static List<CodeDomProvider> m_Providers;
		public List<CodeDomProvider> Providers
		{
			get { return m_Providers; }
		}

		private string m_InitialDirectory = Environment.GetFolderPath( Environment.SpecialFolder.Personal );

		public GenerateDialog()
		{
			InitializeComponent();
			// Adds the window to its name scope as "Window" so bindings in the XAML can reach
			// these properties by element name.
			RegisterName( "Window", this );

			this.Namespace = "ObnoLia";
			this.SolutionPrefix = string.Empty;
			this.ProjectPrefix = string.Empty;
			this.EntityPrefix = string.Empty;
			this.CommandPrefix = string.Empty;
			this.ParameterPrefix = "p_";
			this.TypedParams = false;
			this.Notify = false;

			if( m_Providers == null )
			{
				// Each CompilerInfo describes a configured language, and entries whose
				// IsCodeDomProviderTypeValid is false are skipped, so CreateProvider is called
				// only on loadable types.
				CompilerInfo[] infos = CodeDomProvider.GetAllCompilerInfo();
				m_Providers = new List<CodeDomProvider>( infos.Length );
				foreach( CompilerInfo info in infos )
				{
					if( info.IsCodeDomProviderTypeValid )
					{
						CodeDomProvider provider = info.CreateProvider();
						m_Providers.Add( provider );
						if( LanguageProvider == null )
						{
							// Providers may report the extension with or without a leading dot, so
							// both forms are checked. Because of the null test above, the first C#
							// provider found is the one kept.
							if( provider.FileExtension == "cs" || provider.FileExtension == ".cs" )
								LanguageProvider = provider;
						}
					}
				}
			}
			// Falls back to the first listed provider when no C# provider was chosen, leaving
			// LanguageProvider null only if the list is empty.
			if( m_Providers.Count > 0 && LanguageProvider == null )
				LanguageProvider = m_Providers[0];

			// A dot is added only when the extension lacks one, so "cs" and ".cs" both give
			// "ObnoLia.g.cs".
			this.FileName = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ),
				@"ObnoLia.g" + ( LanguageProvider == null ? string.Empty : ( LanguageProvider.FileExtension[0] == '.' ? string.Empty : "." ) + LanguageProvider.FileExtension ) );
		}

		#region Event Handlers
		/// <summary>
		/// Opens a save dialog seeded from the current FileName and stores the chosen path back
		/// into FileName.
		/// </summary>
		private void BrowseExecuted( object sender, ExecutedRoutedEventArgs e )
		{
			Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();
			if( LanguageProvider != null )
			{
				string ext = LanguageProvider.FileExtension;
				// The filter is built as "*." plus ext, so a leading dot is removed first: ".vb"
				// becomes "vb" and yields "*.vb".
				if( ext[0] == '.' )
					ext = ext.Remove( 0, 1 );
				saveDialog.Filter = "Program Files (*." + ext + ")|*." + ext + "|All Files (*.*)|*.*";
			}
			saveDialog.DefaultExt = LanguageProvider == null ? string.Empty : LanguageProvider.FileExtension;
			// Path methods can throw on characters that are invalid in a path, so a bad FileName
			// just leaves the dialog's default in place.
			try { saveDialog.InitialDirectory = Path.GetDirectoryName( FileName ); }
			catch { }
			// GetDirectoryName gives null or empty for a bare file name or a root, and in that
			// case the Documents folder is used.
			if( string.IsNullOrEmpty( saveDialog.InitialDirectory ) )
				saveDialog.InitialDirectory = Environment.GetFolderPath( Environment.SpecialFolder.Personal );
			try { saveDialog.FileName = Path.GetFileName( FileName ); }
			catch { }
			if( string.IsNullOrEmpty( saveDialog.FileName ) )
			{
				saveDialog.FileName = "ObnoLia.g" + ( LanguageProvider == null ? string.Empty : ( LanguageProvider.FileExtension[0] == '.' ? string.Empty : "." ) + LanguageProvider.FileExtension );
			}
			bool? result = saveDialog.ShowDialog();
			// ShowDialog returns null or false when cancelled, and only an explicit true changes
			// FileName.
			if( result.HasValue && result.Value )
			{
				this.FileName = saveDialog.FileName;
				m_InitialDirectory = Path.GetDirectoryName( saveDialog.FileName );
			}
		}

		private void ApplyExecuted( object sender, ExecutedRoutedEventArgs e )
		{
			this.DialogResult = true;
		}

		private void CancelExecuted( object sender, ExecutedRoutedEventArgs e )
		{
			this.DialogResult = false;
		}

		private void ApplyCanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			// Apply stays disabled until a provider is chosen and both FileName and Namespace are
			// non-empty.
			e.CanExecute = this.LanguageProvider != null && !string.IsNullOrEmpty( this.FileName ) && !string.IsNullOrEmpty( this.Namespace );
		}

		/// <summary>
		/// Keeps the output extension in step with the chosen language. Path.ChangeExtension
		/// replaces only the text after the last dot and accepts the extension with or without its
		/// dot, so "ObnoLia.g.cs" becomes "ObnoLia.g.vb" for a provider reporting "vb".
		/// </summary>
		private void ProviderChanged( object sender, SelectionChangedEventArgs e )
		{
			if( this.LanguageProvider != null )
			{
				this.FileName = Path.ChangeExtension( this.FileName, this.LanguageProvider.FileExtension );
			}
		}
		#endregion
	}

	public partial class ConnectDatabase : Window
	{
		/// <summary>
		/// Compared with Node.DatabaseOptions.Oracle, and any other value is treated as SQL Server
		/// when building and testing the connection.
		/// </summary>
		public static readonly DependencyProperty DatabaseProperty = DependencyProperty.Register( "Database", typeof( int ), typeof( ConnectDatabase ) );
		public static readonly DependencyProperty ServerProperty = DependencyProperty.Register( "Server", typeof( string ), typeof( ConnectDatabase ) );
		public static readonly DependencyProperty UserProperty = DependencyProperty.Register( "User", typeof( string ), typeof( ConnectDatabase ) );
		/// <summary>
		/// Defaults to Windows authentication, so a new dialog builds an integrated-security SQL
		/// Server string.
		/// </summary>
		public static readonly DependencyProperty AuthenticationProperty = DependencyProperty.Register( "Authentication", typeof( int ), typeof( ConnectDatabase ), new PropertyMetadata( (int)Node.AuthenticationOptions.Windows ) );
		/// <summary>
		/// Starts true and is recomputed by UserPasswordChanged to say whether a user name and
		/// password are needed.
		/// </summary>
		public static readonly DependencyProperty UserPasswordProperty = DependencyProperty.Register( "UserPassword", typeof( bool ), typeof( ConnectDatabase ), new PropertyMetadata( true ) );

		public int Database
		{
			get { return (int)GetValue( DatabaseProperty ); }
			set { SetValue( DatabaseProperty, value ); }
		}

		public string Server
		{
			get { return (string)GetValue( ServerProperty ); }
			set { SetValue( ServerProperty, value ); }
		}

		public string User
		{
			get { return (string)GetValue( UserProperty ); }
			set { SetValue( UserProperty, value ); }
		}

		public int Authentication
		{
			get { return (int)GetValue( AuthenticationProperty ); }
			set { SetValue( AuthenticationProperty, value ); }
		}

		public bool UserPassword
		{
			get { return (bool)GetValue( UserPasswordProperty ); }
			set { SetValue( UserPasswordProperty, value ); }
		}

		/// <summary>
		/// Read directly from the PasswordBox because its Password property cannot be data-bound.
		/// </summary>
		public string Password { get { return this.PasswordBox.Password; } }

		public string ConnectionString
		{
			get
			{
				if( this.Database == (int)Node.DatabaseOptions.Oracle )
				{
					System.Data.OracleClient.OracleConnectionStringBuilder builder = new System.Data.OracleClient.OracleConnectionStringBuilder();
					builder.DataSource = this.Server;
					builder.UserID = this.User;
					builder.Password = this.Password;
					// Both branches enable pooling with a maximum pool size of 1.
					builder.Pooling = true;
					builder.MaxPoolSize = 1;
					return builder.ToString();
				}
				else
				{
					System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
					builder.DataSource = this.Server;
					// The assignment sets IntegratedSecurity and its result is tested, so
					// credentials are added only when the mode is not Windows authentication.
					if( !( builder.IntegratedSecurity = ( this.Authentication == (int)Node.AuthenticationOptions.Windows ) ) )
					{
						builder.UserID = this.User;
						builder.Password = this.Password;
					}
					builder.Pooling = true;
					builder.MaxPoolSize = 1;
					return builder.ToString();
				}
			}
		}

		public ConnectDatabase()
		{
			InitializeComponent();
			RegisterName( "Window", this );
		}

		#region Event Handlers
		/// <summary>
		/// Validates the settings by opening and closing a real connection, and DialogResult is set
		/// to true only after Open succeeds.
		/// </summary>
		private void ApplyExecuted( object sender, ExecutedRoutedEventArgs e )
		{
			try
			{
				if( this.Database == (int)Node.DatabaseOptions.Oracle )
				{
					System.Data.OracleClient.OracleConnection conn = new System.Data.OracleClient.OracleConnection( this.ConnectionString );
					conn.Open();
					conn.Close();
				}
				else
				{
					System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection( this.ConnectionString );
					conn.Open();
					conn.Close();
				}
				this.DialogResult = true;
			}
			catch( Exception x )
			{
				// Any failure, such as a bad server or login, is shown with the exception source
				// as the caption. The dialog stays open so the user can correct it.
				MessageBox.Show( this, x.Message, x.Source, MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}

		private void CancelExecuted( object sender, ExecutedRoutedEventArgs e )
		{
			this.DialogResult = false;
		}

		private void ApplyCanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			// Only a server name is required, and credentials are not checked until Apply opens a
			// connection.
			e.CanExecute = !string.IsNullOrEmpty( this.Server );
		}

		private void UserPasswordChanged( object sender, SelectionChangedEventArgs args )
		{
			// Credentials are needed for Oracle, which always sends a user and password, and for
			// SQL Server authentication. Windows authentication on SQL Server needs none.
			UserPassword = ( Database == (int)Node.DatabaseOptions.Oracle || Authentication == (int)Node.AuthenticationOptions.SQLServer );
		}
		#endregion
	}
}
