using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;

namespace Explorer {
	/// <summary>
	/// Top of a node tree: the context its requests report on, the element that owns them (and
	/// shows the wait cursor), the top nodes and the node selected last.
	/// </summary>
	public class Root {
		private SynchronizationContext m_SynchronizationContext;
		private FrameworkElement m_Owner;
		private Node m_SelectedItem;
		private ObservableCollection<Node> m_Items = new ObservableCollection<Node>();

		public Root( SynchronizationContext context, FrameworkElement owner ) {
			m_SynchronizationContext = context;
			m_Owner = owner;
		}

		public SynchronizationContext SynchronizationContext {
			get { return m_SynchronizationContext; }
		}

		public FrameworkElement Owner {
			get { return m_Owner; }
		}

		public Node SelectedItem {
			get { return m_SelectedItem; }
			set { m_SelectedItem = value; }
		}

		public ObservableCollection<Node> Items {
			get { return m_Items; }
		}

		public void Add( Node node ) {
			node.Root = this;
			m_Items.Add( node );
		}
	}

	/// <summary>
	/// Root of the user and privilege lists of an ACL page.
	/// </summary>
	public class RootPermissions : Root {
		private PageACL m_Page;

		public RootPermissions( PageACL page )
		: base( SynchronizationContext.Current, page ) {
			m_Page = page;
		}

		public PageACL Page {
			get { return m_Page; }
		}
	}
}
