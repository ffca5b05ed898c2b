/*
 * Lets the user pick a source folder from a repository and a target folder on a server resource,
 * each through a SelectBaseFolder dialog. The chosen path goes into a text box, and a fresh
 * explorer for the chosen item fills the matching content area. Choosing a target server replaces
 * the target area with a NodeChecking view, so whichever of the two target actions ran last is
 * what is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dalraren.Servantt.UI.Forms.Deployment
{
    public partial class DeploymentStep : UserControl
    {
        public DeploymentStep()
        {
            InitializeComponent();
            Loaded += DeploymentStep_Loaded;
        }

        private async void DeploymentStep_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void cboTargetServer_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            // Picking a target server swaps the target area to a NodeChecking view, replacing any
            // server explorer shown there.
            targetStructure.Content = new NodeChecking();
        }

        private void btnSourceSelect_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is owned by the main window. Only a true result applies the choice, so a
            // cancelled dialog keeps the previous path and explorer.
            var dlg = new SelectBaseFolder("Please choose a folder", SelectBaseFolder.SelectBaseFolderType.Repository);
            dlg.Owner = MainWindow.Instance;

            if (dlg.ShowDialog() == true)
            {
                txtSourceFolder.Text = dlg.SelectedItemPath;

                RepositoryExplorer3 sourceRepositoryExplorer3 = new RepositoryExplorer3(dlg.SelectedRepositoryItem);
                sourceStructure.Content = sourceRepositoryExplorer3;
            }
        }

        private void btnTarget_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same pattern as the source picker, but with server resources, and writes
            // into the area that the server-selection handler also replaces.
            var dlg = new SelectBaseFolder("Please choose a folder", SelectBaseFolder.SelectBaseFolderType.ServerResource);
            dlg.Owner = MainWindow.Instance;

            if (dlg.ShowDialog() == true)
            {
                txtTargetFolder.Text = dlg.SelectedItemPath;

                ServerExplorer3 sourceExplorer3 = new ServerExplorer3(dlg.SelectedServerResourceItem);
                targetStructure.Content = sourceExplorer3;
            }
        }
    }
}
