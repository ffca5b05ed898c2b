/*
 * Shows a repository tree in a DevExpress tree list and loads each node's children only when the
 * node is first expanded. A node that may have children holds the shared placeholder `dummyNode`
 * until then, so the grid draws an expand button for it. Expanding an unloaded node calls
 * `Expand`, which takes children from the local drives, the local folder contents or the
 * repository service depending on the node type. `Expand` then drops files or folders per
 * `DontShowFiles` and `DontShowFolders` and wraps each result in a view model. The expand handler
 * swaps the placeholder for real rows and sets `ChildsLoaded`, so that node is never fetched
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Dalraren.Servantt.Common.WebServiceDTO;
using Dalraren.Servantt.UI.WebServices;
using System.Collections.ObjectModel;
using DevExpress.Xpf.Grid;
using static Dalraren.Servantt.Common.Enums;
using DevExpress.Xpf.Bars;
using Dalraren.Servantt.Resources.SQLServer.Scripter.Desktop;

namespace Dalraren.Servantt.UI.Forms
{
    public partial class RepositoryExplorer3 : UserControl
    {

        /// <summary>
        /// Node the tree starts from; it is only wrapped into a view model on the first `Loaded`,
        /// not in the constructor.
        /// </summary>
        private RepositoryExplorerNode RootNode;

        /// <summary>
        /// Read by `Expand` on every expansion, so a change only affects nodes expanded afterwards;
        /// nodes already loaded keep their children.
        /// </summary>
        public bool DontShowFiles;
        public bool DontShowFolders;

        /// <summary>
        /// Top-level collection bound as the grid's `ItemsSource`; it stays null until the first
        /// `Loaded` creates it.
        /// </summary>
        private ObservableCollection<RepositoryExplorerTreeViewViewModel> nodes;
        private RepositoryExplorerTreeViewViewModel root;

        public RepositoryExplorer3(RepositoryExplorerNode rootNode)
        {
            InitializeComponent();
            // Subscribed here rather than on load, so the handler is attached exactly once per
            // control.
            this.view.NodeExpanded += View_NodeExpanded;
            this.RootNode = rootNode;
            this.Loaded += RepositoryExplorer3_Loaded;

            this.view.NodeImageSelector = new ServerFileSystem.ServerFileSystemImageSelector();
        }

        /// <summary>
        /// The default root has type `FileSystemPhysical`, which `Expand` sends to the repository
        /// service through its default branch.
        /// </summary>
        public RepositoryExplorer3() : this(new RepositoryExplorerNode()
        {
            Name = "My Organization",
            RepositoryID = 1,
            RepositoryTypeID = (int)RepositoryTypeEnum.FileSystemPhysical
        })
        {

        }

        /// <summary>
        /// WPF can raise `Loaded` again when the control is re-added to the visual tree; the flag
        /// keeps a second load from rebuilding the tree and discarding loaded children.
        /// </summary>
        private bool firstLoad = true;
        private async void RepositoryExplorer3_Loaded(object sender, RoutedEventArgs e)
        {
            if (!firstLoad)
                return;
            firstLoad = false;

            root = new RepositoryExplorerTreeViewViewModel(RootNode);
            // The placeholder gives the root an expand button before anything is fetched.
            root.AddChildren(dummyNode);
            root.Initialize();
            nodes = new ObservableCollection<RepositoryExplorerTreeViewViewModel>(new RepositoryExplorerTreeViewViewModel[] { root });

            this.treeList.ItemsSource = this.nodes;
            this.treeList.Focus();
        }

        /// <summary>
        /// One instance is shared by every unloaded node and is recognised by reference (see the
        /// `FirstOrDefault() == dummyNode` check), so it must not be replaced with a per-node copy.
        /// </summary>
        public static RepositoryExplorerTreeViewViewModel dummyNode = RepositoryExplorerTreeViewViewModel.CreateLoadingDummy();

        /// <summary>
        /// Rebuilds the top level from `InitialLoad`, nesting each resource under the node whose
        /// `RepositoryID` matches its `ParentRepositoryID`; it clears `nodes`, so it needs the
        /// first `Loaded` to have run.
        /// </summary>
        async void EarlyLoad()
        {
            var resources = (await new RepositoryService().InitialLoad()).ToList();
            this.nodes.Clear();

            // Every node placed so far, searched when a resource's parent is looked up.
            List<RepositoryExplorerTreeViewViewModel> haveRiders = new List<RepositoryExplorerTreeViewViewModel>();
            // Repeats passes until every resource is placed, since a child may come before its
            // parent in the list. A pass that places none ends the loop: a resource whose parent
            // is never in the list is left out.
            int count = -1;
            while (resources.Count > 0 && resources.Count != count)
            {
                count = resources.Count;
                // Walking backwards lets `Remove` drop the current item without shifting the ones
                // still to visit. Example: [root 5, child of 5] places the root on pass one and
                // the child on pass two; [child of 5, root 5] places both in one pass.
                for (int i = resources.Count - 1; i >= 0; i--)
                {
                    var resource = resources[i];
                    if (!resource.ParentRepositoryID.HasValue)
                    {
                        var resourceNode = new RepositoryExplorerTreeViewViewModel(resource);
                        resourceNode.AddChildren(dummyNode);
                        this.nodes.Add(resourceNode); resources.Remove(resource);
                        haveRiders.Add(resourceNode);
                    }
                    else
                    {
                        // Two placed nodes sharing a RepositoryID: the first one placed takes the child.
                        var existing = haveRiders.FirstOrDefault(x => x.Tag.RepositoryID == resource.ParentRepositoryID);
                        if (existing != null)
                        {
                            var newItem = new RepositoryExplorerTreeViewViewModel(resource);
                            newItem.AddChildren(dummyNode);
                            // A parent whose only child is the placeholder loses it before its
                            // first real child is added.
                            if (existing.Children.FirstOrDefault() == dummyNode) existing.Children.Clear();
                            existing.Children.Add(newItem);
                            haveRiders.Add(newItem);
                            resources.Remove(resource);
                        }
                    }
                }
            }
        }

        async void View_NodeExpanded(object sender, TreeListNodeEventArgs e)
        {
            // The `finally` at the end restores the arrow cursor on every path, including the
            // early return and a thrown fetch.
            this.Cursor = Cursors.Wait;

            try
            {

                // Rows whose content is not a repository view model are left as they are.
                var nodeViewModel = (e.Node.Content as RepositoryExplorerTreeViewViewModel);
                if (nodeViewModel == null) return;
                if (!nodeViewModel.ChildsLoaded)
                {
                    // Batches the clear and the node additions into one grid refresh, closed even
                    // when the fetch throws.
                    this.treeList.BeginDataUpdate();
                    try
                    {
                        var childs = await Expand(nodeViewModel);
                        // Null means a source failed: the placeholder and `ChildsLoaded == false`
                        // stay, so the next expansion tries again.
                        if (childs != null)
                        {
                            // The new rows go into `e.Node.Nodes`, not into
                            // `nodeViewModel.Children`, so the view model is left with no children
                            // once loaded.
                            nodeViewModel.Children.Clear();
                            foreach (var child in childs)
                            {
                                var newNode = new TreeListNode(child);
                                // Files never get an expand button; every other type gets one
                                // before its own children are known.
                                if (child.Tag.RepositoryTypeID == (int)RepositoryTypeEnum.File)
                                    newNode.IsExpandButtonVisible = DevExpress.Utils.DefaultBoolean.False;
                                else
                                    newNode.IsExpandButtonVisible = DevExpress.Utils.DefaultBoolean.True;
                                e.Node.Nodes.Add(newNode);
                            }

                            // A loaded node with no children loses its expand button, so it no
                            // longer looks expandable.
                            if (childs.Count == 0)
                                e.Node.IsExpandButtonVisible = DevExpress.Utils.DefaultBoolean.False;

                            nodeViewModel.ChildsLoaded = true;
                        }
                    }
                    finally
                    {
                        this.treeList.EndDataUpdate();
                    }
                }
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Same lazy load for a plain WPF `TreeView`, working through the view model: children go
        /// into `Children`, then `Initialize` runs on the node.
        /// </summary>
        async void TreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            try
            {
                var treeViewItem = (TreeViewItem)e.OriginalSource;
                var nodeViewModel = (treeViewItem.DataContext as RepositoryExplorerTreeViewViewModel);
                if (nodeViewModel == null) return;
                if (!nodeViewModel.ChildsLoaded)
                {
                    // The suffix is shown while the fetch is awaited; the `Replace` below removes
                    // it even when the fetch returned null.
                    nodeViewModel.Name += " (loading...)";

                    var childs = await Expand(nodeViewModel);
                    if (childs != null)
                    {
                        nodeViewModel.Children.Clear();
                        foreach (var child in childs)
                        {
                            nodeViewModel.AddChildren(child);
                        }
                        nodeViewModel.Initialize();
                        nodeViewModel.ChildsLoaded = true;
                    }

                    nodeViewModel.Name = nodeViewModel.Name.Replace(" (loading...)", "");
                }
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Chooses the data source by node type: the local machine for drives and folders, the
        /// repository service for everything else. Returns an empty list when the node is already
        /// loaded, and null when a source returns null, so the node stays unloaded.
        /// </summary>
        private async Task<List<RepositoryExplorerTreeViewViewModel>> Expand(RepositoryExplorerTreeViewViewModel node)
        {
            List<RepositoryExplorerTreeViewViewModel> childs = new List<RepositoryExplorerTreeViewViewModel>();
            var repEntry = node.Tag; // this is RepositoryExplorerNode
            if (!node.ChildsLoaded)
            {
                IEnumerable<RepositoryExplorerNode> res = null;

                // The stored integer is cast to the enum; any value not listed here, known or not,
                // reaches the repository service.
                switch ((RepositoryTypeEnum)repEntry.RepositoryTypeID)
                {
                    case RepositoryTypeEnum.MyComputer:

                        res = GetDrives(repEntry);
                        break;


                    case RepositoryTypeEnum.FileSystemFolder:
                    case RepositoryTypeEnum.FileSystemDrive:

                        res = GetFilesAndFolders(repEntry);
                        break;
                    default:
                        res = await new RepositoryService().GetResourcesAsync(repEntry);
                        break;
                }


                if (res != null)
                {
                    // Filtering runs after the fetch for all three sources, and `ToList`
                    // materialises the result once.
                    if (DontShowFiles)
                        res = res.Where(x => x.RepositoryTypeID != (int)RepositoryTypeEnum.File).ToList();
                    if (DontShowFolders)
                        res = res.Where(x => x.RepositoryTypeID != (int)RepositoryTypeEnum.FileSystemFolder).ToList();

                    foreach (var resource in res)
                    {
                        RepositoryExplorerTreeViewViewModel childNode= new RepositoryExplorerTreeViewViewModel(resource)
                        {
                        };
                        // Files never get a placeholder. With both flags set, folders and drives
                        // get none either, since all of their children would be filtered out.
                        // Example: a drive in that case shows as a leaf.
                        if (resource.RepositoryTypeID != (int) RepositoryTypeEnum.File
                            &&
                            !(
                                (DontShowFiles && DontShowFolders) && (resource.RepositoryTypeID == (int)RepositoryTypeEnum.FileSystemFolder || resource.RepositoryTypeID == (int)RepositoryTypeEnum.FileSystemDrive)
                            )
                        )
                            childNode.AddChildren(dummyNode);
                        childs.Add(childNode);
                    }
                }
                // A null source result is passed on as null so the caller can tell a failure from
                // an empty folder.
                return res == null ? null : childs;
            }

            // Reached only for already loaded nodes; both callers check `ChildsLoaded` first, so
            // in practice they never get here.
            return childs;
        }

        /// <summary>
        /// Each logical drive becomes a node whose path is the drive name. It takes the parent's
        /// `RepositoryID` as `ClosestPhysicalRepositoryID`, which `GetFilesAndFolders` then copies
        /// down to every descendant.
        /// </summary>
        public IEnumerable<RepositoryExplorerNode> GetDrives(RepositoryExplorerNode parent)
        {
            List<RepositoryExplorerNode> res = new List<RepositoryExplorerNode>();
            try
            {
                foreach (var item in FileSystem.DataHelper.Instance.GetLogicalDrives())
                {
                    res.Add(new RepositoryExplorerNode()
                    {
                        Name = item,
                        RepositoryTypeID = (int)RepositoryTypeEnum.FileSystemDrive,
                        RelativePhysicalPath = item,
                        ClosestPhysicalRepositoryID = parent.RepositoryID,
                    });
                }
                return res;
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and turned into null, which `Expand` passes on as a
                // failed load.
                MessageBox.Show(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Lists folders first, then files, each with its name combined onto the parent path.
        /// Example: parent path `C:\` and folder `Temp` give `C:\Temp`.
        /// </summary>
        public IEnumerable<RepositoryExplorerNode> GetFilesAndFolders(RepositoryExplorerNode parent)
        {
            var path = parent.RelativePhysicalPath;
            List<RepositoryExplorerNode> res = new List<RepositoryExplorerNode>();
            try
            {
                // Both listings are read before any node is built, so a failure in either yields
                // null and no partial list.
                var dirs = FileSystem.DataHelper.Instance.GetDirectories(path);
                var files = FileSystem.DataHelper.Instance.GetFiles(path);
                foreach (var item in dirs)
                {
                    res.Add(new RepositoryExplorerNode()
                    {
                        Name = item,
                        RepositoryTypeID = (int)RepositoryTypeEnum.FileSystemFolder,
                        RelativePhysicalPath = System.IO.Path.Combine(path, item),
                        ClosestPhysicalRepositoryID = parent.ClosestPhysicalRepositoryID,
                    });
                }
                foreach (var item in files)
                {
                    res.Add(new RepositoryExplorerNode()
                    {
                        Name = item,
                        RepositoryTypeID = (int)RepositoryTypeEnum.File,
                        RelativePhysicalPath = System.IO.Path.Combine(path, item),
                        ClosestPhysicalRepositoryID = parent.ClosestPhysicalRepositoryID,
                    });
                }
                return res;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return null;
            }
        }



        private void view_NodeChanged(object sender, TreeListNodeChangedEventArgs e)
        {
        }

        private void dragDropManager_Drop(object sender, DevExpress.Xpf.Grid.DragDrop.TreeListDropEventArgs e)
        {
            // A drop that lands on no node is ignored.
            if (e.TargetNode == null) return;

            foreach (var source in e.DraggedRows)
            {
                
            }
        }

        private void BarButtonItem_ItemClick(object sender, ItemClickEventArgs e)
        {
            // `ShowDialog` blocks until the properties window closes.
            var set = new EditServerProperties();
            set.ShowDialog();
        }
    }
}
