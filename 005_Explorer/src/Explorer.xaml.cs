using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ObnoLia;

namespace Explorer
{
	/// <summary>
	/// Main window: the metabase tree on the left, the page of the selected node on the right.
	/// Each page is created once and shared by all nodes of its type.
	/// </summary>
	public partial class WindowMain : Window
	{
		private PageUser m_PageUser;
		private PageDataSource m_PageDataSource;
		private PageSubst m_PageSubst;
		private PageRefDataSource m_PageRefDataSource;
		private PageArm m_PageArm;
		private PageEntity m_PageEntity;
		private PageCommand m_PageCommand;
		private PageParameter m_PageParameter;
		private PageConnection m_PageConnection;
		private PageStat m_PageLog;
		private PageCache m_PageCache;
		private PageStatAll m_PageStat;
		private PageRoot m_PageRoot;
		private PageService m_PageService;

		/// <summary>
		/// Each page is created on first use and then reused. This is not synchronized, so these
		/// getters belong on the UI thread.
		/// </summary>
		public PageUser PageUser { get { return m_PageUser ?? (m_PageUser = new PageUser()); } }
		public PageDataSource PageDataSource { get { return m_PageDataSource ?? (m_PageDataSource = new PageDataSource()); } }
		public PageSubst PageSubst { get { return m_PageSubst ?? (m_PageSubst = new PageSubst()); } }
		public PageRefDataSource PageRefDataSource { get { return m_PageRefDataSource ?? (m_PageRefDataSource = new PageRefDataSource()); } }
		public PageArm PageArm { get { return m_PageArm ?? (m_PageArm = new PageArm()); } }
		public PageEntity PageEntity { get { return m_PageEntity ?? (m_PageEntity = new PageEntity()); } }
		public PageCommand PageCommand { get { return m_PageCommand ?? (m_PageCommand = new PageCommand()); } }
		public PageParameter PageParameter { get { return m_PageParameter ?? (m_PageParameter = new PageParameter()); } }
		public PageConnection PageConnection { get { return m_PageConnection ?? (m_PageConnection = new PageConnection()); } }
		/// <summary>The log node shows the statistics read from the log (metabase.log.stat).</summary>
		public PageStat PageLog { get { return m_PageLog ?? (m_PageLog = new PageStat()); } }
		public PageCache PageCache { get { return m_PageCache ?? (m_PageCache = new PageCache()); } }
		/// <summary>The statistics node shows the service's request statistics (metabase.stat.list).</summary>
		public PageStatAll PageStat { get { return m_PageStat ?? (m_PageStat = new PageStatAll()); } }
		public PageRoot PageRoot { get { return m_PageRoot ?? (m_PageRoot = new PageRoot()); } }
		public PageService PageService { get { return m_PageService ?? (m_PageService = new PageService()); } }

		/// <summary>
		/// The object type a new child of each type gets.
		/// </summary>
		private static readonly Dictionary<int, int> m_ChildTypes = new Dictionary<int, int>
		{
			{ SYS.OBJ_METABASE, SYS.OBJ_SUBST }, { SYS.OBJ_SUBST, SYS.OBJ_ARM }, { SYS.OBJ_ARM, SYS.OBJ_ENTITY },
			{ SYS.OBJ_ENTITY, SYS.OBJ_COMMAND }, { SYS.OBJ_COMMAND, SYS.OBJ_PARAMETER },
			{ SYS.OBJ_DRIVER, SYS.OBJ_DATASOURCE }, { SYS.OBJ_GROUP, SYS.OBJ_USER }, { SYS.OBJ_REFDATASOURCE, SYS.OBJ_CONNECTION }
		};

		public WindowMain()
		{
			InitializeComponent();
			// "/d=name" (from the setup wizard) names the client endpoint to use.
			string endpoint = "basicHttpBinding";
			// When several "/d=" arguments are given, the last one wins. The name must match a
			// client endpoint in the configuration, or DbServiceClient throws.
			foreach (string arg in ((App)Application.Current).Args)
				if (arg.StartsWith("/d=", StringComparison.OrdinalIgnoreCase))
					endpoint = arg.Substring(3);
			MetaRequest.DefaultClient = new DbServiceClient(endpoint);
			// Explorer signs in as the current user.
			Meta.StoreEmptyCredentialInCache(MetaRequest.DefaultClient.Endpoint.Address.Uri);
			TreeMeta.DataContext = new MetaBaseItem(this);
		}

		private MetaBaseItem TopNode
		{
			get { return (MetaBaseItem)TreeMeta.DataContext; }
		}

		private Node Selected(int type)
		{
			Node node = TreeMeta.SelectedItem as Node;
			// A negative type accepts a node of any type. The result is null for a node without a
			// row or of another type.
			return node != null && node.Row != null && (type < 0 || Convert.ToInt32(node.Row["type"]) == type) ? node : null;
		}

		private void TreeMetaSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			Node node = e.NewValue as Node;
			IContent page = node == null ? null : node.Data as IContent;
			IContent old = FrameContent.Content as IContent;
			// The outgoing page gets Load(null) so it lets go of its node. When the same page
			// shows the next node, it is only reloaded.
			if (old != null && old != page)
				old.Load(null);
			FrameContent.Content = page;
			if (page != null)
				page.Load(node);
		}

		/// <summary>
		/// Adds an unsaved child (no id_object) of the type that belongs under the selected node;
		/// its page inserts it on Apply.
		/// </summary>
		private void NewClick(object sender, RoutedEventArgs e)
		{
			Node parent = Selected(-1);
			int type;
			// Types with no entry in m_ChildTypes, such as OBJ_PARAMETER, OBJ_USER, OBJ_DATASOURCE
			// and OBJ_CONNECTION, get no New child.
			if (parent == null || !m_ChildTypes.TryGetValue(Convert.ToInt32(parent.Row["type"]), out type))
				return;
			NameDialog dialog = new NameDialog();
			dialog.Owner = this;
			if (dialog.ShowDialog() != true)
				return;
			// Clone copies only the schema, so the new row lives in its own table, apart from the
			// parent's rows.
			DataTable table = parent.Row.Row.Table.Clone();
			DataRow row = table.NewRow();
			// The new object starts with its parent's rights.
			foreach (DataColumn column in table.Columns)
				row[column] = parent.Row[column.ColumnName];
			// A null id_object is what marks the row as not yet inserted.
			row["id_object"] = DBNull.Value;
			row["name"] = dialog.CommandName;
			row["type"] = type;
			// The note and url are not inherited. The columns are checked first because not every
			// table has them.
			foreach (string column in new string[] { "note", "url" })
				if (table.Columns.Contains(column))
					row[column] = DBNull.Value;
			table.Rows.Add(row);
			Node node = ((MetaBaseRoot)parent.Root).CreateChild(parent, table.DefaultView[0]);
			node.Row = table.DefaultView[0];
			parent.IsExpanded = true;
			parent.AddChild(node);
			node.IsSelected = true;
		}

		private void AddFromClick(object sender, RoutedEventArgs e)
		{
			Node node = Selected(SYS.OBJ_ENTITY);
			if (node == null)
			{
				MessageBox.Show(this, "Select an entity to add commands to.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			// Convert.ToInt32 gives 0 for a null Tag and throws for text that is not a number.
			AddFrom dialog = new AddFrom(Convert.ToInt32(((FrameworkElement)sender).Tag));
			dialog.Owner = this;
			dialog.Node = node;
			dialog.ShowDialog();
		}

		private void GenerateClick(object sender, RoutedEventArgs e)
		{
			GenerateDialog dialog = new GenerateDialog();
			dialog.Owner = this;
			if (dialog.ShowDialog() != true)
				return;
			// This must be read here on the UI thread. On a pool thread Current is null, and the
			// worker could not post back.
			SynchronizationContext context = SynchronizationContext.Current;
			MetaBaseItem root = TopNode;
			CodeDomProvider provider = dialog.LanguageProvider;
			// The dialog's values are copied into locals so the worker never touches the dialog,
			// which belongs to the UI thread.
			string fileName = dialog.FileName, name = dialog.Namespace, solution = dialog.SolutionPrefix, project = dialog.ProjectPrefix,
				entity = dialog.EntityPrefix, command = dialog.CommandPrefix, parameter = dialog.ParameterPrefix;
			bool typed = dialog.TypedParams, notify = dialog.Notify;
			// The tree is walked with blocking waits, so off the UI thread.
			ThreadPool.QueueUserWorkItem(x => Commands.GenerateFrom(context, root, provider, fileName, name, solution, project, entity, command, parameter, typed, notify, false));
		}

		private void ExportClick(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Filter = "XML Files (*.xml)|*.xml|All Files (*.*)|*.*";
			dialog.DefaultExt = "xml";
			if (dialog.ShowDialog(this) != true)
				return;
			SynchronizationContext context = SynchronizationContext.Current;
			MetaBaseItem root = TopNode;
			string fileName = dialog.FileName;
			// As with Generate, the context and root are captured on the UI thread before the work
			// is queued.
			ThreadPool.QueueUserWorkItem(x => Migrate.Export(context, root, fileName));
		}

		private void ImportClick(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Filter = "XML Files (*.xml)|*.xml|All Files (*.*)|*.*";
			if (dialog.ShowDialog(this) != true)
				return;
			SynchronizationContext context = SynchronizationContext.Current;
			MetaBaseItem root = TopNode;
			string fileName = dialog.FileName;
			ThreadPool.QueueUserWorkItem(x => Migrate.Import(context, root, fileName));
		}

		private void RefreshClick(object sender, RoutedEventArgs e)
		{
			TopNode.Items = null;
		}

		private void ExitClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void AboutClick(object sender, RoutedEventArgs e)
		{
			About dialog = new About();
			dialog.Owner = this;
			dialog.ShowDialog();
		}
	}
}
