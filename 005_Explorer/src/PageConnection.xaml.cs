/*
 * Edits one connection object taken from a tree Node. Load reads the node's privilege letters and
 * access flags, then either builds a blank one-row table for an unsaved node or starts an
 * asynchronous Select for its details. The single row of Table is the page's DataContext. Apply
 * sends Update or Insert depending on whether id_object is set, and a successful write re-runs
 * Select so the form shows stored values. Command availability depends on requests this page still
 * owns, the letters in m_Priv and the row's state. The handlers call InvalidateRequerySuggested
 * after async work so buttons refresh without user input.
 */
namespace Explorer
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using ObnoLia;

    public partial class PageConnection : Page, IContent
    {
        /// <summary>
        /// Flags for the form's editable state. ApplyCanExecute recomputes all three, and the audit
        /// and stat variants also need the node's log_access or stat_access flag.
        /// </summary>
        public static readonly DependencyProperty CanModifyProperty =
            DependencyProperty.Register("CanModify", typeof(Boolean), typeof(PageConnection));
        public static readonly DependencyProperty CanModifyAuditProperty =
            DependencyProperty.Register("CanModifyAudit", typeof(Boolean), typeof(PageConnection));
        public static readonly DependencyProperty CanModifyStatProperty =
            DependencyProperty.Register("CanModifyStat", typeof(Boolean), typeof(PageConnection));

        public DataTable Table
        {
            get
            {
                return m_Table;
            }
            set
            {
                m_Table = value;
                // Setting Table also rebinds the page, to the first row of the default view, or to
                // null when the table is null or its view has no rows.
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

        /// <summary>
        /// Copied in Load from the node's log_access and stat_access columns. They count as set
        /// only when the text is exactly "1".
        /// </summary>
        private bool m_Log = false;
        private bool m_Stat = false;
        /// <summary>
        /// Privilege letters from the node's priv_str: 'R' shows the properties tab, 'P' the
        /// permission tab, 'W' allows edits and 'X' allows Test. It is empty until Load, so every
        /// command that needs a letter stays disabled before then.
        /// </summary>
        private String m_Priv = String.Empty;
        private Node m_Node;
        private MetaRequest Select;
        private MetaRequest Update;
        private MetaRequest Insert;
        /// <summary>
        /// A permission page created once, reused across loads, and placed in FrameACL only for
        /// objects that already have an id.
        /// </summary>
        private PageACL PageACL;
        private DataTable m_Table;

        public PageConnection()
        {
            InitializeComponent();
            Select = new MetaRequest(Meta.Connection, "metabase.object.info");
            Update = new MetaRequest(Meta.Connection, "metabase.object.update");
            Insert = new MetaRequest(Meta.Connection, "metabase.object.insert");
            this.RegisterName("Page", this);
            // Every request gets the page as Owner, so CountByOwner, CloseByOwner and
            // EndExecuteByOwner can treat the three, plus any Test request, as one group. Data is
            // set to the page as well.
            Select.Owner = Update.Owner = Insert.Owner = Select.Data = Update.Data = Insert.Data = this;
            Select.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectCompleted);
            Update.ExecuteCompleted += new ExecuteCompletedEventHandler(UpdateCompleted);
            Insert.ExecuteCompleted += new ExecuteCompletedEventHandler(InsertCompleted);
            this.PageACL = new PageACL();
        }

        public void Load(Node node)
        {
            // Closes and ends any requests still owned by this page before switching nodes, so
            // none of them is left pending for the previous object.
            if (MetaRequest.CountByOwner(this) > 0)
            {
                MetaRequest.CloseByOwner(this);
                MetaRequest.EndExecuteByOwner(this);
            }
            if (node == null)
            {
                // A null node only clears the permission page. The current node, table and
                // privileges keep their previous values.
                PageACL.Load(null);
            }
            else
            {
                m_Node = node;
                // Clearing Table first also clears the DataContext, so the form is empty until the
                // new row is built or fetched.
                Table = null;
                Select["object"] = node.Row["id_object"];
                m_Priv = m_Node.Row["priv_str"].ToString();
                m_Log = m_Node.Row["log_access"].ToString() == "1";
                m_Stat = m_Node.Row["stat_access"].ToString() == "1";
                // A DBNull id marks an unsaved node. It gets a blank local row, and its parent's
                // id is stored for the later Insert instead of running a Select.
                if (m_Node.Row["id_object"] == DBNull.Value)
                {
                    Insert["parent"] = node.Parent.Row["id_object"];
                    if (Table == null)
                    {
                        DataTable table = new DataTable();
                        table.Columns.Add("ID_OBJECT", typeof(System.Object));
                        table.Columns.Add("NAME", typeof(System.String));
                        table.Columns.Add("NOTE", typeof(System.String));
                        table.Columns.Add("IS_AUDIT", typeof(System.String));
                        table.Columns.Add("IS_STAT", typeof(System.String));
                        table.Columns.Add("URL", typeof(System.String));
                        table.Rows.Add();
                        // The blank row is accepted, so its state is Unchanged. Apply and Cancel
                        // are then enabled for it by its DBNull id rather than by its row state.
                        table.AcceptChanges();
                        Table = table;
                    }
                    // A new object has no id to load permissions for, so the permission tab is
                    // hidden and the properties tab is shown.
                    FrameACL.Content = null;
                    TabPermission.Visibility = Visibility.Collapsed;
                    TabControl.SelectedItem = TabProperties;
                }
                else
                {
                    // The fetched row arrives later in SelectCompleted. Until then Table stays
                    // null.
                    Select.BeginExecuteReader();
                    PageACL.Load(node);
                    FrameACL.Content = PageACL;
                    TabPermission.Visibility = m_Priv.IndexOf('P') < 0 ? Visibility.Collapsed : Visibility.Visible;
                }
                TabProperties.Visibility = m_Priv.IndexOf('R') < 0 ? Visibility.Collapsed : Visibility.Visible;
                // If no tab is selected or the selected tab is now hidden, the properties tab is
                // chosen when visible and the permission tab otherwise.
                if (TabControl.SelectedItem == null || ((UIElement)TabControl.SelectedItem).Visibility != Visibility.Visible)
                {
                    if (TabProperties.Visibility == Visibility.Visible)
                    {
                        TabControl.SelectedItem = TabProperties;
                    }
                    else
                    {
                        TabControl.SelectedItem = TabPermission;
                    }
                }
                // Commands are re-queried here because their state depends on the new table and
                // privileges, not on user input.
                CommandManager.InvalidateRequerySuggested();
            }
        }


        private void SelectCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // Table is replaced even on failure or cancellation. Only a successful read with at
            // least one row is passed to the node's Update.
            Table = Select.Table;
            if (!e.Cancelled && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
            {
                DataRow row = Select.Table.Rows[0];
                m_Node.Update(row);
            }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// After a successful write, Select reloads the object so the form shows the stored values.
        /// On failure the edited row stays and only command state refreshes.
        /// </summary>
        private void UpdateCompleted(Object sender, AsyncCompletedEventArgs e)
        {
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
            // The new id comes back in Insert's "result" parameter. It is written to both the node
            // row and Select before reloading, which turns the node into an existing object and
            // enables its permission page. Without a result the row keeps its DBNull id and
            // remains a pending insert.
            if (!e.Cancelled && e.Error == null && Insert["result"] != null && Insert["result"] != DBNull.Value)
            {
                m_Node.Row["id_object"] = Select["object"] = Insert["result"];
                Select.BeginExecuteReader();
                PageACL.Load(m_Node);
                FrameACL.Content = PageACL;
                TabPermission.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Update is chosen when the row has an id and Insert otherwise. Insert's parent was
            // set in Load. Name, audit, stat, note and url go to both requests.
            if (Table != null && Table.Rows.Count > 0)
            {
                DataRow row = Table.Rows[0];
                if (row["id_object"] != DBNull.Value)
                {
                    Update["object"] = row["id_object"];
                    Update["name"] = row["name"];
                    Update["audit"] = row["is_audit"];
                    Update["stat"] = row["is_stat"];
                    Update["note"] = row["note"];
                    Update["url"] = row["url"];
                    Update.BeginExecuteNonQuery();
                }
                else
                {
                    Insert["name"] = row["name"];
                    Insert["audit"] = row["is_audit"];
                    Insert["stat"] = row["is_stat"];
                    Insert["note"] = row["note"];
                    Insert["url"] = row["url"];
                    Insert.BeginExecuteNonQuery();
                }
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Besides enabling Apply, this recomputes CanModify and its variants, so those
            // properties change only when the command is re-queried. For example, with priv_str
            // "RW", log_access "1", no pending request and a loaded row, CanModify and
            // CanModifyAudit are true.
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
            // Rows[0] is read only after CanModify has confirmed a non-empty table, since &&
            // short-circuits. Apply then also needs an edited or unsaved row and a non-empty name.
            e.CanExecute =
                CanModify &&
                (Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value) &&
                Table.Rows[0]["name"] != null && Table.Rows[0]["name"].ToString().Length > 0;
        }

        private void TestExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (Table != null && Table.Rows.Count > 0 && m_Node != null)
            {
                String name = String.Empty;
                // Walks up from the grandparent, prepending each ancestor's name, and stops at the
                // first ancestor whose parent is missing or has no row. With Root (no row) above
                // Z, A, B and parent C, the loop yields "A.B".
                for (Node parent = m_Node.Parent.Parent;
                    parent != null && parent.Row != null && parent.Parent != null && parent.Parent.Row != null;
                    parent = parent.Parent)
                {
                    name = parent.Row["name"].ToString() + (name.Length > 0 ? '.' + name : String.Empty);
                }
                DataRow row = Table.Rows[0];
                // The parent's name and the row's name are then put in front: parent "C", row "x"
                // and "A.B" give "C.x.A.B". With no qualifying ancestors the result is "C.x.",
                // ending in a dot.
                name = m_Node.Parent.Row["name"].ToString() + '.' + row["name"] + '.' + name;
                MetaRequest request = new MetaRequest(new MetaConnection(name));
                // The test request is owned by the page, so Cancel can end it and the other
                // commands stay disabled while it runs.
                request.Owner = request.Data = this;
                request.ExecuteCompleted += new ExecuteCompletedEventHandler(TestExecuteCompleted);
                request.BeginExecuteNonQuery();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void TestExecuteCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // Only success produces a message. This handler shows nothing for failure or
            // cancellation and just refreshes commands.
            if (!e.Cancelled && e.Error == null)
            {
                MessageBox.Show(Application.Current.MainWindow, "The test has been completed successfully.", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            CommandManager.InvalidateRequerySuggested();
        }

        private void TestCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Test needs 'X' and a saved row that is Unchanged, so the name tested is the one last
            // loaded, not an unsaved edit.
            e.CanExecute = 
                MetaRequest.CountByOwner(this) == 0 &&
                m_Node != null &&
                m_Priv.IndexOf('X') >= 0 &&
                Table != null && Table.Rows.Count > 0 &&
                Table.Rows[0]["id_object"] != DBNull.Value &&
                Table.Rows[0].RowState == DataRowState.Unchanged;
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Pending requests are aborted first. Then edits to a saved object are discarded, or
            // an unsaved node is removed from the tree and focus returns to the tree's owner.
            MetaRequest.CloseByOwner(this);
            MetaRequest.EndExecuteByOwner(this);
            if (Table != null && Table.Rows.Count > 0)
            {
                if (Table.Rows[0]["id_object"] != DBNull.Value)
                {
                    Table.RejectChanges();
                    // DataContext is cleared before being reassigned so bindings re-read the
                    // restored values. Assigning the same row again would not notify them.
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
            // Cancel is available while any request is pending, or when there is something to
            // discard: an edited row or an unsaved object.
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
            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }

        private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh is disabled while requests are pending and for unsaved objects, which have
            // no id to select. With no table or no rows it is allowed.
            e.CanExecute =
                MetaRequest.CountByOwner(this) == 0 &&
                (
                    Table == null ||
                    Table.Rows.Count == 0 ||
                    Table.Rows[0]["id_object"] != DBNull.Value
                );
        }
    }
}
