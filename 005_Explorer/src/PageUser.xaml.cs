/*
 * Edits one user object taken from a tree Node, following the same load, apply and cancel flow as
 * the other metadata pages, with "user" as the id parameter and no url. Load fills privileges and
 * flags from the node, builds a blank row for an unsaved user or starts Select, and fetches the
 * role list on a thread pool thread through a service channel. Search opens a native directory
 * picker, converts the returned path to an account name and writes it into the row. The handlers
 * call InvalidateRequerySuggested after async work so command state stays current.
 */
namespace Explorer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Globalization;
    using ObnoLia;

    public partial class PageUser : Page, IContent
    {
        /// <summary>
        /// Flags for the form's editable state, recomputed in ApplyCanExecute. The audit and stat
        /// variants also need the node's log_access or stat_access flag.
        /// </summary>
        public static readonly DependencyProperty CanModifyProperty =
            DependencyProperty.Register("CanModify", typeof(Boolean), typeof(PageUser));
        public static readonly DependencyProperty CanModifyAuditProperty =
            DependencyProperty.Register("CanModifyAudit", typeof(Boolean), typeof(PageUser));
        public static readonly DependencyProperty CanModifyStatProperty =
            DependencyProperty.Register("CanModifyStat", typeof(Boolean), typeof(PageUser));

        public DataTable Table
        {
            get
            {
                return m_Table;
            }
            set
            {
                m_Table = value;
                // Rebinds the page to the first row of the default view, or to null when the table
                // is null or its view has no rows.
                this.DataContext = (value == null || value.DefaultView.Count <= 0) ? null : value.DefaultView[0].Row;
            }
        }

        public Boolean CanModify
        {
            get
            {
                return (Boolean)GetValue(CanModifyProperty);
            }
            set
            {
                SetValue(CanModifyProperty, value);
            }
        }

        public Boolean CanModifyAudit
        {
            get
            {
                return (Boolean)GetValue(CanModifyAuditProperty);
            }
            set
            {
                SetValue(CanModifyAuditProperty, value);
            }
        }

        public Boolean CanModifyStat
        {
            get
            {
                return (Boolean)GetValue(CanModifyStatProperty);
            }
            set
            {
                SetValue(CanModifyStatProperty, value);
            }
        }

        private bool m_Log = false;
        private bool m_Stat = false;
        /// <summary>
        /// Privilege letters from priv_str: 'W' allows edits and Search. It is empty until Load, so
        /// those commands stay disabled before a node arrives.
        /// </summary>
        private String m_Priv = String.Empty;
        private Node m_Node;
        private MetaRequest Select;
        private MetaRequest Update;
        private MetaRequest Insert;
        private DataTable m_Table;

        public PageUser()
        {
            InitializeComponent();
            Select = new MetaRequest(Meta.Connection, "metabase.user.info");
            Update = new MetaRequest(Meta.Connection, "metabase.user.update");
            Insert = new MetaRequest(Meta.Connection, "metabase.user.insert");
            this.RegisterName("Page", this);
            // Sharing the page as Owner lets the *ByOwner calls count, close and end all three
            // requests together. Data is set to the page too.
            Select.Owner = Update.Owner = Insert.Owner = Select.Data = Update.Data = Insert.Data = this;
            Select.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectCompleted);
            Update.ExecuteCompleted += new ExecuteCompletedEventHandler(UpdateCompleted);
            Insert.ExecuteCompleted += new ExecuteCompletedEventHandler(InsertCompleted);
        }

        public void Load(Node node)
        {
            // Ends any requests this page still owns before switching to another user.
            if (MetaRequest.CountByOwner(this) > 0)
            {
                MetaRequest.CloseByOwner(this);
                MetaRequest.EndExecuteByOwner(this);
            }
            // A null node changes nothing beyond cancelling the pending requests.
            if (node != null)
            {
                m_Node = node;
                Table = null;
                // Roles load in the background on every Load, independently of Select, so the list
                // may fill before or after the user row.
                GetRoles();
                Select["user"] = node.Row["id_object"];
                m_Priv = m_Node.Row["priv_str"].ToString();
                m_Log = m_Node.Row["log_access"].ToString() == "1";
                m_Stat = m_Node.Row["stat_access"].ToString() == "1";
                // An unsaved user (DBNull id) gets a blank local row instead of a Select. Insert
                // takes no parent here.
                if (m_Node.Row["id_object"] == DBNull.Value)
                {
                    if (Table == null)
                    {
                        DataTable table = new DataTable();
                        table.Columns.Add("ID_OBJECT", typeof(System.Object));
                        table.Columns.Add("NAME", typeof(System.String));
                        table.Columns.Add("NOTE", typeof(System.String));
                        table.Columns.Add("IS_AUDIT", typeof(System.String));
                        table.Columns.Add("IS_STAT", typeof(System.String));
                        table.Rows.Add();
                        // The row is accepted, so it is Unchanged. Apply and Cancel rely on its
                        // DBNull id to treat it as new.
                        table.AcceptChanges();
                        Table = table;
                    }
                }
                else
                {
                    Select.BeginExecuteReader();
                }
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Runs on a thread pool thread so the service call does not block the UI. Any exception is
        /// swallowed, which leaves the previous list in place.
        /// </summary>
        private void GetRoles()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    String[] result = null;
                    IDbService service = MetaRequest.DefaultClient.ChannelFactory.CreateChannel();
                    // The channel is aborted in finally rather than closed, so it is torn down
                    // whether or not GetRoles throws.
                    try
                    {
                        result = service.GetRoles();
                    }
                    finally
                    {
                        ((ICommunicationObject)service).Abort();
                    }
                    
                    // Names are sorted with the default string comparer. A null result skips
                    // sorting and clears the list below.
                    if (result != null)
                    {
                        Array.Sort(result);
                    }
                    
                    // ListRoles belongs to the UI thread, so the assignment is marshalled to its
                    // dispatcher. Invoke blocks this worker until the assignment runs.
                    ListRoles.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new SendOrPostCallback(
                            delegate(Object arg)
                            {
                                ListRoles.ItemsSource = result;
                            }
                        ),
                        null
                    );
                }
                catch
                {
                }
            });
        }

        private void SelectCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // Table is replaced even on failure. Only a successful read with a row is passed to
            // the node's Update.
            Table = Select.Table;
            if (!e.Cancelled && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
            {
                DataRow row = Select.Table.Rows[0];
                m_Node.Update(row);
            }
            CommandManager.InvalidateRequerySuggested();
        }

        private void UpdateCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // A successful update reloads the user so the form shows stored values. A failure
            // keeps the edits in place.
            if (!e.Cancelled && e.Error == null)
            {
                Select.BeginExecuteReader();
            }
            else
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void InsertCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // Select reloads the user by the id returned in Insert's "result". The node row's
            // id_object is not assigned here; SelectCompleted later passes the fetched row to the
            // node.
            if (!e.Cancelled && e.Error == null)
            {
                Select["user"] = Insert["result"];
                Select.BeginExecuteReader();
            }
            else
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (Table != null && Table.Rows.Count > 0)
            {
                DataRow row = Table.Rows[0];
                // Update is chosen when the row has an id and Insert otherwise. Both send name,
                // audit, stat and note.
                if (row["id_object"] != DBNull.Value)
                {
                    Update["user"] = row["id_object"];
                    Update["name"] = row["name"];
                    Update["audit"] = row["is_audit"];
                    Update["stat"] = row["is_stat"];
                    Update["note"] = row["note"];
                    Update.BeginExecuteNonQuery();
                }
                else
                {
                    Insert["name"] = row["name"];
                    Insert["audit"] = row["is_audit"];
                    Insert["stat"] = row["is_stat"];
                    Insert["note"] = row["note"];
                    Insert.BeginExecuteNonQuery();
                }
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Also recomputes CanModify and its variants. For example, with priv_str "RW",
            // stat_access "1", no pending request and a loaded row, CanModify and CanModifyStat
            // are true.
            CanModify =
                Table != null &&
                Table.Rows.Count > 0 &&
                MetaRequest.CountByOwner(this) == 0 &&
                !Select.IsCanceled &&
                Select.Error == null &&
                m_Priv.IndexOf('W') >= 0 &&
                m_Node != null;
            CanModifyAudit = CanModify && m_Log;
            CanModifyStat = CanModify && m_Stat;
            // Rows[0] is read only after CanModify has confirmed rows exist. Apply needs an edited
            // or unsaved row and a non-empty name.
            e.CanExecute =
                CanModify &&
                (Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value) &&
                Table.Rows[0]["name"] != null && Table.Rows[0]["name"].ToString().Length > 0;
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Aborts pending requests. Then it discards edits to a saved user, or removes an
            // unsaved node and returns focus to the tree's owner.
            MetaRequest.CloseByOwner(this);
            MetaRequest.EndExecuteByOwner(this);
            if (Table != null && Table.Rows.Count > 0)
            {
                if (Table.Rows[0]["id_object"] != DBNull.Value)
                {
                    Table.RejectChanges();
                    // Clearing DataContext first makes bindings re-read the rejected values.
                    // Reassigning the same row alone would not notify them.
                    this.DataContext = null;
                    this.DataContext = Table.DefaultView[0].Row;
                }
                else
                {
                    m_Node.Parent.RemoveChild(m_Node);
                    m_Node.Root.Owner.Focus();
                }
            }
            CommandManager.InvalidateRequerySuggested();
        }

        private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cancel is enabled while requests are pending, or when there is an edited row or an
            // unsaved user to discard.
            e.CanExecute = 
                MetaRequest.CountByOwner(this) > 0 ||
                (
                    Table != null &&
                    Table.Rows.Count > 0 &&
                    (
                        Table.Rows[0].RowState != DataRowState.Unchanged ||
                        Table.Rows[0]["id_object"] == DBNull.Value
                    )
                );
        }

        private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Refresh reloads the roles as well as the user row.
            GetRoles();
            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }

        private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh is disabled while requests run and for unsaved users, which have no id to
            // select.
            e.CanExecute =
                MetaRequest.CountByOwner(this) == 0 &&
                (
                    Table == null || 
                    Table.Rows.Count == 0 ||
                    Table.Rows[0]["id_object"] != DBNull.Value
                );
        }

        private void SearchExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Only runs with a loaded row, because the chosen name is written into Rows[0].
            if (Table != null && Table.Rows.Count > 0)
            {
                try
                {
                    // The picker is parented to the main window's handle. Its returned pointer is
                    // read as a UTF-16 string.
                    IntPtr ptr = ADPicker(new HandleRef(Application.Current.MainWindow, new WindowInteropHelper(Application.Current.MainWindow).Handle));
                    String sid = Marshal.PtrToStringUni(ptr);
                    String name = GetName(sid);
                    if (!String.IsNullOrEmpty(name))
                    {
                        // Writing the name marks the row as modified, which enables Apply and
                        // Cancel. The rebind makes the form show it.
                        Table.Rows[0]["name"] = name;
                        this.DataContext = null;
                        this.DataContext = Table.DefaultView[0].Row;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including an account that cannot be translated, is shown with
                    // the exception's source as the caption.
                    MessageBox.Show(Application.Current.MainWindow, ex.Message, ex.Source);
                }
            }
        }

        private void SearchCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Needs 'W', a loaded row and no pending request. It does not check Select's error or
            // cancelled state, unlike ApplyCanExecute.
            e.CanExecute =
                MetaRequest.CountByOwner(this) == 0 &&
                Table != null &&
                Table.Rows.Count > 0 &&
                m_Priv.IndexOf('W') >= 0 &&
                m_Node != null;
        }

        /// <summary>
        /// Accepts two path forms and returns null for an empty path or any other prefix.
        /// </summary>
        private static String GetName(String sid)
        {
            if (String.IsNullOrEmpty(sid))
            {
                return null;
            }
            if (sid.StartsWith("WinNT://"))
            {
                return CanonicalizeWindowsLoginName(sid.Remove(0, 8));
            }
            else if (sid.StartsWith("LDAP://<SID="))
            {
                // After the 12-character prefix come 2n hex digits and a closing '>'. The total
                // length is 13+2n, so the array holds n bytes and the loop stops before the '>'.
                Byte[] bin = new Byte[(sid.Length - 13) / 2];
                for (Int32 i = 12, j = 0; i < sid.Length - 2; i += 2, j++)
                {
                    bin[j] = Convert.ToByte(sid.Substring(i, 2), 16);
                }
                SecurityIdentifier securityIdentifier = new SecurityIdentifier(bin, 0);
                // The binary SID is parsed and translated to a domain-qualified account name.
                // Translation throws if the SID cannot be mapped.
                NTAccount account = (NTAccount)securityIdentifier.Translate(typeof(NTAccount));
                return account.Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// For example "dom/name" becomes "DOM\name", with only the part before the last slash
        /// upper-cased. A name without a slash is passed through unchanged.
        /// </summary>
        private static String CanonicalizeWindowsLoginName(String name)
        {
            // make it so the server part is capitalized
            Int32 i = name.LastIndexOf('/');
            if (i != -1)
            {
                name = name.Substring(0, i).ToUpper(CultureInfo.InvariantCulture) + '\\' + name.Substring(i + 1);
            }
            // pass through security to ensure domain context matches
            return new NTAccount(name).Translate(typeof(SecurityIdentifier)).Translate(typeof(NTAccount)).Value;
        }

        /// <summary>
        /// Native picker imported by the exact entry point name given, with stdcall and the parent
        /// window handle as its only argument.
        /// </summary>
        [DllImport("ADPicker.dll", EntryPoint = "?ADPicker@@YGPA_WPAUHWND__@@@Z", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr ADPicker(HandleRef parent);
    }
}
