/*
 * Shows the statistics list for a selected tree node. Load stores the node, reads its privilege
 * letters and starts the Select request. The Apply and Clear commands copy StartDate, EndDate and
 * Request into the Select or Delete request and start it, and Cancel closes whatever is running.
 * Both requests name this page as Owner, so the CanExecute handlers go by
 * MetaRequest.CountByOwner(this): Apply and Clear are enabled only at zero, and Cancel only above
 * zero. A finished delete starts the select again, and a finished select upper-cases the result's
 * column names. Clicking a column header sorts the ListView by that column.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data;
using System.ComponentModel;
using ObnoLia;

namespace Explorer {
	public partial class PageStatAll : Page, IContent {
		/// <summary>
		/// Dependency properties of the page; their values reach the requests only when
		/// ApplyExecuted or ClearExecuted copies them, so changing them alone does not change the
		/// list.
		/// </summary>
		public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register( "StartDate", typeof( DateTime? ), typeof( PageStatAll ) );
		public static readonly DependencyProperty EndDateProperty = DependencyProperty.Register( "EndDate", typeof( DateTime? ), typeof( PageStatAll ) );
		public static readonly DependencyProperty RequestProperty = DependencyProperty.Register( "Request", typeof( string ), typeof( PageStatAll ) );

		public DateTime? StartDate {
			get { return (DateTime?)GetValue( StartDateProperty ); }
			set { SetValue( StartDateProperty, value ); }
		}
		public DateTime? EndDate {
			get { return (DateTime?)GetValue( EndDateProperty ); }
			set { SetValue( EndDateProperty, value ); }
		}
		public string Request {
			get { return (string)GetValue( RequestProperty ); }
			set { SetValue( RequestProperty, value ); }
		}

		private Node m_Node;
		private MetaRequest Select;
		private MetaRequest Delete;
		/// <summary>
		/// Privilege letters from the node's priv_str column, searched for 'P', 'R' and 'D'; it
		/// starts empty, so Clear stays disabled until Load gets a node.
		/// </summary>
		private string m_Priv = String.Empty;
		private PageACL PageACL;
		/// <summary>
		/// Last sorted header and its direction; the direction defaults to Ascending, and a first
		/// click never matches a null header.
		/// </summary>
		private GridViewColumnHeader m_LastHeaderClicked;
		private ListSortDirection m_LastDirection;

		public PageStatAll() {
			InitializeComponent();

			Select = new MetaRequest( Meta.Connection, "metabase.stat.list" );
			Delete = new MetaRequest( Meta.Connection, "metabase.stat.clear" );

			RegisterName( "Select", Select );
			RegisterName( "Page", this );

			// The first query covers today only, and the same value is put on both page dates, so
			// an Apply without edits repeats it.
			Select["start"] = Select["end"] = StartDate = EndDate = DateTime.Today;
			Select["request"] = Request = "%";
			// Owner ties both requests to the CountByOwner, CloseByOwner and EndExecuteByOwner
			// calls made with this page.
			Select.Owner = Select.Data = Delete.Owner = Delete.Data = this;

			Select.ExecuteCompleted += new ExecuteCompletedEventHandler( SelectCompleted );
			Delete.ExecuteCompleted += new ExecuteCompletedEventHandler( DeleteCompleted );

			PageACL = new PageACL();
		}

		public void Load( Node node ) {
			// Requests still counted for this page are closed and ended before the new node is
			// taken up, the same pair of calls CancelExecuted makes.
			if( MetaRequest.CountByOwner( this ) > 0 ) {
				MetaRequest.CloseByOwner( this );
				MetaRequest.EndExecuteByOwner( this );
			}

			// With no node only the ACL page is reset; m_Node, m_Priv and the tab visibility keep
			// their earlier values.
			if( node == null ) {
				this.PageACL.Load( null );
				return;
			}

			m_Node = node;
			m_Priv = m_Node.Row["priv_str"].ToString();

			// The select runs with the start, end and request values Select already holds, not the
			// current page properties.
			Select.BeginExecuteReader();

			this.PageACL.Load( node );
			FrameACL.Content = PageACL;

			// A tab is shown only if its letter is in the privilege string, e.g. priv_str "RD"
			// shows Properties, hides Permission and enables Clear.
			TabPermission.Visibility = ( m_Priv.IndexOf( 'P' ) < 0 ) ? Visibility.Collapsed : Visibility.Visible;
			TabProperties.Visibility = ( m_Priv.IndexOf( 'R' ) < 0 ) ? Visibility.Collapsed : Visibility.Visible;

			// When no tab is selected or the selected one was just hidden, Properties is chosen if
			// visible, otherwise Permission, even if that is hidden too.
			if( TabControl.SelectedItem == null || ( (UIElement)TabControl.SelectedItem ).Visibility != Visibility.Visible )
				if( TabProperties.Visibility == Visibility.Visible )
					TabControl.SelectedItem = TabProperties;
				else
					TabControl.SelectedItem = TabPermission;

			// Makes WPF ask the CanExecute handlers again, since the running request count may
			// have changed.
			CommandManager.InvalidateRequerySuggested();
		}

		private void SelectCompleted( object sender, System.ComponentModel.AsyncCompletedEventArgs e ) {
			// E.g. a column "hits" becomes "HITS"; a null table is skipped.
			if( Select.Table != null )
				foreach( DataColumn col in Select.Table.Columns )
					col.ColumnName = col.ColumnName.ToUpper();

			CommandManager.InvalidateRequerySuggested();
		}

		private void DeleteCompleted( object sender, System.ComponentModel.AsyncCompletedEventArgs e ) {
			// The list is reloaded only after a delete that was neither cancelled nor failed.
			if( ( e.Cancelled == false ) && ( e.Error == null ) )
				Select.BeginExecuteReader();
		}

		private void ClearExecuted( object sender, ExecutedRoutedEventArgs e ) {
			// Anything but OK leaves the statistics untouched.
			if( MessageBox.Show( Application.Current.MainWindow, "Current requests will be removed from statistics ?", "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question ) != MessageBoxResult.OK )
				return;

			// Delete takes the current page values, which can differ from the filter of the list
			// on screen if they were edited after the last Apply.
			Delete["start"] = StartDate;
			Delete["end"] = EndDate;
			Delete["request"] = Request;

			Delete.BeginExecuteNonQuery();

			CommandManager.InvalidateRequerySuggested();
		}

		private void ClearCanExecute( object sender, CanExecuteRoutedEventArgs e ) {
			// Clear needs both no counted request for this page and a 'D' privilege.
			e.CanExecute = MetaRequest.CountByOwner( this ) == 0 && ( m_Priv.IndexOf( 'D' ) >= 0 );
		}

		private void ApplyExecuted( object sender, ExecutedRoutedEventArgs e ) {
			Select["start"] = StartDate;
			Select["end"] = EndDate;
			Select["request"] = Request;

			Select.BeginExecuteReader();

			CommandManager.InvalidateRequerySuggested();
		}

		private void ApplyCanExecute( object sender, CanExecuteRoutedEventArgs e ) {
			e.CanExecute = MetaRequest.CountByOwner( this ) == 0;
		}

		private void CancelExecuted( object sender, ExecutedRoutedEventArgs e ) {
			MetaRequest.CloseByOwner( this );
			MetaRequest.EndExecuteByOwner( this );

			CommandManager.InvalidateRequerySuggested();
		}

		private void CancelCanExecute( object sender, CanExecuteRoutedEventArgs e ) {
			e.CanExecute = MetaRequest.CountByOwner( this ) > 0;
		}

		private void ColumnHeaderClicked( object sender, RoutedEventArgs e ) {
			GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
			if( headerClicked != null && headerClicked.Column != null ) {
				ListSortDirection direction;
				// Only a click on the same header while it is ascending sorts descending; a new
				// header, or a third click, sorts ascending.
				if( headerClicked == m_LastHeaderClicked && m_LastDirection == ListSortDirection.Ascending ) {
					direction = ListSortDirection.Descending;
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
				}
				else {
					direction = ListSortDirection.Ascending;
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
				}

				if( m_LastHeaderClicked != null && headerClicked != m_LastHeaderClicked )
					m_LastHeaderClicked.Column.HeaderTemplate = null;

				// The sort key is the column's DisplayMemberBinding path, and an indexer path such
				// as "[NAME]" becomes "NAME"; the cast throws if that binding is not a Binding.
				string sortBy = ( (Binding)headerClicked.Column.DisplayMemberBinding ).Path.Path;
				if( sortBy[0] == '[' )
					sortBy = sortBy.Substring( 1, sortBy.Length - 2 );

				Sort( (ListView)sender, sortBy, direction );

				m_LastHeaderClicked = headerClicked;
				m_LastDirection = direction;
			}
		}

		private void Sort( ListView list, string sortBy, ListSortDirection direction ) {
			// Earlier sort descriptions are removed, so the list is sorted by one column at a
			// time.
			list.Items.SortDescriptions.Clear();
			SortDescription sd = new SortDescription( sortBy, direction );
			list.Items.SortDescriptions.Add( sd );
			list.Items.Refresh();
		}

	}

}
