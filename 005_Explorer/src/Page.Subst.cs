/*
 * Two WPF editor pages, one for a metabase object and one for a metabase parameter, plus a field
 * bag for an XML export. Each page owns three requests (info, update and insert) that it creates
 * once and reuses for every node Load gives it. Load cancels the page's running requests and reads
 * the privilege letters and flags from the node row. For a saved node it fetches the record
 * asynchronously; for an unsaved one it builds a one-row blank table. Apply sends either the
 * update or the insert, chosen by whether id_object is DBNull. Every completion that succeeds
 * leads back to the info request, which refreshes both the form and the tree node, and the
 * CanExecute handlers decide what the user may do from the row state, the 'W' letter and whether
 * any request of the page is still running.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using ObnoLia;
namespace Explorer
{
    public partial class PageSubst : System.Windows.Controls.Page, IContent
    {
        /// <summary>
        /// These are dependency properties so the markup can bind editor states to them.
        /// ApplyCanExecute recomputes all three on every command query, and the Audit and Stat
        /// variants also need the node's log_access or stat_access flag.
        /// </summary>
        public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register("CanModify", typeof(bool), typeof(PageSubst));
        public static readonly DependencyProperty CanModifyAuditProperty = DependencyProperty.Register("CanModifyAudit", typeof(bool), typeof(PageSubst));
        public static readonly DependencyProperty CanModifyStatProperty = DependencyProperty.Register("CanModifyStat", typeof(bool), typeof(PageSubst));
        /// <summary>
        /// Load sets this to true only when log_access reads "1". Any other value, including
        /// DBNull, whose ToString is empty, leaves it false.
        /// </summary>
        private bool m_Log;
        private bool m_Stat;
        private Node m_Node;
        /// <summary>
        /// All three requests have this page as Owner, so CountByOwner, CloseByOwner and
        /// EndExecuteByOwner treat them as one group. The "object" parameter of Select holds the id
        /// currently shown.
        /// </summary>
        private MetaRequest Select;
        private MetaRequest Update;
        private MetaRequest Insert;
        private PageACL PageACL;
        /// <summary>
        /// Assigning Table is how the form is rebound. The setter sets DataContext to the first row
        /// of the default view, or to null when the table is null or the view is empty.
        /// </summary>
        public System.Data.DataTable Table
        {
            get
            {
                return m_Table;
            }
            set
            {
                m_Table = value;
                DataContext = value == null || value.DefaultView.Count <= 0 ? null : value.DefaultView[0].Row;
            }
        }
        private System.Data.DataTable m_Table;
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
        /// <summary>
        /// Holds the privilege letters copied from the node's priv_str. It starts empty, so a
        /// command query made before any Load finds no 'W' and denies editing.
        /// </summary>
        private string m_Priv = string.Empty;
        public PageSubst()
        {
            this.InitializeComponent();
            // The request texts are fixed per page. Load only changes the parameter values, so the
            // same request objects serve every node shown.
            Select = new MetaRequest(Meta.Connection,"metabase.object.info");
            Update = new MetaRequest(Meta.Connection,"metabase.object.update");
            Insert = new MetaRequest(Meta.Connection,"metabase.object.insert");
            // Registers the page under the name "Page" in its own name scope, so markup can reach
            // it by that name.
            this.RegisterName("Page", this);
            // The chained assignment sets Owner and Data of all three requests to this page in one
            // statement.
            Select.Owner = Update.Owner = Insert.Owner = Select.Data = Update.Data = Insert.Data = this;
            Select.ExecuteCompleted += SelectCompleted;
            Update.ExecuteCompleted += UpdateCompleted;
            Insert.ExecuteCompleted += InsertCompleted;
            this.PageACL = new PageACL();
        }
        public void Load(Node node)
        {
            // Requests still running for the previously shown node are closed and ended before any
            // parameter is changed for the new node.
            if (MetaRequest.CountByOwner(this) > 0)
            {
                MetaRequest.CloseByOwner(this);
                MetaRequest.EndExecuteByOwner(this);
            }
            // With a null node, only the ACL page is cleared. Table, m_Node and the privilege
            // fields keep their previous values.
            if (node == null)
            {
                this.PageACL.Load(null);
                return;
            }
            m_Node = node;
            // Clearing Table also nulls DataContext, so the form stays empty until SelectCompleted
            // delivers the new record.
            Table = null;
            Select["object"] = node.Row["id_object"];
            this.m_Priv = m_Node.Row["priv_str"].ToString();
            m_Log = m_Node.Row["log_access"].ToString() == "1";
            m_Stat = m_Node.Row["stat_access"].ToString() == "1";
            // A DBNull id marks a node that has not been saved yet. No query runs; the insert is
            // aimed at the parent's id and a blank row is built locally.
            if (m_Node.Row["id_object"] == DBNull.Value)
            {
                Insert["parent"] = node.Parent.Row["id_object"];
                if (Table == null)
                {
                    System.Data.DataTable table = new System.Data.DataTable();
                    table.Columns.Add("ID_OBJECT", typeof(object));
                    table.Columns.Add("NAME", typeof(string));
                    table.Columns.Add("NOTE", typeof(string));
                    table.Columns.Add("IS_AUDIT", typeof(string));
                    table.Columns.Add("IS_STAT", typeof(string));
                    table.Columns.Add("URL", typeof(string));
                    // AcceptChanges leaves the blank row Unchanged. Apply and Cancel are then
                    // enabled by the DBNull id test rather than by RowState, even before the user
                    // types anything.
                    table.Rows.Add();
                    table.AcceptChanges();
                    Table = table;
                }
                // A new object has no id to hold ACLs yet, so the permission tab is hidden and the
                // properties tab is brought forward.
                FrameACL.Content = null;
                TabPermission.Visibility = Visibility.Collapsed;
                TabControl.SelectedItem = TabProperties;
            }
            else
            {
                // For a saved node the fetch runs asynchronously and SelectCompleted fills Table
                // later. The permission tab is shown only if priv_str contains 'P'.
                Select.BeginExecuteReader();
                PageACL.Load(node);
                FrameACL.Content = PageACL;
                TabPermission.Visibility = m_Priv.IndexOf('P') < 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            // The properties tab needs 'R'. If no tab is selected or the selected one is now
            // hidden, the page falls back to Properties, otherwise to Permission. A saved node
            // whose priv_str is "W" hides both tabs, and Permission is selected anyway.
            TabProperties.Visibility = m_Priv.IndexOf('R') < 0 ? Visibility.Collapsed : Visibility.Visible;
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
            // Makes WPF query every CanExecute handler again, because they read state that Load
            // has just replaced.
            CommandManager.InvalidateRequerySuggested();
        }
        private void SelectCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Table is taken even after an error or a cancel, so the form shows whatever
            // Select.Table holds, possibly nothing. The tree node is refreshed from the first row
            // only on a clean result with at least one row.
            Table = Select.Table;
            if (e.Cancelled == false && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
            {
                System.Data.DataRow row = Select.Table.Rows[0];
                this.m_Node.Update(row);
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void UpdateCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // After a successful update the record is fetched again. SelectCompleted then performs
            // the command requery, so this branch returns early. On failure the edited row stays
            // modified, which leaves Apply and Cancel available.
            if (e.Cancelled == false && e.Error == null)
            {
                Select.BeginExecuteReader();   
                return;
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void InsertCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The insert's "result" parameter carries the new id. Writing it into the node row and
            // into Select turns the node into a saved one, and later loads take the fetch branch.
            // The permission tab is shown here without checking 'P'. A failure or an empty result
            // leaves the row unsaved with a DBNull id.
            if (e.Cancelled == false && e.Error == null && Insert["result"] != null && Insert["result"] != DBNull.Value)
            {
                m_Node.Row["id_object"] = Select["object"] = Insert["result"];
                Select.BeginExecuteReader();
                this.PageACL.Load(this.m_Node);
                FrameACL.Content = PageACL;
                TabPermission.Visibility = Visibility.Visible;
                return;
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Apply works on the first row only. A saved row sends every field plus its id to the
            // update. A new row sends the fields without an id to the insert, whose "parent" was
            // set in Load.
            if (this.Table == null || Table.Rows.Count <= 0)
                return;
            System.Data.DataRow row = Table.Rows[0];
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
            // Requery now so the handlers see the request that has just started.
            CommandManager.InvalidateRequerySuggested();
        }
        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // CanModify is updated as a side effect of this query. It needs a row, no running
            // request of this page, a last Select that was neither cancelled nor failed, a 'W' in
            // priv_str, and a node. Apply also needs an edited or new row and a non-empty name;
            // for example, a saved, unedited row named "x" gives false. Rows[0] is read only after
            // CanModify has already guaranteed a row.
            CanModify = Table != null && Table.Rows.Count > 0 && (MetaRequest.CountByOwner(this) == 0) && Select.IsCanceled == false && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
            CanModifyAudit = CanModify && m_Log;
            CanModifyStat = CanModify && m_Stat;
            e.CanExecute = CanModify && ((Table.Rows[0].RowState != System.Data.DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value) && (Table.Rows[0]["name"] != null && Table.Rows[0]["name"].ToString().Length > 0));
        }
        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Running requests are aborted first. A saved row then has its edits rejected, and
            // DataContext is cleared and set again so the bindings read the restored values. An
            // unsaved new node is removed from its parent in the tree, and focus moves to the
            // root's owner.
            MetaRequest.CloseByOwner(this);
            MetaRequest.EndExecuteByOwner(this);
            if (Table != null && Table.Rows.Count > 0)
            {
                if (Table.Rows[0]["id_object"] != DBNull.Value)
                {
                    Table.RejectChanges();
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
            // Cancel is available while any request of the page is running, or while the first row
            // is edited or has not been saved yet.
            e.CanExecute = (MetaRequest.CountByOwner(this) > 0) || (Table != null && Table.Rows.Count > 0 && (Table.Rows[0].RowState != System.Data.DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value));
        }
        private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The record is fetched again with the id already held in the "object" parameter.
            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }
        private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh needs an idle page and cannot run for an unsaved new row, because that row
            // has no id to fetch by. With no table or no rows it stays enabled.
            e.CanExecute = MetaRequest.CountByOwner(this) == 0 && (Table == null || Table.Rows.Count == 0 || Table.Rows[0]["id_object"] != DBNull.Value);
        }
    }
    public partial class PageParameter : System.Windows.Controls.Page, IContent
    {
        /// <summary>
        /// The scheme is the same as PageSubst but for a parameter object: there is no stat flag,
        /// and the id travels in a request parameter named "parameter".
        /// </summary>
        public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register("CanModify", typeof(bool), typeof(PageParameter));
        public static readonly DependencyProperty CanModifyAuditProperty = DependencyProperty.Register("CanModifyAudit", typeof(bool), typeof(PageParameter));
        /// <summary>
        /// Set in Load when log_access reads "1". It is combined with CanModify into
        /// CanModifyAudit.
        /// </summary>
        private bool m_Log;
        private Node m_Node;
        private MetaRequest Select;
        private MetaRequest Update;
        private MetaRequest Insert;
        private PageACL PageACL;
        public System.Data.DataTable Table
        {
            get
            {
                return m_Table;
            }
            set
            {
                m_Table = value;
                DataContext = value == null || value.DefaultView.Count <= 0 ? null : value.DefaultView[0].Row;
            }
        }
        private System.Data.DataTable m_Table;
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
        /// <summary>
        /// Privilege letters from priv_str: 'R' shows the properties tab, 'P' shows the permission
        /// tab, and 'W' allows Apply.
        /// </summary>
        private string m_Priv = string.Empty;
        public PageParameter()
        {
            this.InitializeComponent();
            Select = new MetaRequest(Meta.Connection,"metabase.parameter.info");
            Update = new MetaRequest(Meta.Connection,"metabase.parameter.update");
            Insert = new MetaRequest(Meta.Connection,"metabase.parameter.insert");
            this.RegisterName("Page", this);
            Select.Owner = Update.Owner = Insert.Owner = Select.Data = Update.Data = Insert.Data = this;
            Select.ExecuteCompleted += SelectCompleted;
            Update.ExecuteCompleted += UpdateCompleted;
            Insert.ExecuteCompleted += InsertCompleted;
            // The Type list is filled with the names of ObnoLia.DbType, and the ComboBox binds
            // SelectedItem to the string column [TYPE].
            ListType.ItemsSource = System.Enum.GetNames(typeof(ObnoLia.DbType));
            this.PageACL = new PageACL();
        }
        public void Load(Node node)
        {
            // Requests of this page that are still running from the previous node are closed and
            // ended before the new node's id is set.
            if (MetaRequest.CountByOwner(this) > 0)
            {
                MetaRequest.CloseByOwner(this);
                MetaRequest.EndExecuteByOwner(this);
            }
            if (node == null)
            {
                this.PageACL.Load(null);
                return;
            }
            m_Node = node;
            Table = null;
            Select["parameter"] = node.Row["id_object"];
            this.m_Priv = m_Node.Row["priv_str"].ToString();
            m_Log = m_Node.Row["log_access"].ToString() == "1";
            // An unsaved parameter, marked by a DBNull id, gets a local blank row and an insert
            // aimed at its parent's id instead of a fetch.
            if (m_Node.Row["id_object"] == DBNull.Value)
            {
                Insert["parent"] = node.Parent.Row["id_object"];
                if (Table == null)
                {
                    System.Data.DataTable table = new System.Data.DataTable();
                    table.Columns.Add("ID_OBJECT", typeof(object));
                    table.Columns.Add("NAME", typeof(string));
                    table.Columns.Add("NOTE", typeof(string));
                    table.Columns.Add("IS_AUDIT", typeof(string));
                    table.Columns.Add("URL", typeof(string));
                    table.Columns.Add("DEFAULT_VALUE", typeof(string));
                    table.Columns.Add("S_NAME", typeof(string));
                    table.Columns.Add("TYPE", typeof(string));
                    table.Columns.Add("DIRECTION", typeof(string));
                    table.Columns.Add("SYS_VALUE", typeof(string));
                    table.Columns.Add("P_SIZE", typeof(int));
                    table.Columns.Add("PREC", typeof(byte));
                    table.Columns.Add("SCALE", typeof(byte));
                    // The defaults are written before AcceptChanges, so a fresh parameter starts
                    // as String, Input, with zero size, precision and scale, and none of this
                    // counts as an edit.
                    System.Data.DataRow row = table.NewRow();
                    row["p_size"] = row["prec"] = row["scale"] = 0;
                    row["direction"] = "Input";
                    row["type"] = "String";
                    table.Rows.Add(row);
                    table.AcceptChanges();
                    Table = table;
                }
                FrameACL.Content = null;
                TabPermission.Visibility = Visibility.Collapsed;
                TabControl.SelectedItem = TabProperties;
            }
            else
            {
                Select.BeginExecuteReader();
                PageACL.Load(node);
                FrameACL.Content = PageACL;
                TabPermission.Visibility = m_Priv.IndexOf('P') < 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            TabProperties.Visibility = m_Priv.IndexOf('R') < 0 ? Visibility.Collapsed : Visibility.Visible;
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
            CommandManager.InvalidateRequerySuggested();
        }
        private void SelectCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Same as PageSubst: Table follows Select.Table on any outcome, and the tree node is
            // updated only from a clean, non-empty result.
            Table = Select.Table;
            if (e.Cancelled == false && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
            {
                System.Data.DataRow row = Select.Table.Rows[0];
                this.m_Node.Update(row);
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void UpdateCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // On success the fresh values are read back by running Select again, which also
            // refreshes the node and the commands.
            if (e.Cancelled == false && e.Error == null)
            {
                Select.BeginExecuteReader();
                return;
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void InsertCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The new id from "result" becomes both the node's id_object and Select's "parameter".
            // The saved parameter is then fetched and its ACL page loaded.
            if (e.Cancelled == false && e.Error == null && Insert["result"] != null && Insert["result"] != DBNull.Value)
            {
                m_Node.Row["id_object"] = Select["parameter"] = Insert["result"];
                Select.BeginExecuteReader();
                this.PageACL.Load(this.m_Node);
                FrameACL.Content = PageACL;
                TabPermission.Visibility = Visibility.Visible;
                return;
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (this.Table == null || Table.Rows.Count <= 0)
                return;
            System.Data.DataRow row = Table.Rows[0];
            if (row["id_object"] != DBNull.Value)
            {
                Update["parameter"] = row["id_object"];
                Update["name"] = row["name"];
                Update["audit"] = row["is_audit"];
                Update["note"] = row["note"];
                // An empty default value is sent as DBNull; a DBNull cell also ends up here, since
                // its text is empty. Otherwise carriage returns are removed, so "a\r\nb" is sent
                // as "a\nb".
                Update["default_value"] = row["default_value"].ToString().Length != 0 ? (object)row["default_value"].ToString().Replace("\r", string.Empty) : DBNull.Value;
                Update["s_name"] = row["s_name"];
                Update["type"] = row["type"];
                Update["direction"] = row["direction"];
                // The request parameter "size" is filled from the row column p_size.
                Update["size"] = row["p_size"];
                Update["scale"] = row["scale"];
                Update["prec"] = row["prec"];
                Update["sys_value"] = row["sys_value"];
                Update.BeginExecuteNonQuery();
            }
            else
            {
                // The insert carries the same fields as the update except the id. Its parent id
                // was stored in Load.
                Insert["name"] = row["name"];
                Insert["audit"] = row["is_audit"];
                Insert["note"] = row["note"];
                Insert["default_value"] = row["default_value"].ToString().Length != 0 ? (object)row["default_value"].ToString().Replace("\r", string.Empty) : DBNull.Value;
                Insert["s_name"] = row["s_name"];
                Insert["type"] = row["type"];
                Insert["direction"] = row["direction"];
                Insert["size"] = row["p_size"];
                Insert["scale"] = row["scale"];
                Insert["prec"] = row["prec"];
                Insert["sys_value"] = row["sys_value"];
                Insert.BeginExecuteNonQuery();
            }
            CommandManager.InvalidateRequerySuggested();
        }
        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // CanModify needs a row, no running request of this page, a last Select that was
            // neither cancelled nor failed, a 'W' and a node. Apply also needs an edited or
            // unsaved row with a non-empty name.
            CanModify = Table != null && Table.Rows.Count > 0 && (MetaRequest.CountByOwner(this) == 0) && Select.IsCanceled == false && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
            CanModifyAudit = CanModify && m_Log;
            e.CanExecute = CanModify && ((Table.Rows[0].RowState != System.Data.DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value) && (Table.Rows[0]["name"] != null && Table.Rows[0]["name"].ToString().Length > 0));
        }
        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Running requests are aborted. Then a saved row is reverted and rebound, while an
            // unsaved node is removed from the tree.
            MetaRequest.CloseByOwner(this);
            MetaRequest.EndExecuteByOwner(this);
            if (Table != null && Table.Rows.Count > 0)
            {
                if (Table.Rows[0]["id_object"] != DBNull.Value)
                {
                    Table.RejectChanges();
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
            // Enabled while a request is running, or while the row is edited or still unsaved.
            e.CanExecute = (MetaRequest.CountByOwner(this) > 0) || (Table != null && Table.Rows.Count > 0 && (Table.Rows[0].RowState != System.Data.DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value));
        }
        private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }
        private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh needs an idle page and a row that already has an id, or no row at all.
            e.CanExecute = (MetaRequest.CountByOwner(this) == 0) && (Table == null || Table.Rows.Count == 0 || Table.Rows[0]["id_object"] != DBNull.Value);
        }
    }
    /// <summary>
    /// Holds the state of an XML export in public fields: an owner element, the document with its
    /// data-source, role and ACL container elements, three requests, and three dictionaries keyed
    /// by long id.
    /// </summary>
    internal class ExportParameters
    {
        public FrameworkElement Owner;
        public System.Xml.XmlDocument Xml;
        public System.Xml.XmlElement DataSourcesElement;
        public System.Xml.XmlElement RolesElement;
        public System.Xml.XmlElement ACLsElement;
        public ObnoLia.MetaRequest DataSourceInfo;
        public ObnoLia.MetaRequest RoleInfo;
        public ObnoLia.MetaRequest Privs;
        public System.Collections.Generic.Dictionary<long, bool> Roles;
        public System.Collections.Generic.Dictionary<long, bool> ACLs;
        public System.Collections.Generic.Dictionary<long, bool> DataSources;
    }
}
