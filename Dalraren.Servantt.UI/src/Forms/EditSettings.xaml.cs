using System.Windows;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// Edits the WinMerge path, ReorderColumns and DontApplyToSQL of the settings it is given; OK
    /// writes them back and returns true, Cancel leaves them as they were.
    /// </summary>
    public partial class EditSettings : Window
    {
        private readonly ServanttConfig config;

        public EditSettings(ServanttConfig config)
        {
            InitializeComponent();
            this.config = config;
            txtWinmergePath.Text = config.WinmergePath;
            chkReorderColumns.IsChecked = config.ReorderColumns;
            chkDontApplyToSQL.IsChecked = config.DontApplyToSQL;
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Locate WinMerge", Filter = "Programs (*.exe)|*.exe", FileName = txtWinmergePath.Text };
            if (dialog.ShowDialog(this) == true)
                txtWinmergePath.Text = dialog.FileName;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            config.WinmergePath = txtWinmergePath.Text;
            config.ReorderColumns = chkReorderColumns.IsChecked == true;
            config.DontApplyToSQL = chkDontApplyToSQL.IsChecked == true;
            DialogResult = true;
        }
    }
}
