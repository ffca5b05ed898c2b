/*
 * Shows a repository hierarchy in a WPF tree that loads each node's children only when the node is
 * first expanded. On the first Loaded event the root RepositoryExplorerNode is wrapped in a view
 * model with a placeholder child, so the tree shows an expander before anything is fetched. A
 * routed Expanded handler catches expansions anywhere in the tree and passes the node's view model
 * to Expand. Expand picks a source by repository type: local drives for a host, the local file
 * system for folders, and the repository web service for anything else. The returned view models
 * replace the placeholder, and ChildsLoaded stops later expansions from fetching again.
 */
using Dalraren.Servantt.Common.WebServiceDTO;
using Dalraren.Servantt.UI.WebServices;
using Dalraren.Servantt.UI.Forms.FileSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.IO;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// Interaction logic for RepositoryExplorer2.xaml
    /// </summary>
    public partial class RepositoryExplorer2 : UserControl
    {
        /// <summary>
        /// Shared by every instance and every node; it marks a child list that has not been fetched
        /// yet, and the code below detects it by comparing a node's first child against this
        /// object.
        /// </summary>
        public static RepositoryExplorerTreeViewViewModel dummyNode = RepositoryExplorerTreeViewViewModel.CreateLoadingDummy();
        RepositoryExplorerNode RootNode;
        /// <summary>
        /// These public fields are read on every expansion, so changing them affects only nodes
        /// expanded afterwards. DontShowFiles hides Txt entries, and DontShowFolders hides Folder
        /// entries but not PhysicalFolder ones.
        /// </summary>
        public bool DontShowFiles = false;
        public bool DontShowFolders = false;
        public RepositoryExplorer2(RepositoryExplorerNode rootNode)
        {
            InitializeComponent();
            // The handler is registered on the control rather than on each item, so the routed
            // Expanded event from any nested TreeViewItem reaches TreeViewItemExpanded, with the
            // item as OriginalSource.
            this.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(this.TreeViewItemExpanded));
            RootNode = rootNode;
            this.Loaded += RepositoryExplorer2_Loaded;
        }


        /// <summary>
        /// Falls back to a fixed root with RepositoryID 1 and the AS repository type.
        /// </summary>
        public RepositoryExplorer2() : this(new RepositoryExplorerNode { Name = "My Organization", RepositoryID = 1, RepositoryTypeID = (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.AS })
        {

        }


        bool firstLoad = true;
        ObservableCollection<RepositoryExplorerTreeViewViewModel> nodes;
        RepositoryExplorerTreeViewViewModel root;

        private async void RepositoryExplorer2_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; the flag keeps a
            // second pass from replacing the tree and losing what was already expanded.
            if (firstLoad == false)
                return;
            firstLoad = false;

            root = new RepositoryExplorerTreeViewViewModel(RootNode);
            // The placeholder gives the root an expander, so the first expansion triggers a fetch.
            root.AddChildren(dummyNode);
            root.Initialize();
            this.nodes = new ObservableCollection<RepositoryExplorerTreeViewViewModel> { this.root };
            this.triStateTreeView1.ItemsSource = nodes;
            this.triStateTreeView1.Focus();
        }

        async void EarlyLoad()
        {
            var resources = (await new RepositoryService().InitialLoad()).ToList();


            nodes.Clear();
            var roots = new List<RepositoryExplorerTreeViewViewModel>();
            // The loop ends once every item has found its parent, or when a pass places none: an
            // item whose parent never arrives is left out.
            int count = -1;
            // Example: with A (no parent), B (parent A) and C (parent B) listed in that order, the
            // first backward pass places only A, the second B and the third C, and the loop then
            // stops on the empty list.
            while (resources.Count > 0 && resources.Count != count)
            {
                count = resources.Count;
                // Walking backwards lets Remove drop the current entry without shifting the
                // entries still to be visited.
                for (int index = resources.Count - 1; index >= 0; index--)
                {
                    var sr = resources[index];
                    if (sr.ParentRepositoryID == null)
                    {
                        var t2 = new RepositoryExplorerTreeViewViewModel(sr);
                        t2.AddChildren(dummyNode);

                        this.nodes.Add(t2);
                        resources.Remove(sr);
                        // roots collects every placed node, not only the top-level ones, so later
                        // entries can attach under any of them.
                        roots.Add(t2);
                    }
                    else
                    {
                        // Two placed nodes sharing a RepositoryID: the first one placed takes the child.
                        var parent = roots.FirstOrDefault(x => x.Tag.RepositoryID == sr.ParentRepositoryID);
                        if (parent != null)
                        {
                            var t2 = new RepositoryExplorerTreeViewViewModel(sr);
                            t2.AddChildren(dummyNode);

                            // A freshly placed parent still holds the placeholder it was given;
                            // its first real child replaces it, and later children are appended.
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

        private async void TreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            // The wait cursor covers the whole fetch, and finally restores the arrow even if
            // Expand throws.
            this.Cursor = Cursors.Wait;

            try
            {
                var item = (TreeViewItem)e.OriginalSource;
                var vm = item.DataContext as RepositoryExplorerTreeViewViewModel;

                // ChildsLoaded stays false when a fetch returns null, so expanding the node again
                // retries the fetch.
                if (vm != null && !vm.ChildsLoaded)
                {
                    // The suffix shows on the node while the fetch runs and is stripped again by
                    // the Replace below.
                    vm.Name = vm.Name + " (loading...)";
                    var result = await Expand(vm);
                    if (result != null)
                    {
                        // Clearing removes the placeholder before the fetched children are added.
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

        private async Task<List<RepositoryExplorerTreeViewViewModel>> Expand(RepositoryExplorerTreeViewViewModel node)
        {
            List<RepositoryExplorerTreeViewViewModel> childs = new List<RepositoryExplorerTreeViewViewModel>();
            var sr = node.Tag;
            if (!node.ChildsLoaded)
            {
                IEnumerable<RepositoryExplorerNode> resources = null;
                // Host nodes list local drives, Folder and PhysicalFolder nodes read the local
                // file system at RelativePhysicalPath, and any other type asks the repository web
                // service.
                switch (sr.RepositoryTypeID)
                {
                    case (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Host:
                        resources = GetDrives(sr);
                        break;
                    case (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Folder:
                    case (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.PhysicalFolder:
                        resources = GetFilesAndFolders(sr);
                        break;
                    default:
                        resources = await new RepositoryService().GetResourcesAsync(sr);
                        break;
                }

                // Null means a local read failed after showing its error; passing null on tells
                // the caller to keep the placeholder.
                if (resources != null)
                {
                    if (DontShowFiles)
                        resources = resources.Where(x => x.RepositoryTypeID != (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Txt);
                    if (DontShowFolders)
                        resources = resources.Where(x => x.RepositoryTypeID != (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Folder);

                    foreach (var res in resources)
                    {
                        var t = new RepositoryExplorerTreeViewViewModel(res);
                        if (res.RepositoryTypeID != (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Txt)
                        {
                            // With both filters on, Folder and PhysicalFolder children get no
                            // placeholder and so no expander; in every other case a non-Txt child
                            // gets one.
                            if (!DontShowFiles || !DontShowFolders || (res.RepositoryTypeID != (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Folder &&
                            res.RepositoryTypeID != (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.PhysicalFolder))
                                t.AddChildren(dummyNode);
                        }
                        childs.Add(t);
                    }

                    return childs;
                }
                else
                    return null;
            }
            // Reached only for a node that is already loaded, giving an empty list.
            return childs;
        }

        public IEnumerable<RepositoryExplorerNode> GetDrives(RepositoryExplorerNode parent)
        {
            List<RepositoryExplorerNode> childs = new List<RepositoryExplorerNode>();

            try
            {
                // Each drive becomes a PhysicalFolder whose path is the drive name.
                // ClosestPhysicalRepositoryID records the host's RepositoryID, and
                // GetFilesAndFolders copies it down to every node below.
                foreach (var folder in DataHelper.Instance.GetLogicalDrives())
                {
                    childs.Add(new RepositoryExplorerNode()
                    {
                        Name = folder,
                        RepositoryTypeID = (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.PhysicalFolder,
                        RelativePhysicalPath = folder,
                        ClosestPhysicalRepositoryID = parent.RepositoryID
                    });
                }
                return childs;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return null;
            }
        }

        public IEnumerable<RepositoryExplorerNode> GetFilesAndFolders(RepositoryExplorerNode parent)
        {
            string path = parent.RelativePhysicalPath;
            List<RepositoryExplorerNode> childs = new List<RepositoryExplorerNode>();

            try
            {
                // Directories become Folder nodes and files become Txt nodes, with folders listed
                // first; both inherit the parent's ClosestPhysicalRepositoryID and extend its path
                // with Path.Combine.
                string[] directories = DataHelper.Instance.GetDirectories(path);
                string[] files = DataHelper.Instance.GetFiles(path);
                foreach (var folder in directories)
                {
                    childs.Add(new RepositoryExplorerNode()
                    {
                        Name = folder,
                        RepositoryTypeID = (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Folder,
                        RelativePhysicalPath = Path.Combine(path, folder),
                        ClosestPhysicalRepositoryID = parent.ClosestPhysicalRepositoryID
                    });
                }
                foreach (var file in files)
                {
                    childs.Add(new RepositoryExplorerNode()
                    {
                        Name = file,
                        RepositoryTypeID = (int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.Txt,
                        RelativePhysicalPath = Path.Combine(path, file),
                        ClosestPhysicalRepositoryID = parent.ClosestPhysicalRepositoryID
                    });
                }
                return childs;
            }
            catch (Exception e)
            {
                // A failure in either listing discards any partial results: the error is shown and
                // null is returned, so the node stays unloaded.
                MessageBox.Show(e.ToString());
                return null;
            }
        }
    }
}
