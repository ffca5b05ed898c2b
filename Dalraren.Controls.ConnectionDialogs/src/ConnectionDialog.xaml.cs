using System.Collections.ObjectModel;
using System.Windows;

namespace Dalraren.Controls.ConnectionDialogs
{
    /// <summary>
    /// The window that hosts SqlConnectionDialog: Connect hands over to it and closes with true,
    /// Cancel closes with false.
    /// </summary>
    public partial class ConnectionDialog : Window
    {
        public ConnectionDialog(ObservableCollection<SqlConnectionDialog.SQLServerConnection> credentials)
        {
            InitializeComponent();
            sqlDialog.Credentials = credentials;
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            sqlDialog.Connect_Click(sender, e);
            DialogResult = true;
        }

        public void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
