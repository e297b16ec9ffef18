/*
 * A WPF page for trying out a database command chosen in a tree and for viewing its results. Load
 * takes a node, builds a dotted command name from the node's ancestors, and asynchronously fetches
 * that command's parameter list. SelectInputParametersExecuted splits the list into input and
 * output views and refills inputs from a cache keyed by the command name. ApplyExecuted converts
 * the typed-in values by their declared types and runs Request, opening a transaction first when
 * one is needed. Progress and completion handlers build the result grid, then commit or roll back
 * and show state, time and output values. Command availability follows whether any request owned
 * by the page is still running.
 */
using System;
using System.IO;
using System.Data;
using System.Threading;
using System.Globalization;
using ObnoLia;
using System.Windows;
using System.Diagnostics;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Documents;
using DbType = ObnoLia.DbType;
namespace Explorer
{
	public partial class PageTest : Page, IContent
	{
		/// <summary>
		/// These are dependency properties so that markup can bind to them; ApplyCanExecute
		/// recomputes both CanModify flags on every command requery.
		/// </summary>
		public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register("CanModify", typeof(Boolean), typeof(PageTest));
		public static readonly DependencyProperty CanModifyParametersProperty = DependencyProperty.Register("CanModifyParameters", typeof(Boolean), typeof(PageTest));
		public static readonly DependencyProperty ConnectionStringProperty = DependencyProperty.Register("ConnectionString", typeof(String), typeof(PageTest));
		public static readonly DependencyProperty KeysStringProperty = DependencyProperty.Register("KeysString", typeof(String), typeof(PageTest));
		public static readonly DependencyProperty RequestStringProperty = DependencyProperty.Register("RequestString", typeof(String), typeof(PageTest));
		public static readonly DependencyProperty TransactionProperty = DependencyProperty.Register("Transaction", typeof(DbTransaction), typeof(PageTest));
		public static readonly DependencyProperty OperationProperty = DependencyProperty.Register("Operation", typeof(DbOperation), typeof(PageTest));
		/// <summary>
		/// True while a worker thread resolves a linked node in LoadParameters; while set, it
		/// disables Apply and Refresh.
		/// </summary>
		private Boolean m_Loading;
		private String m_Priv;
		/// <summary>
		/// The node currently shown. Its id_object is compared with a completion's user state so
		/// that parameter lists for an earlier node are dropped.
		/// </summary>
		private Node m_Node;
		private MetaRequest SelectInputParameters;
		private MetaRequest Request;
		private DataView m_InputParameters;
		private DataView m_OutputParameters;
		private GridViewColumnHeader m_LastHeaderClicked;
		private ListSortDirection m_LastDirection;
		public DataView InputParameters
		{
			get
			{
				return m_InputParameters;
			}
			set
			{
				m_InputParameters = value;
				TabInputParameters.DataContext = value;
			}
		}
		public DataView OutputParameters
		{
			get
			{
				return m_OutputParameters;
			}
			set
			{
				m_OutputParameters = value;
				TabOutputParameters.DataContext = value;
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
		public Boolean CanModifyParameters
		{
			get
			{
				return (Boolean)GetValue(CanModifyParametersProperty);
			}
			set
			{
				SetValue(CanModifyParametersProperty, value);
			}
		}
		public String ConnectionString
		{
			get
			{
				return (String)GetValue(ConnectionStringProperty);
			}
			set
			{
				SetValue(ConnectionStringProperty, value);
			}
		}
		public String KeysString
		{
			get
			{
				return (String)GetValue(KeysStringProperty);
			}
			set
			{
				SetValue(KeysStringProperty, value);
			}
		}
		public String RequestString
		{
			get
			{
				return (String)GetValue(RequestStringProperty);
			}
			set
			{
				SetValue(RequestStringProperty, value);
			}
		}
		public DbTransaction Transaction
		{
			get
			{
				return (DbTransaction)GetValue(TransactionProperty);
			}
			set
			{
				SetValue(TransactionProperty, value);
			}
		}
		public DbOperation Operation
		{
			get
			{
				return (DbOperation)GetValue(OperationProperty);
			}
			set
			{
				SetValue(OperationProperty, value);
			}
		}
		/// <summary>
		/// Maps a command name to the last non-null input values, keyed by parameter name. All
		/// access to it goes through a lock on the dictionary.
		/// </summary>
		private Dictionary<String, Dictionary<String, Object>> m_ParameterCache = new Dictionary<String, Dictionary<String, Object>>();
		#region Методы
		#region - Public -
		public PageTest()
		{
			InitializeComponent();
			SelectInputParameters = new MetaRequest(Meta.Connection, "metabase.parameter.list");
			Request = new MetaRequest();
			RegisterName("Page", this);
			RegisterName("Request", Request);
			// Making the page the owner lets CountByOwner, CloseByOwner and EndExecuteByOwner find
			// and stop every request the page started.
			SelectInputParameters.Owner = SelectInputParameters.Data = Request.Owner = Request.Data = this;
			SelectInputParameters.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectInputParametersExecuted);
			Request.ExecuteProgress += new ExecuteProgressChangedEventHandler(RequestExecuteProgress);
			Request.ExecuteCompleted += new ExecuteCompletedEventHandler(RequestExecuted);
			// Defaults: no shared transaction, results read as rows.
			Transaction = DbTransaction.Independent;
			Operation = DbOperation.ExecuteReader;
			ConnectionString = "*.*";
			LabelKeys.ToolTip = "String with key/value pairs that can override connection string parameters\nFor example: usr = 'tiger'; pwd = 'scott'";
		}
		public void Load(Node node)
		{
			// Requests still running for the previous node are closed and ended before the page
			// switches to the new one.
			if (MetaRequest.CountByOwner(this) > 0)
			{
				MetaRequest.CloseByOwner(this);
				MetaRequest.EndExecuteByOwner(this);
			}
			// A null node only stores the current inputs in the cache and leaves the page as it
			// is.
			if (node == null)
			{
				SaveParameters();
				return;
			}
			m_Node = node;
			InputParameters = null;
			OutputParameters = null;
			ListResult.ItemsSource = null;
			ListResult.View = null;
			TextId.Text = TextState.Text = TextTime.Text = TextResult.Text = TextMessage.Text = String.Empty;
			// The parameter-list request is pointed at the new command; its completion is matched
			// against this id.
			SelectInputParameters["command"] = node.Row["id_object"];
			m_Priv = m_Node.Row["priv_str"].ToString();
			Update();
			// Forces WPF to re-evaluate CanExecute, because the page's state changed outside any
			// input event.
			CommandManager.InvalidateRequerySuggested();
		}
		#endregion
		#region - Private -
		private void SaveParameters()
		{
			// Saving needs both a command name and at least one input row.
			if (!String.IsNullOrEmpty(RequestString) && InputParameters != null && InputParameters.Count > 0)
			{
				Dictionary<String, Object> values = new Dictionary<String, Object>();
				Object value;
				foreach (DataRowView parameter in InputParameters)
				{
					value = parameter["value"];
					// DBNull is treated as empty. If no value was entered, any earlier cache entry
					// for this command is left unchanged rather than removed.
					if (value != null && Convert.IsDBNull(value))
						value = null;
					if (value != null)
						values[parameter["name"].ToString()] = value;
				}
				if (values.Count > 0)
					lock (m_ParameterCache)
						m_ParameterCache[RequestString] = values;
			}
		}
		private void LoadParameters()
		{
			// A non-empty url means the parameters belong to another node, which has to be
			// resolved off the UI thread.
			String url = m_Node.Row["url"].ToString();
			Object command = m_Node.Row["id_object"];
			Root root = m_Node.Root;
			if (!String.IsNullOrEmpty(url))
			{
				// The UI thread's context is captured here, before the thread hop, and handed to
				// BeginExecuteReader.
				SynchronizationContext context = SynchronizationContext.Current;
				ThreadPool.QueueUserWorkItem(delegate(Object state)
				{
					// Locking on the page serialises concurrent lookups. The finally block clears
					// m_Loading even when GetNode throws.
					lock (this)
					{
						m_Loading = true;
						try
						{
							Node node = Commands.GetNode(root, url, 5);
							if (node != null)
							{
								MetaRequest request = new MetaRequest(Meta.Connection, "metabase.parameter.list");
								request.Owner = request.Data = this;
								request.ExecuteCompleted += new ExecuteCompletedEventHandler(SelectInputParametersExecuted);
								request["command"] = node.Row["id_object"];
								// The user state is the selected node's id, not the linked node's,
								// so the id check in SelectInputParametersExecuted accepts this
								// result.
								request.BeginExecuteReader(true, false, null, command, context);
							}
						}
						finally
						{
							m_Loading = false;
						}
					}
				});
				return;
			}
			SelectInputParameters["command"] = command;
			// The user state is the command id, which SelectInputParametersExecuted uses to reject
			// results for a node that is no longer selected.
			SelectInputParameters.BeginExecuteReader(true, false, null, command);
		}
		public void Update()
		{
			Node node = m_Node;
			RequestString = String.Empty;
			// Names are collected upward until the node whose parent has no parent or no row, so
			// the topmost node is never included. For example, root > hr > pkg > proc gives
			// "hr.pkg.proc".
			while ((node != null) && (node.Parent != null) && (node.Row != null && node.Parent.Row != null))
			{
				RequestString = node.Row["name"].ToString() + (RequestString.Length > 0 ? '.' + RequestString : String.Empty);
				node = node.Parent;
			}
			SaveParameters();
			LoadParameters();
		}
		private void SelectInputParametersExecuted(Object sender, AsyncCompletedEventArgs e)
		{
			DataTable table = ((MetaRequest)sender).Table;
			// A result for a node that is no longer selected is ignored, though commands are still
			// requeried.
			if (table != null && m_Node.Row["id_object"].ToString() == e.UserState.ToString())
			{
				// DataTable looks up column names case-insensitively, so the lower-case names in
				// the filters and row accessors below still match.
				foreach (DataColumn column in table.Columns)
					column.ColumnName = column.ColumnName.ToUpper();
				// The added column holds the text the user types for each parameter.
				table.Columns.Add("VALUE", typeof(String));

				// Inputs leave out cursors and parameters that have a system value. Outputs are
				// built on a copy of the table, so input edits never change output rows.
				// InputOutput parameters appear in both views.
				InputParameters = new DataView(table, "type <> 'Cursor' and isnull(sys_value, '') = '' and (direction = 'Input' or direction = 'InputOutput')", null, DataViewRowState.CurrentRows);
				OutputParameters = new DataView(table.Copy(), "type <> 'Cursor' and (direction = 'ReturnValue' or direction = 'InputOutput' or direction = 'Output')", null, DataViewRowState.CurrentRows);

				Object cachedValue;
				{
					Dictionary<String, Object> cachedValues;
					if (!String.IsNullOrEmpty(RequestString) && InputParameters != null && InputParameters.Count > 0)
					{
						lock (m_ParameterCache)
							m_ParameterCache.TryGetValue(RequestString, out cachedValues);
						if (cachedValues != null)
							foreach (DataRowView input in InputParameters)
							{
								cachedValues.TryGetValue(input["name"].ToString(), out cachedValue);
								// Only parameters that have a cached value are overwritten; the
								// rest keep their empty VALUE.
								if (cachedValue != null)
									input["value"] = cachedValue;
							}
					}
				}
			}
			CommandManager.InvalidateRequerySuggested();
		}
		private void RequestExecuteProgress(Object sender, ExecuteProgressChangedEventArgs e)
		{
			// Columns are built once per run, on the first progress report that has a table.
			// ApplyExecuted clears ItemsSource, which makes the next run rebuild them.
			if (Request.Table != null && Operation == DbOperation.ExecuteReader && ListResult.ItemsSource == null)
			{
				GridView grid = new GridView();
				foreach (DataColumn column in Request.Table.Columns)
				{
					GridViewColumn gridColumn = new GridViewColumn();
					gridColumn.Header = column.ColumnName;
					Binding binding = new Binding(column.ColumnName);
					binding.Converter = Resources["StringConverter"] as IValueConverter;
					gridColumn.DisplayMemberBinding = binding;
					gridColumn.HeaderTemplate = Resources["HeaderTemplate"] as DataTemplate;
					grid.Columns.Add(gridColumn);
				}
				ListResult.View = grid;
				ListResult.ItemsSource = Request.Table.DefaultView;
			}
		}
		private void RequestExecuted(Object sender, ExecuteCompletedEventArgs e)
		{
			if (Request.IsOpen)
			{
				// While the request is open, an OnIdle completion means the open finished, so the
				// command is started. Any other completion means the command finished;
				// MultipleCommit commits, and every other mode rolls back; either closes the request, so
				// its completion ends the run. The stopwatch is passed on so the time is shown after the close.
				if (e.Behavior == RunBehavior.OnIdle)
					Execute();
				else
				{
					switch (Transaction)
					{
					case DbTransaction.MultipleCommit: Request.BeginCommit(DbBehavior.OpenOnIdle, null, e.UserState); break;
					default: Request.BeginRollback(DbBehavior.OpenOnIdle | DbBehavior.CloseOnSuccess, null, e.UserState); break;
					}
				}
				return;
			}
			// After the commit or rollback has closed the request, UserState is the stopwatch that
			// Execute passed along. When it is null, the time field stays blank.
			Stopwatch timer = e.UserState as Stopwatch;
			if (timer != null)
				timer.Stop();
			TextTime.Text = e.UserState == null ? String.Empty : timer.ElapsedMilliseconds.ToString();
			TextId.Text = e.Id.ToString();
			TextResult.Text = Request.Result == null ? String.Empty : Request.Result.ToString();
			if (e.Error != null)
				TextMessage.Text = e.Error.Message;
			TextState.Text = Request.IsOpen ? "Open" : "Closed";
			// Canceled takes precedence over failed, for example "Closed | Canceled".
			if (Request.IsCanceled || Request.Error != null)
				TextState.Text += Request.IsCanceled ? " | Canceled" : " | Failed";
			if (OutputParameters != null)
			{
				foreach (DataRowView parameter in OutputParameters)
				{
					// Outputs are blanked first, so values from an earlier run do not remain for
					// parameters this run did not return.
					parameter["value"] = null;
				}
				foreach (MetaParameter parameter in Request.Parameters)
				{
					foreach (DataRowView output in OutputParameters)
						if (parameter.Name.Equals(output["name"]))
						{
							output["value"] = parameter.Value;
						}
				}
			}
			CommandManager.InvalidateRequerySuggested();
		}
		private void ApplyExecuted(Object sender, ExecutedRoutedEventArgs e)
		{
			// The sort from the previous run is cleared before the old results are dropped.
			if (ListResult.Items != null)
				ListResult.Items.SortDescriptions.Clear();
			ListResult.ItemsSource = null;
			ListResult.View = null;
			TextId.Text = TextState.Text = TextTime.Text = TextResult.Text = TextMessage.Text = String.Empty;
			// A new connection is built on each run from the current connection and keys strings.
			Request.Connection = new MetaConnection(ConnectionString, KeysString);
			Request.Text = RequestString;
			Request.Parameters.Clear();
			Object value;
			if (InputParameters != null)
			{
				foreach (DataRowView param in InputParameters)
				{
					value = param["value"];
					// Empty text becomes null. Other text is converted by its declared type, and
					// an unknown type is parsed as String, which keeps the text. When one of the
					// caught conversion errors occurs, the raw text is passed through unchanged.
					if (value != null && value.ToString().Length == 0)
						value = null;
					else
						try
						{
							switch (DbParse.ParseEnum<DbType>(param["type"].ToString(), DbType.String))
							{
							case DbType.Boolean: value = Convert.ToBoolean(value, CultureInfo.CurrentCulture); break;
							case DbType.Byte: value = Convert.ToByte(value, CultureInfo.CurrentCulture); break;
							case DbType.SByte: value = Convert.ToSByte(value, CultureInfo.CurrentCulture); break;
							case DbType.Int16: value = Convert.ToInt16(value, CultureInfo.CurrentCulture); break;
							case DbType.Int32: value = Convert.ToInt32(value, CultureInfo.CurrentCulture); break;
							case DbType.Int64: value = Convert.ToInt64(value, CultureInfo.CurrentCulture); break;
							case DbType.UInt16: value = Convert.ToUInt16(value, CultureInfo.CurrentCulture); break;
							case DbType.UInt32: value = Convert.ToUInt32(value, CultureInfo.CurrentCulture); break;
							case DbType.UInt64: value = Convert.ToUInt64(value, CultureInfo.CurrentCulture); break;
							case DbType.VarNumeric:
							case DbType.Currency:
							case DbType.Decimal: value = Convert.ToDecimal(value, CultureInfo.CurrentCulture); break;
							case DbType.Double: value = Convert.ToDouble(value, CultureInfo.CurrentCulture); break;
							case DbType.Single: value = Convert.ToSingle(value, CultureInfo.CurrentCulture); break;
							case DbType.Date:
							case DbType.Time:
							case DbType.DateTime:
							case DbType.DateTime2: value = Convert.ToDateTime(value, CultureInfo.CurrentCulture); break;
							}
						}
						catch (ArgumentException) { }
						catch (FormatException) { }
						catch (OverflowException) { }
						catch (InvalidCastException) { }
					Request[param["name"].ToString()] = value;
				}
			}
			// A shared transaction must be opened first. The open's completion reaches
			// RequestExecuted, which calls Execute. If the request is already open, the command
			// runs at once.
			if (Transaction != DbTransaction.Independent && !Request.IsOpen)
				Request.BeginOpen(true);
			else
				Execute();
			CommandManager.InvalidateRequerySuggested();
		}
		private void Execute()
		{
			// The stopwatch travels as the request's user state until RequestExecuted reads the
			// elapsed milliseconds.
			Stopwatch timer = new Stopwatch();
			timer.Start();
			switch (Operation)
			{
			case DbOperation.ExecuteNonQuery: Request.BeginExecuteNonQuery(null, timer); break;
			case DbOperation.ExecuteScalar: Request.BeginExecuteScalar(null, timer); break;
			case DbOperation.ExecuteReader:
			// An XML reader operation is run in the same way as a plain reader.
			case DbOperation.ExecuteXmlReader: Request.BeginExecuteReader(true, false, null, timer); break;
			}
		}
		private void ApplyCanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			// CanModify is set as a side effect of each requery, so bound controls lock while any
			// owned request runs or a lookup is in progress.
			e.CanExecute = CanModify = MetaRequest.CountByOwner(this) == 0 && !m_Loading;
			CanModifyParameters = CanModify && InputParameters != null && InputParameters.Count > 0;
		}
		private void CancelExecuted(Object sender, ExecutedRoutedEventArgs e)
		{
			// Cancel stops every request owned by the page, including any open transaction,
			// without committing.
			MetaRequest.CloseByOwner(this);
			MetaRequest.EndExecuteByOwner(this);
			CommandManager.InvalidateRequerySuggested();
		}
		private void CancelCanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = MetaRequest.CountByOwner(this) > 0;
		}
		private void RefreshExecuted(Object sender, ExecutedRoutedEventArgs e)
		{
			// Refresh discards the cached inputs for this command, so the reloaded parameters come
			// back empty.
			if (!String.IsNullOrEmpty(RequestString))
				lock (m_ParameterCache)
					m_ParameterCache.Remove(RequestString);
			ListResult.ItemsSource = null;
			ListResult.View = null;
			InputParameters = null;
			OutputParameters = null;
			TextId.Text = TextState.Text = TextTime.Text = TextResult.Text = TextMessage.Text = String.Empty;
			LoadParameters();
			CommandManager.InvalidateRequerySuggested();
		}
		private void RefreshCanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = MetaRequest.CountByOwner(this) == 0 && !m_Loading;
		}
		private void ColumnHeaderClicked(Object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
			if (header != null && header.Column != null)
			{
				ListSortDirection direction;
				// A second click on the same header while it is sorted ascending switches it to
				// descending; any other click sorts ascending.
				if (header == m_LastHeaderClicked && m_LastDirection == ListSortDirection.Ascending)
				{
					direction = ListSortDirection.Descending;
					header.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
				}
				else
				{
					direction = ListSortDirection.Ascending;
					header.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
				}
				// The arrow template is removed from the previously sorted column.
				if (m_LastHeaderClicked != null && header != m_LastHeaderClicked)
					m_LastHeaderClicked.Column.HeaderTemplate = null;
				// The sort key is the column's binding path, which is the result column's name.
				Sort(sender as ListView, ((Binding)header.Column.DisplayMemberBinding).Path.Path, direction);
				m_LastHeaderClicked = header;
				m_LastDirection = direction;
			}
		}
		private void Sort(ListView list, String sortBy, ListSortDirection direction)
		{
			list.Items.SortDescriptions.Clear();
			SortDescription sortDescription = new SortDescription(sortBy, direction);
			list.Items.SortDescriptions.Add(sortDescription);
			// Refresh re-applies the single sort description to the items.
			list.Items.Refresh();
		}
		#endregion
		#endregion
	}
}
