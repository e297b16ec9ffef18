/*
 * Builds the tree of metabase objects. MetaBaseRoot holds the main window and the item templates
 * and style found in its resources. It chooses the request that loads a node's children and turns
 * each child row into a node bound to one of the window's pages by the row's "type". MetaBaseItem
 * and CheckedMetaBaseItem are the two node kinds; both forward GetRequests to the static
 * MetaBaseRoot method and CreateChild to the root instance reached through Root. Checked items
 * pass their check state to children that are checked nodes.
 */
using System;
using System.Windows;
using System.Threading;
using System.Data;
using ObnoLia;

namespace Explorer {
	public class MetaBaseRoot : Root {
		private WindowMain m_Window;

		public WindowMain Window {
			get { return m_Window; }
		}

		private DataTemplate m_NodeItemTemplate;
		public DataTemplate NodeItemTemplate {
			get { return m_NodeItemTemplate; }
		}

		private DataTemplate m_BoldNodeItemTemplate;
		public DataTemplate BoldNodeItemTemplate {
			get { return m_BoldNodeItemTemplate; }
		}

		private DataTemplate m_CheckedNodeItemTemplate;
		public DataTemplate CheckedNodeItemTemplate {
			get { return m_CheckedNodeItemTemplate; }
		}

		private Style m_NodeStyle;
		public Style NodeStyle {
			get { return m_NodeStyle; }
		}

		/// <summary>
		/// Uses the calling thread's synchronization context and the window's TreeMeta;
		/// FindResource throws if a key is missing, and a resource of another type fails its cast.
		/// </summary>
		public MetaBaseRoot( WindowMain window )
		: base( SynchronizationContext.Current, window.TreeMeta ) {
			m_Window = window;
			m_NodeItemTemplate = (DataTemplate)m_Window.FindResource( "NodeItemTemplate" );
			m_CheckedNodeItemTemplate = (DataTemplate)m_Window.FindResource( "CheckedNodeItemTemplate" );
			m_BoldNodeItemTemplate = (DataTemplate)m_Window.FindResource( "BoldNodeItemTemplate" );
			m_NodeStyle = (Style)m_Window.FindResource( "NodeStyle" );
		}

		/// <summary>
		/// A null row stands for the top of the tree and lists objects without an object filter. A
		/// row whose type or id_object is DBNull gets null, as do the seven leaf types in the first
		/// cases. Groups list users, and every other type lists the objects under its id_object.
		/// </summary>
		public static MetaRequest[] GetRequests( DataRowView row ) {
			if( row == null )
				return new MetaRequest[] {
					new MetaRequest(Meta.Connection,"metabase.object.list")
				};

			MetaRequest request = null;
			if( row["type"] != DBNull.Value && row["id_object"] != DBNull.Value )
				switch( Convert.ToInt32( row["type"] ) ) {
				case SYS.OBJ_DATASOURCE:
				case SYS.OBJ_CONNECTION:
				case SYS.OBJ_PARAMETER:
				case SYS.OBJ_USER:
				case SYS.OBJ_CACHE:
				case SYS.OBJ_LOG:
				case SYS.OBJ_STAT:
					return null;
				case SYS.OBJ_GROUP:
					request = new MetaRequest( Meta.Connection, "metabase.user.list" );
					break;
				default:
					request = new MetaRequest( Meta.Connection, "metabase.object.list" );
					request["object"] = row["id_object"];
					break;
				}

			// request is still null only when type or id_object was DBNull, since each switch
			// branch either returns or assigns.
			if( request == null )
				return null;

			return new MetaRequest[] { request };
		}

		public Node CreateCheckedNode( object data ) {
			return CreateCheckedNode( data, String.Empty );
		}

		/// <summary>
		/// Checked nodes always get the checked template and the shared node style.
		/// </summary>
		public Node CreateCheckedNode( object data, string source ) {
			Node node = new CheckedMetaBaseItem();
			node.Data = data;
			node.ItemTemplate = this.CheckedNodeItemTemplate;
			node.ItemStyle = this.NodeStyle;
			node.Source = source;
			return node;
		}

		public Node CreateNode( object data ) {
			return CreateNode( data, String.Empty );
		}

		public Node CreateNode( object data, string source ) {
			Node node = new MetaBaseItem();
			node.Data = data;
			// Only PageRefDataSource data gets the bold template, as in the OBJ_REFDATASOURCE case
			// of CreateChild.
			node.ItemTemplate = ( data is PageRefDataSource ) ? this.BoldNodeItemTemplate : this.NodeItemTemplate;
			node.ItemStyle = this.NodeStyle;
			node.Source = source;
			return node;
		}

		/// <summary>
		/// Maps the row's type to the window page the node shows and an icon path under Resources.
		/// METABASE, GROUP and DRIVER all reuse PageRoot with their own icon, and unknown types get
		/// PageRoot with an empty source. SUBST, ARM, ENTITY and COMMAND become checked nodes.
		/// </summary>
		public Node CreateChild( Node parent, DataRowView row ) {
			switch( Convert.ToInt32( row["type"] ) ) {
			case SYS.OBJ_USER:
				return CreateNode( Window.PageUser, "Resources/user.png" );
			case SYS.OBJ_DATASOURCE:
				return CreateNode( Window.PageDataSource, "Resources/database.png" );
			case SYS.OBJ_SUBST:
				return CreateCheckedNode( Window.PageSubst, "Resources/application_double.png" );
			case SYS.OBJ_REFDATASOURCE:
				return CreateNode( Window.PageRefDataSource, "Resources/database_go.png" );
			case SYS.OBJ_ARM:
				return CreateCheckedNode( Window.PageArm, "Resources/application_osx.png" );
			case SYS.OBJ_ENTITY:
				return CreateCheckedNode( Window.PageEntity, "Resources/table.png" );
			case SYS.OBJ_COMMAND:
				return CreateCheckedNode( Window.PageCommand, "Resources/page_white_actionscript.png" );
			case SYS.OBJ_PARAMETER:
				return CreateNode( Window.PageParameter, "Resources/text_letter_omega.png" );
			case SYS.OBJ_CONNECTION:
				return CreateNode( Window.PageConnection, "Resources/database_connect.png" );
			case SYS.OBJ_LOG:
				return CreateNode( Window.PageLog, "Resources/script_save.png" );
			case SYS.OBJ_CACHE:
				return CreateNode( Window.PageCache, "Resources/briefcase.png" );
			case SYS.OBJ_STAT:
				return CreateNode( Window.PageStat, "Resources/chart_bar.png" );
			case SYS.OBJ_METABASE:
				return CreateNode( Window.PageRoot, "Resources/bricks.png" );
			case SYS.OBJ_GROUP:
				return CreateNode( Window.PageRoot, "Resources/group.png" );
			case SYS.OBJ_DRIVER:
				return CreateNode( Window.PageRoot, "Resources/server_database.png" );
			case SYS.OBJ_SERVICE:
				return CreateNode( Window.PageService, "Resources/computer.png" );
			default:
				return CreateNode( Window.PageRoot );
			}
		}
	}

	public class MetaBaseItem : Node {
		public MetaBaseItem() {
		}

		// top node
		public MetaBaseItem( WindowMain window ) {
			// Each call builds its own MetaBaseRoot from the window, so two items made this way do
			// not share a root.
			new MetaBaseRoot( window ).Add( this );
		}

		public override MetaRequest[] GetRequests() {
			return MetaBaseRoot.GetRequests( Row );
		}

		public override Node CreateChild( Node parent, DataRowView row ) {
			// The cast needs this node's Root to be a MetaBaseRoot.
			return ( (MetaBaseRoot)this.Root ).CreateChild( parent, row );
		}
	}

	public class CheckedMetaBaseItem : CheckedNode {
		public override MetaRequest[] GetRequests() {
			return MetaBaseRoot.GetRequests( this.Row );
		}

		public override Node CreateChild( Node parent, DataRowView row ) {
			// A child gets the parent's IsChecked value only when it is created; later changes to
			// the parent are not copied here, and children that are not CheckedNode are returned
			// as created.
			Node node = ( (MetaBaseRoot)this.Root ).CreateChild( parent, row );
			CheckedNode cnode = node as CheckedNode;
			if( cnode != null )
				cnode.IsChecked = this.IsChecked;
			return node;
		}
	}
}
