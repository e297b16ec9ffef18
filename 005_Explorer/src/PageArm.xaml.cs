/*
 * A WPF page that shows and edits one metabase object taken from a tree node, and hosts a
 * permission sub-page for it. Load resets the page for a node: it reads the node's privilege
 * string and access flags, then either builds a blank one-row table for an object with no id yet
 * or starts an asynchronous select. Apply sends an update or an insert, and each completion
 * handler re-runs the select on success, so the edited row and the node are refreshed from the
 * server. All three requests are owned by the page, so CountByOwner and CloseByOwner act on them
 * together, and the command CanExecute handlers use that count to block edits while anything is
 * running.
 */
namespace Explorer
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.ComponentModel;
    using System.Windows.Controls;
    using ObnoLia;

    /// <summary>
    /// Логика взаимодействия для arm.xaml
    /// </summary>
    public partial class PageArm :Page, IContent
    {
        public PageArm()
        {
            InitializeComponent();

            // The three requests share one connection and are created once. Load and the
            // completion handlers only change their parameters before starting them again.
            Select = new MetaRequest(Meta.Connection, "metabase.object.info");
            Update = new MetaRequest(Meta.Connection, "metabase.object.update");
            Insert = new MetaRequest(Meta.Connection, "metabase.object.insert");

            // Registers the page under the name "Page" in its name scope, so it can be found by
            // that name, for example by ElementName bindings.
            RegisterName("Page", this);

            // The page is set as the owner of all three requests, which the ByOwner helpers depend
            // on.
            Select.Owner = Update.Owner = Insert.Owner = Select.Data = Update.Data = Insert.Data = this;
            Select.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectCompleted);
            Update.ExecuteCompleted += new ExecuteCompletedEventHandler(UpdateCompleted);
            Insert.ExecuteCompleted += new ExecuteCompletedEventHandler(InsertCompleted);
            
            PageACL = new PageACL();
        }



        //===============================================================
        #region Dependency property CanModify
        public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register(
            "CanModify", typeof(Boolean), typeof(PageArm));
        /// <summary>
        /// Set only by ApplyCanExecute and exposed as a dependency property so that bindings can
        /// follow it. CanModifyAudit and CanModifyStat further restrict it with the node's log and
        /// stat flags.
        /// </summary>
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
        #endregion

        #region Dependency property CanModifyAudit
        public static readonly DependencyProperty CanModifyAuditProperty = DependencyProperty.Register(
            "CanModifyAudit", typeof(Boolean), typeof(PageArm));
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
        #endregion

        #region Dependency property CanModifyStat
        public static readonly DependencyProperty CanModifyStatProperty = DependencyProperty.Register(
            "CanModifyStat", typeof(Boolean), typeof(PageArm));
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
        #endregion
        

        //===============================================================
        private String m_Priv = String.Empty;
        private Boolean m_Log = false;
        private Boolean m_Stat = false;

        /// <summary>
        /// Stays null until Load gets a non-null node. A later null node leaves the previous value
        /// in place.
        /// </summary>
        private Node m_Node = null;
        private MetaRequest Select = null;
        private MetaRequest Update = null;
        private MetaRequest Insert = null;

        private PageACL PageACL = null;

        //============================================================
        #region Property Table
        private DataTable m_Table = null;
        public DataTable Table
        {
            get
            {
                return m_Table;
            }
            set
            {
                m_Table = value;
                // Binds the page to the first row of the default view, or to nothing when the
                // table is null or the view is empty.
                DataContext
                    = value == null || value.DefaultView.Count <= 0 ? null : value.DefaultView[0].Row;
            }
        }

        #endregion

        public void Load(Node node)
        {
            // Stops requests still running for the previously shown node before its state is
            // replaced.
            if (MetaRequest.CountByOwner(this) > 0)
            {
                MetaRequest.CloseByOwner(this);
                MetaRequest.EndExecuteByOwner(this);
            }

            // A null node only clears the permission page. The node, the table and the tabs keep
            // their previous state.
            if (node == null)
            {
                PageACL.Load(null);
                return;
            }
            
            m_Node = node;
            // Clearing the table empties the DataContext while the new select is running.
            Table = null;            

            Select["object"] = node.Row["id_object"];

            // Single letters in this string gate the UI: 'R' shows the properties tab, 'W' allows
            // Apply, and 'P' shows the permissions tab.
            m_Priv = m_Node.Row["priv_str"].ToString();
            // Only the exact string "1" counts as true. Any other value, including an empty one,
            // is false.
            m_Log = m_Node.Row["log_access"].ToString() == "1";
            m_Stat = m_Node.Row["stat_access"].ToString() == "1";

            // A DBNull id marks a node that has not been stored yet, so a blank row is edited and
            // Apply will insert it under the parent's id.
            if (m_Node.Row["id_object"] == DBNull.Value)
            {
                Insert["parent"] = node.Parent.Row["id_object"];

                if (Table == null)
                {
                    DataTable table = new DataTable();

                    // Column names are upper case, but later lookups such as row["id_object"]
                    // still find them because DataTable column lookup ignores case.
                    table.Columns.Add("ID_OBJECT", typeof(object));
                    table.Columns.Add("NAME", typeof(String));
                    table.Columns.Add("NOTE", typeof(String));
                    table.Columns.Add("IS_AUDIT", typeof(String));
                    table.Columns.Add("IS_STAT", typeof(String));
                    table.Columns.Add("URL", typeof(String));

                    // Adding a row with no values fills every column with DBNull, so ID_OBJECT
                    // stays DBNull and marks the row as new.
                    table.Rows.Add();

                    // Accepting the changes leaves the row Unchanged. Apply and Cancel are then
                    // enabled only through the DBNull id check.
                    table.AcceptChanges();

                    Table = table;
                }

                // An object that has not been saved yet has no permissions to show, so the tab is
                // hidden until the insert succeeds.
                FrameACL.Content = null;
                TabPermission.Visibility = Visibility.Hidden;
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
            

            // If the selected tab is now hidden or collapsed, selection falls back to properties,
            // or else to permissions, even when that tab is not visible either.
            if (TabControl.SelectedItem == null
                || ((UIElement)TabControl.SelectedItem).Visibility != Visibility.Visible)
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
                       

            // Asks WPF to query every CanExecute handler again, because the table and the request
            // state have changed.
            CommandManager.InvalidateRequerySuggested();
        }

        //====================================================================
        //Events
        //--------------------------------------------------------------------
        //Select
        private void SelectCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // The table is taken from the request whatever the outcome, so a failed or cancelled
            // select can leave the page without data.
            Table = Select.Table;

            if (!e.Cancelled && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
            {
                DataRow row = Select.Table.Rows[0];

                // The first returned row is passed to the node's Update so that the tree can show
                // the values stored on the server.
                m_Node.Update(row);
            }

            CommandManager.InvalidateRequerySuggested();
        }

        //--------------------------------------------------------------------
        //Apply
        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Nothing is sent when no row is loaded.
            if (Table == null || Table.Rows.Count <= 0)
            {
                return;
            }
            
            DataRow row = Table.Rows[0];

            if (row["id_object"] != DBNull.Value)
            {
                // The object's id selects the update. An insert instead uses the parent id set in
                // Load.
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
        //--------------------------------------------------------------------
        //Update
        private void UpdateCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // On success the object is read again and its completion handler refreshes the
            // commands, so this handler returns early.
            if (!e.Cancelled && e.Error == null)
            {
                Select.BeginExecuteReader();

                return;
            }

            CommandManager.InvalidateRequerySuggested();
        }

        private void InsertCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // The insert reports the new object's id in its "result" parameter. A null or DBNull
            // result counts as failure.
            if (!e.Cancelled && e.Error == null && Insert["result"] != null
                && Insert["result"] != DBNull.Value)
            {
                // The new id goes into both the node's row and the select parameter, so the node
                // stops being treated as new and the reload fetches the stored object.
                m_Node.Row["id_object"] = Select["object"] = Insert["result"];

                Select.BeginExecuteReader();

                PageACL.Load(m_Node);
                FrameACL.Content = PageACL;
                TabPermission.Visibility = Visibility.Visible;

                return;
            }

            CommandManager.InvalidateRequerySuggested();
        }

        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Editing needs a loaded row, no request in flight, a select that was neither
            // cancelled nor failed, a 'W' privilege and a current node.
            CanModify = Table != null
                && Table.Rows.Count > 0
                && MetaRequest.CountByOwner(this) <= 0
                && !Select.IsCanceled
                && Select.Error == null
                && m_Priv.IndexOf('W') >= 0
                && m_Node != null;

            CanModifyAudit = CanModify && m_Log;
            CanModifyStat = CanModify && m_Stat;
            
            // Apply also needs a changed or unsaved row with a non-empty name. For example, a
            // blank new row has a DBNull name whose ToString is "", so Apply stays disabled until
            // a name is typed.
            e.CanExecute = CanModify && (Table.Rows[0].RowState != DataRowState.Unchanged
                || Table.Rows[0]["id_object"] == DBNull.Value)
                && Table.Rows[0]["name"] != null
                && Table.Rows[0]["name"].ToString().Length > 0;
        }
        
        //----------------------------------------------------------------
        //Cancel
        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Cancel first aborts any request owned by the page.
            MetaRequest.CloseByOwner(this);
            MetaRequest.EndExecuteByOwner(this);

            if (Table != null && Table.Rows.Count > 0)
            {
                if (Table.Rows[0]["id_object"] != DBNull.Value)
                {
                    // Rejecting the changes restores the loaded values. Resetting DataContext
                    // through null makes the bindings read the restored row again.
                    Table.RejectChanges();
                    this.DataContext = null;
                    this.DataContext = Table.DefaultView[0].Row;
                }
                else
                {
                    // An unsaved new object is dropped from the tree entirely, and focus moves to
                    // the tree's owner.
                    m_Node.Parent.RemoveChild(m_Node);
                    m_Node.Root.Owner.Focus();
                }
            }

            CommandManager.InvalidateRequerySuggested();
        }
        private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cancel is enabled while a request is running, or while the row has unsaved edits or
            // was never stored.
            e.CanExecute = MetaRequest.CountByOwner(this) > 0
                || (Table != null && Table.Rows.Count > 0 && (
                                    Table.Rows[0].RowState != DataRowState.Unchanged
                                    || Table.Rows[0]["id_object"] == DBNull.Value));
        }

        //---------------------------------------------
        //Refresh
        private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Re-reads the object whose id was last put into the select parameter.
            Select.BeginExecuteReader();

            CommandManager.InvalidateRequerySuggested();
        }
        private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Refresh requires no running request and an object that exists, or no row at all,
            // because a new row has no id to read.
            e.CanExecute = MetaRequest.CountByOwner(this) == 0 && (Table == null
                || Table.Rows.Count == 0
                || Table.Rows[0]["id_object"] != DBNull.Value);
        }
    }
}
