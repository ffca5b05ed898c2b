/*
 * Modal dialog for choosing a folder, either from the server resource tree or from the repository
 * tree. The constructor hosts the explorer that matches the chosen type, hides files in it, and
 * hooks Return so that pressing Enter in the tree acts like OK. OK takes the tree's selected item
 * and rejects an empty selection or one with no closest physical ID. It then builds
 * `SelectedItemPath` by walking `Parent` links up to the root, sets `DialogResult` and closes.
 * Callers read the public `Selected…` fields after `ShowDialog` returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalraren.Servantt.Common.WebServiceDTO;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// Interaction logic for SelectBaseFolder.xaml
    /// </summary>
    public partial class SelectBaseFolder : Window
    {
        /// <summary>
        /// Decides which explorer is hosted and which branch of `btnOK_Click` runs.
        /// </summary>
        public enum SelectBaseFolderType { ServerResource, Repository }

        /// <summary>
        /// Only the explorer matching `type` is created; the other field stays null.
        /// </summary>
        ServerExplorer2 serverExplorer;
        RepositoryExplorer2 repositoryExplorer;
        SelectBaseFolderType type;
        public SelectBaseFolder(string Title, SelectBaseFolderType type)
        {
            InitializeComponent();
            this.type = type;

            this.Loaded += SelectBaseFolder_Loaded;

            lblTitle.Content = Title;

            switch (type)
            {
                case SelectBaseFolderType.ServerResource:
                    serverExplorer = new ServerExplorer2();
                    // Set before the control loads, so only folders are listed from the first
                    // expansion on.
                    serverExplorer.DontShowFiles = true;
                    brdTreeview.Child = serverExplorer;
                    // Preview events tunnel, so these handlers see the key before the tree itself
                    // handles it.
                    serverExplorer.triStateTreeView1.PreviewKeyUp += ServerExplorer_KeyUp;
                    serverExplorer.triStateTreeView1.PreviewKeyDown += ServerExplorer_KeyDown;
                    break;
                case SelectBaseFolderType.Repository:
                    repositoryExplorer = new RepositoryExplorer2();
                    repositoryExplorer.DontShowFiles = true;
                    brdTreeview.Child = repositoryExplorer;
                    repositoryExplorer.triStateTreeView1.PreviewKeyUp += ServerExplorer_KeyUp;
                    repositoryExplorer.triStateTreeView1.PreviewKeyDown += ServerExplorer_KeyDown;
                    break;
            }

        }

        #region HackToFixWindowsBug: Ok on Return
        /// <summary>
        /// for form windows with no textbox controls and a default OK button this will emulate clicking the OK button and saving the window
        /// when the user presses return
        /// </summary>

        bool isPressingEnter;

        /// <summary>
        /// Records the press so that `KeyUp` only acts on a Return both pressed and released in the
        /// tree, not on a release whose press went elsewhere.
        /// </summary>
        void ServerExplorer_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                isPressingEnter = true;
            }
        }

        void ServerExplorer_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (isPressingEnter)
                {
                    // Passes nulls, which is fine because `btnOK_Click` ignores its arguments.
                    btnOK_Click(null, null);// save window
                    isPressingEnter = false;
                }
            }
        }
        #endregion

        private bool firstLoad = true;
        private void SelectBaseFolder_Loaded(object sender, RoutedEventArgs e)
        {
            if (!firstLoad)
                return;
            firstLoad = false;
        }

        /// <summary>
        /// Results read by the caller. The item field is assigned before the physical-ID check, so
        /// after a rejected OK it can hold the rejected item.
        /// </summary>
        public ServerExplorerNode SelectedServerResourceItem = null;
        public RepositoryExplorerNode SelectedRepositoryItem = null;
        public string SelectedItemPath;

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            switch (type)
            {
                case SelectBaseFolderType.ServerResource:

                    var n = (ServerExplorerTreeViewViewModel)serverExplorer.triStateTreeView1.SelectedItem;
                    if (n == null)
                    {
                        MessageBox.Show("Must choose some folder");
                        return;
                    }
                    SelectedServerResourceItem = n.Tag;
                    // An item with no closest physical resource ID is rejected with the same
                    // message as an empty selection.
                    if (!SelectedServerResourceItem.ClosestPhysicalResourceID.HasValue)
                    {
                        MessageBox.Show("Must choose some folder");
                        return;
                    }

                    MessageBox.Show(SelectedServerResourceItem.ClosestPhysicalResourceID.ToString());
                    MessageBox.Show(SelectedServerResourceItem.RelativePhysicalPath);

                    // Prepends each name with a backslash while walking up, and stops at the first
                    // `ServerResourceTypeID == 2` node, whose name is put in parentheses. Example:
                    // `Srv` (type 2) > `Data` > `Logs` gives `(Srv) \Data\Logs`. The selection
                    // needs such an ancestor.
                    SelectedItemPath = "";
                    var now = n;
                    while (true)
                    {
                        if (now.Tag.ServerResourceTypeID == 2)
                        {
                            SelectedItemPath = "(" + now.Name + ") " + (SelectedItemPath.Length > 0 ? "\\" : "") + SelectedItemPath;
                            break;
                        }
                        else
                        {
                            SelectedItemPath = now.Name + (SelectedItemPath.Length > 0 ? "\\" : "") + SelectedItemPath;
                            now = now.Parent;
                        }
                    }
                    this.DialogResult = true;
                    this.Close();

                    break;
                case SelectBaseFolderType.Repository:
                    {
                        var n2 = (RepositoryExplorerTreeViewViewModel)repositoryExplorer.triStateTreeView1.SelectedItem;
                        if (n2 == null)
                        {
                            MessageBox.Show("Must choose some folder");
                            return;
                        }
                        SelectedRepositoryItem = n2.Tag;
                        if (!SelectedRepositoryItem.ClosestPhysicalRepositoryID.HasValue)
                        {
                            MessageBox.Show("Must choose some folder");
                            return;
                        }

                        MessageBox.Show(SelectedRepositoryItem.ClosestPhysicalRepositoryID.ToString());
                        MessageBox.Show(SelectedRepositoryItem.RelativePhysicalPath);

                        SelectedItemPath = "";
                        var now2 = n2;
                        bool reachedRoot = false;
                        // Same walk for repositories: `MyComputer` ends it with its name in
                        // parentheses, while virtual roots throw. Example: root `PC` > `A` > `B`
                        // gives `(PC) \A\B`.
                        while (!reachedRoot)
                        {
                            switch ((Common.Enums.RepositoryTypeEnum)now2.Tag.RepositoryTypeID)
                            {
                                case Common.Enums.RepositoryTypeEnum.MyComputer:
                                    SelectedItemPath = "(" + now2.Name + ") " + (SelectedItemPath.Length > 0 ? "\\" : "") + SelectedItemPath;
                                    reachedRoot = true;
                                    break;
                                case Common.Enums.RepositoryTypeEnum.VirtualRootForms:
                                case Common.Enums.RepositoryTypeEnum.VirtualRootNetwork:
                                case Common.Enums.RepositoryTypeEnum.VirtualRootProjects:
                                    throw new NotSupportedException();
                                default:
                                    SelectedItemPath = now2.Name + (SelectedItemPath.Length > 0 ? "\\" : "") + SelectedItemPath;
                                    break;
                            }
                            // `Parent` is still read after the root step, but the flag ends the
                            // loop before that value is used.
                            now2 = now2.Parent;
                        }

                        this.DialogResult = true;
                        this.Close();
                    }
                    break;
            }
        }
    }
}
