/*
 * Collects the details for a SQL Server connection (server, authentication type, login, password
 * and database) and prefills them from a list of remembered connections. The server address of
 * each remembered connection is mirrored into Servers. As the user edits, ServerChanged,
 * AuthenticatitonTypeChanged and LoginChanged narrow that list through GetCachedCredentials. They
 * use it to choose the authentication type, offer logins, restore a saved password and offer
 * databases. Most edits rebuild CurrentCredentials and recheck whether the parent window's connect
 * button is enabled. Live database names are fetched on a BackgroundWorker and shown by its
 * completion handler, and Connect_Click finally adds or updates the remembered entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Dalraren.SQLServer;
using MessageBox = System.Windows.MessageBox;

namespace Dalraren.Controls.ConnectionDialogs
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
	public partial class SqlConnectionDialog : UserControl, INotifyPropertyChanged
	{
        /// <summary>
        /// Every test of the authentication combo compares its SelectedIndex with these two values;
        /// UpdateCurrentCredentials treats any index other than the SQL Server one as integrated.
        /// </summary>
        private const int cboAuthenticatitonType_WINDOWSAUTHENTICATION     = 0;
        private const int cboAuthenticatitonType_SQLSERVERAUTHENTICATION   = 1;

		bool _showRememberPassword;
		private ConnectionDialog parentWindow = null;
		private ObservableCollection<SQLServerConnection> _credentials;
		private bool CacheDatabases = false;
		/// <summary>
		/// Credentials the database list was last filled for; ReloadDatabases compares against it
		/// to skip a reload for the same server and login.
		/// </summary>
		private SQLServerCredentials _lastServer = null;
		/// <summary>
		/// Cleared when the server drop-down opens and set again by ServerChanged, so closing the
		/// drop-down runs ServerChanged only if no text change has already done so.
		/// </summary>
		private bool serverNameHandled = true;
		/// <summary>
		/// When true, SetCachedLogins and SetCachedDatabases blank a login or database the user
		/// typed that none of the cached entries contain.
		/// </summary>
		private bool ClearUnknownCombinations = true;

		public SqlConnectionDialog()
		{
			InitializeComponent();
			// Servers must exist before Credentials is assigned, because the Credentials setter
			// clears and refills it.
			Servers = new ObservableCollection<string>();
			Credentials = new ObservableCollection<SQLServerConnection>();
			cboAuthenticatitonType.SelectedIndex = cboAuthenticatitonType_WINDOWSAUTHENTICATION;
			this.Loaded += this.SqlConnectionDialog_Loaded;
			Init();
		}

		/// <summary>
		/// The caller's collection is used as is, so entries that Connect_Click adds or updates
		/// appear in it directly.
		/// </summary>
		public SqlConnectionDialog(ObservableCollection<SQLServerConnection> credentials)
		{
			InitializeComponent();
			Servers = new ObservableCollection<string>();
			Credentials = credentials;
			cboAuthenticatitonType.SelectedIndex = cboAuthenticatitonType_WINDOWSAUTHENTICATION;
			this.Loaded += this.SqlConnectionDialog_Loaded;
			Init();
		}

		private void Init()
		{
			_dbLoader.DoWork += this.DbLoaderDoWork;
			this._dbLoader.RunWorkerCompleted += this.DbLoaderRunWorkerCompleted;
			// Pressing Enter in any of the inputs goes through enterKeyPressed, which clicks the
			// parent's connect button.
			this.cboServerName.KeyDown += this.enterKeyPressed;
			this.cboServerName.DropDownOpened += this.serverName_DropDownOpened;
			this.cboServerName.DropDownClosed += this.serverName_DropDownClosed;
			this.cboAuthenticatitonType.KeyDown += this.enterKeyPressed;
			this.cboLogin.KeyDown += this.enterKeyPressed;
			this.txtPassword.KeyDown += this.enterKeyPressed;
			this.cboLogin.KeyDown += this.enterKeyPressed;
			this.cboDatabase.KeyDown += this.enterKeyPressed;
			this.cbRememberPassword.KeyDown += this.enterKeyPressed;

			// The setter touches cbRememberPassword and its grid row, so it can only run after
			// InitializeComponent has created them.
			ShowRememberPassword = true;
		}

		private void serverName_DropDownOpened(object sender, EventArgs e)
		{
			serverNameHandled = false;
		}

		private void serverName_DropDownClosed(object sender, EventArgs e)
		{
			if (!serverNameHandled)
				ServerChanged();
		}

		/// <summary>
		/// Hiding the checkbox also collapses its grid row to zero height; showing it restores an
		/// Auto-sized row.
		/// </summary>
		public bool ShowRememberPassword
		{
			get { return _showRememberPassword; }
			set
			{
				_showRememberPassword = value;
				if (value)
				{
					cbRememberPassword.Visibility = Visibility.Visible;
					rowRememberPassword.Height = new GridLength(0, GridUnitType.Auto);
				}
				else
				{
					cbRememberPassword.Visibility = Visibility.Hidden;
					rowRememberPassword.Height = new GridLength(0);
				}
			}
		}

		private void SqlConnectionDialog_Loaded(object sender, RoutedEventArgs e)
		{
			Helpers.SetFocusOnEditableCombobox(cboServerName);
			this.PreviewKeyDown += SqlConnectionDialog_PreviewKeyDown;
		}

		/// <summary>
		/// Escape is routed to the parent dialog's cancel handler with null arguments.
		/// </summary>
		void SqlConnectionDialog_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				ParentWindow.btnCancel_Click(null, null);
			}
		}

		/// <summary>
		/// Looks up the enclosing window on first use and caches it once found; the cast throws if
		/// that window is not a ConnectionDialog.
		/// </summary>
		private ConnectionDialog ParentWindow
		{
			get
			{
				if (parentWindow == null)
					parentWindow = (ConnectionDialog)Helpers.FindParentWindow(this);
				return parentWindow;
			}
		}

		/// <summary>
		/// The click is raised only while the connect button is enabled, so Enter cannot get round
		/// the checks in EnableOrDisableOK.
		/// </summary>
		private void enterKeyPressed(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				if (ParentWindow.btnConnect.IsEnabled)
					ParentWindow.btnConnect.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises one PropertyChanged event per name passed, and does nothing when there are no
		/// subscribers.
		/// </summary>
		private void OnPropertyChanged(params string[] propertyNames)
		{
			if (PropertyChanged == null)
				return;
			foreach (string p in propertyNames)
				PropertyChanged(this, new PropertyChangedEventArgs(p));
		}

		/// <summary>
		/// Rebuilds Servers from the new collection and keeps it in step afterwards. For example,
		/// adding a connection for "srv1" appends "srv1", and removing one removes the first
		/// "srv1". Two entries for the same server give two identical items.
		/// </summary>
		public ObservableCollection<SQLServerConnection> Credentials
		{
			get { return _credentials; }
			set
			{
				_credentials = value;
				OnPropertyChanged("Servers");
				if (value != null)
				{
					Servers.Clear();
					foreach (var item in _credentials)
						Servers.Add(item.Credential.Server.ServerAddress);
					_credentials.CollectionChanged += (sender, e) =>
					{
						if (e.NewItems != null)
							e.NewItems.Cast<SQLServerConnection>().ToList().ForEach(x => Servers.Add(x.Credential.Server.ServerAddress));
						if (e.OldItems != null)
							e.OldItems.Cast<SQLServerConnection>().ToList().ForEach(x => Servers.Remove(x.Credential.Server.ServerAddress)); ;
						OnPropertyChanged("Servers");
					};

				}
			}
		}

        /// <summary>
        /// Items source for the server combo, filled only through the Credentials setter.
        /// </summary>
        [Obfuscation(Exclude = false, Feature = "-rename")]
		public ObservableCollection<string> Servers { get; set; }

		private void cboAuthenticatitonType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			AuthenticatitonTypeChanged();
		}

		private void cboServerName_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void cboServerName_TextChanged(object sender, RoutedEventArgs e)
		{
			ServerChanged();
		}

		private void cboLogin_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void cboLogin_TextChanged(object sender, RoutedEventArgs e)
		{
			LoginChanged();
		}

		private void cboDatabase_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{

		}

		/// <summary>
		/// The "Other..." item drops the cached list and asks the server for its real databases;
		/// any other text becomes CurrentDatabase.
		/// </summary>
		private void cboDatabase_TextChanged(object sender, RoutedEventArgs e)
		{
			UpdateCurrentCredentials();
			if (cboDatabase.Text == "Other...")
			{
				CurrentDatabase = null;
				cboDatabase.ItemsSource = null;
				ReloadDatabases();
			}
			else
				CurrentDatabase = cboDatabase.Text;
			EnableOrDisableOK();
			UpdateCurrentCredentials();
		}

		/// <summary>
		/// A database list loaded with the old password no longer applies. Emptying it makes the
		/// next drop-down open reload it.
		/// </summary>
		private void txtPassword_TextChanged(object sender, RoutedEventArgs e)
		{
			cboDatabase.ItemsSource = null;
			UpdateCurrentCredentials();
		}

		/// <summary>
		/// A PasswordBox raises PasswordChanged rather than TextChanged, so the event is forwarded
		/// to the shared handler.
		/// </summary>
		private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
			txtPassword_TextChanged(sender, e);
		}

		/// <summary>
		/// Each level adds to the filters of the levels below it. Level 1 matches the server
		/// address ignoring case. Level 2 also matches the authentication type. Level 3 also
		/// matches the login, but only under SQL Server authentication. For example, with entries
		/// (srv, Windows), (srv, SQL, sa) and (srv, SQL, bob), level 2 under SQL gives two entries
		/// and level 3 with login "SA" gives one. The combo values are read now, but the result is
		/// a deferred query over Credentials.
		/// </summary>
		private IEnumerable<SQLServerConnection> GetCachedCredentials(int level)
		{
			IEnumerable<SQLServerConnection> res = null;
			String server = cboServerName.Text;
			res = Credentials.Where(x => x.Credential.Server.ServerAddress.Equals(server, StringComparison.InvariantCultureIgnoreCase));

            bool integratedAuthentication = cboAuthenticatitonType.SelectedIndex == cboAuthenticatitonType_WINDOWSAUTHENTICATION;
			if (level >= 2)
			{
				res = res.Where(x => x.Credential.IsIntegratedAuthentication == integratedAuthentication);
			}

			var login = cboLogin.Text;
			if (level >= 3 && !integratedAuthentication)
			{
				res = res.Where(x => x.Credential.Login.Equals(login, StringComparison.InvariantCultureIgnoreCase));
			}
			return res;
		}

		private void ServerChanged()
		{
			serverNameHandled = true;
			var item = cboServerName.SelectedItem as ComboBoxItem;
			if (item != null && item.Tag.ToString() == "Browse")
			{
				//This event is raised twice
				//First time with the combobox selected. Second time with the combobox not selected.
				//We can't avoid this because the second time the event was raised, the ItemTemplate
				//had the SELECTED tag.
				//So what do we do? Well we'll just return. We set the CurrentCredentials to a blank
				//when an item is browsed for. So we don't have to worry about it getting called again.
				EnableOrDisableOK();
				return;
			}
			// Only the server is matched here, so the entries below may mix both authentication
			// types.
			var cachedCredentials = GetCachedCredentials(1);
			// No remembered entry for this server, so the database list from a previous server is
			// dropped.
			if (cachedCredentials.Count() == 0)
			{
				cboDatabase.ItemsSource = null;
				EnableOrDisableOK();
				UpdateCurrentCredentials();
				return;
			}

			//If we know that all the servers this person has connected to are all db or win,
			//Then go and set the authentication type (if required)
			var distinctAuthTypes = (from x in cachedCredentials select x.Credential.IsIntegratedAuthentication).Distinct();
			// The type is chosen only when every remembered entry for this server uses the same
			// one. If the index already matches, setting it would change nothing, so
			// AuthenticatitonTypeChanged is called directly to refresh logins and databases.
			if (distinctAuthTypes.Count() == 1)
			{
				if (distinctAuthTypes.Single())	//True, so we know that they all use windows authentication
				{
                    if (cboAuthenticatitonType.SelectedIndex != cboAuthenticatitonType_WINDOWSAUTHENTICATION)
                        cboAuthenticatitonType.SelectedIndex = cboAuthenticatitonType_WINDOWSAUTHENTICATION;
					else
						AuthenticatitonTypeChanged();
				}
				else	//False, so we know that they all use sql server authentication
				{
                    if (cboAuthenticatitonType.SelectedIndex != cboAuthenticatitonType_SQLSERVERAUTHENTICATION)
                        cboAuthenticatitonType.SelectedIndex = cboAuthenticatitonType_SQLSERVERAUTHENTICATION;
					else
						AuthenticatitonTypeChanged();
				}

			}

			// SetCachedLogins does nothing under Windows authentication.
			SetCachedLogins(cachedCredentials);
			EnableOrDisableOK();
			UpdateCurrentCredentials();
		}
		/// <summary>
		/// Logins are offered only under SQL Server authentication. Distinct is case-sensitive, so
		/// "sa" and "SA" both appear, while the check on the typed text ignores case. When exactly
		/// one login is listed, it is selected.
		/// </summary>
		private void SetCachedLogins(IEnumerable<SQLServerConnection> cachedCredentials)
		{
			if (!(cboAuthenticatitonType.SelectedIndex == cboAuthenticatitonType_WINDOWSAUTHENTICATION))
			{
				var logins = cachedCredentials.Select(x => x.Credential.Login);
				if (cachedCredentials.Count() != 0)
				{
                    cboLogin.ItemsSource = logins.Distinct();
				    if (ClearUnknownCombinations)
					    if (!logins.Select(x => x.ToLower()).Contains(cboLogin.Text.ToLower()))
						    cboLogin.Text = "";
				}
				else
				{
					cboLogin.ItemsSource = null;
					if (ClearUnknownCombinations)
						cboLogin.Text = "";
				}
                if (cboLogin.Items.Count == 1)
                {
                    cboLogin.SelectedIndex = 0;
                }																   
			}
		}
		/// <summary>
		/// "Other..." is appended as a final item that triggers a live reload. A count of 2
		/// therefore means exactly one cached database, which is then selected. For example,
		/// {"Sales","Sales","HR"} gives ["Sales","HR","Other..."], so nothing is auto-selected.
		/// Recording _lastServer marks this list as current, so ReloadDatabases skips a reload for
		/// the same credentials.
		/// </summary>
		private void SetCachedDatabases(IEnumerable<SQLServerConnection> cachedCredentials)
		{
			var databases = cachedCredentials.SelectMany(x => x.Databases);
			if (databases.Count() != 0)
			{
				List<string> lst = databases.Distinct().ToList();
				lst.Add("Other...");
				cboDatabase.ItemsSource = lst.Distinct().ToArray();
				cboDatabase.IsEditable = true;
                if (lst.Count == 2)
                {
                    cboDatabase.SelectedIndex = 0;
                }
				else if (ClearUnknownCombinations)
				{
					if (!databases.Select(x => x.ToLower()).Contains(cboDatabase.Text.ToLower()))
						cboDatabase.Text = "";
				}
				_lastServer = CurrentCredentials;
			}
			else
			{
				cboDatabase.ItemsSource = null;
				if (ClearUnknownCombinations)
					cboDatabase.Text = "";
			}
		}

		/// <summary>
		/// The login, password and remember controls are enabled only for SQL Server
		/// authentication. Databases come from entries matching both the server and the chosen
		/// type.
		/// </summary>
		private void AuthenticatitonTypeChanged()
		{
			var ctWindows = (cboAuthenticatitonType.SelectedIndex == cboAuthenticatitonType_WINDOWSAUTHENTICATION);
			lblLogin.IsEnabled = cboLogin.IsEnabled = lblPassword.IsEnabled = txtPassword.IsEnabled = cbRememberPassword.IsEnabled = !ctWindows;
			var cachedCredentials = GetCachedCredentials(2);

			if (ctWindows == true)
			{
				// Shows the current Windows account in the disabled login box;
				// UpdateCurrentCredentials ignores the login text under Windows authentication.
				cboLogin.Text = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
				txtPassword.Clear();
				cbRememberPassword.IsChecked = true;
			}
			else
			{
				SetCachedLogins(cachedCredentials);
			}
			SetCachedDatabases(cachedCredentials);
			EnableOrDisableOK();
		}

		/// <summary>
		/// The password is cleared first so that a password for another login never stays behind.
		/// It is then restored from the one remembered entry for this server and login, if there is
		/// one.
		/// </summary>
		private void LoginChanged()
		{
			txtPassword.Clear();
			var ctWindows = (cboAuthenticatitonType.SelectedIndex == cboAuthenticatitonType_WINDOWSAUTHENTICATION);
			var cachedCredentials = GetCachedCredentials(3);
			if (ctWindows || cachedCredentials.Count() == 0)
			{
				cbRememberPassword.IsChecked = true;
				EnableOrDisableOK();
				UpdateCurrentCredentials();
				return;
			}
			// SingleOrDefault expects exactly one level-3 match. A password stored as null,
			// because it was not remembered, reads as "" and leaves the remember box unchecked.
			var pwd = cachedCredentials.SingleOrDefault().Credential.Password ?? "";
			if (pwd != "")
			{
				txtPassword.Password = pwd;
				cbRememberPassword.IsChecked = true;
			}
			else
				cbRememberPassword.IsChecked = false;
			EnableOrDisableOK();
			UpdateCurrentCredentials();
		}

		/// <summary>
		/// A new credentials object is built from the current control values on each call. Under
		/// Windows authentication only the server address is used.
		/// </summary>
		private void UpdateCurrentCredentials()
		{
            if (cboAuthenticatitonType.SelectedIndex == cboAuthenticatitonType_SQLSERVERAUTHENTICATION)
				CurrentCredentials = new SQLServerCredentials(new Dalraren.SQLServer.SQLServer(cboServerName.Text), cboLogin.Text, txtPassword.Password);
			else
				CurrentCredentials = new SQLServerCredentials(new Dalraren.SQLServer.SQLServer(cboServerName.Text));
		}

		private void cboDatabase_GotFocus(object sender, RoutedEventArgs e)
		{
		}

		public SQLServerCredentials CurrentCredentials { get; set; }

        public string CurrentDatabase
        {
            get;
            set;
        }


		/// <summary>
		/// Captured before the loading item replaces the list, so the user's choice can be
		/// reselected once real names arrive.
		/// </summary>
		string previouslySelectedDatabase;
        /// <summary>
        /// Does nothing while a load is running. It also stops when the list is non-empty and the
        /// server and authentication type equal _lastServer's. For SQL Server authentication the
        /// login and password must also be identical; that comparison is case-sensitive. An empty
        /// server address also stops it.
        /// </summary>
        private void ReloadDatabases()
        {

            if (_dbLoader.IsBusy)
                return;

            UpdateCurrentCredentials();

			if (cboDatabase.Items.Count != 0)
			{
				if (_lastServer != null)
				{
					if (_lastServer.Server.ServerAddress == CurrentCredentials.Server.ServerAddress &&
						_lastServer.IsIntegratedAuthentication == CurrentCredentials.IsIntegratedAuthentication)
					{
						if (_lastServer.IsIntegratedAuthentication || (_lastServer.Login == CurrentCredentials.Login && _lastServer.Password == CurrentCredentials.Password))
						{
							return;
						}
					}
				}
			}

            if (string.IsNullOrEmpty(this.CurrentCredentials.Server.ServerAddress))
                return;




            //Bit of a hack to show the animated loadingservers thingy
            loadingServers.Visibility = Visibility.Visible;

			// Read before ItemsSource is cleared, because clearing it removes the selection.
			previouslySelectedDatabase = (string)cboDatabase.SelectedValue;
			cboDatabase.IsEditable = false;
            cboDatabase.ItemsSource = null;
			// ItemsSource was cleared just above, so this starts from an empty list and the combo
			// ends up holding only the "Loading databases..." item.
			List<string> databases = cboDatabase.ItemsSource == null ? new List<string>() : ((System.Collections.Generic.IEnumerable<string>)cboDatabase.ItemsSource).ToList();
			databases.Remove("Other...");
			databases.Insert(0, "Loading databases...");
			cboDatabase.ItemsSource = databases.Distinct().ToArray();

            try
            {
                cboDatabase.SelectedIndex = 0;
            }
            catch (Exception)
            {
                //Wait... what.... when this was a simple selected item
                //The app crashed... sometimes. so this is a dodgy catch
                //to act instead
                cboDatabase.SelectedIndex = 0;
            }

            // The worker receives this credentials object and builds its connection string on the
            // background thread.
            _dbLoader.RunWorkerAsync(CurrentCredentials);
		}

		private readonly BackgroundWorker _dbLoader = new BackgroundWorker();

        /// <summary>
        /// Runs off the UI thread. Any exception is caught and shown in a Windows Forms message
        /// box, leaving e.Result null.
        /// </summary>
        private void DbLoaderDoWork(object sender, DoWorkEventArgs e)
		{
            var credentials = e.Argument as SQLServerCredentials;

			try
			{
                e.Result = GetDatabases(credentials.ConnectionString);
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.Message);
			}
		}

        /// <summary>
        /// Runs back on the UI thread. A null result, as after a failure caught in DbLoaderDoWork,
        /// only hides the spinner and leaves the loading item in place.
        /// </summary>
        private void DbLoaderRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
            loadingServers.Visibility = Visibility.Hidden;
            if (e.Error == null) {
                List<string> databases = e.Result as List<string>;
                if (databases == null)
                    return;
                // The new list belongs to these credentials, so ReloadDatabases can skip an
                // identical request.
                _lastServer = CurrentCredentials;
				cboDatabase.ItemsSource = databases.OrderBy(d => d);
				cboDatabase.IsEditable = true;
				if (previouslySelectedDatabase != null)
				{
					// The earlier choice is matched ignoring case and, when found, reselected
					// without opening the list.
					if (databases.Select(x => x.ToLower()).Contains(previouslySelectedDatabase.ToLower()))
					{
						cboDatabase.SelectedValue = previouslySelectedDatabase;
						return;
					}
				}
				// Opens the list so the user can pick from the freshly loaded names.
				cboDatabase.IsDropDownOpen = true;
			} else {
				// The single error item counts as empty in cboDatabase_DropDownOpened, so opening
				// the list again retries the load.
				cboDatabase.IsEditable = false;
                cboDatabase.ItemsSource = null;
				cboDatabase.ItemsSource = new List<string> { "Error loading databases..." };
                cboDatabase.SelectedIndex = 0;
                MessageBox.Show(e.Error.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}

		/// <summary>
		/// Opens a SqlConnection with the given string and wraps it in an SMO ServerConnection to
		/// list database names. A failure to open throws to the caller, and the using block
		/// disposes the connection.
		/// </summary>
		public List<string> GetDatabases(string connectionString)
		{
			List<string> databases = new List<string>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(new ServerConnection(connection));

                databases.AddRange(from Database database in server.Databases select database.Name);
            }
			return databases;
		}

		/// <summary>
		/// Reloads when the list is empty or holds only the loading or error item. The spinner is
		/// hidden first because ReloadDatabases may return early; when it does load, it shows the
		/// spinner again.
		/// </summary>
		private void cboDatabase_DropDownOpened(object sender, EventArgs e)
		{
			// If the database list hasn't been populated yet
			if (cboDatabase.Items.Count == 0)
			{
				loadingServers.Visibility = Visibility.Hidden;
				ReloadDatabases();
			}
			else
				if (cboDatabase.Items.Cast<string>().Where(x => x != "Loading databases..." && x != "Error loading databases...").Count() == 0)
				{
					loadingServers.Visibility = Visibility.Hidden;
					cboDatabase.ItemsSource = null;
					ReloadDatabases();
				}
		}


		/// <summary>
		/// Requires a server and a database. It also requires a login unless Windows authentication
		/// is selected. For example, SQL authentication with server "srv", database "Sales" and an
		/// empty login leaves the button disabled; no password is required.
		/// </summary>
		private void EnableOrDisableOK()
		{
			if (ParentWindow == null)
				return;

			if (cboServerName.Text.Length > 0 && cboDatabase.Text.Length > 0)
			{
                if (cboAuthenticatitonType.SelectedIndex == cboAuthenticatitonType_WINDOWSAUTHENTICATION || cboLogin.Text.Length > 0)
					ParentWindow.btnConnect.IsEnabled = true;
                else
                    ParentWindow.btnConnect.IsEnabled = false;
			}
			else
                ParentWindow.btnConnect.IsEnabled = false;
		}

		/// <summary>
		/// An existing entry matches on server, authentication type and, for SQL Server
		/// authentication, login (ignoring case, as the cached logins are looked up). The password
		/// is stored only when "Remember password" is checked.
		/// </summary>
		public void Connect_Click(object sender, RoutedEventArgs e)
		{
			// Find the credentials that match the new ones
			var creds = (from x in Credentials
						 where x.Credential.Server.Equals(CurrentCredentials.Server)
							   && x.Credential.IsIntegratedAuthentication == CurrentCredentials.IsIntegratedAuthentication
							   && (x.Credential.IsIntegratedAuthentication || string.Equals(x.Credential.Login, CurrentCredentials.Login, StringComparison.InvariantCultureIgnoreCase))
						 select x);

			// Matching credential does not exist, create a new one.
			if (creds.Count() == 0)
			{
				SQLServerCredentials newSQLServerCredential;
                if (CurrentCredentials.IsIntegratedAuthentication)
                {
                    newSQLServerCredential = new SQLServerCredentials(new Dalraren.SQLServer.SQLServer(CurrentCredentials.Server.ServerAddress));
                }
                else
                {
                    // The password is kept only when "Remember password" is checked; otherwise
                    // null is stored, which LoginChanged later reads as no saved password.
                    newSQLServerCredential = new SQLServerCredentials(new Dalraren.SQLServer.SQLServer(CurrentCredentials.Server.ServerAddress), CurrentCredentials.Login, cbRememberPassword.IsChecked.Value ? CurrentCredentials.Password : null);
                }

				SQLServerConnection sqlServerConnection = new SQLServerConnection();
				sqlServerConnection.Credential = newSQLServerCredential;
				// A new entry starts with just the database chosen now.
				sqlServerConnection.Databases = new string[] {this.CurrentDatabase};
				Credentials.Add(sqlServerConnection);
			}
			else
			{
                // The query is materialised once so the updates below act on a fixed set of
                // entries.
                var credentials = creds.ToList();

                // Update the password
                if (cbRememberPassword.IsChecked.Value) { credentials.ForEach(x => x.Credential.Password = CurrentCredentials.Password); }
                else { credentials.ForEach(x => {if (x.Credential.Password != null) x.Credential.Password = null;}); }


                // Add the new database to the list of databases
                credentials.ForEach(x =>
				{
					// Databases may be null on an existing entry, which is treated as an empty
					// list. The Contains check is case-sensitive, so "sales" is added beside
					// "Sales".
					var dbs = x.Databases == null ? new List<string>() : x.Databases.ToList();
					if (!dbs.Contains(CurrentDatabase))
					{
						dbs.Add(CurrentDatabase);
                        // Notifies only when a database was actually added.
                        x.Credential.NotifyDatabasesChange();
					}
					x.Databases = dbs.Distinct().ToArray();
				});
			}
		}

    /// <summary>
    /// Pairs one set of credentials with the database names used with them. SetCachedDatabases
    /// flattens these names across matching entries.
    /// </summary>
    [Obfuscation(Exclude=false, Feature="-rename")]
	public class SQLServerConnection
	{
		public SQLServerCredentials Credential { get; set; }
		public IEnumerable<string> Databases { get; set; }
	}
	}

}
