// Stand-in for SecureCredentialsLibrary's CredentialsDialog (the Windows credentials prompt), which
// no registry serves here. A plain form that asks for a name and a password and hands them back. It
// stores nothing, so a saved credential never skips the prompt and Confirm has nothing to keep.
using System.Drawing;
using System.Windows.Forms;

namespace SecureCredentialsLibrary
{
    public class CredentialsDialog
    {
        public CredentialsDialog(string target)
        {
            Target = target;
        }

        public string Target { get; }

        public bool SaveDisplayed { get; set; } = true;

        /// <summary>
        /// Never read in this stub, whereas the real flag forces the prompt even when a saved
        /// credential exists.
        /// </summary>
        public bool AlwaysDisplay { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public bool SaveChecked { get; set; }

        public DialogResult Show(IWin32Window owner, string name)
        {
            using (var form = new Form { Text = Target, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 165) })
            {
                var nameBox = new TextBox { Text = name ?? Name, Bounds = new Rectangle(10, 28, 280, 20) };
                var passwordBox = new TextBox { UseSystemPasswordChar = true, Bounds = new Rectangle(10, 73, 280, 20) };
                // SaveDisplayed only hides the checkbox here; nothing is saved whether or not it
                // is ticked.
                var save = new CheckBox { Text = "Remember my credentials", Checked = SaveChecked, Visible = SaveDisplayed, Bounds = new Rectangle(10, 100, 280, 20) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(134, 130, 75, 25) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(215, 130, 75, 25) };
                form.Controls.AddRange(new Control[]
                {
                    new Label { Text = "User name", Bounds = new Rectangle(10, 8, 280, 18) }, nameBox,
                    new Label { Text = "Password", Bounds = new Rectangle(10, 53, 280, 18) }, passwordBox,
                    save, ok, cancel,
                });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                var result = form.ShowDialog(owner);
                if (result == DialogResult.OK)
                {
                    Name = nameBox.Text;
                    Password = passwordBox.Text;
                    SaveChecked = save.Checked;
                }
                return result;
            }
        }

        public void Confirm(bool value)
        {
        }
    }
}
