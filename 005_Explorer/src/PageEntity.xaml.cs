/*
 * Edits one stored entity of a node through three requests: "metabase.object.info" reads it,
 * "metabase.object.update" saves an existing one, and "metabase.object.insert" creates one. The
 * Table property binds the page to the first row of the result. A node whose "id_object" is DBNull
 * counts as new: Load builds a blank one-row table for it and hides permissions, Apply inserts it,
 * and the returned id is then written back to the node. For a stored node, Apply sends an update
 * and then a read. After saving, a background lookup warns if the entered url does not resolve to
 * a node. Cancel aborts pending requests and either reverts edits or removes the unsaved node. The
 * CanModify dependency properties are recomputed in ApplyCanExecute for the XAML to bind to.
 */
using System;
using System.Data;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Explorer
{
  public partial class PageEntity : Page, IContent
  {
    /// <summary>
    /// The setter binds DataContext to the first row of the table's DefaultView, or to null when
    /// the table is null or the view is empty. Other members read Rows[0] of the table directly.
    /// </summary>
    public DataTable Table
    {
      set
      {
        m_Table = value;
        DataContext = value != null && value.DefaultView.Count > 0 ? value.DefaultView[0].Row : null;
      }
      get
      {
        return m_Table;
      }
    }
    private string m_Priv = String.Empty;
    /// <summary>
    /// Set from the node's "log_access" and "stat_access" columns equal to "1"; they gate
    /// CanModifyAudit and CanModifyStat.
    /// </summary>
    private bool m_Log = false;
    private bool m_Stat = false;
    private Node m_Node = null;
    /// <summary>
    /// All three requests have this page as Owner, so CountByOwner(this) is greater than zero while
    /// any of them runs.
    /// </summary>
    private ObnoLia.MetaRequest Select;
    private ObnoLia.MetaRequest Update;
    private ObnoLia.MetaRequest Insert;
    private PageACL PageACL;
    private DataTable m_Table = null;
    // dependency properties
    public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register("CanModify", typeof(Boolean), typeof(PageEntity));
    public bool CanModify
    {
      get
      {
        return (bool)GetValue(PageEntity.CanModifyProperty);
      }
      set
      {
        SetValue(PageEntity.CanModifyProperty, value);
      }
    }
    public static readonly DependencyProperty CanModifyAuditProperty = DependencyProperty.Register("CanModifyAudit", typeof(Boolean), typeof(PageEntity));
    public bool CanModifyAudit
    {
      get
      {
        return (bool)GetValue(PageEntity.CanModifyAuditProperty);
      }
      set
      {
        SetValue(PageEntity.CanModifyAuditProperty, value);
      }
    }
    public static readonly DependencyProperty CanModifyStatProperty = DependencyProperty.Register("CanModifyStat", typeof(Boolean), typeof(PageEntity));
    public bool CanModifyStat
    {
      get
      {
        return (bool)GetValue(PageEntity.CanModifyStatProperty);
      }
      set
      {
        SetValue(PageEntity.CanModifyStatProperty, value);
      }
    }
    // constructor
    public PageEntity()
    {
      InitializeComponent();
      // meta-request
      Select = new ObnoLia.MetaRequest(Meta.Connection, "metabase.object.info");
      Update = new ObnoLia.MetaRequest(Meta.Connection, "metabase.object.update");
      Insert = new ObnoLia.MetaRequest(Meta.Connection, "metabase.object.insert");
      RegisterName("Page", this);
      // owner page
      Select.Owner = Update.Owner = Insert.Owner = Select.Data = Update.Data = Insert.Data = this;
      // add handlers
      Select.ExecuteCompleted += new ObnoLia.ExecuteCompletedEventHandler(SelectCompleted);
      Update.ExecuteCompleted += new ObnoLia.ExecuteCompletedEventHandler(UpdateCompleted);
      Insert.ExecuteCompleted += new ObnoLia.ExecuteCompletedEventHandler(InsertCompleted);
      // create ACL page
      PageACL = new PageACL();
      LabelReference.ToolTip = "If set, indicates the entity that will be used instead of the current entity\nFor example: *.*.solution.project.entity";
    }
    // load node
    public void Load(Node node)
    {
      // Pending requests for the previous node are aborted before the new node is loaded.
      if (ObnoLia.MetaRequest.CountByOwner(this) > 0)
      {
        ObnoLia.MetaRequest.CloseByOwner(this);
        ObnoLia.MetaRequest.EndExecuteByOwner(this);
      }
      if (node == null)
      {
        PageACL.Load(null);
        return;
      }
      m_Node = node;
      // Clearing Table empties DataContext, so fields from the previous node do not stay shown
      // while the new data loads.
      Table = null;
      // Set even when the id is DBNull; InsertCompleted later replaces it with the new id.
      Select["object"] = node.Row["id_object"];
      m_Priv = m_Node.Row["priv_str"].ToString();
      m_Log = m_Node.Row["log_access"].ToString()=="1";
      m_Stat = m_Node.Row["stat_access"].ToString()=="1";
      if (m_Node.Row["id_object"] == DBNull.Value)
      {
        // For a new node the insert goes under the parent node's object, so the node must have a
        // Parent.
        Insert["parent"] = node.Parent.Row["id_object"];
        // create empty row
        if (Table == null)
        {
          // The columns are uppercase while the rest of the code reads "id_object" and similar.
          // DataTable column lookup by name is case-insensitive when there is no exact match, so
          // those reads still find these columns.
          DataTable dt = new DataTable();
          dt.Columns.Add("ID_OBJECT", typeof(Object));
          dt.Columns.Add("NAME", typeof(String));
          dt.Columns.Add("NOTE", typeof(String));
          dt.Columns.Add("IS_AUDIT", typeof(String));
          dt.Columns.Add("IS_STAT", typeof(String));
          dt.Columns.Add("URL", typeof(String));
          // Rows.Add() with no values gives a row of DBNull. After AcceptChanges the row is
          // Unchanged, so the Apply and Cancel checks rely on "id_object" being DBNull to treat it
          // as pending.
          dt.Rows.Add();
          dt.AcceptChanges();
          Table = dt;
        }
        // Permissions stay hidden because the object has no id yet for the ACL page to load.
        FrameACL.Content = null;
        TabPermission.Visibility = Visibility.Collapsed;
        TabControl.SelectedItem = TabProperties;
      }
      else
      {
        Select.BeginExecuteReader();
        PageACL.Load(node);
        FrameACL.Content = PageACL;
        TabPermission.Visibility = m_Priv.IndexOf('P') >= 0 ? Visibility.Visible : Visibility.Collapsed;
      }
      TabProperties.Visibility = m_Priv.IndexOf('R') >= 0 ? Visibility.Visible : Visibility.Collapsed;
      // Same fallback as for a stored node: Properties if visible, otherwise Permission.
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
    // select completed
    private void SelectCompleted(Object sender, AsyncCompletedEventArgs e)
    {
      // on success
      Table = Select.Table;
      // Table is replaced whatever the outcome. Only a successful, non-empty result is copied into
      // the tree node.
      if (!e.Cancelled && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
      {
        System.Data.DataRow r = Select.Table.Rows[0];
        m_Node.Update(r);
      }
      CommandManager.InvalidateRequerySuggested();
    }
    // update completed
    private void UpdateCompleted(Object sender, AsyncCompletedEventArgs e)
    {
      // on success
      if (!e.Cancelled && e.Error == null)
      {
        // On success a new read starts and the method returns early; the read's own completion
        // handler requeries the commands.
        Select.BeginExecuteReader();
        return;
      }
      // enable user input
      CommandManager.InvalidateRequerySuggested();
    }
    // insert completed
    private void InsertCompleted(Object sender, AsyncCompletedEventArgs e)
    {
      // on success
      if (!e.Cancelled && e.Error == null && Insert["result"] != null && Insert["result"] != DBNull.Value)
      {
        // update
        m_Node.Row["id_object"] = Select["object"] = Insert["result"];
        // reload information
        Select.BeginExecuteReader();
        // update acl
        PageACL.Load(m_Node);
        FrameACL.Content = PageACL;
        // show permissions
        TabPermission.Visibility = Visibility.Visible;
        return;
      }
      // enable user input
      CommandManager.InvalidateRequerySuggested();
    }
    // modify command
    private void ApplyExecuted(Object sender, ExecutedRoutedEventArgs e)
    {
      // Without a loaded row there is nothing to save.
      if (Table == null || Table.Rows.Count <= 0)
      {
        return;
      }
      // update object
      // (1) get row
      DataRow row = Table.Rows[0];
      // (2) modify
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
      // disable input
      CommandManager.InvalidateRequerySuggested();
      // check for reference availability
      SynchronizationContext ctx = SynchronizationContext.Current;
      String url = row["url"].ToString();
      // The url and root are read now, so the worker does not touch the row or m_Node later.
      Root root = m_Node.Root;
      if (!String.IsNullOrEmpty(url))
      {
        // The lookup runs on the thread pool, whether or not the save succeeds, and the warning is
        // shown on the UI thread.
        ThreadPool.QueueUserWorkItem((y) =>
        {
          if (Commands.GetNode(root, url, 4) == null)
          {
            ctx.Post((arg) =>
            {
              MessageBox.Show(Application.Current.MainWindow, "Entity '" + url + "' not found.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }, null);
          }
        });
      }
    }
    // modify command
    private void ApplyCanExecute(Object sender, CanExecuteRoutedEventArgs e)
    {
      // can modify
      CanModify = (Table != null && Table.Rows.Count > 0 && ObnoLia.MetaRequest.CountByOwner(this) == 0 && !Select.IsCanceled && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node!=null);
      CanModifyAudit = CanModify && m_Log;
      CanModifyStat = CanModify && m_Stat;
      // Example: a stored, unedited row leaves Apply disabled until a field changes. A new row
      // with id DBNull enables it as soon as "name" is non-empty. Rows[0] is read only when
      // CanModify is true, because && stops early.
      e.CanExecute = CanModify && (Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value) && Table.Rows[0]["name"] != null && Table.Rows[0]["name"].ToString().Length > 0;
    }
    // cancel command
    private void CancelExecuted(Object sender, ExecutedRoutedEventArgs e)
    {
      // abort any request  
      ObnoLia.MetaRequest.CloseByOwner(this);
      ObnoLia.MetaRequest.EndExecuteByOwner(this);
      // update
      if (Table != null && Table.Rows.Count > 0)
      {
        if (Table.Rows[0]["id_object"] != DBNull.Value)
        {
          // Edits to a stored row are reverted. DataContext is then reset so bound controls read
          // the restored values.
          Table.RejectChanges();
          // force refresh bindings
          DataContext = null;
          DataContext = Table.DefaultView[0].Row;
        }
        else
        {
          // A new, unsaved node is removed from the tree instead, and focus moves to the tree's
          // owner so its parent is not selected.
          m_Node.Parent.RemoveChild(m_Node);
          // avoid selecting the parent item
          m_Node.Root.Owner.Focus();
        }
      }
      // enable modifications
      CommandManager.InvalidateRequerySuggested();
    }
    // cancel command
    private void CancelCanExecute(Object sender, CanExecuteRoutedEventArgs e)
    {
      // Cancel is enabled while any request runs, while the row has unsaved edits, or while the
      // row is new.
      e.CanExecute = ObnoLia.MetaRequest.CountByOwner(this) > 0 || (Table != null && Table.Rows.Count > 0 && (Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value));
    }
    // refresh command
    private void RefreshExecuted(Object sender, ExecutedRoutedEventArgs e)
    {
      Select.BeginExecuteReader();
      CommandManager.InvalidateRequerySuggested();
    }
    // refresh command
    private void RefreshCanExecute(Object sender, CanExecuteRoutedEventArgs e)
    {
      // Refresh needs no pending request and is blocked only for a new row, since that row has no
      // id to read; a null or empty table still allows it.
      e.CanExecute = ObnoLia.MetaRequest.CountByOwner(this) == 0 && (Table == null || Table.Rows.Count == 0 || Table.Rows[0]["id_object"] != DBNull.Value);
    }
  }
}
