using System.Windows;
using System.Windows.Controls;
using Dalraren.Servantt.Common;
using Telerik.Windows.Controls;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// The properties of an explorer node: nothing is handed to it, so it shows none, and closes.
    /// </summary>
    public class EditServerProperties : Window
    {
        public EditServerProperties()
        {
            Title = "Properties";
            Width = 300;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var ok = new Button { Content = "OK", Width = 75, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
            ok.Click += (s, e) => Close();
            Content = ok;
        }
    }

    /// <summary>
    /// The profile of the signed-in user, in a document pane: the name is edited in place, and a
    /// pane with unsaved changes asks to save or discard them when it is closed.
    /// </summary>
    public class UserEdit : UserControl, MainWindow.ISavablePanel
    {
        private readonly PrincipalModel profile;
        private readonly MainWindow main;
        private readonly RadPane panel;
        private readonly TextBox name = new TextBox();

        public UserEdit(PrincipalModel profile, MainWindow main, RadPane panel)
        {
            this.profile = profile;
            this.main = main;
            this.panel = panel;
            name.Text = profile?.Name;
            name.TextChanged += (s, e) => IsDirty = true;
            var save = new Button { Content = "Save", Width = 75, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            save.Click += (s, e) => Save();
            Content = new StackPanel
            {
                Margin = new Thickness(10),
                Children = { new TextBlock { Text = "Login: " + profile?.Login }, new TextBlock { Text = "Name", Margin = new Thickness(0, 8, 0, 0) }, name, save },
            };
        }

        public bool IsDirty { get; private set; }

        public bool IsBeingClosedProgrammatically { set; get; }

        private void Save()
        {
            if (profile != null)
                profile.Name = name.Text;
            IsDirty = false;
        }

        public void TryToClose()
        {
            var result = IsDirty ? main.ShowSaveDiscardDialog() : MainWindow.SaveDiscard.Discard;
            if (result == MainWindow.SaveDiscard.Save)
                Save();
            if (result != MainWindow.SaveDiscard.Cancel)
                main.CloseDocumentPanel(panel);
        }
    }

    /// <summary>
    /// The file-copy step of a deployment: the source and target folders of DeploymentStep.
    /// </summary>
    public class StepFileCopy : Deployment.DeploymentStep
    {
    }
}

namespace Dalraren.Servantt.UI.Forms.Loading
{
    /// <summary>
    /// The busy spinner, the one the connection dialog shows.
    /// </summary>
    public class LoadingAnimation : Dalraren.Controls.LoadingCircle
    {
    }
}

namespace Dalraren.Servantt.UI.Forms.Deployment
{
    /// <summary>
    /// The name and description of a deployment.
    /// </summary>
    public class DeploymentGeneral : UserControl
    {
        public DeploymentGeneral()
        {
            Content = new StackPanel
            {
                Margin = new Thickness(10),
                Children = { new TextBlock { Text = "Name" }, new TextBox(), new TextBlock { Text = "Description", Margin = new Thickness(0, 8, 0, 0) }, new TextBox { AcceptsReturn = true, MinHeight = 60 } },
            };
        }
    }

    /// <summary>
    /// Who must approve a deployment, one per line.
    /// </summary>
    public class DeploymentApprovers : UserControl
    {
        public DeploymentApprovers()
        {
            Content = new DockPanel
            {
                Margin = new Thickness(10),
                Children = { new TextBlock { Text = "Approvers (one per line)" }, new TextBox { AcceptsReturn = true } },
            };
            DockPanel.SetDock(((DockPanel)Content).Children[0], Dock.Top);
        }
    }

    /// <summary>
    /// The log of a deployment's run.
    /// </summary>
    public class DeploymentExecution : UserControl
    {
        public DeploymentExecution()
        {
            Content = new TextBox { IsReadOnly = true, Margin = new Thickness(10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
    }

    /// <summary>
    /// A tree whose nodes can be checked, shown in the source area once a target server is chosen.
    /// </summary>
    public class NodeChecking : UserControl
    {
        public NodeChecking()
        {
            Content = new TreeView();
        }
    }
}
