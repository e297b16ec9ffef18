/*
 * Builds a lazily loaded tree of row-backed Node objects for WPF binding, and a page that edits
 * per-user privileges on one selected node. A node fills its children through asynchronous
 * requests from GetRequests. Each progress packet's rows become children through CreateChild and
 * AddChild, which pass the root, template and style down the tree. PageACL reads privilege rows
 * for a node and builds two mirrored PrivNode trees, user→privileges and privilege→users, whose
 * check marks are kept in step. Apply serializes the checked pairs into one string for the update
 * request, then reloads. CheckedNode adds a tri-state check derived from its children, and the two
 * selectors let each node supply its own template and style.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Explorer {
    /// <summary>
    /// Wraps a DataRowView whose "name", "type", "note", "url" and "id_object" columns feed the
    /// bound properties, and raises PropertyChanged so bindings refresh.
    /// </summary>
    public class Node : INotifyPropertyChanged {

        // In the order of ConnectDatabase's lists.
        public enum AuthenticationOptions { Windows, SQLServer }
        public enum DatabaseOptions { Oracle, SQLServer }

        private Root m_Root;
        private Node m_Parent;
        private DataRowView m_Row;
        private DataTemplate m_ItemTemplate;
        private Style m_ItemStyle;
        /// <summary>
        /// Stays null until Items is first read or a child is added, so HasItems reports whether
        /// loading has started, not whether any children exist.
        /// </summary>
        protected System.Collections.ObjectModel.ObservableCollection<Node> m_Items;
        private string m_Source;
        private bool m_IsSelected;
        private bool m_IsExpanded;
        private object m_Data;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string property) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Serializes LoadChilds calls made through the Items getter, so concurrent readers cannot
        /// each create a collection and start the requests twice.
        /// </summary>
        private object m_Sync = new object();

        public Node() {
        }

        public virtual string Name {
            get {
                return m_Row["name"].ToString();
            }
            set {
                m_Row["name"] = value;
                NotifyPropertyChanged("Name");
            }
        }

        public FontStyle FontStyle {
            get {
                int type = Convert.ToInt32(m_Row["type"]);
                // Italic marks entity or command entries that carry a non-blank url.
                return 
                    ((type == SYS.OBJ_ENTITY || type == SYS.OBJ_COMMAND) && 
                        !String.IsNullOrEmpty(m_Row["url"].ToString().Trim())) ? 
                            FontStyles.Italic : 
                            FontStyles.Normal;
            }
            // The assigned value is ignored; the setter only raises the notification so bindings
            // re-read the computed getter.
            set {
                NotifyPropertyChanged("FontStyle");
            }
        }

        public virtual string Note {
            get {
                int type = Convert.ToInt32(m_Row["type"]);
                string note = m_Row["note"].ToString().Trim();
                // The url is appended only for these types, after a newline when there is also a
                // note: note "abc" and url "u" give "abc\nu", and an empty note gives just "u".
                string link =
                    (type == SYS.OBJ_DATASOURCE || type == SYS.OBJ_SUBST || type == SYS.OBJ_ARM || type == SYS.OBJ_ENTITY || type == SYS.OBJ_COMMAND) ? m_Row["url"].ToString().Trim() :
                        String.Empty;
                if (note.Length > 0 && link.Length > 0) {
                    note += '\n';
                }
                if (link.Length > 0) {
                    note += link;
                }
                return note;
            }
            set {
                m_Row["note"] = value;
                NotifyPropertyChanged("Note");
            }
        }

        public virtual object Id {
            get {
                return m_Row["id_object"];
            }
            set {
                m_Row["id_object"] = value;
                NotifyPropertyChanged("Id");
            }
        }

        /// <summary>
        /// Copies every column that exists in both tables, except "type" (matched
        /// case-insensitively), so a node's kind never changes. Columns present only in the
        /// incoming row are ignored. It then notifies the four derived properties and commits the
        /// edit with EndEdit.
        /// </summary>
        public virtual void Update(DataRow row) {
            foreach(DataColumn column in m_Row.Row.Table.Columns) {
                if (row.Table.Columns.Contains(column.ColumnName) && String.Compare(column.ColumnName, "type", true) != 0) {
                    m_Row[column.ColumnName] = row[column.ColumnName];
                }
            }
            NotifyPropertyChanged("Id");
            NotifyPropertyChanged("Name");
            NotifyPropertyChanged("Note");
            NotifyPropertyChanged("FontStyle");
            m_Row.EndEdit();
        }

        public string Source {
            get {
                return m_Source;
            }
            set {
                m_Source = value;
            }
        }

        public Root Root {
            get {
                return m_Root;
            }
            set {
                m_Root = value;
            }
        }

        public Node Parent {
            get {
                return m_Parent;
            }
        }

        public DataTemplate ItemTemplate {
            get {
                return m_ItemTemplate;
            }
            set {
                m_ItemTemplate = value;
            }
        }

        public Style ItemStyle {
            get {
                return m_ItemStyle;
            }
            set {
                m_ItemStyle = value;
            }
        }

        public DataRowView Row {
            get {
                return m_Row;
            }
            set {
                m_Row = value;
            }
        }

        public object Data {
            get {
                return m_Data;
            }
            set {
                m_Data = value;
            }
        }

        /// <summary>
        /// Becoming selected registers this node as the root's SelectedItem before the flag is
        /// stored; clearing the flag leaves the root's selection unchanged.
        /// </summary>
        public bool IsSelected {
            get {
                return m_IsSelected;
            }
            set {
                if (m_IsSelected != value) {
                    if (m_Root != null) {
                        if (value) {
                            m_Root.SelectedItem = this;
                        }
                    }
                    m_IsSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsExpanded {
            get {
                return m_IsExpanded;
            }
            set {
                if (m_IsExpanded != value) {
                    m_IsExpanded = value;
                    NotifyPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// The base returns null, so a plain Node starts no requests and keeps an empty child list;
        /// subclasses supply the requests.
        /// </summary>
        public virtual ObnoLia.MetaRequest[] GetRequests() {
            return null;
        }

        /// <summary>
        /// Progress assigns the row to whatever this returns, and a null result skips that row.
        /// </summary>
        public virtual Node CreateChild(Node parent, DataRowView row) {
            return new Node();
        }

        public bool HasItems {
            get {
                return m_Items != null;
            }
        }

        /// <summary>
        /// Every read calls LoadChilds, but only the first does any work. The collection is
        /// returned at once while requests may still be streaming, so children appear later through
        /// ObservableCollection notifications.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Node> Items {
            get {
                lock (m_Sync) {
                    LoadChilds();
                }
                return m_Items;
            }
            set {
                m_Items = value;
                NotifyPropertyChanged("Items");
            }
        }

        /// <summary>
        /// Creates the collection before starting requests, so later calls see it non-null and do
        /// not repeat them. Each request takes the root's owner, reports rows through Progress, and
        /// posts its callbacks to the root's SynchronizationContext, or to the current one when
        /// there is no root.
        /// </summary>
        public virtual void LoadChilds() {
            if (m_Items == null) {
                m_Items = new System.Collections.ObjectModel.ObservableCollection<Node>();
                ObnoLia.MetaRequest[] requests = this.GetRequests();
                if (requests != null && requests.Length > 0) {
                    foreach(ObnoLia.MetaRequest request in requests) {
                        if (m_Root != null) {
                            request.Owner = m_Root.Owner;
                        }
                        request.ExecuteProgress += this.Progress;
                        request.BeginExecuteReader(false, false, null, null,
                            m_Root == null ? SynchronizationContext.Current : m_Root.SynchronizationContext);
                    }
                }
            }
        }

        /// <summary>
        /// The child inherits the root, and the template and style only where it has none of its
        /// own. A child that is already selected becomes the root's SelectedItem. Adding goes
        /// through the Items getter, so on a node whose items were never read this also starts its
        /// requests.
        /// </summary>
        public virtual void AddChild(Node node) {
            node.m_Parent = this;
            node.m_Root = m_Root;
            if (node.m_ItemTemplate == null) {
                node.m_ItemTemplate = m_ItemTemplate;
            }
            if (node.m_ItemStyle == null) {
                node.m_ItemStyle = m_ItemStyle;
            }
            if (node.m_IsSelected && node.m_Root != null) {
                node.m_Root.SelectedItem = node;
            }
            Items.Add(node);
        }

        public virtual void RemoveChild(Node node) {
            Items.Remove(node);
        }

        /// <summary>
        /// Each packet is treated as a DataTable, and every row of its DefaultView becomes a child.
        /// When several requests run, their rows are appended in arrival order.
        /// </summary>
        private void Progress(object sender, ObnoLia.ExecuteProgressChangedEventArgs e) {
            foreach(DataRowView row in ((DataTable)e.Packet).DefaultView) {
                Node node = CreateChild(this, row);
                if (node != null) {
                    node.m_Row = row;
                    AddChild(node);
                }
            }
        }

        /// <summary>
        /// First tries this item's container in the given control. If none is generated there, it
        /// searches depth-first through each generated child container used as an ItemsControl,
        /// such as a tree item. It returns false when no generated container is found.
        /// </summary>
        public bool Focus(ItemsControl itemsControl) {
            if (itemsControl == null) {
                return false;
            }
            UIElement container = itemsControl.ItemContainerGenerator.ContainerFromItem(this) as UIElement;
            if (container != null) {
                container.Focus();
                return true;
            }
            else {
                for (int i = 0; i < itemsControl.Items.Count; i++) {
                    if (this.Focus(itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ItemsControl)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets IsSelected first so the root tracks the node, then attempts focus; a failed focus
        /// is ignored.
        /// </summary>
        public void Select(ItemsControl itemsControl) {
            this.IsSelected = true;
            this.Focus(itemsControl);
        }

    }

    /// <summary>
    /// A node not backed by a row, whose name and note are fixed at construction and whose setters
    /// do nothing. Leaf nodes get List pointing at the other tree's control, so a check change can
    /// be copied to the matching entry there.
    /// </summary>
    public class PrivNode : Node {

        private string m_Name;
        private string m_Note;
        private bool m_IsChecked;
        private ItemsControl m_List;

        public PrivNode(string name, string note) {
            m_Name = name;
            m_Note = note;
        }

        /// <summary>
        /// A name X with note Y gives "X (Y)", and an empty note gives just "X".
        /// </summary>
        public string FullName {
            get {
                return (String.IsNullOrEmpty(m_Note)) ? m_Name : m_Name + " (" + m_Note + ')';
            }
        }

        public override string Name {
            get {
                return m_Name;
            }
            set {
            }
        }

        public override string Note {
            get {
                return m_Note;
            }
            set {
            }
        }

        public ItemsControl List {
            get {
                return m_List;
            }
            set {
                m_List = value;
            }
        }

        /// <summary>
        /// With update true, the change spreads within this node's own tree. For a leaf whose
        /// parent is a PrivNode, checking marks the parent, and unchecking sets the parent to
        /// whether any sibling is still checked. The parent is set with update false, so this never
        /// cascades back down. A top-level node, whose parent is not a PrivNode, sets every child
        /// and then each child's mirror in the other list.
        /// </summary>
        private void SetChecked(bool value, bool update) {
            if (this.IsChecked != value) {
                m_IsChecked = value;
                NotifyPropertyChanged("IsChecked");
                if (update) {
                    PrivNode parent = Parent as PrivNode;
                    if (parent != null) {
                        if (!value) {
                            bool anyChecked = false;
                            foreach(PrivNode child in parent.Items) {
                                if (child.IsChecked) {
                                    anyChecked = true;
                                    break;
                                }
                            }
                            parent.SetChecked(anyChecked, false);
                        }
                        else {
                            parent.SetChecked(true, false);
                        }
                    }
                    else {
                        foreach (PrivNode child in Items) {
                            child.SetChecked(value, false);
                            child.SetChecked(value, child.m_List);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the mirror entry: the top-level node in the other list named like this node, then
        /// its child named like this node's parent. For example, privilege p under user u maps to
        /// user u under privilege p. The mirror is set through this private overload with update
        /// true, so its parent is recomputed without going through the IsChecked setter and
        /// mirroring back. Names are compared, so the first match wins. Top-level nodes never get a
        /// List in SelectCompleted, so the null check stops them before the Parent cast.
        /// </summary>
        private void SetChecked(bool value, ItemsControl list) {
            if (list != null) {
                string name = ((PrivNode)Parent).Name;
                foreach (PrivNode node in list.Items) {
                    if (node.Name.Equals(this.Name)) {
                        foreach (PrivNode child in node.Items) {
                            if (child.Name.Equals(name)) {
                                child.SetChecked(value, true);
                                break;
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Updates this node's own tree first, then the mirror, then flags the page modified. The
        /// cast expects Root to be a RootPermissions, which PrivItems creates in its constructor.
        /// </summary>
        public bool IsChecked {
            get {
                return m_IsChecked;
            }
            set {
                if (this.IsChecked != value) {
                    SetChecked(value, true);
                    SetChecked(value, m_List);
                    ((RootPermissions)this.Root).Page.IsModified = true;
                }
            }
        }

    }

    /// <summary>
    /// Holds the top-level nodes of one list and registers itself with a new RootPermissions tied
    /// to the page.
    /// </summary>
    public class PrivItems : Node {

        public PrivItems(PageACL page) {
            new RootPermissions(page).Add(this);
        }

    }

    public partial class PageACL : Page, IContent {

        /// <summary>
        /// Backs CanModify so markup can bind to it; its value is refreshed as a side effect of
        /// ApplyCanExecute.
        /// </summary>
        public static readonly DependencyProperty CanModifyProperty = 
            DependencyProperty.Register("CanModify", typeof(bool), typeof(PageACL));

        /// <summary>
        /// Copied from the node's "priv_str" column and replaced by the update result; Apply
        /// requires it to contain 'A'.
        /// </summary>
        private string m_Priv;
        private bool m_IsModified;
        private Node m_Node;
        private ObnoLia.MetaRequest Select;
        private ObnoLia.MetaRequest Update;

        public Node Node {
            get {
                return m_Node;
            }
        }

        public bool IsModified {
            get {
                return m_IsModified;
            }
            set {
                m_IsModified = value;
            }
        }

        public bool CanModify {
            get {
                return (bool)GetValue(CanModifyProperty);
            }
            set {
                SetValue(CanModifyProperty, value);
            }
        }

        /// <summary>
        /// Registers the update request and the page by name in the page's namescope. Both requests
        /// are owned by the page, so the static ByOwner helpers count or stop them together.
        /// </summary>
        public PageACL() {
            this.InitializeComponent();
            this.Select = new ObnoLia.MetaRequest(Meta.Connection, "metabase.object.privs");
            this.Update = new ObnoLia.MetaRequest(Meta.Connection, "metabase.object.acl");
            this.RegisterName("Update", this.Update);
            this.RegisterName("Page", this);
            this.Select.Owner = this.Update.Owner = this.Select.Data = this.Update.Data = this;
            this.Select.ExecuteCompleted += this.SelectCompleted;
            this.Update.ExecuteCompleted += this.UpdateCompleted;
        }

        /// <summary>
        /// Stops any request this page still has running, then points both requests at the node's
        /// id_object, clears the "UpdateSubitems" box and hides it for the listed types before
        /// reading. A null node leaves the previous node and lists as they were.
        /// </summary>
        public void Load(Node node) {
            if (ObnoLia.MetaRequest.CountByOwner(this) > 0) {
                ObnoLia.MetaRequest.CloseByOwner(this);
                ObnoLia.MetaRequest.EndExecuteByOwner(this);
            }
            if (node != null) {
                m_Node = node;
                this.Select["object"] = this.Update["object"] = node.Row["id_object"];
                m_Priv = m_Node.Row["priv_str"].ToString();
                UpdateSubitems.IsChecked = false;
                int type = Convert.ToInt32(node.Row["type"]);
                UpdateSubitems.Visibility = 
                    (type == SYS.OBJ_DATASOURCE || type == SYS.OBJ_CONNECTION || type == SYS.OBJ_PARAMETER || type == SYS.OBJ_GROUP || 
                     type == SYS.OBJ_SERVICE || type == SYS.OBJ_CACHE || type == SYS.OBJ_LOG || type == SYS.OBJ_STAT) ? 
                        Visibility.Collapsed : Visibility.Visible;
                this.Load();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Clears all four lists so a stale tree is not shown while the new read runs.
        /// </summary>
        private void Load() {
            ListUsers.DataContext = ListPrivs.DataContext = ListUserPrivs.DataContext = ListPrivUsers.DataContext = null;
            this.Select.BeginExecuteReader();
        }

        /// <summary>
        /// Expects the rows grouped by id_user, with every user listing the same privileges in the
        /// same order. The privilege tree is built only from the first user's rows, and later users
        /// find each privilege by position i. For example, users A and B each with rows p1 and p2:
        /// B's second row (i = 1) goes under privs.Items[1], which is p2.
        /// </summary>
        private void SelectCompleted(object sender, AsyncCompletedEventArgs e) {
            if (!e.Cancelled && e.Error == null && this.Select.Table != null) {
                PrivItems users = new PrivItems(this);
                PrivItems privs = new PrivItems(this);
                int i = 0;
                bool firstUser = true;
                bool refAclSet = false;
                object id_user = DBNull.Value;
                PrivNode user = null;
                PrivNode child = null;
                PrivNode priv;
                foreach (DataRow row in this.Select.Table.Rows) {
                    if (!id_user.Equals(row["id_user"])) {
                        i = 0;
                        // id_user is non-null only after the first user has been seen, so this
                        // marks the start of the second and later users.
                        if (id_user != DBNull.Value) {
                            firstUser = false;
                        }
                        users.AddChild(user = new PrivNode(row["name"].ToString(), row["note"].ToString()));
                        user.Data = id_user = row["id_user"];
                        if (users.Items.Count == 1) {
                            user.IsSelected = true;
                        }
                    }
                    else {
                        i++;
                    }
                    user.AddChild(priv = new PrivNode(row["priv_name"].ToString(), row["priv_note"].ToString()));
                    // A non-null "priv" column marks a granted privilege. Only the first granted
                    // value is copied into the node's "ref_acl" column and committed.
                    if (row["priv"] != DBNull.Value) {
                        priv.IsChecked = true;
                        if (!refAclSet) {
                            m_Node.Row["ref_acl"] = row["priv"];
                            m_Node.Row.EndEdit();
                            refAclSet = true;
                        }
                    }
                    // List is assigned after the initial IsChecked, so loading does not mirror
                    // into the other tree; that entry is checked directly a few lines below
                    // instead.
                    priv.List = ListPrivs;
                    if (firstUser) {
                        privs.AddChild(child = new PrivNode(row["priv_name"].ToString(), row["priv_note"].ToString()));
                        if (privs.Items.Count == 1) {
                            child.IsSelected = true;
                        }
                    }
                    else {
                        child = (PrivNode)privs.Items[i];
                    }
                    // Adds the user as a leaf under the privilege node and reuses the variable for
                    // that leaf.
                    child.AddChild(child = new PrivNode(row["name"].ToString(), row["note"].ToString()));
                    if (priv.IsChecked) {
                        child.IsChecked = true;
                    }
                    child.List = ListUsers;
                }
                ListUsers.DataContext = users;
                ListPrivs.DataContext = privs;
            }
            // Runs even on error or cancel, and clears the flag that the initial IsChecked
            // assignments above set through the setter.
            this.IsModified = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// On success, stores the returned result as the node's privilege string and reloads to
        /// show the saved state. On failure, only the commands are requeried, so the user's unsaved
        /// checks stay on screen.
        /// </summary>
        private void UpdateCompleted(object sender, AsyncCompletedEventArgs e) {
            if (!e.Cancelled && e.Error == null) {
                ListUserPrivs.DataContext = ListPrivUsers.DataContext = null;
                m_Node.Row["priv_str"] = Update["result"];
                m_Priv = Update["result"].ToString();
                m_Node.Row.EndEdit();
                this.Load();
            }
            else {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Builds "id;names" per checked user and joins the users with '|'; privilege names are
        /// concatenated without a separator. For example, user 5 with R and W checked and user 7
        /// with X give "5;RW|7;X". Users with no checked privilege are left out.
        /// </summary>
        private void ApplyExecuted(object sender, ExecutedRoutedEventArgs e) {
            if (!(Select.IsCanceled || Select.Error != null || ListUsers.DataContext == null)) {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach(PrivNode user in ((Node)ListUsers.DataContext).Items) {
                    if (user.IsChecked) {
                        System.Text.StringBuilder privNames = new System.Text.StringBuilder();
                        foreach(PrivNode priv in user.Items) {
                            if (priv.IsChecked) {
                                privNames.Append(priv.Name);
                            }
                        }
                        if (privNames.Length > 0) {
                            if (sb.Length > 0) {
                                sb.Append('|');
                            }
                            sb.Append(user.Data);
                            sb.Append(';');
                            sb.Append(privNames);
                        }
                    }
                }
                Update["acl"] = sb.ToString();
                Update.BeginExecuteNonQuery();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// CanModify requires no running request, a successful read, a loaded list, 'A' in the
        /// privilege string and a current node. Apply also needs an edit or the "UpdateSubitems"
        /// box checked.
        /// </summary>
        private void ApplyCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            this.CanModify = 
                ObnoLia.MetaRequest.CountByOwner(this) == 0 &&
                Select != null && !Select.IsCanceled && Select.Error == null &&
                ListUsers.DataContext != null &&
                m_Priv.IndexOf('A') >= 0 &&
                m_Node != null;
            e.CanExecute = this.CanModify &&
                (this.IsModified ||
                    (this.UpdateSubitems != null && this.UpdateSubitems.IsChecked.GetValueOrDefault() == true)
                );
        }

        /// <summary>
        /// Stops running requests, then reruns SelectCompleted as a successful, uncancelled
        /// completion. This rebuilds both trees from the last loaded table and discards unsaved
        /// checks.
        /// </summary>
        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e) {
            ObnoLia.MetaRequest.CloseByOwner(this);
            ObnoLia.MetaRequest.EndExecuteByOwner(this);
            this.SelectCompleted(Select, new AsyncCompletedEventArgs(null, false, null));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Enabled while a request is running, or when loaded data has unsaved edits.
        /// </summary>
        private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = 
                ObnoLia.MetaRequest.CountByOwner(this) > 0 ||
                (Select != null && Select.Table != null && this.IsModified);
        }

        /// <summary>
        /// Rereads without clearing the lists first, unlike the private Load.
        /// </summary>
        private void RefreshExecuted(object sender, ExecutedRoutedEventArgs e) {
            Select.BeginExecuteReader();
            CommandManager.InvalidateRequerySuggested();
        }

        private void RefreshCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = ObnoLia.MetaRequest.CountByOwner(this) == 0;
        }

        /// <summary>
        /// Space toggles the selected entry through IsChecked, so mirroring and the modified flag
        /// apply as with a mouse click. The sender is expected to be a ListBox holding PrivNode
        /// items.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Space && CanModify) {
                PrivNode node = (PrivNode)((ListBox)sender).SelectedItem;
                if (node != null) {
                    node.IsChecked = !node.IsChecked;
                }
            }
        }

    }

    public partial class App {

        private string[] m_Args;

        public string[] Args {
            get {
                return m_Args;
            }
        }

        /// <summary>
        /// Keeps the command-line arguments for later reads through Args.
        /// </summary>
        private void App_Startup(object sender, StartupEventArgs e) {
            m_Args = e.Args;
        }

    }

    public class NodeDataTemplateSelector : DataTemplateSelector {

        /// <summary>
        /// Each node carries its own template, inherited from its parent in AddChild unless it
        /// already has one.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            return ((Node)item).ItemTemplate;
        }

    }

    public class NodeStyleSelector : StyleSelector {

        public override Style SelectStyle(object item, DependencyObject container) {
            return ((Node)item).ItemStyle;
        }

    }

    /// <summary>
    /// Adds a tri-state check whose shown value is derived from children once they are loaded;
    /// descendants and ancestors are updated on change.
    /// </summary>
    public class CheckedNode : Node {

        private bool? m_IsChecked = false;

        public CheckedNode() {
        }

        /// <summary>
        /// Resets each ancestor's stored value to false and notifies it. The getter recomputes from
        /// the children when there are any, so the stored false shows only when no child is
        /// checked.
        /// </summary>
        private void UpdateParent() {
            CheckedNode parent = Parent as CheckedNode;
            if (parent != null) {
                parent.m_IsChecked = false;
                parent.NotifyPropertyChanged("IsChecked");
                parent.UpdateParent();
            }
        }

        /// <summary>
        /// Checks HasItems before reading Items, so reading the state never starts child loading.
        /// With loaded children it gives true when every CheckedNode child is true, and null when
        /// only some are true or any is null. Otherwise it falls back to the stored value. For
        /// example, children true, false, true give count 2 of 3, hence null. Children that are not
        /// CheckedNode are ignored.
        /// </summary>
        public bool? IsChecked {
            get {
                if (this.HasItems && this.Items.Count > 0) {
                    int count = 0;
                    int child_count = 0;
                    bool is_null = false;
                    foreach (Node node in this.Items) {
                        CheckedNode item = node as CheckedNode;
                        if (item != null) {
                            ++child_count;
                            bool? value = item.IsChecked;
                            if (value == true || value == null) {
                                ++count;
                                if (value == null) {
                                    is_null = true;
                                }
                            }
                        }
                    }
                    if (count > 0) {
                        return count == child_count && !is_null ? true : (bool?)null;
                    }
                }
                return m_IsChecked;
            }
            // Stores the value, pushes it to all descendants, then notifies this node and
            // invalidates its ancestors.
            set {
                m_IsChecked = value;
                UpdateItems(value);
                NotifyPropertyChanged("IsChecked");
                UpdateParent();
            }
        }

        /// <summary>
        /// Writes stored values of all loaded descendants directly, without the setter, so
        /// ancestors are not updated once per child. A null value leaves children unchanged.
        /// </summary>
        private void UpdateItems(bool? value) {
            if (this.HasItems && value != null) {
                CheckedNode node;
                foreach (Node item in this.Items) {
                    node = item as CheckedNode;
                    if (node != null) {
                        node.m_IsChecked = value;
                        node.UpdateItems(value);
                        node.NotifyPropertyChanged("IsChecked");
                    }
                }
            }
        }

        /// <summary>
        /// Removing a child can change the derived state, so this node and its ancestors are
        /// notified.
        /// </summary>
        public override void RemoveChild(Node node) {
            base.RemoveChild(node);
            NotifyPropertyChanged("IsChecked");
            UpdateParent();
        }

    }

}
