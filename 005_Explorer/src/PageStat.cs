/*
 * Shows the rows read through the metabase.log.stat request and filters them by start date, end
 * date, user and request. The four filters are dependency properties. The constructor seeds them
 * and the matching request parameters with today to tomorrow and "%", and Apply copies the current
 * values into the parameters before reading again. Load and Cancel close and end any request owned
 * by the page. Clicking a column header sorts the list by that column, toggling the direction and
 * moving an arrow template between headers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using ObnoLia;

namespace Explorer
{
    public partial class PageStat : Page, IContent
    {
        private string m_Priv;
        private Node m_Node;
        private MetaRequest Select;
        /// <summary>
        /// The header and direction of the last sort; together they decide whether the next click
        /// on the same header reverses the order.
        /// </summary>
        private System.Windows.Controls.GridViewColumnHeader m_LastHeaderClicked;
        private System.ComponentModel.ListSortDirection m_LastDirection;

        /// <summary>
        /// These are dependency properties so they can be binding targets; their values reach the
        /// request only when Apply copies them.
        /// </summary>
        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register("StartDate", typeof(DateTime?), typeof(PageStat));
        public static readonly DependencyProperty EndDateProperty = DependencyProperty.Register("EndDate", typeof(DateTime?), typeof(PageStat));
        public static readonly DependencyProperty UserProperty = DependencyProperty.Register("User", typeof(string), typeof(PageStat));
        public static readonly DependencyProperty RequestProperty = DependencyProperty.Register("Request", typeof(string), typeof(PageStat));

        public DateTime? StartDate
        {
            get { return (DateTime?)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }
        public DateTime? EndDate
        {
            get { return (DateTime?)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }
        public string User
        {
            get { return (string)GetValue(UserProperty); }
            set { SetValue(UserProperty, value); }
        }
        public string Request
        {
            get { return (string)GetValue(RequestProperty); }
            set { SetValue(RequestProperty, value); }
        }

        public PageStat()
        {
            InitializeComponent();

            Select = new MetaRequest(Meta.Connection, "metabase.log.stat");
            // Registered in the page's name scope so that markup can refer to the request and to
            // the page by these names.
            this.RegisterName("Select", Select);
            this.RegisterName("Page", this);
            Select["start"] = StartDate = DateTime.Today;
            Select["end"] = EndDate = DateTime.Today.AddDays(1);
            // The chained assignment also sets Request to "%", and the next line gives the request
            // parameter the same value.
            Select["user"] = User = Request = "%";
            Select["request"] = "%";
            Select.Data = Select.Owner = this;
            Select.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectCompleted);
        }

        public void Load(Node node)
        {
            // Any request still owned by the page is closed and ended before a new read starts. A
            // null node therefore only stops the current read and leaves the page idle.
            if (MetaRequest.CountByOwner(this) > 0)
            {
                MetaRequest.CloseByOwner(this);
                MetaRequest.EndExecuteByOwner(this);
            }

            if (node == null)
            {
                return;
            }

            m_Node = node;
            m_Priv = m_Node.Row["priv_str"].ToString();

            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Upper-cases every result column name whenever a table is present, whatever the outcome,
        /// then queries the commands again so Apply and Cancel follow the finished read.
        /// </summary>
        private void SelectCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (Select.Table != null)
            {
                foreach (System.Data.DataColumn col in Select.Table.Columns)
                {
                    col.ColumnName = col.ColumnName.ToUpper();
                }
            }
            CommandManager.InvalidateRequerySuggested();
        }

        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Select["start"] = StartDate;
            Select["end"] = EndDate;
            Select["user"] = User;
            Select["request"] = Request;

            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }

        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Apply and Cancel are enabled in opposite states: Apply only when no request owned by
            // the page is counted, and Cancel only when one is.
            e.CanExecute = MetaRequest.CountByOwner(this) == 0;
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MetaRequest.CloseByOwner(this);
            MetaRequest.EndExecuteByOwner(this);
            CommandManager.InvalidateRequerySuggested();
        }

        private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MetaRequest.CountByOwner(this) > 0;
        }

        private void ColumnHeaderClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader clickedHeader = e.OriginalSource as GridViewColumnHeader;
            if (clickedHeader != null && clickedHeader.Column != null)
            {
                ListSortDirection direction;
                // A new header, or one last sorted descending, sorts ascending; clicking the
                // header just sorted ascending sorts descending. Clicking A three times and then B
                // gives ascending, descending, ascending, and then B ascending with A's arrow
                // removed.
                if (clickedHeader != m_LastHeaderClicked || m_LastDirection != ListSortDirection.Ascending)
                {
                    direction = ListSortDirection.Ascending;
                    clickedHeader.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else
                {
                    direction = ListSortDirection.Descending;
                    clickedHeader.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                if (m_LastHeaderClicked != null && clickedHeader != m_LastHeaderClicked)
                {
                    m_LastHeaderClicked.Column.HeaderTemplate = null;
                }

                // The sort key comes from the column's DisplayMemberBinding path, and an indexer
                // path such as [USER] is stripped of its brackets to USER.
                string sortBy = (clickedHeader.Column.DisplayMemberBinding as System.Windows.Data.Binding).Path.Path;
                if (sortBy[0] == '[')
                    sortBy = sortBy.Substring(1, sortBy.Length - 2);
                Sort(sender as ListView, sortBy, direction);

                m_LastHeaderClicked = clickedHeader;
                m_LastDirection = direction;
            }
        }

        /// <summary>
        /// Replaces any earlier sort with this single key and refreshes the view; only the view's
        /// order changes, not the table's.
        /// </summary>
        private void Sort(ListView list, string sortBy, System.ComponentModel.ListSortDirection direction)
        {
            list.Items.SortDescriptions.Clear();
            System.ComponentModel.SortDescription sd = new System.ComponentModel.SortDescription(sortBy, direction);
            list.Items.SortDescriptions.Add(sd);
            list.Items.Refresh();
        }
    } // class PageStat
} // namespace Explorer
