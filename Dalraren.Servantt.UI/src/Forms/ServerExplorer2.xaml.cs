/*
 * Shows the server resource tree in a TreeView and fetches each level from the web service only
 * when its item is first expanded. On the first Loaded event the root gets a single dummy child so
 * it shows an expand arrow. One Expanded handler on the control serves every item: it swaps the
 * dummy for the children Expand returns and marks the node loaded. DontShowFiles and
 * DontShowFolders are read at each expansion, so a change to them affects only levels not yet
 * loaded.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalraren.Servantt.Common.WebServiceDTO;
using Dalraren.Servantt.UI.WebServices;
using ResourceType = Dalraren.Servantt.Common.Enums.ServerResourceTypeEnum;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// The server resource tree in a plain TreeView, loaded a level at a time from the web service
    /// as nodes are opened (the TreeView flow of ServerExplorer3).
    /// </summary>
    public partial class ServerExplorer2 : UserControl
    {
        ServerExplorerNode RootNode;
        public bool DontShowFiles = false;
        public bool DontShowFolders = false;

        public ServerExplorer2(ServerExplorerNode rootNode)
        {
            InitializeComponent();
            // Expanded bubbles up from every TreeViewItem, so this one handler catches expansions
            // at any depth of the tree.
            this.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(this.TreeViewItemExpanded));
            RootNode = rootNode;
            this.Loaded += ServerExplorer2_Loaded;
        }

        /// <summary>
        /// With no node given, the tree starts at a Domain node with resource ID 1.
        /// </summary>
        public ServerExplorer2() : this(new ServerExplorerNode { Name = "My Organization", ServerResourceID = 1, ServerResourceTypeID = (int)ResourceType.Domain })
        {
        }

        bool firstLoad = true;

        private void ServerExplorer2_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the control re-enters a visual tree; the flag keeps a
            // later Loaded from replacing a tree that is already expanded.
            if (firstLoad == false)
                return;
            firstLoad = false;

            var root = new ServerExplorerTreeViewViewModel(RootNode);
            // The dummy child gives the root an expand arrow before anything is fetched; the first
            // expansion clears it.
            root.AddChildren(ServerExplorer3.dummyNode);
            root.Initialize();
            this.triStateTreeView1.ItemsSource = new ObservableCollection<ServerExplorerTreeViewViewModel> { root };
            this.triStateTreeView1.Focus();
        }

        private async void TreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            try
            {
                var vm = ((TreeViewItem)e.OriginalSource).DataContext as ServerExplorerTreeViewViewModel;
                // Once ChildsLoaded is set, collapsing and re-expanding keeps the fetched children
                // with no new service call. If Expand throws, the flag stays false, so the next
                // expansion fetches again.
                if (vm != null && !vm.ChildsLoaded)
                {
                    vm.Name = vm.Name + " (loading...)";
                    var result = await Expand(vm);
                    // Clearing first drops the dummy child added when the node was created.
                    vm.Children.Clear();
                    foreach (var ch in result)
                        vm.AddChildren(ch);
                    vm.Initialize();
                    vm.ChildsLoaded = true;
                    vm.Name = vm.Name.Replace(" (loading...)", "");
                }
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Containers are asked of the service; files, and folders while both files and folders are
        /// hidden, get no placeholder.
        /// </summary>
        private async Task<List<ServerExplorerTreeViewViewModel>> Expand(ServerExplorerTreeViewViewModel node)
        {
            var childs = new List<ServerExplorerTreeViewViewModel>();
            // Only the container types below are asked for children; any other type gives an empty
            // list, so expanding it just removes its dummy.
            switch ((ResourceType)node.Tag.ServerResourceTypeID)
            {
                case ResourceType.WebFolder:
                case ResourceType.Host:
                case ResourceType.Database:
                case ResourceType.IIS:
                case ResourceType.Domain:
                case ResourceType.Repository:
                case ResourceType.WebServer:
                case ResourceType.VSTS:
                    // A failed call throws out of the service's Get, which ends this expansion
                    // before the node's children are touched.
                    IEnumerable<ServerExplorerNode> resources = await new ServerResourceService2().GetResourcesAsync(node.Tag);
                    if (DontShowFiles)
                        resources = resources.Where(x => x.ServerResourceTypeID != (int)ResourceType.WebFile);
                    if (DontShowFolders)
                        resources = resources.Where(x => x.ServerResourceTypeID != (int)ResourceType.WebFolder);
                    foreach (var res in resources)
                    {
                        var t = new ServerExplorerTreeViewViewModel(res);
                        // WebFile and PhysicalFile nodes get no dummy, so they show no expand
                        // arrow. When both flags are true, WebFolders were already filtered out
                        // above, so every kept node that is not a file gets a dummy.
                        if (res.ServerResourceTypeID != (int)ResourceType.WebFile && res.ServerResourceTypeID != (int)ResourceType.PhysicalFile
                            && (!DontShowFiles || !DontShowFolders || res.ServerResourceTypeID != (int)ResourceType.WebFolder))
                            t.AddChildren(ServerExplorer3.dummyNode);
                        childs.Add(t);
                    }
                    break;
            }
            return childs;
        }
    }
}
