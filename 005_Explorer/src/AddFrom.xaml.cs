/*
 * A dialog that lets the user pick a command from a database's metadata, an assembly or a web
 * service and add it, with its parameters, under a Node. The static fields keep the source
 * settings between openings, so a later dialog reuses the last connection, file or service.
 * Refresh opens Connect when the current type has no source yet; otherwise it rebuilds the tree by
 * binding a new ProcNode to the window. Apply checks the parameter names and marks the command as
 * added. It then runs AddCommand on a thread-pool thread, which writes the command and parameter
 * rows and removes the mark if no id comes back.
 */
namespace Explorer
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Win32;
    using ObnoLia;

    public partial class AddFrom : Window
    {
        #region Private Field

        /// <summary>
        /// Target node: AddCommand uses its Id as the parent of the new command and its Root.Owner
        /// as the owner of every request.
        /// </summary>
        private Node m_Node;

        /// <summary>
        /// These static fields are shared by every instance and outlive each dialog; each
        /// constructor overwrites m_Type.
        /// </summary>
        private static int m_Type = 0;
        private static int m_Database = 0;
        private static int m_Authentication = 0;
        private static string m_Server = string.Empty;
        private static string m_User = string.Empty;
        private static string m_Password = string.Empty;
        private static string m_ConnectionString = string.Empty;
        private static string m_FileName;
        private static string m_Wsdl;
        internal static string m_Proxy;
        /// <summary>
        /// Keys of commands already added or being added, formed as node Id, underscore, command
        /// name; for example node 5 and command GetUser give "5_GetUser". It is locked on every
        /// access because AddCommand removes keys from a pool thread.
        /// </summary>
        private static Dictionary<string, bool> m_ExistsCommand = new Dictionary<string, bool>();

        #endregion

        #region Public Property

        public Node Node
        {
            get { return m_Node; }
            set { m_Node = value; }
        }

        public static string ConnectionString
        {
            get { return m_ConnectionString; }
        }

        public static int Database
        {
            get { return m_Database; }
        }

        public static string FileName
        {
            get { return m_FileName; }
        }

        public static string Wsdl
        {
            get { return m_Wsdl; }
        }

        public static int Type
        {
            get { return m_Type; }
        }

        #endregion

        #region Constructor & Destructor

        public AddFrom() : this(0)
        {
        }

        /// <summary>
        /// Any type outside the three handled cases keeps the title and tooltip from the XAML.
        /// </summary>
        public AddFrom(int type)
        {
            InitializeComponent();

            lock (m_ExistsCommand)
            {
                // Cleared for each new dialog, so marks left by an earlier dialog do not disable
                // Apply here.
                m_ExistsCommand.Clear();
            }

            this.CommandPanel.Visibility = Visibility.Collapsed;
            this.ListType.ItemsSource = Enum.GetNames(typeof(ObnoLia.DbType));

            m_Type = type;

            switch (type)
            {
                case AddFromType.Metadata:
                    this.Title = "Add Command from Database";
                    this.ConnectBtn.ToolTip = "Connect to Database";
                    break;

                case AddFromType.Dll:
                    this.Title = "Add Command from Assembly";
                    this.ConnectBtn.ToolTip = "Open Assembly";
                    break;

                case AddFromType.WebService:
                    this.Title = "Add Command from Service";
                    this.ConnectBtn.ToolTip = "Open Service";
                    this.ProxyCode.Visibility = Visibility.Visible;
                    break;
            }
        }

        #endregion

        #region Method

        private void OnLoaded(object sender, EventArgs e)
        {
            this.Refresh();
        }

        private void Refresh()
        {
            // If there is no source for the current type, the user is asked for one instead.
            // Connect rebuilds the tree itself only when the user confirms.
            if ((m_Type == AddFromType.Metadata && string.IsNullOrEmpty(m_ConnectionString)) ||
                (m_Type == AddFromType.Dll && string.IsNullOrEmpty(m_FileName)) ||
                (m_Type == AddFromType.WebService && string.IsNullOrEmpty(m_Wsdl)))
            {
                this.Connect();
                return;
            }

            this.SetTitle();

            // Replacing the DataContext makes the tree rebuild from a fresh ProcNode built over
            // this window.
            this.TreeProc.DataContext = new ProcNode(this);
        }

        private void SetTitle()
        {
            switch (m_Type)
            {
                case AddFromType.Metadata:
                    // The login is shown for Oracle or SQL Server authentication, and the Windows
                    // account otherwise. For example, Windows authentication against server db1
                    // gives "Add Command from SQL Server - [DOMAIN\name@db1]".
                    this.Title = string.Format("Add Command from {0} - [{1}@{2}]",
                        m_Database == DataBase.Oracle ? "Oracle" : "SQL Server",
                        (m_Database == DataBase.Oracle || m_Authentication == (int)Node.AuthenticationOptions.SQLServer) ? m_User : Environment.UserDomainName + '\\' + Environment.UserName,
                        m_Server
                        );
                    break;

                case AddFromType.Dll:
                    this.Title = string.Format("Add Command from Assembly - {0}",
                        m_FileName);
                    break;

                case AddFromType.WebService:
                    this.Title = string.Format("Add Command from Service - {0}",
                        m_Wsdl);
                    break;
            }
        }

        private void SourceExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Shows the proxy text read-only in a modal 640 by 480 window owned by this dialog.
            Window window = new Window();
            window.ShowInTaskbar = false;
            window.Title = "Proxy";
            window.Owner = this;
            
            TextBox text = new TextBox();
            text.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            text.Text = m_Proxy;
            text.IsReadOnly = true;

            window.Content = text;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Width = 640;
            window.Height = 480;
            window.ShowDialog();
        }

        private void SourceCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only in web-service mode and only when there is proxy text to show.
            e.CanExecute = m_Type == AddFromType.WebService && !string.IsNullOrEmpty(m_Proxy);
        }

        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The cast holds because ApplyCanExecute requires a ProcNode selection with non-null
            // Parameters.
            ProcNode commandNode = (ProcNode)this.TreeProc.SelectedItem;

            // All names are checked before anything is written or marked. An empty or repeated
            // name aborts with a message, and the comparison is case-sensitive, so "Id" and "id"
            // both pass.
            Dictionary<string, bool> used = new Dictionary<string, bool>();

            if (commandNode.Parameters != null)
            {
                string name;

                foreach (DataRowView view in commandNode.Parameters)
                {
                    name = view["name"].ToString();

                    if (string.IsNullOrEmpty(name))
                    {
                        MessageBox.Show(
                            this,
                            "Cannot add parameters without name.",
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    else if (used.ContainsKey(name))
                    {
                        MessageBox.Show(
                            this,
                            "Cannot add parameters with same name.",
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    used[name] = true;
                }
            }

            lock (AddFrom.m_ExistsCommand)
            {
                // The command is marked before queuing so Apply disables at once and a second
                // click cannot queue the same command twice.
                AddFrom.m_ExistsCommand[Convert.ToString(this.Node.Id) + '_' + commandNode.CommandName] = true;
            }

            // Forces CanExecute to be evaluated again so the button reflects the new mark now.
            CommandManager.InvalidateRequerySuggested();

            // The insert runs off the UI thread; this.Node is read when the work item runs, not
            // when it is queued.
            ThreadPool.QueueUserWorkItem((by) => AddFrom.AddCommand(this.Node, commandNode));
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProcNode commandNode = this.TreeProc == null ? null : this.TreeProc.SelectedItem as ProcNode;

            // Starting at true keeps Apply disabled when nothing is selected.
            bool exists = true;

            if (commandNode != null)
            {
                lock (AddFrom.m_ExistsCommand)
                {
                    exists = AddFrom.m_ExistsCommand.ContainsKey(Convert.ToString(this.Node.Id) + '_' + commandNode.CommandName);
                }
            }

            // Apply needs all of these: an unmarked command with a name, and a parameter view
            // backed by a table.
            e.CanExecute = !exists && commandNode != null && commandNode.IsCommand && !string.IsNullOrEmpty(commandNode.CommandName) && commandNode.Parameters != null && commandNode.Parameters.Table != null;
        }

        private void Connect()
        {
            if (m_Type == AddFromType.Metadata)
            {
                // The dialog is pre-filled with the last settings. Only OK replaces them, so
                // Cancel keeps the previous connection.
                ConnectDatabase connectDatabase = new ConnectDatabase();

                connectDatabase.Owner = this;

                connectDatabase.Database = m_Database;
                connectDatabase.Authentication = m_Authentication;
                connectDatabase.Server = m_Server;
                connectDatabase.User = m_User;
                connectDatabase.PasswordBox.Password = m_Password;

                if (connectDatabase.ShowDialog() ?? false)
                {
                    m_ConnectionString = connectDatabase.ConnectionString;

                    m_Database = connectDatabase.Database;
                    m_Authentication = connectDatabase.Authentication;
                    m_Server = connectDatabase.Server;
                    m_User = connectDatabase.User;
                    m_Password = connectDatabase.Password;

                    this.TreeProc.DataContext = new ProcNode(this);

                    this.SetTitle();
                }
            }
            else if (m_Type == AddFromType.Dll)
            {
                OpenFileDialog fileDlg = new OpenFileDialog();

                fileDlg.Filter = "Assemblies Files (*.dll;*.exe)|*.dll;*.exe|All Files (*.*)|*.*";
                fileDlg.DefaultExt = ".xml";
                // Browsing starts in the user's documents folder.
                fileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            
                if (fileDlg.ShowDialog() ?? false)
                {
                    m_FileName = fileDlg.FileName;

                    this.TreeProc.DataContext = new ProcNode(this);

                    this.SetTitle();
                }
            }
            else
            {
                ConnectService connectService = new ConnectService();

                connectService.Owner = this;

                if (!string.IsNullOrEmpty(m_Wsdl))
                {
                    connectService.Wsdl = new Uri(m_Wsdl);
                }

                // On cancel, m_Wsdl and the tree stay as they were.
                if (connectService.ShowDialog() ?? false)
                {
                    m_Wsdl = connectService.Wsdl.ToString();

                    this.TreeProc.DataContext = new ProcNode(this);

                    this.SetTitle();
                }

                this.SetTitle();
            }
        }

        private void ConnectExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.Connect();
        }

        private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.Refresh();
        }

        private void NodeChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The panel is visible only while the selected item is a command; the cast assumes
            // every tree item is a ProcNode.
            Visibility visibility = this.TreeProc.SelectedItem != null && ((ProcNode)this.TreeProc.SelectedItem).IsCommand ? Visibility.Visible : Visibility.Collapsed;

            if (this.CommandPanel.Visibility != visibility)
            {
                this.CommandPanel.Visibility = visibility;
            }
        }

        /// <summary>
        /// Runs on a pool thread. It inserts the command row as a stored procedure, reads the new
        /// id from "result", then inserts one row per parameter. Every parameter except the last
        /// goes through parRequest and the last through resRequest; with three parameters, the
        /// first two use parRequest and the third uses resRequest.
        /// </summary>
        private static void AddCommand(Node node, ProcNode commandNode)
        {
            MetaRequest insRequest = new MetaRequest(Meta.Connection, "metabase.command.insert");
            MetaRequest parRequest = new MetabaseRequest("metabase.parameter.insert");
            MetaRequest resRequest = new MetaRequest(Meta.Connection, "metabase.parameter.insert");

            // Meta's execute hooks use this Owner to switch its cursor while the requests run.
            insRequest.Owner = parRequest.Owner = resRequest.Owner = node.Root.Owner;

            insRequest["parent"] = node.Id;
            insRequest["name"] = commandNode.CommandName;
            insRequest["audit"] = null;
            insRequest["stat"] = null;
            insRequest["note"] = commandNode.CommandNote;
            insRequest["url"] = null;
            insRequest["type"] = System.Data.CommandType.StoredProcedure;
            // Carriage returns are stripped, so CRLF line ends are stored as LF.
            insRequest["text"] = commandNode.CommandText.Replace("\r", string.Empty);
            insRequest["mapping"] = null;
            insRequest["start_record"] = 0;
            insRequest["max_records"] = 0;
            insRequest["cached"] = null;
            insRequest["cache_in_memory"] = null;
            insRequest["cache_lifetime"] = 0;
            insRequest["max_cached_results"] = 1;
            insRequest["max_cached_rows"] = 0;
            insRequest["cache_triggers"] = null;

            insRequest.ExecuteNonQuery();

            object id = insRequest["result"];

            // A null or DBNull id means no command row came back; removing the mark lets Apply
            // enable again for a retry.
            if (id != null && !(Convert.IsDBNull(id)))
            {
                int count = commandNode.Parameters.Count;
                int index = 0;

                foreach (DataRowView view in commandNode.Parameters)
                {
                    MetaRequest request = ++index == count ? resRequest : parRequest;

                    request["parent"] = id;
                    // A blank name falls back to the server-side name.
                    request["name"] = view["name"].ToString().Trim() == string.Empty ? view["servername"] : view["name"];
                    request["note"] = view["note"];
                    request["audit"] = null;
                    // An empty value is stored as DBNull; any other value is stored with its
                    // carriage returns stripped.
                    request["default_value"] = view["value"].ToString().Length == 0 ? DBNull.Value : view["value"].ToString().Replace("\r", string.Empty) as object;
                    request["s_name"] = view["servername"];
                    request["type"] = view["type"];
                    request["direction"] = view["direction"];
                    request["size"] = 0;
                    request["scale"] = 0;
                    request["prec"] = 0;
                    // Behavior "System" maps to "Y", "Constant" to "N", and anything else to null.
                    request["sys_value"] = view["behavior"].ToString() == "System" ? "Y" : (view["behavior"].ToString() == "Constant" ? "N" : null);

                    request.ExecuteNonQuery();
                }
            }
            else
            {
                lock (AddFrom.m_ExistsCommand)
                {
                    AddFrom.m_ExistsCommand.Remove(Convert.ToString(node.Id) + '_' + commandNode.CommandName);
                }
            }

            // Runs after both success and failure.
            node.Items = null;

            // Requery is needed here because a removed mark must re-enable Apply.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion
    }
}
