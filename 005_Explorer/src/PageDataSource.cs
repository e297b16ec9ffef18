/*
 * Edits one data source's settings in a tabbed page. Load resets the page for a tree node: a node
 * without an id gets a blank one-row table built locally, and a saved node has its stored row read
 * asynchronously through Select. All three MetaRequests have this page as owner, so the
 * owner-based count gates every CanExecute handler, and Load or Cancel can stop all pending work
 * at once. Apply sends the bound row to Update or Insert, and both completions re-run Select,
 * which refreshes Table and the tree node's row. A thread-pool call fills the provider list in
 * parallel and hands the result back to the UI thread.
 */
using System;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Xml.XPath;

using ObnoLia;

namespace Explorer
{
	public partial class PageDataSource : Page, IContent
	{

		#region Constants

		/// <summary>
		/// Set in ApplyCanExecute as the general edit state; CanModifyAudit and CanModifyStat are
		/// derived from it there.
		/// </summary>
		public static readonly DependencyProperty CanModifyProperty = DependencyProperty.Register(
			"CanModify", typeof(Boolean), typeof(PageDataSource)
			);

		public static readonly DependencyProperty CanModifyAuditProperty = DependencyProperty.Register(
			"CanModifyAudit", typeof(Boolean), typeof(PageDataSource)
			);

		public static readonly DependencyProperty CanModifyStatProperty = DependencyProperty.Register(
			"CanModifyStat", typeof(Boolean), typeof(PageDataSource)
			);

		#endregion

		#region Fields

		/// <summary>
		/// Read in Load from the node's log_access column; CanModifyAudit is true only when this
		/// flag and CanModify are both true.
		/// </summary>
		private bool m_Log;

		/// <summary>
		/// Read in Load from the node's stat_access column; it gates CanModifyStat the same way
		/// m_Log gates CanModifyAudit.
		/// </summary>
		private bool m_Stat;

		/// <summary>
		/// Privilege letters from the node's priv_str. 'R' shows the properties tab, 'P' the
		/// permission tab, and 'W' allows editing. It starts empty so the IndexOf checks work
		/// before any Load.
		/// </summary>
		private string m_Priv = String.Empty;

		/// <summary>
		/// The node being shown. Whether its id_object is DBNull decides whether the page inserts a
		/// new object or updates an existing one.
		/// </summary>
		private Node m_Node;

		private MetaRequest Select;

		private MetaRequest Update;

		private MetaRequest Insert;

		private PageACL PageACL;

		private DataTable m_Table;

		#endregion

		#region Properties

		public DataTable Table
		{
			get 
			{ 
				return m_Table; 
			}
			// Points DataContext at the first row of the default view, so the bindings follow the
			// table; a null or empty table clears the bindings.
			set 
			{ 
				m_Table = value;
				
				if(value != null && value.DefaultView.Count > 0)
				{
					DataContext = value.DefaultView[0].Row;
				}
				else
				{
					DataContext = null;
				}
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

		#endregion

		public PageDataSource()
		{
			InitializeComponent();

			Select = new MetaRequest(Meta.Connection, "metabase.datasource.info");
			Update = new MetaRequest(Meta.Connection, "metabase.datasource.update");
			Insert = new MetaRequest(Meta.Connection, "metabase.datasource.insert");
			
			RegisterName("Page", this);

			// With this page as owner of all three requests, the static ByOwner calls count, close
			// or end them together.
			Select.Data = Select.Owner = Update.Data = Update.Owner = Insert.Data = Insert.Owner = this;
			
			Select.ExecuteCompleted += SelectCompleted;
			Update.ExecuteCompleted += UpdateCompleted;
			Insert.ExecuteCompleted += InsertCompleted;

			PageACL = new PageACL();

			LabelKeys.ToolTip = "String with key/value pairs that indicates which connection string parameters can be overrided by client\n" +
				"For example: usr = User Id; pwd = Password";
		}

		public void Load(Node node)
		{
			// Stops requests still running for the previous node, so their completions cannot
			// overwrite the state of the new node.
			if(MetaRequest.CountByOwner(this) > 0)
			{
				MetaRequest.CloseByOwner(this);
				MetaRequest.EndExecuteByOwner(this);
			}

			// A null node only clears the ACL page; m_Node and Table keep their previous values.
			if(node == null)
			{
				PageACL.Load(null);
				return;
			}

			m_Node = node;

			// Clearing the table drops stale bindings while the new data is being read or built.
			Table = null;

			GetProviders();

			Select["datasource"] = node.Row["id_object"];
			m_Priv = m_Node.Row["priv_str"].ToString();
			// These access flags are stored as the string "1"; any other value, DBNull included,
			// reads as false.
			m_Log = m_Node.Row["log_access"].ToString() == "1";
			m_Stat = m_Node.Row["stat_access"].ToString() == "1";

			// A node without an id has not been saved yet. The page builds a blank row locally and
			// aims Insert at the parent's id.
			if(m_Node.Row["id_object"] == DBNull.Value)
			{
				Insert["parent"] = node.Parent.Row["id_object"];

				if(Table == null)
				{
					DataTable table = new DataTable();

					table.Columns.Add("ID_OBJECT", typeof(Object));
					table.Columns.Add("NAME", typeof(String));
					table.Columns.Add("NOTE", typeof(String));
					table.Columns.Add("IS_AUDIT", typeof(String));
					table.Columns.Add("IS_STAT", typeof(String));
					table.Columns.Add("IMPERSONATE", typeof(String));
					table.Columns.Add("URL", typeof(String));
					table.Columns.Add("CONNECTION", typeof(String));
					table.Columns.Add("PROVIDER", typeof(String));
					table.Columns.Add("OVERRIDABLE_KEYS", typeof(String));
					table.Columns.Add("DEFAULT_LOGIN", typeof(String));
					table.Columns.Add("MIN_TIMEOUT", typeof(Int32));
					table.Columns.Add("MAX_TIMEOUT", typeof(Int32));
					table.Columns.Add("MIN_ACCESS_TIMEOUT", typeof(Int32));
					table.Columns.Add("MAX_ACCESS_TIMEOUT", typeof(Int32));
					table.Columns.Add("MIN_LIFETIME", typeof(Int32));
					table.Columns.Add("MAX_LIFETIME", typeof(Int32));
					table.Columns.Add("MIN_RECORDS_PER_CALL", typeof(Int32));
					table.Columns.Add("MAX_RECORDS_PER_CALL", typeof(Int32));
					table.Columns.Add("MAX_RECORDS", typeof(Int32));
					table.Columns.Add("MIN_READER_TIMEOUT", typeof(Int32));
					table.Columns.Add("MAX_READER_TIMEOUT", typeof(Int32));

					DataRow row = table.NewRow();

					// Numeric limits start at -1 for minimums and 0 for maximums. Every other
					// column stays DBNull, so name and provider read as empty strings and Apply
					// stays disabled until the user fills them in.
					row["MIN_TIMEOUT"] = row["MIN_ACCESS_TIMEOUT"] = row["MIN_LIFETIME"] = row["MIN_RECORDS_PER_CALL"] = row["MIN_READER_TIMEOUT"] = -1;
					row["MAX_TIMEOUT"] = row["MAX_ACCESS_TIMEOUT"] = row["MAX_LIFETIME"] = row["MAX_RECORDS_PER_CALL"] = row["MAX_READER_TIMEOUT"] = row["MAX_RECORDS"] = 0;

					table.Rows.Add(row);
					// AcceptChanges marks the defaults as Unchanged. Apply and Cancel are then
					// enabled by the id_object == DBNull test rather than by an edit.
					table.AcceptChanges();

					Table = table;
				}

				// An unsaved object has no id to attach permissions to, so the ACL frame is
				// emptied and its tab hidden.
				FrameACL.Content = null;
								
				TabPermission.Visibility = Visibility.Collapsed;
				TabControl.SelectedItem = TabProperties;
			}
			else
			{
				// For a saved node the read is asynchronous, and Table is filled later in
				// SelectCompleted.
				Select.BeginExecuteReader();

				PageACL.Load(node);

				FrameACL.Content = PageACL;
				TabPermission.Visibility = m_Priv.IndexOf('P') < 0 ? Visibility.Collapsed : Visibility.Visible;
			}

			TabProperties.Visibility = m_Priv.IndexOf('R') < 0 ? Visibility.Collapsed : Visibility.Visible;

			// Keeps the current tab if it is still visible. Otherwise it picks properties, or else
			// permissions, even if that tab is hidden too.
			if(TabControl.SelectedItem == null || ((UIElement)TabControl.SelectedItem).Visibility != Visibility.Visible)
			{
				if(TabProperties.Visibility == Visibility.Visible)
				{
					TabControl.SelectedItem = TabProperties;
				}
				else
				{
					TabControl.SelectedItem = TabPermission;
				}
			}

			// Command states depend on the request count and the table, so WPF is asked to
			// re-query them after these changes.
			CommandManager.InvalidateRequerySuggested();
		}

		private void GetProviders()
		{
			// The provider query runs on the thread pool so the service call does not block the
			// UI. ItemsSource is set through the Dispatcher because only the UI thread may touch
			// the list.
			ThreadPool.QueueUserWorkItem
			(
				new WaitCallback
				(
					delegate(Object e)
					{
						// Any exception from the query or the hand-off is caught here, and the
						// list keeps its previous items.
						try
						{
							string[] providers = null;

							IDbService service = MetaRequest.DefaultClient.ChannelFactory.CreateChannel();

							// The channel is aborted in finally whether the call returns or
							// throws.
							try
							{
								providers = service.GetProviders();
							}
							finally
							{
								((System.ServiceModel.ICommunicationObject)service).Abort();
							}

							if(providers != null)
							{
								Array.Sort(providers);
							}

							ListProviders.Dispatcher.Invoke
							(
								DispatcherPriority.Normal, new SendOrPostCallback
								(
									delegate(Object arg)
									{
										ListProviders.ItemsSource = providers;
									}
								),
								null
							);
						}
						catch
						{
						}
					}
				)
			);
		}

		private void SelectCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			// Table is assigned even after an error or cancel. The tree node's row is updated only
			// when a row actually came back.
			Table = Select.Table;

			if(!e.Cancelled && e.Error == null && Select.Table != null && Select.Table.Rows.Count > 0)
			{
				DataRow row = Select.Table.Rows[0];

				m_Node.Update(row);
			}

			CommandManager.InvalidateRequerySuggested();
		}

		private void UpdateCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			// On success the record is reread so the page shows the stored values. On failure only
			// the command states are refreshed, and the user's edits stay in the row.
			if(!e.Cancelled && e.Error == null)
			{
				Select.BeginExecuteReader();
			}
			else
			{
				CommandManager.InvalidateRequerySuggested();
			}
		}

		private void InsertCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			// The insert's "result" parameter carries the new id. It is written to the node's row
			// and to Select's parameter, so the reread loads the new object into Table.
			if(!e.Cancelled && e.Error == null && Insert["result"] != null && Insert["result"] != DBNull.Value)
			{
				m_Node.Row["id_object"] = Select["datasource"] = Insert["result"];

				Select.BeginExecuteReader();

				PageACL.Load(m_Node);

				FrameACL.Content = PageACL;
				// Shown without checking m_Priv for 'P', unlike in Load.
				TabPermission.Visibility = Visibility.Visible;
			}
			else
			{
				CommandManager.InvalidateRequerySuggested();
			}
		}

		private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if(Table == null || Table.Rows.Count <= 0)
			{
				return;
			}

			// DataTable column lookup is case-insensitive, so these lower-case names match the
			// upper-case columns created in Load.
			DataRow row = Table.Rows[0];

			if(row["id_object"] != DBNull.Value)
			{
				Update["datasource"] = row["id_object"];
				Update["name"] = row["name"];
				Update["audit"] = row["is_audit"];
				Update["stat"] = row["is_stat"];
				Update["url"] = row["url"];
				Update["note"] = row["note"];
				Update["connection"] = row["connection"];
				Update["provider"] = row["provider"];
				// Some parameter names differ from the columns: overridable_keys is sent as
				// user_keys and default_login as login.
				Update["user_keys"] = row["overridable_keys"];
				Update["login"] = row["default_login"];
				Update["impersonate"] = row["impersonate"];
				Update["min_timeout"] = row["min_timeout"];
				Update["max_timeout"] = row["max_timeout"];
				Update["min_access_timeout"] = row["min_access_timeout"];
				Update["max_access_timeout"] = row["max_access_timeout"];
				Update["min_lifetime"] = row["min_lifetime"];
				Update["max_lifetime"] = row["max_lifetime"];
				Update["min_records_per_call"] = row["min_records_per_call"];
				Update["max_records_per_call"] = row["max_records_per_call"];
				Update["max_records"] = row["max_records"];
				Update["min_reader_timeout"] = row["min_reader_timeout"];
				Update["max_reader_timeout"] = row["max_reader_timeout"];

				Update.BeginExecuteNonQuery();
			}
			else
			{
				Insert["name"] = row["name"];
				Insert["audit"] = row["is_audit"];
				Insert["stat"] = row["is_stat"];
				Insert["url"] = row["url"];
				Insert["note"] = row["note"];
				Insert["connection"] = row["connection"];
				Insert["provider"] = row["provider"];
				Insert["user_keys"] = row["overridable_keys"];
				Insert["login"] = row["default_login"];
				Insert["impersonate"] = row["impersonate"];
				Insert["min_timeout"] = row["min_timeout"];
				Insert["max_timeout"] = row["max_timeout"];
				Insert["min_access_timeout"] = row["min_access_timeout"];
				Insert["max_access_timeout"] = row["max_access_timeout"];
				Insert["min_lifetime"] = row["min_lifetime"];
				Insert["max_lifetime"] = row["max_lifetime"];
				Insert["min_records_per_call"] = row["min_records_per_call"];
				Insert["max_records_per_call"] = row["max_records_per_call"];
				Insert["max_records"] = row["max_records"];
				Insert["min_reader_timeout"] = row["min_reader_timeout"];
				Insert["max_reader_timeout"] = row["max_reader_timeout"];

				Insert.BeginExecuteNonQuery();
			}

			CommandManager.InvalidateRequerySuggested();
		}

		private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Editing requires a row, no request pending for this page, a last Select that was
			// neither canceled nor failed, 'W' in m_Priv, and a node. For example, priv "RP" makes
			// CanModify false.
			CanModify = Table != null && Table.Rows.Count > 0 && MetaRequest.CountByOwner(this) == 0 && !Select.IsCanceled && Select.Error == null && m_Priv.IndexOf('W') >= 0 && m_Node != null;
			CanModifyAudit = CanModify && m_Log;
			CanModifyStat = CanModify && m_Stat;

			// Apply also needs an edited row or an unsaved object, plus non-empty name and
			// provider. A new blank row with name "x" and provider DBNull gives an empty provider
			// string, so Apply stays disabled.
			e.CanExecute = CanModify && 
				(Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value) &&
				Table.Rows[0]["name"] != null && Table.Rows[0]["name"].ToString().Length > 0 && 
				Table.Rows[0]["provider"] != null && Table.Rows[0]["provider"].ToString().Length > 0;
		}

		private void TestExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if(Table == null || Table.Rows.Count == 0)
			{
				return;
			}

			DataRow row = Table.Rows[0];

			// The test connection string is the connection followed by ';' and default_login:
			// "a=1" and "usr=u" give "a=1;usr=u". Impersonation is on only when the column equals
			// "Y", so DBNull means off.
			DbRequest request = new DbRequest(new DbConnection(row["provider"].ToString(), row["connection"].ToString() + ';' + row["default_login"], row["impersonate"].Equals("Y")));
			{
				request.Owner = request.Data = this;
				request.ExecuteCompleted += TestExecuteCompleted;
				request.BeginExecuteNonQuery();
			}

			CommandManager.InvalidateRequerySuggested();
		}

		private void TestExecuteCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			if(!e.Cancelled && e.Error == null)
			{
				// Only success shows a message here; a failed test just refreshes the command
				// states.
				MessageBox.Show(Application.Current.MainWindow, "The test has been completed successfully.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
			}

			CommandManager.InvalidateRequerySuggested();
		}

		private void TestCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Testing needs an idle page and non-empty provider and connection. default_login is
			// not required.
			e.CanExecute = MetaRequest.CountByOwner(this) == 0 && Table != null && Table.Rows.Count > 0 && 
				Table.Rows[0]["provider"].ToString().Length > 0 && Table.Rows[0]["connection"].ToString().Length > 0;
		}

		private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			MetaRequest.CloseByOwner(this);
			MetaRequest.EndExecuteByOwner(this);

			if(Table != null && Table.Rows.Count > 0)
			{
				// For a saved object, RejectChanges restores the last accepted values. DataContext
				// is cleared and then set again because re-assigning the same row would not make
				// the bindings re-read it.
				if(Table.Rows[0]["id_object"] != DBNull.Value)
				{
					Table.RejectChanges();
					
					DataContext = null;
					DataContext = Table.DefaultView[0].Row;
				}
				else
				{
					// For an unsaved object, Cancel removes the placeholder node from the tree and
					// moves focus to the tree's owner.
					m_Node.Parent.RemoveChild(m_Node);
					m_Node.Root.Owner.Focus();
				}
			}

			CommandManager.InvalidateRequerySuggested();
		}

		private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Enabled while any request runs, or while there is an edit or an unsaved object to
			// discard.
			e.CanExecute = MetaRequest.CountByOwner(this) > 0 || (Table != null && Table.Rows.Count > 0 && 
				(Table.Rows[0].RowState != DataRowState.Unchanged || Table.Rows[0]["id_object"] == DBNull.Value));
		}

		private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			GetProviders();

			Select.BeginExecuteReader();

			CommandManager.InvalidateRequerySuggested();
		}

		private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Disabled for an unsaved object, since Select has no id to read.
			e.CanExecute = MetaRequest.CountByOwner(this) == 0 &&
				(Table == null || Table.Rows.Count == 0 || Table.Rows[0]["id_object"] != DBNull.Value);
		}
	}
}
