/*
 * An editor page for one command node of a metadata tree. Load either starts an asynchronous
 * Select that fetches the command's stored record, or, for a node with no id yet, builds a one-row
 * local table of defaults. The Table setter makes that row the DataContext and rebuilds the cache
 * trigger list. Apply sends the row through Update or Insert, and their completion handlers re-run
 * Select so the row and the node are refreshed from storage. The CanExecute handlers enable
 * commands from the privilege letters R, W, X and P, from requests still pending for this page,
 * and from the row's state. Cache triggers live in the cache_triggers column as one newline-joined
 * string and are mirrored in m_Triggers.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Input;
using System.Collections.ObjectModel;
using ObnoLia;
using System.ComponentModel;

namespace Explorer
{
    public partial class PageCommand : Page, IContent
    {
        /// <summary>
        /// Holds the same collection instance as m_Triggers. Add, Update and Remove change its
        /// contents in place, while LoadTriggers replaces it.
        /// </summary>
        public static readonly DependencyProperty CacheTriggersProperty =
            DependencyProperty.Register("CacheTriggers", typeof(ObservableCollection<string>), typeof(PageCommand));
        /// <summary>
        /// These flags are recomputed as a side effect of the CanExecute handlers, not when the
        /// data changes.
        /// </summary>
        public static readonly DependencyProperty CanModifyProperty =
            DependencyProperty.Register("CanModify", typeof(bool), typeof(PageCommand));
        public static readonly DependencyProperty CanModifyAuditProperty =
            DependencyProperty.Register("CanModifyAudit", typeof(bool), typeof(PageCommand));
        public static readonly DependencyProperty CanModifyStatProperty =
            DependencyProperty.Register("CanModifyStat", typeof(bool), typeof(PageCommand));
        public static readonly DependencyProperty CanModifyCacheProperty =
            DependencyProperty.Register("CanModifyCache", typeof(bool), typeof(PageCommand));

        /// <summary>
        /// Each flag is true only when the node row's log_access, stat_access or cache_access
        /// column reads "1". They gate audit, statistics and cache editing.
        /// </summary>
        private bool m_Log, m_Stat, m_Cache;
        private Node m_Node;
        /// <summary>
        /// Select reads the command record and Update and Insert write it. All three are owned by
        /// this page.
        /// </summary>
        private MetaRequest Select, Update, Insert;
        private PageACL PageACL;
        private PageTest PageTest;
        public DataTable Table
        {
            get
            {
                return m_Table;
            }
            set
            {
                m_Table = value;
                // The DataContext is the first row of the default view, or null when there is no
                // table or the view is empty. LoadTriggers relies on it being set first.
                DataContext = value != null && value.DefaultView.Count > 0 ? value.DefaultView[0].Row : null;
                LoadTriggers();
            }
        }
        private void LoadTriggers()
        {
            m_Triggers = new ObservableCollection<string>();
            if (DataContext != null)
            {
                // A DBNull column turns into an empty string. After sorting, empty pieces are
                // dropped. For example, "b\n\na" sorts to "", "a", "b" and yields a, b.
                string[] t = m_Table.Rows[0]["cache_triggers"].ToString().Split('\n');
                Array.Sort(t);
                for (int i = 0; i < t.Length; i++)
                {
                    if (t[i].Length > 0)
                        m_Triggers.Add(t[i]);
                }
            }
            // A fresh collection is assigned even when it is empty, so the list never shows
            // triggers from a previous node.
            CacheTriggers = m_Triggers;
            if (m_Triggers.Count > 0)
            {
                // The first trigger is selected and copied into the text box.
                ListTriggers.SelectedIndex = 0;
                Trigger.Text = m_Triggers[0];
            }
        }
        /// <summary>
        /// Joins m_Triggers back into cache_triggers with '\n'. An empty result stores DBNull.
        /// </summary>
        private void UpdateTriggers()
        {
            if (Table != null && Table.Rows.Count > 0)
            {
                StringBuilder t = new StringBuilder();
                for (int i = 0; i < m_Triggers.Count; i++)
                {
                    // The loop stops at the first trigger that would bring the length to 20000 or
                    // more, and later triggers are not written. For example, 19990 characters plus
                    // a 10-character trigger reaches 20000 and ends the loop. The separator is not
                    // counted in the check.
                    if (t.Length + m_Triggers[i].Length >= 20000)
                        break;
                    if (t.Length > 0)
                        t.Append('\n');
                    t.Append(m_Triggers[i]);
                }
                Table.DefaultView[0]["cache_triggers"] = t.Length > 0 ? t.ToString() : (object)DBNull.Value;
            }
        }
        public ObservableCollection<string> CacheTriggers
        {
            get
            {
                return (ObservableCollection<string>)GetValue(CacheTriggersProperty);
            }
            set
            {
                SetValue(CacheTriggersProperty, value);
            }
        }
        public bool CanModify
        {
            get
            {
                return (bool)GetValue(CanModifyProperty);
            }
            set
            {
                SetValue(CanModifyProperty, value);
            }
        }
        public bool CanModifyAudit
        {
            get
            {
                return (bool)GetValue(CanModifyAuditProperty);
            }
            set
            {
                SetValue(CanModifyAuditProperty, value);
            }
        }
        public bool CanModifyStat
        {
            get
            {
                return (bool)GetValue(CanModifyStatProperty);
            }
            set
            {
                SetValue(CanModifyStatProperty, value);
            }
        }
        public bool CanModifyCache
        {
            get
            {
                return (bool)GetValue(CanModifyCacheProperty);
            }
            set
            {
                SetValue(CanModifyCacheProperty, value);
            }
        }

        /// <summary>
        /// Holds the node's priv_str privilege letters. While it is empty, every letter test fails.
        /// </summary>
        private string m_Priv = String.Empty;
        private DataTable m_Table;
        private ObservableCollection<string> m_Triggers;
        public PageCommand()
        {
            InitializeComponent();

            Select = new MetaRequest(Meta.Connection, "metabase.command.info");
            Update = new MetaRequest(Meta.Connection, "metabase.command.update");
            Insert = new MetaRequest(Meta.Connection, "metabase.command.insert");
            this.RegisterName("Page", this);
            // The chained assignment sets Owner and Data to this page on all three requests. That
            // lets CountByOwner, CloseByOwner and EndExecuteByOwner act on them together.
            Select.Owner = Update.Owner = Insert.Owner = Select.Data = Update.Data = Insert.Data = this;
            Select.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectCompleted);
            Update.ExecuteCompleted += new ExecuteCompletedEventHandler(UpdateCompleted);
            Insert.ExecuteCompleted += new ExecuteCompletedEventHandler(InsertCompleted);
            PageACL = new PageACL();
            PageTest = new PageTest();
            // Tooltips describing the formats expected in the mapping, reference and trigger
            // fields.
            LabelMapping.ToolTip = "String with key/value pairs that indicates which columns will be returned to client\n" +
                "For example: data = column1; second = 2; note = column3";
            LabelReference.ToolTip = "If set, indicates the command that will be used instead of the current command\n" +
                "For example: *.*.solution.project.entity.command";
            LabelTriggers.ToolTip = "Requests list in format: *.*.solution.project.entity.command";
            LabelTrigger.ToolTip = "Request in format: *.*.solution.project.entity.command";
        }
        public void Load(Node node)
        {
            // Requests still pending for the previously loaded node are closed and ended before
            // switching nodes.
            if (MetaRequest.CountByOwner(this) > 0)
            {
                MetaRequest.CloseByOwner(this);
                MetaRequest.EndExecuteByOwner(this);
            }
            // A null node only clears the child pages. m_Node and Table keep their previous
            // values.
            if (node == null)
            {
                PageTest.Load(null);
                PageACL.Load(null);
                return;
            }
            m_Node = node;
            // Clearing Table also clears the DataContext and the trigger list before new data
            // arrives.
            Table = null;
            Select["command"] = node.Row["id_object"];
            m_Priv = m_Node.Row["priv_str"].ToString();
            m_Log = m_Node.Row["log_access"].ToString() == "1";
            m_Stat = m_Node.Row["stat_access"].ToString() == "1";
            m_Cache = m_Node.Row["cache_access"].ToString() == "1";
            // A DBNull id marks a new command that has not been stored. Because Table was just set
            // to null, the default-table branch below always runs here.
            if (m_Node.Row["id_object"] == DBNull.Value)
            {
                Insert["parent"] = node.Parent.Row["id_object"];

                DataTable t = Table;
                if (t == null)
                {
                    t = new DataTable();
                    // Columns are added in upper case while the page indexes them in lower case.
                    // DataRow name lookup falls back to a case-insensitive match.
                    t.Columns.Add("ID_OBJECT", typeof(object));
                    t.Columns.Add("NAME", typeof(string));
                    t.Columns.Add("NOTE", typeof(string));
                    t.Columns.Add("IS_AUDIT", typeof(string));
                    t.Columns.Add("IS_STAT", typeof(string));
                    t.Columns.Add("URL", typeof(string));
                    t.Columns.Add("TEXT", typeof(string));
                    t.Columns.Add("TYPE", typeof(string));
                    t.Columns.Add("MAPPING", typeof(string));
                    t.Columns.Add("START_RECORD", typeof(int));
                    t.Columns.Add("MAX_RECORDS", typeof(int));
                    t.Columns.Add("CACHE", typeof(string));
                    t.Columns.Add("CACHE_IN_MEMORY", typeof(string));
                    t.Columns.Add("CACHE_LIFETIME", typeof(int));
                    t.Columns.Add("CACHE_MAX_RESULTS", typeof(int));
                    t.Columns.Add("CACHE_MAX_ROWS", typeof(int));
                    t.Columns.Add("CACHE_TRIGGERS", typeof(string));
                    DataRow row = t.NewRow();
                    row["type"] = "StoredProcedure";
                    // New commands default to StoredProcedure with zero record limits and cache
                    // settings, except cache_max_results, which is 1.
                    row["start_record"] = row["max_records"] = row["cache_lifetime"] = row["cache_max_rows"] = 0;
                    row["cache_max_results"] = 1;
                    t.Rows.Add(row);
                    // AcceptChanges marks the row Unchanged. Apply stays enabled anyway, because
                    // the CanExecute checks also accept a row with a DBNull id.
                    t.AcceptChanges();
                    Table = t;
                }

                FrameACL.Content = null;
                FrameTest.Content = null;
                // The permission and test tabs are hidden because they need a stored id.
                TabPermission.Visibility = TabTest.Visibility = Visibility.Collapsed;
                TabControl.SelectedItem = TabProperties;
            }
            else
            {
                // For a stored command the asynchronous read starts here and its result arrives in
                // SelectCompleted.
                Select.BeginExecuteReader(true, false, null, true);
                PageTest.Load(node);
                PageACL.Load(node);
                FrameTest.Content = PageTest;
                FrameACL.Content = PageACL;
                // The test tab needs both R and X. The permission tab needs P.
                TabTest.Visibility = m_Priv.IndexOf('R') < 0 || m_Priv.IndexOf('X') < 0 ? Visibility.Collapsed : Visibility.Visible;
                TabPermission.Visibility = m_Priv.IndexOf('P') < 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            // The properties tab needs R.
            TabProperties.Visibility = m_Priv.IndexOf('R') < 0 ? Visibility.Collapsed : Visibility.Visible;
            // If no tab is selected or the selected tab is hidden, selection falls back to
            // Properties when it is visible and otherwise to Permission.
            if (TabControl.SelectedItem == null || ((UIElement)TabControl.SelectedItem).Visibility != Visibility.Visible)
            {
                if (TabProperties.Visibility == Visibility.Visible)
                    TabControl.SelectedItem = TabProperties;
                else
                    TabControl.SelectedItem = TabPermission;
            }
            // This forces WPF to re-run the CanExecute handlers, which also refresh the CanModify
            // flags.
            CommandManager.InvalidateRequerySuggested();
        }
        private void SelectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Table is assigned even on error or cancel. A null Select.Table then clears the
            // DataContext.
            Table = Select.Table;
            if (!e.Cancelled && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
            {
                DataRow r = Select.Table.Rows[0];
                // On success the node's row is refreshed from the fetched record.
                m_Node.Update(r);
                // An empty test frame, as after an insert, gets the test page loaded once.
                // Otherwise the page is refreshed only when the completion carries no user state.
                if (FrameTest.Content == null)
                {
                    PageTest.Load(m_Node);
                    FrameTest.Content = PageTest;
                }
                else if (e.UserState == null)
                    PageTest.Update();
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void UpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // After a successful update the record is read again, so the editor shows the stored
            // values.
            if (!e.Cancelled && e.Error == null)
                Select.BeginExecuteReader();
            else CommandManager.InvalidateRequerySuggested();
        }
        private void InsertCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Insert reports the new id in its "result" parameter. Without it nothing changes
            // except a requery.
            if (!e.Cancelled && e.Error == null && Insert["result"] != null && Insert["result"] != DBNull.Value)
            {
                // The new id goes to both the node row and the Select parameter, so the following
                // read and later updates target the stored command.
                m_Node.Row["id_object"] = Select["command"] = Insert["result"];
                Select.BeginExecuteReader();
                PageACL.Load(m_Node);
                FrameACL.Content = PageACL;
                // Both tabs are shown here without checking priv_str. The test frame is filled
                // later by SelectCompleted because it is still empty.
                TabTest.Visibility = TabPermission.Visibility = Visibility.Visible;
            }
            else CommandManager.InvalidateRequerySuggested();
        }
        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (Table == null || Table.Rows.Count <= 0)
                return;
            DataRow r = Table.Rows[0];
            // A stored id picks Update and a DBNull id picks Insert. The two parameter sets match
            // except that Update also carries the command id.
            if (r["id_object"] != DBNull.Value)
            {
                Update["command"] = r["id_object"];
                Update["name"] = r["name"];
                Update["audit"] = r["is_audit"];
                Update["stat"] = r["is_stat"];
                Update["note"] = r["note"];
                Update["url"] = r["url"];
                Update["type"] = r["type"];
                // Carriage returns are removed so the stored text keeps only '\n' line breaks.
                Update["text"] = r["text"].ToString().Replace("\r", String.Empty);
                Update["mapping"] = r["mapping"];
                Update["start_record"] = r["start_record"];
                Update["max_records"] = r["max_records"];
                Update["cached"] = r["cache"];
                Update["cache_in_memory"] = r["cache_in_memory"];
                Update["cache_lifetime"] = r["cache_lifetime"];
                Update["max_cached_results"] = r["cache_max_results"];
                Update["max_cached_rows"] = r["cache_max_rows"];
                Update["cache_triggers"] = r["cache_triggers"];
                Update.BeginExecuteNonQuery();
            }
            else
            {
                Insert["name"] = r["name"];
                Insert["audit"] = r["is_audit"];
                Insert["stat"] = r["is_stat"];
                Insert["note"] = r["note"];
                Insert["url"] = r["url"];
                Insert["type"] = r["type"];
                Insert["text"] = r["text"].ToString().Replace("\r", String.Empty);
                Insert["mapping"] = r["mapping"];
                Insert["start_record"] = r["start_record"];
                Insert["max_records"] = r["max_records"];
                Insert["cached"] = r["cache"];
                Insert["cache_in_memory"] = r["cache_in_memory"];
                Insert["cache_lifetime"] = r["cache_lifetime"];
                Insert["max_cached_results"] = r["cache_max_results"];
                Insert["max_cached_rows"] = r["cache_max_rows"];
                Insert["cache_triggers"] = r["cache_triggers"];
                Insert.BeginExecuteNonQuery();
            }
            CommandManager.InvalidateRequerySuggested();
            // The UI context is captured before queueing because the warning box has to be shown
            // on the UI thread.
            System.Threading.SynchronizationContext context = System.Threading.SynchronizationContext.Current;
            string url = r["url"].ToString();
            Root root = m_Node.Root;
            if (!String.IsNullOrEmpty(url))
                System.Threading.ThreadPool.QueueUserWorkItem((y) =>
                {
                    // A non-empty url is looked up under the tree root on a thread-pool thread. A
                    // null result posts a warning back to the captured context. The write itself
                    // is not blocked by this check.
                    if (Commands.GetNode(root, url, 5) == null)
                        context.Post(
                            (arg) => MessageBox.Show(Application.Current.MainWindow, "Command '" + url + "' not found.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation),
                            null);
                }); 
        }
        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // CanModify needs all of the following: a table with a row, no pending request for
            // this page, a Select that was neither canceled nor failed, W in the privileges, and a
            // loaded node.
            CanModify = Table != null && Table.Rows.Count > 0 && MetaRequest.CountByOwner(this) == 0 && !Select.IsCanceled && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
            CanModifyAudit = CanModify && m_Log;
            CanModifyStat = CanModify && m_Stat;
            CanModifyCache = CanModify && m_Cache;
            // Apply additionally needs an edited or unsaved row and a non-empty name.
            e.CanExecute = CanModify && 
                (Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value) &&
                Table.Rows[0]["name"] != null && Table.Rows[0]["name"].ToString().Length > 0;
        }
        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // All requests for this page are stopped first.
            MetaRequest.CloseByOwner(this);
            MetaRequest.EndExecuteByOwner(this);
            if (Table != null && Table.Rows.Count > 0)
            {
                if (Table.Rows[0]["id_object"] != DBNull.Value)
                {
                    // For a stored command, edits are rejected. The DataContext is reset through
                    // null so bindings re-read the reverted values, and the triggers are reloaded
                    // from the reverted column.
                    Table.RejectChanges();
                    DataContext = null;
                    DataContext = Table.DefaultView[0].Row;
                    LoadTriggers();
                }
                else
                {
                    // An unsaved new command is discarded by removing its node from the tree.
                    // Focus then returns to the tree's owner.
                    m_Node.Parent.RemoveChild(m_Node);
                    m_Node.Root.Owner.Focus();
                }
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cancel is enabled while any request is pending, or while the row has edits or is
            // still unsaved.
            e.CanExecute = 
                MetaRequest.CountByOwner(this) > 0 ||
                Table != null && Table.Rows.Count > 0 && 
                (Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value);
        }
        private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }
        private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh is disabled for an unsaved row because Select has no id to read.
            e.CanExecute = MetaRequest.CountByOwner(this) == 0 && (Table == null || Table.Rows.Count == 0 || Table.Rows[0]["id_object"] != DBNull.Value) ;
        }
        private void AddExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // If the text already exists in the list, that entry is only selected and nothing is
            // added.
            for (int i = 0; i < m_Triggers.Count; i++)
            {
                if (m_Triggers[i] == Trigger.Text)
                {
                    ListTriggers.SelectedIndex = i;
                    return;
                }
            }
            // A new trigger is appended, not sorted in. Sorting happens only in LoadTriggers.
            m_Triggers.Add(Trigger.Text);
            ListTriggers.SelectedIndex = m_Triggers.Count - 1;
            UpdateTriggers();
            CommandManager.InvalidateRequerySuggested();
        }
        private void AddCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool can = Table != null && Table.Rows.Count > 0 && MetaRequest.CountByOwner(this) == 0 && !Select.IsCanceled && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
            CanModifyCache = can && m_Cache;
            // Add is enabled when the text is non-empty and differs from the selected entry.
            e.CanExecute = CanModifyCache && ListTriggers != null &&
                Trigger.Text.Length > 0 && (ListTriggers.SelectedValue == null || !ListTriggers.SelectedValue.Equals(Trigger.Text));
        }
        private void UpdateExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // If the text already matches an entry, that entry is selected and no replacement
            // happens.
            for (int i = 0; i < m_Triggers.Count; i++)
            {
                if (m_Triggers[i] == Trigger.Text)
                {
                    ListTriggers.SelectedIndex = i;
                    return;
                }
            }
            // The selected entry is replaced in place, and the new list is written back to the
            // column.
            ListTriggers.SelectedValue = m_Triggers[ListTriggers.SelectedIndex] = Trigger.Text;
            UpdateTriggers();
            CommandManager.InvalidateRequerySuggested();
        }
        private void UpdateCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool can = Table != null && Table.Rows.Count > 0 && MetaRequest.CountByOwner(this) == 0 && !Select.IsCanceled && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
            CanModifyCache = can && m_Cache;
            // Update needs a selected entry and a non-empty text that differs from it.
            e.CanExecute = CanModifyCache && ListTriggers != null && ListTriggers.Items.Count > 0 && ListTriggers.SelectedValue != null &&
                ListTriggers.SelectedIndex >= 0 && Trigger.Text.Length > 0 && !ListTriggers.SelectedValue.Equals(Trigger.Text);
        }
        private void RemoveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The selected entry is removed and the column is rewritten. An empty list stores
            // DBNull.
            m_Triggers.RemoveAt(ListTriggers.SelectedIndex);
            UpdateTriggers();
            CommandManager.InvalidateRequerySuggested();
        }
        private void RemoveCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool can = Table != null && Table.Rows.Count > 0 && MetaRequest.CountByOwner(this) == 0 && !Select.IsCanceled && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
            CanModifyCache = can && m_Cache;
            e.CanExecute = CanModifyCache && ListTriggers != null && ListTriggers.SelectedIndex >= 0;
        }
        private void TriggerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected entry is copied into the text box. With no selection the box is
            // cleared.
            Trigger.Text = ListTriggers.SelectedIndex >= 0 ? m_Triggers[ListTriggers.SelectedIndex] : String.Empty;
        }
        private void MappingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Table != null && Table.Rows.Count > 0 && MetaRequest.CountByOwner(this) == 0 && 
                !Select.IsCanceled && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
        }
        private void MappingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Node n = m_Node;
            // The path stays empty unless the row is stored and unedited.
            string uri = String.Empty;
            if (Table != null && Table.Rows.Count > 0 && Table.Rows[0].RowState == DataRowState.Unchanged && Table.Rows[0]["id_object"] != DBNull.Value)
                while (n != null && n.Parent != null && n.Row != null && n.Parent.Row != null)
                {
                    // Names are prepended while the parent also has a row. For example, with rows
                    // x, y, z leading down to this node and x's parent having no row, the path
                    // becomes "y.z".
                    uri = n.Row["name"].ToString() + (uri.Length > 0 ? '.' + uri : String.Empty);
                    n = n.Parent;
                }
            MappingDialog dialog = new MappingDialog(Table.DefaultView[0]["mapping"].ToString(), uri);
            dialog.Owner = Application.Current.MainWindow;
            if (dialog.ShowDialog() == true)
            {
                // The dialog's mapping is written to the row. The DataContext is reset through
                // null so the bound fields show it.
                Table.Rows[0]["mapping"] = dialog.GetMapping();
                DataContext = null;
                DataContext = Table.DefaultView[0].Row; 
            }
        }
    }
}
