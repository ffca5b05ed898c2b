/*
 * Shows server resources in a DevExpress tree list that loads children on demand, and adds
 * drag-and-drop and a toolbar command. On the first Loaded event the root ServerExplorerNode is
 * wrapped in a view model with a placeholder child and bound as the list's only item. Expanding a
 * node runs View_NodeExpanded, which asks Expand for child view models from the server resource
 * service. It adds them as TreeListNodes inside one data-update batch and sets each expand button
 * by whether the node can have children. Drops are reported in message boxes, and the toolbar
 * button opens the server properties dialog.
 */
using Dalraren.Servantt.Common.WebServiceDTO;
using Dalraren.Servantt.UI.WebServices;
using DevExpress.Xpf.Grid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;
using DevExpress.Xpf.Grid.DragDrop;
using DevExpress.Xpf.Bars;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// Interaction logic for ServerExplorer3.xaml
    /// </summary>
    public partial class ServerExplorer3 : UserControl
    {
        /// <summary>
        /// A shared placeholder child that marks an unfetched node in the view models.
        /// </summary>
        public static ServerExplorerTreeViewViewModel dummyNode = ServerExplorerTreeViewViewModel.CreateLoadingDummy();
        ServerExplorerNode RootNode;
        public bool DontShowFiles = false;
        /// <summary>
        /// Read on each expansion: DontShowFiles drops WebFile and PhysicalFile children, and
        /// DontShowFolders drops WebFolder children.
        /// </summary>
        public bool DontShowFolders = false;
        public ServerExplorer3(ServerExplorerNode rootNode)
        {
            InitializeComponent();
            // Expansion is handled through the view's NodeExpanded event, and the image selector
            // supplies each node's image.
            view.NodeExpanded += View_NodeExpanded;
            RootNode = rootNode;
            this.Loaded += ServerExplorer3_Loaded;
            view.NodeImageSelector = new ServerFileSystem.ServerFileSystemImageSelector();
        }


        /// <summary>
        /// Falls back to a Domain root with ServerResourceID 1.
        /// </summary>
        public ServerExplorer3() : this(new ServerExplorerNode { Name = "My Organization", ServerResourceID = 1, ServerResourceTypeID = (int)Dalraren.Servantt.Common.Enums.ServerResourceTypeEnum.Domain })
        {

        }


        bool firstLoad = true;
        ObservableCollection<ServerExplorerTreeViewViewModel> nodes;
        ServerExplorerTreeViewViewModel root;

        private void ServerExplorer3_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; the flag keeps the
            // bound tree from being rebuilt and losing its expanded nodes.
            if (firstLoad == false)
                return;
            firstLoad = false;

            root = new ServerExplorerTreeViewViewModel(RootNode);
            root.AddChildren(dummyNode);
            root.Initialize();
            this.nodes = new ObservableCollection<ServerExplorerTreeViewViewModel> { this.root };
            // The collection holds only the root; deeper nodes are added as TreeListNodes when
            // their parent expands.
            treeList.ItemsSource = nodes;
            treeList.Focus();
        }

        /// <summary>
        /// Same bottom-up build as in the repository pane: the loop ends when every resource has
        /// its parent already placed, or when a pass places none.
        /// </summary>
        async void EarlyLoad()
        {
            var resources = (await new ServerResourceService2().InitialLoad()).ToList();


            nodes.Clear();
            var roots = new List<ServerExplorerTreeViewViewModel>();
            int count = -1;
            while (resources.Count > 0 && resources.Count != count)
            {
                count = resources.Count;
                // The backward walk lets Remove drop the current entry without shifting entries
                // still to be visited; roots holds every placed node, so any of them can become a
                // parent.
                for (int index = resources.Count - 1; index >= 0; index--)
                {
                    var sr = resources[index];
                    if (sr.ParentResourceID == null)
                    {
                        var t2 = new ServerExplorerTreeViewViewModel(sr);
                        t2.AddChildren(dummyNode);

                        this.nodes.Add(t2);
                        resources.Remove(sr);
                        roots.Add(t2);
                    }
                    else
                    {
                        // Two placed nodes sharing a ServerResourceID: the first one placed takes
                        // the child.
                        var parent = roots.FirstOrDefault(x => x.Tag.ServerResourceID == sr.ParentResourceID);
                        if (parent != null)
                        {
                            var t2 = new ServerExplorerTreeViewViewModel(sr);
                            t2.AddChildren(dummyNode);

                            // Replaces the placeholder the parent got when it was placed with its
                            // first real child.
                            if (parent.Children.FirstOrDefault() == dummyNode) //Hack
                                parent.Children.Clear();

                            parent.Children.Add(t2);
                            roots.Add(t2);
                            resources.Remove(sr);
                        }
                    }
                }
            }
        }

        private async void View_NodeExpanded(object sender, TreeListNodeEventArgs e)
        {
            this.Cursor = Cursors.Wait;

            try
            {
                var vm = (ServerExplorerTreeViewViewModel)e.Node.Content;

                if (vm != null && !vm.ChildsLoaded)
                {
                    // The batch is closed even when Expand throws.
                    treeList.BeginDataUpdate();
                    try
                    {
                        var result = await Expand(vm);
                        if (result != null)
                        {
                            // Clears the placeholder from the view model; the visible child nodes
                            // are added to e.Node.Nodes directly rather than through vm.Children.
                            vm.Children.Clear();

                            foreach (var ch in result)
                            {
                                TreeListNode newNode = new TreeListNode(ch);
                                // File types get no expand button. Every other child shows one
                                // before its children are known, so expanding it runs this handler
                                // again.
                                if (ch.Tag.ServerResourceTypeID == (int)Common.Enums.ServerResourceTypeEnum.WebFile || ch.Tag.ServerResourceTypeID == (int)Common.Enums.ServerResourceTypeEnum.PhysicalFile)
                                    newNode.IsExpandButtonVisible = DevExpress.Utils.DefaultBoolean.False;
                                else
                                    newNode.IsExpandButtonVisible = DevExpress.Utils.DefaultBoolean.True;
                                e.Node.Nodes.Add(newNode);
                            }

                            // An empty fetch hides the expander on the expanded node itself, and
                            // ChildsLoaded then stops any refetch.
                            if (result.Count == 0)
                            {
                                e.Node.IsExpandButtonVisible = DevExpress.Utils.DefaultBoolean.False;
                            }

                            vm.ChildsLoaded = true;
                        }
                    }
                    finally
                    {
                        treeList.EndDataUpdate();
                    }
                }

            }
            finally
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Follows the same placeholder-and-suffix flow as the repository pane, working on the view
        /// model's Children for a standard TreeViewItem.
        /// </summary>
        private async void TreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;

            try
            {
                var item = (TreeViewItem)e.OriginalSource;
                var vm = item.DataContext as ServerExplorerTreeViewViewModel;

                if (vm != null && !vm.ChildsLoaded)
                {
                    // The suffix shows while the fetch runs and is removed by the Replace below,
                    // whether or not the fetch returned anything.
                    vm.Name = vm.Name + " (loading...)";
                    var result = await Expand(vm);
                    if (result != null)
                    {
                        vm.Children.Clear();

                        foreach (var ch in result)
                        {
                            vm.AddChildren(ch);
                        }

                        vm.Initialize();
                        vm.ChildsLoaded = true;
                    }
                    vm.Name = vm.Name.Replace(" (loading...)", "");
                }

            }
            finally
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        private async Task<List<ServerExplorerTreeViewViewModel>> Expand(ServerExplorerTreeViewViewModel node)
        {
            List<ServerExplorerTreeViewViewModel> childs = new List<ServerExplorerTreeViewViewModel>();
            var sr = node.Tag;
            if (!node.ChildsLoaded)
            {
                IEnumerable<ServerExplorerNode> resources;
                // Only the listed container types are fetched from the service. Any other type,
                // such as WebFile or PhysicalFile, skips the switch and gets an empty list, which
                // View_NodeExpanded treats as a node with no children.
                switch (sr.ServerResourceTypeID)
                {
                    case (int)Common.Enums.ServerResourceTypeEnum.WebFolder:
                    case (int)Common.Enums.ServerResourceTypeEnum.Host:
                    case (int)Common.Enums.ServerResourceTypeEnum.Database:
                    case (int)Common.Enums.ServerResourceTypeEnum.IIS:
                    case (int)Common.Enums.ServerResourceTypeEnum.Domain:
                    case (int)Common.Enums.ServerResourceTypeEnum.Repository:
                    case (int)Common.Enums.ServerResourceTypeEnum.WebServer:
                    case (int)Common.Enums.ServerResourceTypeEnum.VSTS:
                        resources = await new ServerResourceService2().GetResourcesAsync(sr);
                        if (DontShowFiles)
                            resources = resources.Where(x => x.ServerResourceTypeID != (int)Common.Enums.ServerResourceTypeEnum.WebFile && x.ServerResourceTypeID != (int)Common.Enums.ServerResourceTypeEnum.PhysicalFile);
                        if (DontShowFolders)
                            resources = resources.Where(x => x.ServerResourceTypeID != (int)Common.Enums.ServerResourceTypeEnum.WebFolder);

                        foreach (var res in resources)
                        {
                            var t = new ServerExplorerTreeViewViewModel(res);
                            if (res.ServerResourceTypeID != (int)Common.Enums.ServerResourceTypeEnum.WebFile && res.ServerResourceTypeID != (int)Common.Enums.ServerResourceTypeEnum.PhysicalFile)
                            {
                                // With both filters on, WebFolder children get no placeholder;
                                // every other non-file child gets one.
                                if (!DontShowFiles || !DontShowFolders || res.ServerResourceTypeID != (int)Common.Enums.ServerResourceTypeEnum.WebFolder)
                                    t.AddChildren(dummyNode);
                            }
                            childs.Add(t);
                        }

                        return childs;
                }
            }
            return childs;
        }

        private void view_NodeChanged(object sender, TreeListNodeChangedEventArgs e)
        {
            var changedType = e.ChangeType;
        }

        /// <summary>
        /// The target is the node itself, or its parent for rows dropped before or after it; a drop
        /// onto empty space has no target node and so no target.
        /// </summary>
        private void dragDropManager_Drop(object sender, TreeListDropEventArgs e)
        {
            ServerExplorerNode target = ((ServerExplorerTreeViewViewModel)e.TargetNode?.Content)?.Tag;
            if (e.DropTargetType == DropTargetType.InsertRowsAfter)
            {
                MessageBox.Show("InsertRowsAfter");
                // For a top-level node ParentNode is null, so the target becomes null as well.
                target = ((ServerExplorerTreeViewViewModel)e.TargetNode?.ParentNode?.Content)?.Tag;
            }

            else if (e.DropTargetType == DropTargetType.InsertRowsBefore)
            {
                MessageBox.Show("InsertRowsBefore");
                target = ((ServerExplorerTreeViewViewModel)e.TargetNode?.ParentNode?.Content)?.Tag;
            }

            else if (e.DropTargetType == DropTargetType.InsertRowsIntoNode)
            {
                MessageBox.Show("InsertRowsIntoNode");
            }
            else
                MessageBox.Show("?");

            // The null-conditional leaves the name empty when there is no target.
            MessageBox.Show("Target: " + target?.Name);

            if (e.TargetNode != null)
            {
                // The dragged rows are listed only when the drop lands on a node.
                foreach (TreeListNode treeListNode in e.DraggedRows)
                {
                    var sourceNode = ((RepositoryExplorerTreeViewViewModel)treeListNode.Content).Tag;
                    MessageBox.Show("Source: " + sourceNode.Name);
                }
            }
            // The event is marked handled for every drop type, including drops with no target.
            e.Handled = true;
        }

        private void BarButtonItem_ItemClick(object sender, ItemClickEventArgs e)
        {
            // ShowDialog blocks until the properties dialog is closed.
            var dialog = new Servantt.UI.Forms.EditServerProperties();
            dialog.ShowDialog();
        }
    }

    public class CustomChildrenSelector : IChildNodesSelector
    {
        #region IChildNodesSelector Members

        /// <summary>
        /// Selects the children.
        /// </summary>
        /// <param name="item">The item.</param>
        public System.Collections.IEnumerable SelectChildren(object item)
        {
            MessageBox.Show("lala");
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Class Employee.
    /// </summary>
    public class Employee
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public int ID { get; set; }
        /// <summary>
        /// Gets or sets the parent identifier.
        /// </summary>
        /// <value>The parent identifier.</value>
        public int ParentID { get; set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>The position.</value>
        public string Position { get; set; }
        /// <summary>
        /// Gets or sets the department.
        /// </summary>
        /// <value>The department.</value>
        public string Department { get; set; }
    }
}
