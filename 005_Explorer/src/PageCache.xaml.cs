/*
 * Shows cache information for a node and lets the user clear that cache, using two requests:
 * "metabase.cache.info" to read and "metabase.cache.clear" to clear. Both requests have this page
 * as Owner, so `CountByOwner(this)` counts any of them that is still pending, and the command
 * CanExecute handlers use that count to tell whether the page is busy. `Load` aborts any pending
 * request, starts a read, loads the ACL page and shows or hides tabs from the node's privilege
 * string. A successful clear starts another read. Clicking a list column header sorts that list
 * and toggles the direction.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Explorer
{
  public partial class PageCache : Page, IContent
  {
    /// <summary>
    /// The getter returns the selected row of ListUsers, or null if nothing is selected or the item
    /// is not a DataRowView. The setter does not change the selection. It only filters the
    /// "Commands" and "Access" tables of the Select result's DataSet to rows whose "user" column
    /// equals the given row's "name".
    /// </summary>
    public DataRowView SelectedUser
    {
      get
      {
        return ListUsers.SelectedItem as DataRowView;
      }
      set
      {
        // update subtable filter
        if (value != null && Select.Table != null)
        {
          // Single quotes are doubled so the name stays a valid RowFilter string literal, for
          // example a'b becomes a''b.
          string user = value["name"].ToString().Replace("'", "''");
          // This needs the result DataSet to contain tables named "Commands" and "Access"; both
          // get the same filter expression.
          Select.Table.DataSet.Tables["Commands"].DefaultView.RowFilter = ("user = '" + user + '\'');
          Select.Table.DataSet.Tables["Access"].DefaultView.RowFilter = ("user = '" + user + '\'');
        }
      }
    }
    private Node m_Node;
    /// <summary>
    /// Stays empty until a node is loaded, so the 'D' check in ClearCanExecute fails before then.
    /// </summary>
    private string m_Priv = String.Empty;
    private ObnoLia.MetaRequest Select;
    private ObnoLia.MetaRequest Delete;
    private PageACL PageACL;
    /// <summary>
    /// Sort state kept between header clicks, used by ColumnHeaderClicked to toggle direction and
    /// to remove the arrow from the previous header.
    /// </summary>
    private GridViewColumnHeader m_LastHeaderClicked = null;
    private ListSortDirection m_LastDirection = ListSortDirection.Ascending;
    // constructor
    public PageCache()
    {
      InitializeComponent();
      // meta-request
      Select = new ObnoLia.MetaRequest(Meta.Connection, "metabase.cache.info");
      Delete = new ObnoLia.MetaRequest(Meta.Connection, "metabase.cache.clear");
      // Registers the request and the page in the XAML name scope so markup can find them by name.
      RegisterName("Select", Select);
      RegisterName("Page", this);
      // owner page
      Select.Owner = Select.Data = Delete.Owner = Delete.Data = this;
      // add handlers
      Select.ExecuteCompleted += new ObnoLia.ExecuteCompletedEventHandler(SelectCompleted);
      Delete.ExecuteCompleted += new ObnoLia.ExecuteCompletedEventHandler(DeleteCompleted);
      // create ACL page
      PageACL = new PageACL();
    }
    // load node
    public void Load(Node node)
    {
      // Pending requests from the previously loaded node are closed and ended before anything
      // else, so a late result from them cannot reach this page.
      if (ObnoLia.MetaRequest.CountByOwner(this) > 0)
      {
        ObnoLia.MetaRequest.CloseByOwner(this);
        ObnoLia.MetaRequest.EndExecuteByOwner(this);
      }
      // With a null node only the ACL page is cleared; m_Node and m_Priv keep their earlier
      // values.
      if (node == null)
      {
        PageACL.Load(null);
        return;
      }
      m_Node = node;
      m_Priv = m_Node.Row["priv_str"].ToString();
      Select.BeginExecuteReader();
      PageACL.Load(node);
      FrameACL.Content = PageACL;
      // Each tab is shown only when its letter appears in the node's "priv_str" value.
      TabPermission.Visibility = m_Priv.IndexOf('P') >= 0 ? Visibility.Visible : Visibility.Collapsed;
      TabProperties.Visibility = m_Priv.IndexOf('R') >= 0 ? Visibility.Visible : Visibility.Collapsed;
      // If no tab is selected, or the selected one was just hidden, Properties is chosen if
      // visible, otherwise Permission, even when that one is collapsed too.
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
      // Asks WPF to query CanExecute again, because a request is now pending and Apply, Clear and
      // Cancel change state.
      CommandManager.InvalidateRequerySuggested();
    }
    // select completed
    private void SelectCompleted(Object sender, AsyncCompletedEventArgs e)
    {
      CommandManager.InvalidateRequerySuggested();
    }
    // delete completed
    private void DeleteCompleted(Object sender, AsyncCompletedEventArgs e)
    {
      // The view is read again only after a clear that was neither cancelled nor failed; otherwise
      // the old information stays shown.
      if (!e.Cancelled && e.Error == null)
      {
        Select.BeginExecuteReader();
      }
    }
    // clear command
    private void ClearExecuted(Object sender, ExecutedRoutedEventArgs e)
    {
      if (MessageBox.Show(Application.Current.MainWindow, "Current cache will be cleared ?", "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
      {
        return;
      }
      // Runs asynchronously; DeleteCompleted starts the read that follows.
      Delete.BeginExecuteNonQuery();
      CommandManager.InvalidateRequerySuggested();
    }
    // clear command
    private void ClearCanExecute(Object sender, CanExecuteRoutedEventArgs e)
    {
      // Example: with m_Priv "RD" and no pending request, Clear is enabled. With a read still
      // running, or with m_Priv "R", it is not.
      e.CanExecute = ObnoLia.MetaRequest.CountByOwner(this) == 0 && m_Priv.IndexOf('D') >= 0;
    }
    // apply command
    private void ApplyExecuted(Object sender, ExecutedRoutedEventArgs e)
    {
      Select.BeginExecuteReader();
      CommandManager.InvalidateRequerySuggested();
    }
    // apply command
    private void ApplyCanExecute(Object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = ObnoLia.MetaRequest.CountByOwner(this) == 0;
    }
    // cancel command
    private void CancelExecuted(Object sender, ExecutedRoutedEventArgs e)
    {
      // abort any request 
      ObnoLia.MetaRequest.CloseByOwner(this);
      // Uses the same close-then-end order as Load.
      ObnoLia.MetaRequest.EndExecuteByOwner(this);
      CommandManager.InvalidateRequerySuggested();
    }
    // cancel command
    private void CancelCanExecute(Object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = ObnoLia.MetaRequest.CountByOwner(this) > 0;
    }
    // sort list view by column
    private void ColumnHeaderClicked(Object sender, RoutedEventArgs e)
    {
      GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
      if (headerClicked != null && headerClicked.Column != null)
      {
        ListSortDirection direction;
        // A different header always starts ascending. On the same header the direction flips:
        // ascending, then descending, then ascending again.
        if (headerClicked != m_LastHeaderClicked || m_LastDirection != ListSortDirection.Ascending)
        {
          direction = ListSortDirection.Ascending;
          headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
        }
        else
        {
          direction = ListSortDirection.Descending;
          headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
        }
        // The previous header loses its arrow template only when a different column was clicked.
        if (m_LastHeaderClicked != null && headerClicked != m_LastHeaderClicked)
        {
          m_LastHeaderClicked.Column.HeaderTemplate = null;
        }
        // Needs the column's DisplayMemberBinding to be a Binding. An indexer path such as
        // "[name]" has its brackets stripped to "name", the property name the sort expects.
        string sortBy = ((Binding)headerClicked.Column.DisplayMemberBinding).Path.Path;
        if (sortBy[0] == '[')
        {
          sortBy = sortBy.Substring(1, sortBy.Length - 2);
        }
        Sort((ListView)sender, sortBy, direction);
        m_LastHeaderClicked = headerClicked;
        m_LastDirection = direction;
      }
    }
    // sort
    private void Sort(ListView list, string sortBy, ListSortDirection direction)
    {
      // Earlier sort keys are removed, so the list is always sorted by one column only.
      list.Items.SortDescriptions.Clear();
      SortDescription sd = new SortDescription(sortBy, direction);
      list.Items.SortDescriptions.Add(sd);
      list.Items.Refresh();
    }
    // change user selection
    public void UserChanged(Object sender, SelectionChangedEventArgs e)
    {
      // When the user selection changes, the command selection is cleared. ListCommands is
      // null-checked because it may not be assigned yet when this handler runs.
      if (ListCommands != null)
      {
        ListCommands.SelectedValue = null;
      }
    }
  }
}
