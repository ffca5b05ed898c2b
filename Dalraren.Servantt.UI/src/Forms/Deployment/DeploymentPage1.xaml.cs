/*
 * Hosts one deployment document in a docked pane, with four tabs (general, steps, approvers,
 * execution) built once in the constructor. Unsaved changes are tracked by IsDirty and shown as a
 * trailing "*" on the pane header. The Save and Cancel handlers clear the flag and strip that
 * marker. Ctrl+S and Ctrl+F4 route to the same handlers. TryToClose asks MainWindow whether to
 * save or discard before closing the pane through it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using Dalraren.Common;

namespace Dalraren.Servantt.UI.Forms.Deployment
{
    public partial class DeploymentPage1 : UserControl, MainWindow.ISavablePanel
    {
        /// <summary>
        /// The owning window closes the pane, and the pane's header carries the dirty "*" marker.
        /// </summary>
        MainWindow Main;
        Telerik.Windows.Controls.RadPane Panel;
        public bool IsBeingClosedProgrammatically { set; get; }

        /// <summary>
        /// This class only ever clears it. TryToClose reads it to decide whether to prompt before
        /// closing.
        /// </summary>
        public bool IsDirty;

        public DeploymentPage1(MainWindow main, Telerik.Windows.Controls.RadPane panel)
        {
            InitializeComponent();

            this.tabGeneral.Content = new DeploymentGeneral();
            this.tabSteps.Content = new DeploymentStep();
            this.tabApprovers.Content = new DeploymentApprovers();
            this.tabExecution.Content = new DeploymentExecution();

            Main = main;
            Panel = panel;
            this.IsBeingClosedProgrammatically = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsDirty = false;
            // Strips one trailing asterisk unconditionally, e.g. "Deploy*" becomes "Deploy", while
            // "Deploy" stays unchanged.
            var currentHeader = (string)Panel.Header;
            if (currentHeader.EndsWith("*"))
            {
                Panel.Header = currentHeader.Substring(0, currentHeader.Length - 1);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Cancel, the marker is stripped only when the page was dirty.
            if (IsDirty)
            {
                var currentHeader = (string)Panel.Header;
                if (currentHeader.EndsWith("*"))
                {
                    Panel.Header = currentHeader.Substring(0, currentHeader.Length - 1);
                }
            }
            IsDirty = false;
        }
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Reads live keyboard state rather than e.Key, so the modifier and letter are checked
            // together. Setting Handled stops the preview from reaching child controls.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.F4))
                {
                    e.Handled = true;
                    TryToClose();
                }
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.S))
                {
                    e.Handled = true;
                    btnSave_Click(null, null);
                }
            }
        }

        public void TryToClose()
        {
            if (IsDirty == false)
            {
                Main.CloseDocumentPanel(Panel);
                return;
            }

            // The pane closes only on Save or Discard. Any other result leaves it open and still
            // dirty.
            var result = Main.ShowSaveDiscardDialog();
            if (result == MainWindow.SaveDiscard.Save)
            {
                btnSave_Click(null, null);
                Main.CloseDocumentPanel(Panel);
            }
            else if (result == MainWindow.SaveDiscard.Discard)
            {
                this.btnCancel_Click(null, null);
                Main.CloseDocumentPanel(Panel);
            }
        }
    }
}
