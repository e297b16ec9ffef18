/*
 * Builds a browsable, lazily expanded tree of callable routines, read from Oracle or SQL Server
 * catalog metadata or from the commands of an assembly or web service loaded through
 * AssemblyLoader. LoadChilds runs one query per node, chosen by the node's depth, and hands the
 * result to Fill, or to FillClasses for assemblies, on the owner's dispatcher thread. Parameters
 * builds a routine's argument rows the first time it is read. The static m_Pool and m_PoolSize,
 * shared by every node, let only one database query run at a time and keep the owner's busy cursor
 * shown while any are pending. CommandName and CommandText derive the name to call from the node's
 * ancestors.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObnoLia;

namespace Explorer
{
	/// <summary>
	/// The node's depth (how many Parent links are non-null) decides what it stands for and which
	/// query, icon and command name apply to it.
	/// </summary>
	public class ProcNode : Node
	{
		/// <summary>
		/// Created signaled, so the first WaitOne passes. Each WaitOne then blocks until the
		/// current query's finally calls Set, allowing one catalog query at a time across all
		/// nodes.
		/// </summary>
		private static AutoResetEvent m_Pool = new AutoResetEvent(true);
		/// <summary>
		/// Counts queries that are waiting or running. The cursor switches to busy when it goes
		/// from 0 to 1 and back to the arrow when it returns to 0.
		/// </summary>
		private static int m_PoolSize = 0;
		/// <summary>
		/// Stays null until Parameters is first read. FillClasses sets it directly for assembly
		/// commands, so no query is run for them.
		/// </summary>
		private DataView m_Parameters;
		private string m_Name;
		private string m_CommandName;
		private string m_CommandNote;
		private bool m_HasChildren;
		/// <summary>
		/// Guards the lazy build in Parameters so concurrent readers don't start the same query
		/// twice.
		/// </summary>
		private object m_Sync = new object();

		/// <summary>
		/// Top node of a tree. It is handed to a RootProc, has no name, and is the level at which
		/// LoadChilds lists owners, databases or assembly classes.
		/// </summary>
		public ProcNode(AddFrom window)
		{
			new RootProc(window).Add(this);
		}

		/// <summary>
		/// Child node built by Fill or FillClasses. hasChildren marks a container (owner, package,
		/// overloaded procedure, class, method group), and source is the icon path.
		/// </summary>
		public ProcNode(string name, bool hasChildren, string source)
		{
			m_Name = name;
			m_HasChildren = hasChildren;
			Source = source;
		}

		public override string Name
		{
			get
			{
				return m_Name;
			}
			// Writes are ignored, so the name always stays the one given at construction.
			set
			{
				return;
			}
		}

		/// <summary>
		/// Leaf nodes are the callable routines. Only they get parameter queries.
		/// </summary>
		public bool IsCommand
		{
			get
			{
				return !m_HasChildren;
			}
		}

		public string CommandName
		{
			get
			{
				// Computed once and cached, so a later change to the ancestors does not refresh
				// it. The setter can override it.
				if (m_CommandName == null)
				{
					// With enough ancestors the node is one numbered overload entry, so its
					// parent's name (the procedure or method) is used. Oracle metadata needs one
					// more level because owners sit under the top node. Only metadata names are
					// lowercased.
					if (AddFrom.Type == AddFromType.Metadata)
						m_CommandName = (AddFrom.Database == DataBase.Oracle && Parent != null && Parent.Parent != null && Parent.Parent.Parent != null && Parent.Parent.Parent.Parent != null ? Parent.Name : m_Name);
					else
						m_CommandName = (Parent != null && Parent.Parent != null && Parent.Parent.Parent != null ? Parent.Name : m_Name);
					if (m_CommandName != null && AddFrom.Type == AddFromType.Metadata)
						m_CommandName = m_CommandName.ToLower();
				}
				return m_CommandName;
			}
			set
			{
				m_CommandName = value;
			}
		}

		public string CommandText
		{
			get
			{
				// An overload entry is replaced by its parent so the overload number is not part
				// of the path. Dll trees need one fewer ancestor than metadata trees for this.
				var node = (Parent != null && Parent.Parent != null && Parent.Parent.Parent != null && (AddFrom.Type == AddFromType.Dll || Parent.Parent.Parent.Parent != null) ? Parent : this);
				var text = new StringBuilder();
				// Builds the path right to left by inserting at position 0. For example, SQL
				// Server metadata for routine GetX in schema dbo of database Sales gives
				// [Sales].[dbo].[GetX], and an Oracle package procedure gives SCOTT.PKG.P.
				do
				{
					if (text.Length > 0)
						text.Insert(0, '.');
					if (AddFrom.Database == DataBase.SQLServer && AddFrom.Type == AddFromType.Metadata)
						text.Insert(0, ']');
					text.Insert(0, node.Name);
					if (AddFrom.Database == DataBase.SQLServer && AddFrom.Type == AddFromType.Metadata)
						text.Insert(0, '[');
					node = node.Parent;
				} while (AddFrom.Type != AddFromType.WebService && node != null && !string.IsNullOrEmpty(node.Name));
				return text.ToString();
			}
		}

		public string CommandNote
		{
			get
			{
				return m_CommandNote;
			}
			set
			{
				m_CommandNote = value;
			}
		}

		public DataView Parameters
		{
			get
			{
				// Returns the same view on later reads. After a failed query it stays the empty
				// view, so the query is not retried.
				lock (m_Sync)
					if (m_Parameters == null)
					{
						// Assigned before notifying. A re-entrant read on the same thread passes
						// the re-entrant lock, sees a non-null view and returns it instead of
						// starting a second query.
						m_Parameters = new DataView();
						NotifyPropertyChanged("Parameters");
						string query = null;
						string[] values = new string[0];
						// Only metadata leaves are queried. Other nodes keep the empty view unless
						// FillClasses set one.
						if (Parent != null && IsCommand && AddFrom.Type == AddFromType.Metadata)
						{
							if (AddFrom.Database == DataBase.Oracle)
							{
								// Returns one row per top-level argument with the same columns the
								// SQL Server branch builds. An unnamed argument becomes 'result',
								// an unnamed OUT becomes ReturnValue, and unlisted data types fall
								// back to 'String'.
								query = "select lower(nvl(argument_name, 'result')) as name, nvl(argument_name, 'result') as servername, 'Normal' as behavior, null as note, null as value, decode(in_out, 'IN/OUT', 'InputOutput', 'IN', 'Input', 'OUT', decode(argument_name, null, 'ReturnValue', 'Output'), 'Input') as direction, decode(data_type, 'VARCHAR2', 'AnsiString', 'NVARCHAR2', 'String', 'FLOAT', 'Number', 'NUMBER', 'Number', 'NATIVE INTEGER', 'Number', 'REF CURSOR', 'Cursor', 'LONG', 'Blob', 'VARCHAR', 'AnsiString', 'NCHAR VARYING', 'String', 'ROWID', 'Guid', 'DATE', 'DateTime', 'RAW', 'Blob', 'LONG RAW', 'Blob', 'BINARY_INTEGER', 'Number', 'NCHAR', 'StringFixedLength', 'CHAR', 'AnsiStringFixedLength', 'BINARY_FLOAT', 'Number', 'BINARY_DOUBLE', 'Number', 'UROWID', 'Guid', 'NCLOB', 'NClob', 'CLOB', 'Clob', 'BLOB', 'Blob', 'BFILE', 'Blob', 'CFILE', 'Blob', 'OBJECT', 'Object', 'TABLE', 'Array', 'VARRAY', 'Array', 'TIME', 'DateTime', 'TIME WITH TIME ZONE', 'DateTime', 'TIMESTAMP', 'DateTime', 'TIMESTAMP WITH TIME ZONE', 'DateTime', 'TIMESTAMP WITH LOCAL TIME ZONE', 'DateTime', 'INTERVAL YEAR TO MONTH', 'DateTime', 'INTERVAL DAY TO SECOND', 'DateTime', 'PL/SQL RECORD', 'Array', 'PL/SQL TABLE', 'Array', 'PL/SQL BOOLEAN', 'Boolean', 'String' ) as type from all_arguments t where owner = :p0 and object_name = :p1 and data_level = 0 ";
								// Picks the filter by depth. values are bound in order as p0, p1
								// and so on, matching the :pN placeholders.
								if (Parent.Parent != null && Parent.Parent.Parent != null && Parent.Parent.Parent.Parent != null)
								{
									query = query + " and package_name = :p2 and overload = :p3 order by position";
									// Overload entry: owner, procedure (object_name), package and
									// the overload id taken from this node's name.
									values = new[] { Parent.Parent.Parent.Name, Parent.Name, Parent.Parent.Name, m_Name };
								}
								else if (Parent.Parent != null && Parent.Parent.Parent != null)
								{
									query = query + " and package_name = :p2 order by position";
									// Procedure in a package without overloads: owner, procedure
									// name, package.
									values = new[] { Parent.Parent.Name, m_Name, Parent.Name };
								}
								else
								{
									query = query + " and package_name is null order by position";
									// Standalone procedure or function directly under its owner.
									values = new[] { Parent.Name, m_Name };
								}
							}
							// The first pending query sets the busy cursor, either directly on the
							// owner's thread or by posting to it.
							if (Interlocked.Increment(ref m_PoolSize) == 1)
							{
								if (Root.Owner.Dispatcher.CheckAccess())
								{
									if (Root.Owner.Cursor != Cursors.AppStarting)
										Root.Owner.Cursor = Cursors.AppStarting;
								}
								else
									Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.ChangeCursorBeforeExecute), Root.Owner);
							}
							// Incremented before waiting, so queued requests also keep the cursor
							// busy.
							m_Pool.WaitOne();
							try
							{
								var table = new DataTable();
								if (AddFrom.Database == DataBase.Oracle)
								{
									var adapter = new OracleDataAdapter(query, AddFrom.ConnectionString);
									for (int i = 0; i < values.Length; i++)
										adapter.SelectCommand.Parameters.AddWithValue("p" + i, values[i]);
									adapter.Fill(table);
								}
								else
								{
									using (var connection = new SqlConnection(AddFrom.ConnectionString))
									{
										connection.Open();
										try
										{
											using (var command = new SqlCommand(CommandText, connection))
											{
												command.CommandType = CommandType.StoredProcedure;
												// SQL Server parameters come from the server through
												// DeriveParameters on the stored procedure named by
												// CommandText, not from a catalog query.
												SqlCommandBuilder.DeriveParameters(command);
												table.Columns.Add("NAME");
												table.Columns.Add("SERVERNAME");
												table.Columns.Add("NOTE");
												table.Columns.Add("VALUE");
												table.Columns.Add("DIRECTION");
												table.Columns.Add("BEHAVIOR");
												table.Columns.Add("TYPE");
												table.BeginLoadData();
												try
												{
													foreach (SqlParameter parameter in command.Parameters)
													{
														// SqlDbType values not listed below keep String.
														var parameterType = ObnoLia.DbType.String;
														switch (parameter.SqlDbType)
														{
															case SqlDbType.BigInt:
																parameterType = ObnoLia.DbType.Int64;
																break;
															case SqlDbType.Binary:
																parameterType = ObnoLia.DbType.Binary;
																break;
															case SqlDbType.Bit:
																parameterType = ObnoLia.DbType.Boolean;
																break;
															case SqlDbType.Char:
																parameterType = ObnoLia.DbType.AnsiStringFixedLength;
																break;
															case SqlDbType.DateTime:
																parameterType = ObnoLia.DbType.DateTime;
																break;
															case SqlDbType.Decimal:
																parameterType = ObnoLia.DbType.Decimal;
																break;
															case SqlDbType.Float:
																parameterType = ObnoLia.DbType.Double;
																break;
															case SqlDbType.Image:
																parameterType = ObnoLia.DbType.Blob;
																break;
															case SqlDbType.Int:
																parameterType = ObnoLia.DbType.Int32;
																break;
															case SqlDbType.Money:
																parameterType = ObnoLia.DbType.Currency;
																break;
															case SqlDbType.NChar:
																parameterType = ObnoLia.DbType.StringFixedLength;
																break;
															case SqlDbType.NText:
																parameterType = ObnoLia.DbType.NClob;
																break;
															case SqlDbType.NVarChar:
																parameterType = ObnoLia.DbType.String;
																break;
															case SqlDbType.Real:
																parameterType = ObnoLia.DbType.Single;
																break;
															case SqlDbType.SmallDateTime:
																parameterType = ObnoLia.DbType.DateTime;
																break;
															case SqlDbType.SmallInt:
																parameterType = ObnoLia.DbType.Int16;
																break;
															case SqlDbType.SmallMoney:
																parameterType = ObnoLia.DbType.Currency;
																break;
															case SqlDbType.Text:
																parameterType = ObnoLia.DbType.Clob;
																break;
															case SqlDbType.Timestamp:
																parameterType = ObnoLia.DbType.Binary;
																break;
															case SqlDbType.TinyInt:
																parameterType = ObnoLia.DbType.Byte;
																break;
															case SqlDbType.Udt:
																parameterType = ObnoLia.DbType.Object;
																break;
															case SqlDbType.UniqueIdentifier:
																parameterType = ObnoLia.DbType.Guid;
																break;
															case SqlDbType.VarBinary:
																parameterType = ObnoLia.DbType.Binary;
																break;
															case SqlDbType.VarChar:
																parameterType = ObnoLia.DbType.AnsiString;
																break;
															case SqlDbType.Variant:
																parameterType = ObnoLia.DbType.Object;
																break;
															case SqlDbType.Xml:
																parameterType = ObnoLia.DbType.Xml;
																break;
														}
														// A return value is named "result" and a leading '@'
														// is stripped for the display name, e.g.
														// "@CustomerId" becomes "CustomerId". The full
														// server name goes in the second column.
														table.LoadDataRow(new object[] { parameter.Direction == ParameterDirection.ReturnValue ? "result" : parameter.ParameterName.Length > 0 && parameter.ParameterName[0] == '@' ? parameter.ParameterName.Substring(1) : parameter.ParameterName, parameter.ParameterName, DBNull.Value, DBNull.Value, parameter.Direction.ToString(), "Normal", parameterType.ToString() }, true);
													}
												}
												finally
												{
													table.EndLoadData();
												}
											}
										}
										finally
										{
											connection.Close();
										}
									}
								}
								// Replaces the empty view only on success.
								m_Parameters = table.DefaultView;
							}
							catch (Exception e)
							{
								// Errors are shown on the UI thread, posted there when the read
								// happens on another thread.
								if (Application.Current.Dispatcher.CheckAccess())
									MessageBox.Show(Application.Current.MainWindow, e.Message, e.Source, MessageBoxButton.OK, MessageBoxImage.Hand);
								else
									Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.OnException), e.Message);
							}
							finally
							{
								// The last pending query restores the arrow cursor. Set always
								// runs, so a failed query still releases the next waiter.
								if (Interlocked.Decrement(ref m_PoolSize) == 0)
								{
									if (Root.Owner.Dispatcher.CheckAccess())
									{
										if (Root.Owner.Cursor != Cursors.Arrow)
											Root.Owner.Cursor = Cursors.Arrow;
									}
									else
										Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.ChangeCursorAfterExecute), Root.Owner);
								}
								m_Pool.Set();
							}
						}
						// Second notification, so bindings read the filled view.
						NotifyPropertyChanged("Parameters");
					}
				return m_Parameters;
			}
		}

		/// <summary>
		/// Loads the next level for this node, only on the first call because m_Items is set at
		/// once. The node's depth selects the query.
		/// </summary>
		public override void LoadChilds()
		{
			if (m_Items == null)
			{
				Items = new ObservableCollection<Node>();
				try
				{
					string query = null;
					string[] values = new string[0];
					if (AddFrom.Type == AddFromType.Metadata)
					{
						if (AddFrom.Database == DataBase.Oracle)
						{
							// Oracle levels: owners, then their packages, procedures and functions
							// (packages first by ordering on children), then package procedures,
							// then overload ids.
							if (Parent == null)
								query = "select owner as name, 1 as children from all_procedures group by owner order by name";
							else if (Parent.Parent == null && m_HasChildren)
							{
								query = "select object_name as name, case when object_type = 'PACKAGE' then 1 else 0 end as children from all_objects where owner = :p0 and object_type in ('PACKAGE', 'PROCEDURE', 'FUNCTION') order by children, name";
								values = new[] { m_Name };
							}
							else if (Parent.Parent.Parent == null && m_HasChildren)
							{
								// A package procedure has children when it has more than one entry
								// in all_procedures, i.e. it is overloaded.
								query = "select procedure_name as name, case when count(*) > 1 then 1 else 0 end as children from all_procedures where owner = :p0 and object_name = :p1 and procedure_name is not null group by procedure_name order by name";
								values = new[] { Parent.Name, m_Name };
							}
							else if (m_HasChildren)
							{
								query = "select a.overload as name, 0 as children from all_procedures p left join all_arguments a on a.owner = :p0 and a.package_name = :p1 and a.object_name = :p2 where p.owner = :p0 and p.object_name = :p1 and p.procedure_name = :p2 group by a.overload order by a.overload";
								values = new[] { Parent.Parent.Name, Parent.Name, m_Name };
							}
						}
						else
						{
							if (Parent == null)
								query = "select NAME, 1 as CHILDREN from master.dbo.sysdatabases";
							else if (Parent.Parent == null)
							{
								// The database name can't be a parameter inside the three-part
								// name, so it is bracket-quoted with ']' doubled. It is still
								// bound as @p0 for the filter.
								query = string.Format("select ROUTINE_SCHEMA as NAME, 1 as CHILDREN from [{0}].INFORMATION_SCHEMA.ROUTINES where ROUTINE_CATALOG = @p0 group by ROUTINE_SCHEMA order by ROUTINE_SCHEMA", m_Name.Replace("]", "]]"));
								values = new[] { m_Name };
							}
							else if (Parent.Parent.Parent == null)
							{
								// Here the database is the parent and the schema is this node.
								// Routines are leaves.
								query = string.Format("select ROUTINE_NAME as NAME, 0 as CHILDREN from [{0}].INFORMATION_SCHEMA.ROUTINES where ROUTINE_CATALOG = @p0 and ROUTINE_SCHEMA=@p1 order by ROUTINE_NAME", Parent.Name.Replace("]", "]]"));
								values = new[] { Parent.Name, m_Name };
							}
						}
						// Deeper nodes, and SQL Server routines, have no query and get no
						// children.
						if (query != null && !string.IsNullOrEmpty(AddFrom.ConnectionString))
						{
							// Same busy-cursor and one-at-a-time protocol as in Parameters.
							if (Interlocked.Increment(ref m_PoolSize) == 1)
							{
								if (Root.Owner.Dispatcher.CheckAccess())
								{
									if (Root.Owner.Cursor != Cursors.AppStarting)
										Root.Owner.Cursor = Cursors.AppStarting;
								}
								else
									Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.ChangeCursorBeforeExecute), Root.Owner);
							}
							m_Pool.WaitOne();
							try
							{
								var table = new DataTable();
								if (AddFrom.Database == DataBase.Oracle)
								{
									var adapter = new OracleDataAdapter(query, AddFrom.ConnectionString);
									for (int i = 0; i < values.Length; i++)
										adapter.SelectCommand.Parameters.AddWithValue("p" + i, values[i]);
									adapter.Fill(table);
								}
								else
								{
									var adapter = new SqlDataAdapter(query, AddFrom.ConnectionString);
									for (int i = 0; i < values.Length; i++)
										adapter.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
									try
									{
										// A SqlException, for example from a database the login
										// can't open, leaves the table empty, so the node just
										// shows no children.
										adapter.Fill(table);
									}
									catch (SqlException)
									{
									}
								}
								// Children are added on the owner's thread, by a direct call or by
								// posting Fill with the table.
								if (Root.Owner.Dispatcher.CheckAccess())
									Fill(table);
								else
									Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Fill), table);
							}
							finally
							{
								if (Interlocked.Decrement(ref m_PoolSize) == 0)
								{
									if (Root.Owner.Dispatcher.CheckAccess())
									{
										if (Root.Owner.Cursor != Cursors.Arrow)
											Root.Owner.Cursor = Cursors.Arrow;
									}
									else
										Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.ChangeCursorAfterExecute), Root.Owner);
								}
								m_Pool.Set();
							}
						}
					}
					else if (Parent == null)
					{
						try
						{
							if (Root.Owner.Dispatcher.CheckAccess())
							{
								if (Root.Owner.Cursor != Cursors.AppStarting)
									Root.Owner.Cursor = Cursors.AppStarting;
							}
							else
								Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.ChangeCursorBeforeExecute), Root.Owner);
							// Non-metadata trees load all levels at once from the top node: from
							// the assembly file for Dll, otherwise from the WSDL.
							var assembly = (AddFrom.Type == AddFromType.Dll ? AssemblyLoader.Create(AddFrom.FileName) : AssemblyLoader.Create(AddFrom.Wsdl, FormatModeOptions.Auto));
							// Keeps the loader's generated proxy code on AddFrom.
							AddFrom.m_Proxy = assembly.ProxyCode;
							try
							{
								AssemblyClass[] classes = assembly.GetCommands();
								if (Root.Owner.Dispatcher.CheckAccess())
									FillClasses(classes);
								else
									Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(FillClasses), classes);
							}
							finally
							{
								// Unloads the loader's AppDomain even if GetCommands fails.
								AppDomain.Unload(assembly.Domain);
							}
						}
						finally
						{
							if (Root.Owner.Dispatcher.CheckAccess())
							{
								if (Root.Owner.Cursor != Cursors.Arrow)
									Root.Owner.Cursor = Cursors.Arrow;
							}
							else
								Root.Owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.ChangeCursorAfterExecute), Root.Owner);
						}
					}
				}
				catch (Exception e)
				{
					// Unwraps one level so the message shows the underlying error.
					if (e.InnerException != null)
						e = e.InnerException;
					if (Application.Current.Dispatcher.CheckAccess())
						MessageBox.Show(Application.Current.MainWindow, e.Message, e.Source, MessageBoxButton.OK, MessageBoxImage.Hand);
					else
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(Meta.OnException), e.Message);
				}
			}
		}

		/// <summary>
		/// Adds one child per row. The icon depends on this node's depth and is used only for rows
		/// with children; leaves always get the script icon. The "children" column must be "1" to
		/// mark a container.
		/// </summary>
		private void Fill(object arg)
		{
			var table = (DataTable)arg;
			if (table != null)
			{
				string source = null;
				if (AddFrom.Database == DataBase.Oracle)
				{
					if (Parent == null)
						source = "Resources/user.png";
					else if (Parent.Parent == null)
						source = "Resources/application_double.png";
					else if (Parent.Parent.Parent == null && m_HasChildren)
						source = "Resources/page_white_actionscript.png";
				}
				else if (Parent == null)
					source = "Resources/database.png";
				else if (Parent.Parent == null)
					source = "Resources/user.png";
				foreach (DataRow row in table.Rows)
				{
					bool hasChildren = (row["children"].ToString() == "1");
					AddChild(new ProcNode(row["name"].ToString(), hasChildren, (hasChildren ? source : "Resources/page_white_actionscript.png")));
				}
			}
		}

		/// <summary>
		/// Adds a node for each class. Consecutive commands with the same method name are grouped
		/// under a method node with numbered items. Commands Get, Get, Put give group Get with
		/// items "1" and "2", then leaf Put.
		/// </summary>
		private void FillClasses(object arg)
		{
			int index = 0;
			var classes = (AssemblyClass[])arg;
			foreach (AssemblyClass @class in classes)
			{
				var node = new ProcNode(@class.Class, true, "Resources/application_double.png");
				AddChild(node);
				Node group = null;
				for (int i = 0; i < @class.Commands.Length; i++)
				{
					AssemblyCommand command = @class.Commands[i];
					// Closes the group when the method name changes from the previous command.
					// Only adjacent duplicates are grouped.
					if (group != null && @class.Commands[i - 1].Method != command.Method)
						group = null;
					// Opens a group only when the next command has the same name, restarting
					// numbering at 1.
					if (group == null && i < @class.Commands.Length - 1 && @class.Commands[i + 1].Method == command.Method)
					{
						index = 0;
						group = new ProcNode(command.Method, true, "Resources/page_white_actionscript.png");
						node.AddChild(group);
					}
					ProcNode item;
					if (group != null)
					{
						item = new ProcNode((++index).ToString(), false, "Resources/page_white_actionscript.png");
						group.AddChild(item);
					}
					else
					{
						item = new ProcNode(command.Method, false, "Resources/page_white_actionscript.png");
						node.AddChild(item);
					}
					// Presets the parameter view from the loaded command, so Parameters returns it
					// without any query.
					item.m_Parameters = command.Parameters.DefaultView;
				}
			}
		}
	}
}
