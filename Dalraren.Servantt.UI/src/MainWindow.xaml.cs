/*
 * Runs the main window of a WPF tool that connects to a SQL Server database, pairs it with a
 * scripts folder and hands both to an embedded DatabaseSync panel for compare, sync and scripting.
 * The live connection is held in CurrentCredentials, CurrentDatabase and CurrentFolder. The
 * connect and folder handlers set and clear these fields, and OnResourcesChanged reads them to
 * enable compare and the script filters. Saved connections go through LoadConnections and
 * SaveConnections as XML, with passwords protected by Windows DPAPI for the current user; the
 * folder remembered for each database is restored after every connect. A separate web login gates
 * the profile and deployment tabs. Config must load before DatabaseSync is built, and logging is
 * wired only once the window has loaded.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using System.Xml.Serialization;
using Dalraren.Common.Configuration;
using Ookii.Dialogs.Wpf;
using System.ComponentModel;
using System.Windows.Interop;
using System.IO;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using Dalraren.SQLServer;
using Dalraren.Common;
using Dalraren.Servantt.Resources.SQLServer.Scripter;
using Dalraren.Servantt.Data.Model;
using System.Net.Http;
using Dalraren.Servantt.UI.WebServices;
using Dalraren.Servantt.Common.WebServiceClient;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls;
using NLog;
using Dalraren.Servantt.UI.Helper;
using NLog.Targets.Wrappers;
using System.Threading.Tasks;
using System.Windows.Navigation;
using Newtonsoft.Json;
using System.Reflection;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Media;
using System.Windows.Threading;
using F = System.Windows.Forms;
using System.Diagnostics;

namespace Dalraren.Servantt.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to the newest constructed window in the constructor; being static, a second window
        /// would replace the reference.
        /// </summary>
        public static MainWindow Instance;

        /// <summary>
        /// Created in the constructor from Config and hosted in the Database Sync pane; the
        /// connect, folder, compare and sync handlers all drive it and read its text boxes.
        /// </summary>
        public Forms.DatabaseSync.DatabaseSync databaseSync;

        /// <summary>
        /// Current connection state. Credentials and folder together decide, through
        /// OnResourcesChanged, whether compare and the filters are enabled; the database name is
        /// only passed along.
        /// </summary>
        private SQLServerCredentials CurrentCredentials = null;
        private string CurrentDatabase = null;
        private string CurrentFolder = null;
        /// <summary>
        /// Reset to false before the connection dialog opens and flipped to true by any credential
        /// property change or any add or remove in the list, so a dialog closed without edits skips
        /// the save.
        /// </summary>
        public bool ConnectionsWereModified = false;

        /// <summary>
        /// Compared with the local clock in biDatabaseFolder_ItemClick; from this moment on,
        /// choosing a scripts folder is refused.
        /// </summary>
        DateTime DateLimit = new DateTime(2020, 8, 1);

        /// <summary>
        /// Web login state. The constructor sets it to false, and btnConnect_Click stores the
        /// result of Login; profile and deployment tabs open only while it is true.
        /// </summary>
        bool isConnected = true;

        /// <summary>
        /// Order matters here: components must exist before handlers attach, and Config must load
        /// before DatabaseSync is built from it.
        /// </summary>
        public MainWindow()
        {
            Instance = this;

            var script = new SQLScript(@"/* Stuff with nested comments /* wooooo */ Wonder whut comes next /* woot 2*/ create proc in dis with encryption */ CREATE procedure dbo.Woiotninntu with encryption as begin select * from master end ");

            this.InitializeComponent();

            // Catches exceptions that escape any thread, reporting the type name before logging.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Gives every Regex in this domain that has no timeout of its own a five-second limit,
            // after which matching throws RegexMatchTimeoutException instead of running on.
            AppDomain.CurrentDomain.SetData("REGEX_DEFAULT_MATCH_TIMEOUT",
            TimeSpan.FromSeconds(5));

            Config = LoadConfig();

            isConnected = false;
            // Startup guard: a value derived from the assembly's public key token and public key
            // must reach the expected total, or InvalidProgramException stops the window from
            // opening. Both tests must pass. A mismatched token leaves 6, and 6 times one byte is
            // at most 1530. A matched token adds at most 255 to 7, and a key mismatch then only
            // subtracts one, so neither path reaches the total.
            int i = 7;
            if (Convert.ToBase64String(Assembly.GetAssembly(GetType()).GetName().GetPublicKeyToken()) == @"tloTOMcYtw4=")
                i += Convert.ToInt32(Assembly.GetAssembly(GetType()).GetName().GetPublicKeyToken()[5]);
            else
                i--;
            if (Convert.ToBase64String(Assembly.GetAssembly(GetType()).GetName().GetPublicKey()) == @"ACQAAASAAACUAAAABgIAAAAkAABSU0ExAAQAAAEAAQCZobxDh41NbogfoRHdaBIn2/KmOUdM51tlyM8rmDUxaekH08hyjrH/YtgSNUiSj78lsPBmJFFB2XSVjrQ2VjPaI0qYy3ix5e07/kABR06yNxPWjdwfw4QN/JOq88w35Jf8f62DgWH+ABDbRUVdLn09Mtk0l7bLxPuS2Y1YuxKXnQ==")
                i *= Convert.ToInt32(Assembly.GetAssembly(GetType()).GetName().GetPublicKey()[35]);
            else
                i--;
            if (i != 2077)
                throw new InvalidProgramException();
            // The remainder by one byte of the public key, which must then pass the digit test
            // below.
            i %= Convert.ToInt32(Assembly.GetAssembly(GetType()).GetName().GetPublicKey()[32]);
            // The remainder must be a two-digit number with both digits the same, such as 44; a
            // one- or three-digit result, or 45, throws.
            if (i.ToString().Length != 2 || i.ToString().Substring(0, 1) != i.ToString().Substring(1, 1))
                throw new InvalidProgramException();

            // The explorer panes and the organization and deployment ribbon pages start hidden.
            tabRepositoriesExplorer.IsHidden = tabServersExplorer.IsHidden = true;
            ribbonPageOrganization.Visibility = Visibility.Collapsed;
            ribbonPageDeployments.Visibility = Visibility.Collapsed;

            databaseSync = new Forms.DatabaseSync.DatabaseSync(this, Config);

            // The sync pane cannot float or be closed by the user and has no context menu, so the
            // panel stays docked for the window's whole life.
            RadPane tab = new RadPane { Header = "Database Sync", Content = databaseSync, Visibility = Visibility.Collapsed, ContextMenuTemplate = null, CanFloat = false, CanUserClose = false };
            documentGroup.AddItem(tab, DockPosition.Top);
            tab.IsActive = true;

            // Each script filter checkbox and the show-identical box refilter the sync grid on
            // both check and uncheck, so the grid follows every toggle.
            chkScriptDDLTriggers.Checked += ChkValueChanged;
            chkScriptProcedures.Checked += ChkValueChanged;
            chkScriptRoles.Checked += ChkValueChanged;
            chkScriptSchemas.Checked += ChkValueChanged;
            chkScriptTables.Checked += ChkValueChanged;
            chkScriptTriggers.Checked += ChkValueChanged;
            chkScriptUDF.Checked += ChkValueChanged;
            chkScriptUsers.Checked += ChkValueChanged;
            chkScriptViews.Checked += ChkValueChanged;
            chkShowIdentical.Checked += ChkValueChanged;

            chkScriptDDLTriggers.Unchecked += ChkValueChanged;
            chkScriptProcedures.Unchecked += ChkValueChanged;
            chkScriptRoles.Unchecked += ChkValueChanged;
            chkScriptSchemas.Unchecked += ChkValueChanged;
            chkScriptTables.Unchecked += ChkValueChanged;
            chkScriptTriggers.Unchecked += ChkValueChanged;
            chkScriptUDF.Unchecked += ChkValueChanged;
            chkScriptUsers.Unchecked += ChkValueChanged;
            chkScriptViews.Unchecked += ChkValueChanged;
            chkShowIdentical.Unchecked += ChkValueChanged;

            btnConnect.Click += btnConnect_Click;
            btnEditUser.Click += btnEditUser_Click;

            // The connect-database and folder buttons are toggles: their handlers read IsChecked
            // to tell connecting from disconnecting.
            btnConnectDatabase.Click += biDatabase_ItemClick;
            btnDatabaseFolder.Click += biDatabaseFolder_ItemClick;
            btnDatabaseCompare.Click += biDatabaseCompare_Click;
            btnSyncDatabase.Click += biDatabaseSync_ItemClick;
            btnSettings.Click += biSettings_ItemClick;

            // Routes user closes of savable panes through DockLayoutManager_Close.
            dockLayoutManager.Close += DockLayoutManager_Close;

            // Logging waits for Loaded because InitLog reaches the sync panel through
            // Application.Current.MainWindow.
            Loaded += MainWindow_Loaded;

        }

        /// <summary>
        /// Shows only the exception's type name, then logs it when the thrown object is an
        /// Exception; other thrown objects are shown but not logged.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.ExceptionObject.GetType().FullName);
            if (e.ExceptionObject is Exception)
            {
                App.LogException((Exception)(e.ExceptionObject));
            }
        }

        /// <summary>
        /// Sends all NLog output from Trace upward into the sync panel's log box, through an async
        /// wrapper so callers don't wait on the UI. MaxLines caps the box at 100000 lines. The box
        /// is found by casting Application.Current.MainWindow, so this window must be the
        /// application's main window.
        /// </summary>
        private void InitLog()
        {
            var wpfRichTextBox = new WpfRichTextBoxTarget()
            {
                Name = "console",
                Layout = "${date:format=yyyy-MM-dd HH\\:mm\\:ss}: ${message}",
                ControlName = "logTextBox",
                FormName = nameof(MainWindow),
                AutoScroll = true,
                MaxLines = 100000,
                UseDefaultRowColoringRules = true,
                TargetRichTextBox = ((MainWindow)(Application.Current.MainWindow)).databaseSync.logTextBox
            };

            var asyncWrapper = new AsyncTargetWrapper()
            {
                Name = "console",
                WrappedTarget = wpfRichTextBox
            };
            // Replaces any earlier NLog configuration with this one target for every logger.
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(asyncWrapper, NLog.LogLevel.Trace);
        }

        /// <summary>
        /// Once objects are loaded, a refresh needs a Yes in the warning box, and No is the default
        /// button; with nothing loaded it compares at once. Credentials and database come from the
        /// last successful connect, and the folder comes from the panel's text box.
        /// </summary>
        private void biDatabaseCompare_Click(object sender, RoutedEventArgs e)
        {
            if (databaseSync.DatabaseObjects != null && databaseSync.DatabaseObjects.Count > 0 && MessageBox.Show("Are you sure you want to refresh the database? It's a slow operation.\nProbably you just want to select which objects should be updated (in the grid) and then click on the Sync button.\n", "Refresh Database", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                return;
            databaseSync.Compare(new SQLServerDatabase(CurrentCredentials, CurrentDatabase), databaseSync.txtFolder.Text);
        }

        /// <summary>
        /// Installs the panel's connect and disconnect callbacks. Both push their UI updates
        /// through Dispatcher.Invoke, so the panel may raise them from worker threads.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitLog();

            databaseSync.DatabaseConnected = (s, ev) =>
            {
                LogManager.GetCurrentClassLogger().Info("Connected to Database");
                this.Dispatcher.Invoke(() =>
                {
                    btnConnectDatabase.IsChecked = true;
                    biConnectedServer.Content = "Connected to Database";
                });
            };
            // A disconnect clears the credentials and reruns OnResourcesChanged, so compare and
            // the filters disable, but CurrentDatabase and CurrentFolder keep their values.
            databaseSync.DatabaseDisconnected = (s, ev) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    LogManager.GetCurrentClassLogger().Info("Database Disconnected");
                    btnConnectDatabase.IsChecked = false;
                    CurrentCredentials = null;
                    OnResourcesChanged();
                    databaseSync.txtSQLServer.Text = "";
                    databaseSync.txtDatabaseName.Text = "";
                    biConnectedServer.Content = "Disconnected";
                });
            };
        }

        /// <summary>
        /// Shared by every filter checkbox, on both check and uncheck.
        /// </summary>
        private void ChkValueChanged(object sender, RoutedEventArgs e)
        {
            databaseSync.synchedTreeView.RefreshGridFilter();
        }

        /// <summary>
        /// Only the first closing pane is examined. If its content is an ISavablePanel not flagged
        /// by CloseDocumentPanel, the close goes to TryToClose and is marked handled, so the
        /// docking manager does not close the pane itself. Flagged panels and other panes close
        /// normally.
        /// </summary>
        private void DockLayoutManager_Close(object sender, Telerik.Windows.Controls.Docking.StateChangeEventArgs e)
        {
            var pane = e.Panes.First();
            if (pane != null)
            {
                var savable = pane.Content as ISavablePanel;
                if (savable != null)
                {
                    if (!savable.IsBeingClosedProgrammatically)
                    {
                        savable.TryToClose();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// The settings dialog edits Config itself; the settings are written to disk only when the
        /// dialog returns true.
        /// </summary>
        void biSettings_ItemClick(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new Forms.EditSettings(Config)
            {
                ShowInTaskbar = false,
                Owner = this
            };
            var dialogResult = settingsWindow.ShowDialog();
            if (dialogResult == true)
            {
                SaveConfig(Config);
            }

        }

        /// <summary>
        /// Compare and the filter checkboxes need both a non-blank folder and credentials. For
        /// example, after a connect with no remembered folder, CurrentFolder is empty and they stay
        /// disabled until a folder is picked.
        /// </summary>
        void OnResourcesChanged()
        {
            bool enabled = !string.IsNullOrWhiteSpace(CurrentFolder) && CurrentCredentials != null;
            chkScriptViews.IsEnabled = enabled;
            chkShowIdentical.IsEnabled = enabled;
            chkScriptUsers.IsEnabled = enabled;
            chkScriptUDF.IsEnabled = enabled;
            chkScriptTriggers.IsEnabled = enabled;
            chkScriptTables.IsEnabled = enabled;
            chkScriptSchemas.IsEnabled = enabled;
            chkScriptRoles.IsEnabled = enabled;
            chkScriptProcedures.IsEnabled = enabled;
            chkScriptDDLTriggers.IsEnabled = enabled;
            btnDatabaseCompare.IsEnabled = enabled;
        }

        /// <summary>
        /// Raised by the sync tree; the sync button is enabled only while at least one element can
        /// be synced, so a count of zero disables it.
        /// </summary>
        public void SynchedTreeView_CanSyncDatabaseChange(object sender, Forms.DatabaseSync.SynchedTreeView.CanSyncDatabaseEventArgs e)
        {
            btnSyncDatabase.IsEnabled = e.SynchableElements > 0;
        }

        /// <summary>
        /// Older stored layout, where each connection lists its databases as plain name strings.
        /// Its XmlType names match the newer classes, so both map onto the same Connections file;
        /// LoadConnections tries this layout first and converts it.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        [XmlType("ConnectionsConfiguration")]
        public class ConnectionsConfiguration127
        {
            public List<ConnectionItem127> Connections;
        }

        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        [XmlType("ConnectionItem")]
        public class ConnectionItem127
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string ServerAddress { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public bool IsIntegratedAuthentication { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Login { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Password { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public List<string> Databases { get; set; }
        }

        /// <summary>
        /// Current stored layout: like the older one, but each database also carries the folder
        /// last used with it.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        [XmlType("ConnectionsConfiguration")]
        public class ConnectionsConfiguration128
        {
            public List<ConnectionItem128> Connections;
        }

        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        [XmlType("ConnectionItem")]
        public class ConnectionItem128
        {
            /// <summary>
            /// The stored password exactly as written to the file: base64 DPAPI ciphertext.
            /// </summary>
            string _password;
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string ServerAddress { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public bool IsIntegratedAuthentication { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Login { get; set; }
            /// <summary>
            /// Setting the ciphertext also fills DecryptedPassword, so an instance that
            /// XmlSerializer builds on load already has the plain password. Null or unreadable
            /// ciphertext decrypts to an empty string.
            /// </summary>
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Password
            {
                get
                {
                    return _password;
                }
                set
                {
                    _password = value;
                    DecryptedPassword = DecryptPassword(value);
                }
            }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public List<Database128> Databases { get; set; }

            /// <summary>
            /// Never written to the file; it exists only in memory after Password is set.
            /// </summary>
            [XmlIgnore]
            public string DecryptedPassword { get; set; }
        }
       
        /// <summary>
        /// One remembered database. LastFolder is the scripts folder restored after connecting to
        /// it, and it is null until one is chosen.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
        [XmlType("Database")]
        public class Database128
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string DatabaseName { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string LastFolder { get; set; }
        }
        public class SQLServerConnection
        {
            public SQLServerCredentials Credential { get; set; }
            public Database128[] Databases { get; set; }
        }

        /// <summary>
        /// Row types for the sample tree that BuildTree fills, one per tree level.
        /// </summary>
        public class StageObject
        {
            public string Name { get; set; }
            public string Executor { get; set; }
        }

        public class ProjectObject
        {
            public string Name { get; set; }
            public string Executor { get; set; }
        }

        public class TaskObject
        {
            public string Name { get; set; }
            public string Executor { get; set; }
            public string State { get; set; }
        }

        /// <summary>
        /// Records CurrentFolder as the last folder of the current server and database. An entry
        /// matches when its server address is equal ignoring case, the auth mode is the same, and
        /// the logins are both null or equal ignoring case; the database name also ignores case.
        /// The file is rewritten only when the folder changed, and nothing is saved when no entry
        /// matches.
        /// </summary>
        private void UpdateFolder()
        {
            if (CurrentCredentials != null && CurrentDatabase != null && !string.IsNullOrWhiteSpace(CurrentFolder))
            {
                var connections = LoadConnections();
                var conn = connections.Connections.FirstOrDefault(x => x.ServerAddress.ToLower() == CurrentCredentials.Server.ServerAddress.ToLower()
                        && x.IsIntegratedAuthentication == CurrentCredentials.IsIntegratedAuthentication
                        && (((x.Login == null) && (CurrentCredentials.Login == null)) ||
                            (x.Login.ToLower() == CurrentCredentials.Login.ToLower())));
                if (conn != null)
                {
                    var db = conn.Databases.FirstOrDefault(x => x.DatabaseName.ToLower() == CurrentDatabase.ToLower());
                    if (db != null)
                    {
                        if (db.LastFolder != CurrentFolder)
                        {
                            db.LastFolder = CurrentFolder;
                            SaveConnections(connections);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggle handler for the connect button. Unchecking disconnects. Checking opens the
        /// connection dialog seeded with the stored connections, saves any edits, then connects on
        /// a worker task.
        /// </summary>
        private void biDatabase_ItemClick(object sender, RoutedEventArgs e)
        {
            DateTime now = DateTime.Now;
            // Once the local clock passes a fixed tick count, the button is reset and connecting
            // is refused.
            if (now.Ticks >= 637318368000000001L)
            {
                btnConnectDatabase.IsChecked = false;
                MessageBox.Show("This trial version has expired. Please download an updated version at http://www.updates.example", "Trial Expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The button was just unchecked: clear the connection UI and stop.
            if (btnConnectDatabase.IsChecked == false)
            {
                BackgroundWorker1_RunWorkerCanceled();
                return;
            }

            //Find the credentials in the configuration file
            //
            var connections = LoadConnections().Connections;

            // Turns stored entries into dialog entries. Integrated entries get credentials with
            // only a server; the others get the login, the decrypted password and the stored
            // ciphertext. Only database names are passed, so LastFolder values are recovered later
            // from connections.
            ObservableCollection<global::Dalraren.Controls.ConnectionDialogs.SqlConnectionDialog.SQLServerConnection> observable = new ObservableCollection<global::Dalraren.Controls.ConnectionDialogs.SqlConnectionDialog.SQLServerConnection>(connections.Select(x => new global::Dalraren.Controls.ConnectionDialogs.SqlConnectionDialog.SQLServerConnection() { Credential =
                x.IsIntegratedAuthentication ? new SQLServerCredentials(new Dalraren.SQLServer.SQLServer(x.ServerAddress)) : new SQLServerCredentials(new Dalraren.SQLServer.SQLServer(x.ServerAddress), x.Login, x.DecryptedPassword,x.Password), Databases = x.Databases.Select(y => y.DatabaseName).ToArray() }));

            ConnectionsWereModified = false;

            // Change tracking covers only the entries present now; entries added in the dialog
            // count through CollectionChanged. Any password change re-encrypts it at once, or
            // clears the ciphertext under integrated authentication.
            observable.ToList().ForEach(x =>
            {
                x.Credential.PropertyChanged += (s, ev) =>
                {
                    ConnectionsWereModified = true;
                    if (ev.PropertyName.Equals("Password", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var creds = (SQLServerCredentials)s;
                        if (creds.IsIntegratedAuthentication)
                            creds.EncryptedPassword = null;
                        else
                            creds.EncryptedPassword = EncryptPassword(creds.Password);
                    }
                };
            });
            observable.CollectionChanged += (s, ev) =>
            {
                ConnectionsWereModified = true;
            };

            var connectWindow = new global::Dalraren.Controls.ConnectionDialogs.ConnectionDialog(observable);
            connectWindow.ShowInTaskbar = false;
            connectWindow.Owner = this;
            var dialogResult = connectWindow.ShowDialog();
            if (dialogResult == true)
            {
                //If there was a change we will persist it immediately
                if (ConnectionsWereModified)
                {
                    // Rebuilds the whole stored list from the dialog's entries, so deleted entries
                    // disappear. Logins and ciphertext are dropped under integrated
                    // authentication, and a null database list becomes an empty one.
                    var config = new ConnectionsConfiguration128(); 
                    config.Connections = observable.ToList().Select(x => new ConnectionItem128()
                    {
                        ServerAddress = x.Credential.Server.ServerAddress,
                        IsIntegratedAuthentication = x.Credential.IsIntegratedAuthentication,
                        Login = x.Credential.IsIntegratedAuthentication ? null : x.Credential.Login,
                        Password = x.Credential.IsIntegratedAuthentication ? null : EncryptPassword(x.Credential.Password),
                        Databases = (x.Databases ?? new string[0]).Select(y => new Database128()
                        {
                            DatabaseName = y,
                            LastFolder = null
                        }).ToList(),
                    }).ToList();

                    // Carries each database's LastFolder over from the list loaded before the
                    // dialog. Connections match as in UpdateFolder, but database names must match
                    // with exact case; SingleOrDefault throws if the old entry lists the same name
                    // twice.
                    foreach (var connection in config.Connections)
                    {
                        // A connection with no databases has an empty Databases list here.
                        foreach (var db in connection.Databases)
                        {
                            if (connections != null)
                            {
                                var foundConnection = connections.FirstOrDefault(x => connection.ServerAddress.ToLower() == x.ServerAddress.ToLower()
                                    && connection.IsIntegratedAuthentication == x.IsIntegratedAuthentication
                                    && (((connection.Login == null) && (x.Login == null)) ||
                                                        (connection.Login.ToLower() == x.Login.ToLower()))
                                        );
                                if (foundConnection != null)
                                {
                                    var foundDatabase = foundConnection.Databases.SingleOrDefault(x => x.DatabaseName == db.DatabaseName);
                                    if (foundDatabase != null)
                                        db.LastFolder = foundDatabase.LastFolder;
                                }
                            }
                        }
                    }
                    SaveConnections(config);
                }

                // Connecting can be slow, so it runs on a Task while the busy indicator shows. The
                // continuation also runs if Connect throws; result then stays null, which counts
                // as a failure.
                Dalraren.SQLServer.SQLServerDatabaseExplorer.ConnectResult? result = null;
                var t = new Task(() => result = databaseSync.Connect(new SQLServerDatabase(connectWindow.sqlDialog.CurrentCredentials, connectWindow.sqlDialog.CurrentDatabase)));
                t.ContinueWith(x =>
                {
                    // Back to the UI thread, because the continuation runs on a pool thread.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (result == Dalraren.SQLServer.SQLServerDatabaseExplorer.ConnectResult.Success)
                        {
                            SuccessfulConnection(connectWindow.sqlDialog.CurrentCredentials, connectWindow.sqlDialog.CurrentDatabase);
                        }
                        else
                        {
                            FailedConnection();
                        }
                        busyIndicator.IsBusy = false;
                    });
                });
                // Busy is set before Start, so the indicator is already up before the continuation
                // can clear it.
                busyIndicator.IsBusy = true;
                t.Start();
                return;
            }

            // The dialog was cancelled or closed: reset the connection state.
            FailedConnection();
        }

        /// <summary>
        /// Stores the new connection and shows it in the panel. It then resets the folder and
        /// restores the one remembered for this server and database, or asks for one.
        /// </summary>
        private void SuccessfulConnection(SQLServerCredentials credentials, string database)
        {
            CurrentCredentials = credentials;
            CurrentDatabase = database;
            OnResourcesChanged();
            databaseSync.txtSQLServer.Text = CurrentCredentials.Server.ServerAddress;
            databaseSync.txtDatabaseName.Text = CurrentDatabase;

            // Clears the folder before the lookup below. This runs on the UI thread, so
            // Dispatcher.Invoke executes it at once, and CurrentFolder stays empty unless a stored
            // folder is restored.
            BackgroundWorker2_RunWorkerCanceled();

            //Try to find the current credential and database in our persisted XML
            var connections = LoadConnections().Connections;
            var conn = connections.FirstOrDefault(x => x.ServerAddress.ToLower() == CurrentCredentials.Server.ServerAddress.ToLower()
                    && x.IsIntegratedAuthentication == CurrentCredentials.IsIntegratedAuthentication
                    && (((x.Login == null) && (CurrentCredentials.Login == null)) ||
                        (x.Login.ToLower() == CurrentCredentials.Login.ToLower())));
            if (conn != null)
            {
                // Database names are compared ignoring case here, unlike the exact match used when
                // carrying folders over after the dialog.
                var db = conn.Databases.FirstOrDefault(x => x.DatabaseName.ToLower() == CurrentDatabase.ToLower());
                if (db != null)
                {
                    if (!string.IsNullOrWhiteSpace(db.LastFolder))
                    {
                        // The remembered folder fills both CurrentFolder and the panel box, and
                        // the folder button shows as checked.
                        CurrentFolder = databaseSync.txtFolder.Text = db.LastFolder;
                        btnDatabaseFolder.IsChecked = true;
                        OnResourcesChanged();
                    }
                }
            }
            // No folder was remembered: open the folder picker as if the folder button had been
            // pressed; the handler ignores its null arguments.
            if (CurrentFolder == "")
            {
                if (btnDatabaseFolder.IsChecked == false)
                {
                    btnDatabaseFolder.IsChecked = true;
                    biDatabaseFolder_ItemClick(null, null);
                }
            }
        }

        /// <summary>
        /// Unchecks connect, drops the credentials so compare disables, and blanks the panel
        /// fields. CurrentDatabase keeps its old value.
        /// </summary>
        private void FailedConnection()
        {
            btnConnectDatabase.IsChecked = false;
            CurrentCredentials = null;
            OnResourcesChanged();
            databaseSync.txtSQLServer.Text = "";
            databaseSync.txtDatabaseName.Text = "";
        }

        /// <summary>
        /// Encrypts with DPAPI in the CurrentUser scope, so only the same Windows account can
        /// decrypt, and returns base64. Any failure, such as a null password, yields an empty
        /// string.
        /// </summary>
        private static string EncryptPassword(string password)
        {
            try
            {
                return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Reverses EncryptPassword. Null input, invalid base64, or data protected for another
        /// account all return an empty string instead of throwing.
        /// </summary>
        private static string DecryptPassword(string ciphertext)
        {
            try
            {
                var ciphertextBytes = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(ciphertext), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(ciphertextBytes);
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Loads the Connections file, preferring the older layout when it yields any database
        /// names and converting it to the newer one. Converted entries get no LastFolder. The
        /// conversion is not written back here; it reaches disk the next time SaveConnections runs.
        /// </summary>
        private ConnectionsConfiguration128 LoadConnections()
        {
            var manager = new ConfigurationManager<ConnectionsConfiguration128>("Servantt", "Connections");
            ConnectionsConfiguration128 loadedConfig = null;
            // No file yet: return an empty list without any message.
            if (!manager.Exists())
            {
                loadedConfig = new ConnectionsConfiguration128();
                loadedConfig.Connections = new List<ConnectionItem128>();
                return loadedConfig;
            }
            try
            {
                // Reads the same file with the older layout first; a load failure shows a message
                // and falls through to the newer layout.
                var oldManager = new ConfigurationManager<ConnectionsConfiguration127>("Servantt", "Connections");
                var oldConfig = (ConnectionsConfiguration127)oldManager.Load();
                if (oldConfig != null)
                {
                    // A count of zero means no old-style database names were found, so the file is
                    // read again with the newer layout.
                    var files = oldConfig.Connections.SelectMany(x => x.Databases).Count();
                    if (files > 0)
                    {
                        loadedConfig = new ConnectionsConfiguration128();
                        loadedConfig.Connections = oldConfig.Connections.Select(x => new ConnectionItem128()
                        {
                            ServerAddress = x.ServerAddress,
                            Login = x.Login,
                            Password = x.Password,
                            IsIntegratedAuthentication = x.IsIntegratedAuthentication,
                            Databases = x.Databases.Select(y => new Database128() { DatabaseName = y, LastFolder = null }).ToList(),
                        }).ToList();
                        return loadedConfig;
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Error checking Connections.xml for version 1.27", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            try
            {
                loadedConfig = (ConnectionsConfiguration128)manager.Load();
                if (loadedConfig != null)
                {
                    // The last layout tried: taken whenever it holds a connections list, also
                    // when its connections list no databases.
                    if (loadedConfig.Connections != null)
                    {
                        return loadedConfig;
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Error checking Connections.xml for version 1.28", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Reached when both layouts failed. The empty list returned here lets callers keep
            // going without null checks.
            MessageBox.Show("Invalid Connections.xml: " + manager.FullPath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            loadedConfig = new ConnectionsConfiguration128();
            loadedConfig.Connections = new List<ConnectionItem128>();
            return loadedConfig;
        }

        /// <summary>
        /// Writes the whole configuration. A false result from Save only shows a message, so
        /// callers cannot tell that it failed.
        /// </summary>
        public void SaveConnections(ConnectionsConfiguration128 config)
        {
            var manager = new ConfigurationManager<ConnectionsConfiguration128>("Servantt", "Connections");
            if (!manager.Save(config))
            {
                MessageBox.Show("Error saving connections", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Completion handler for a database scripting worker: a cancel resets the connection UI,
        /// and a failed result unchecks the connect button.
        /// </summary>
        private void BackgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                BackgroundWorker1_RunWorkerCanceled();
            }
            else
            { 
                var sqlResult = e.Result as DatabaseScripter.DatabaseScriptResult;
                if (!sqlResult.Success)
                {
                    if (btnConnectDatabase.IsChecked.Value)
                        btnConnectDatabase.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Blanks the connection fields, unchecks connect and clears the panel's database objects;
        /// Dispatcher.Invoke makes it callable from any thread. Credentials are left in place.
        /// </summary>
        private void BackgroundWorker1_RunWorkerCanceled()
        {
            this.Dispatcher.Invoke(() =>
            {
                databaseSync.txtSQLServer.Text = "";
                databaseSync.txtDatabaseName.Text = "";
                btnConnectDatabase.IsChecked = false;
                databaseSync.ClearDatabaseObjects();
            });
        }

        /// <summary>
        /// Toggle handler for the folder button, also called directly by SuccessfulConnection.
        /// Unchecking clears the folder; checking opens a folder picker.
        /// </summary>
        private void biDatabaseFolder_ItemClick(object sender, RoutedEventArgs e)
        {
            // From DateLimit on, the button is reset and no folder can be chosen.
            if (DateTime.Now >= DateLimit)
            {
                btnDatabaseFolder.IsChecked = false;
                MessageBox.Show("This trial version has expired. Please download an updated version at http://www.updates.example", "Trial Expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (btnDatabaseFolder.IsChecked == false)
            {
                BackgroundWorker2_RunWorkerCanceled();
                return;
            }

            var folderBrowserDialog = new CommonOpenFileDialog();
            folderBrowserDialog.Title = "Locate Scripts Folder";
            folderBrowserDialog.IsFolderPicker = true;
            string initialDir = "";

            // The picker starts in the current folder if it still exists, otherwise in the
            // executable's directory. If that lookup fails, initialDir stays empty and no initial
            // directory is set.
            if (string.IsNullOrEmpty(CurrentFolder) || !Directory.Exists(CurrentFolder))
            {
                try
                {
                    initialDir = new Alphaleonis.Win32.Filesystem.FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                initialDir = CurrentFolder;
            }
            
            if (Directory.Exists(initialDir))
                folderBrowserDialog.InitialDirectory = initialDir;

            folderBrowserDialog.AddToMostRecentlyUsedList = false;
            folderBrowserDialog.AllowNonFileSystemItems = false;
            folderBrowserDialog.DefaultDirectory = initialDir;
            folderBrowserDialog.EnsureFileExists = true;
            folderBrowserDialog.EnsurePathExists = true;
            folderBrowserDialog.EnsureReadOnly = false;
            folderBrowserDialog.EnsureValidNames = true;
            folderBrowserDialog.Multiselect = false;
            folderBrowserDialog.ShowPlacesList = true;
            folderBrowserDialog.RestoreDirectory = true;

            // On OK the folder is shown, the buttons refresh and the folder is saved for the
            // current database. Cancelling unchecks the button but keeps the previous
            // CurrentFolder.
            if (folderBrowserDialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                var folderPath = folderBrowserDialog.FileName;
                CurrentFolder = databaseSync.txtFolder.Text = folderPath;
                OnResourcesChanged();
                UpdateFolder();
                return;
            }
            btnDatabaseFolder.IsChecked = false;            
        }


        /// <summary>
        /// Folder counterpart of BackgroundWorker1_RunWorkerCompleted: a cancel clears the folder,
        /// and a failed read unchecks the folder button.
        /// </summary>
        private void BackgroundWorker2_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                BackgroundWorker2_RunWorkerCanceled();
            }
            else
            {
                var sqlResult = e.Result as ScriptsReader.ScriptsReaderResult;
                if (!sqlResult.Success)
                {
                    if (btnDatabaseFolder.IsChecked.Value)
                        btnDatabaseFolder.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Empties CurrentFolder and the panel's folder box, disables compare via
        /// OnResourcesChanged, unchecks the folder button and clears the file objects.
        /// SuccessfulConnection also uses it to reset the folder on every connect.
        /// </summary>
        private void BackgroundWorker2_RunWorkerCanceled()
        {
            this.Dispatcher.Invoke(() =>
            {
                CurrentFolder = databaseSync.txtFolder.Text = "";
                OnResourcesChanged();
                btnDatabaseFolder.IsChecked = false;
                databaseSync.ClearFileSystemObjects();
            });
        }

        /// <summary>
        /// Syncs the current connection against the folder text box, passing the DontApplyToSQL
        /// setting through.
        /// </summary>
        private void biDatabaseSync_ItemClick(object sender, RoutedEventArgs e)
        {
            databaseSync.SyncDatabase(new SQLServerDatabase(CurrentCredentials, CurrentDatabase), databaseSync.txtFolder.Text, Config.DontApplyToSQL);
        }

        /// <summary>
        /// Fills a tree with a three-level sample: one project, one stage under it and one task
        /// under the stage.
        /// </summary>
        private void BuildTree(TreeListView tree)
        {
            TreeListNode root = CreateRootNode(tree, new ProjectObject { Name = "Project: Stanton", Executor = "Jordan Vale" });
            TreeListNode requirements = CreateChildNode(root, new StageObject { Name = "Information Gathering", Executor = "Casey Lorn" });
            CreateChildNode(requirements, new TaskObject { Name = "Design", Executor = "Morgan Reyes", State = "In progress" });
        }
        /// <summary>
        /// Wraps the object in a node, adds it at the top level and returns it so children can be
        /// attached.
        /// </summary>
        TreeListNode CreateRootNode(TreeListView tree, object dataObject)
        {
            TreeListNode newRootNode = new TreeListNode(dataObject);
            tree.Nodes.Add(newRootNode);
            return newRootNode;
        }
        /// <summary>
        /// Same as CreateRootNode, but the node goes under the given parent.
        /// </summary>
        TreeListNode CreateChildNode(TreeListNode parentNode, object dataObject)
        {
            TreeListNode newChildNode = new TreeListNode(dataObject);
            parentNode.Nodes.Add(newChildNode);
            return newChildNode;
        }

        /// <summary>
        /// Clicking while connected first logs out and refreshes the panels, then asks for
        /// credentials again. The outcome of Login decides the new state, so a cancelled login
        /// leaves the user disconnected.
        /// </summary>
        async void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (isConnected)
            {
                isConnected = false;
                EnableAppropriateButtons();
            }
            isConnected = await Login();
            EnableAppropriateButtons();
        }

        /// <summary>
        /// Shows a borderless 88 by 88 window with the loading animation; ShowDialog blocks the
        /// caller until that window closes.
        /// </summary>
        void ShowLoading()
        {
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Width = 88,
                Height = 88,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Forms.Loading.LoadingAnimation()
            };
            window.ShowDialog();
        }

        private void documentGroup_SelectedItemChanged(object sender, DevExpress.Xpf.Docking.Base.SelectedItemChangedEventArgs e)
        {

        }



        /// <summary>
        /// Fetches the server resources list from the web service while the busy indicator shows.
        /// The continuation reads the body with .Result, which blocks a pool thread until the body
        /// is parsed.
        /// </summary>
        private async void btnApproveRequest(object sender, EventArgs e)
        {
            var httpCli = WebServiceClient.CreateHttpClient();
            busyIndicator.IsBusy = true;
            var results = await httpCli.GetAsync("api/ServerResources").ContinueWith(x => x.Result.Content.ReadAsAsync<IEnumerable<ServerResource>>().Result);
            busyIndicator.IsBusy = false;
            results.ToList().ForEach(y => { });
        }

        /// <summary>
        /// Opens a profile editor pane for the user stored by Authenticate; it does nothing while
        /// not logged in.
        /// </summary>
        private void btnEditUser_Click(object sender, RoutedEventArgs e)
        {
            if (isConnected)
            {
                RadPane tab = new RadPane();
                Forms.UserEdit form = new Forms.UserEdit(UserProfile, this, tab);
                tab.Header = "Edit Profile";
                tab.Content = form;
                documentGroup.AddItem(tab, DockPosition.Left);
                tab.IsActive = true;
            }
        }

        /// <summary>
        /// Flags a savable panel so its next close passes DockLayoutManager_Close without another
        /// TryToClose call. It only sets the flag and does not close the pane itself.
        /// </summary>
        public void CloseDocumentPanel(RadPane panel)
        {
            var savablePanel = panel.Content as ISavablePanel;
            if (savablePanel != null)
                savablePanel.IsBeingClosedProgrammatically = true;
        }

        /// <summary>
        /// Contract for panes that must confirm before closing: TryToClose runs on a user close,
        /// and the flag lets a close proceed without it.
        /// </summary>
        public interface ISavablePanel
        {
            void TryToClose();
            bool IsBeingClosedProgrammatically { set; get; }
        }

        /// <summary>
        /// Updates the status label and gives both explorer panes new panels with files and folders
        /// hidden. Each call builds new panel instances in place of the old ones.
        /// </summary>
        void EnableAppropriateButtons()
        {
            biConnectedServer.Content = isConnected ? "Connected" : "Disconnected";

            var serverPanel = new Forms.ServerExplorer2();
            serverPanel.DontShowFiles = serverPanel.DontShowFolders = true;
            tabServersExplorer.Content = serverPanel;

            var resourcePanel = new Forms.RepositoryExplorer2();
            resourcePanel.DontShowFiles = resourcePanel.DontShowFolders = true;
            tabRepositoriesExplorer.Content = resourcePanel;
        }

        public ServanttConfig Config;


        /// <summary>
        /// Shows the Windows credentials dialog and checks the entry against the web service. A
        /// wrong entry calls Login again with the typed name and AlwaysDisplay set, so the user
        /// retries until success or cancel, and cancel returns false. Saved credentials are
        /// confirmed only after a successful login with save checked. An ApplicationException from
        /// the dialog counts as a failed login.
        /// </summary>
        async Task<bool> Login(string name = null)
        {
            bool value = false;
            try
            {
                var dialog = new SecureCredentialsLibrary.CredentialsDialog("Servantt");
                dialog.SaveDisplayed = false;
                // The dialog takes a WinForms owner, so this window's handle is wrapped.
                var win32 = new WindowInteropHelper(this);
                if (name != null)
                {
                    dialog.AlwaysDisplay = true;
                }
                if (dialog.Show(new WindowWrapper(win32.Handle), name) == F.DialogResult.OK)
                {
                    var auth = await Authenticate(dialog.Name, dialog.Password);
                    if (auth == true)
                    {
                        value = true;
                        if (dialog.SaveChecked)
                        {
                            dialog.Confirm(true);
                        }
                        return true;
                    }
                    else
                    {
                        try
                        {
                            dialog.Confirm(false);
                        }
                        catch (ApplicationException)
                        {
                        }
                        // Each failed attempt adds one level of recursion, until the user succeeds
                        // or cancels.
                        return await Login(dialog.Name);
                    }
                }
            }
            catch (ApplicationException)
            { }
            return value;
        }

        /// <summary>
        /// Adapts a native window handle to the WinForms IWin32Window interface expected by dialogs
        /// that take a WinForms owner.
        /// </summary>
        public class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            public WindowWrapper(IntPtr handle)
            {
                _hwnd = handle;
            }

            public WindowWrapper(System.Windows.Window window)
            {
                _hwnd = new WindowInteropHelper(window).Handle;
            }

            private IntPtr _hwnd;
            public IntPtr Handle
            {
                get { return _hwnd; }
            }
        }

        /// <summary>
        /// Calls the login service. A non-null LoggedUser means success and becomes UserProfile for
        /// the profile editor; a failed attempt leaves the previous UserProfile in place.
        /// </summary>
        async Task<bool> Authenticate(string name, string password)
        {
            var ws = new LoginService(new Common.PrincipalLoginInput() { Login = name, Password = password });
            busyIndicator.IsBusy = true;
            await ws.Invoke();
            busyIndicator.IsBusy = false;
            if (ws.LoggedUser != null)
            {
                UserProfile = ws.LoggedUser;
                return true;
            }
            return false;
        }

        Common.PrincipalModel UserProfile;

        /// <summary>
        /// Result returned by ShowSaveDiscardDialog.
        /// </summary>
        public enum SaveDiscard
        {
            Save = 1, //must be 1
            Discard = 2, //must be 2
            Cancel = 3 //must be 3
        }

        /// <summary>
        /// Shows a two-button task dialog. Any result other than the Save or Discard button, such
        /// as closing the dialog, gives Cancel.
        /// </summary>
        public SaveDiscard ShowSaveDiscardDialog()
        {
            using (Ookii.Dialogs.Wpf.TaskDialog dialog = new Ookii.Dialogs.Wpf.TaskDialog())
            {
                dialog.WindowTitle = "Save";
                dialog.MainInstruction = "Save or discard changes?";
                dialog.Content = "Would you like to save or discard your changes?";
                Ookii.Dialogs.Wpf.TaskDialogButton save = new Ookii.Dialogs.Wpf.TaskDialogButton("Save");
                Ookii.Dialogs.Wpf.TaskDialogButton discard = new Ookii.Dialogs.Wpf.TaskDialogButton("Discard");
                dialog.Buttons.Add(save);
                dialog.Buttons.Add(discard);
                var result = dialog.ShowDialog(FindParentWindow(this));
                if (result == save)
                {
                    return SaveDiscard.Save;
                }
                else if (result == discard)
                {
                    return SaveDiscard.Discard;
                }
                else
                {
                    return SaveDiscard.Cancel;
                }
            }
        }

        /// <summary>
        /// Climbs the visual tree and returns the nearest Window above child, never child itself,
        /// or null when the top is reached without one. The recursion depth equals the number of
        /// levels climbed.
        /// </summary>
        public static Window FindParentWindow(DependencyObject child)
        {
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            if (parent is Window w)
                return w;
            return FindParentWindow(parent);
        }

        private void NavigationPaneView_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void XamOutlookBarModules_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void documentGroup_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void outlookPane_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        /// <summary>
        /// Both new-deployment entry points share CreateNewDeployment.
        /// </summary>
        private void biNew_ItemClick(object sender, RoutedEventArgs e)
        {
            CreateNewDeployment();
        }

        private void btnCreateRequest(object sender, EventArgs e)
        {
            CreateNewDeployment();
        }

        /// <summary>
        /// Static, so it is shared by every window and by both deployment and approval tabs:
        /// opening one of each gives Deployment 1 and Deployment 2.
        /// </summary>
        static int deploymentCounter = 0;

        /// <summary>
        /// Opens a numbered deployment pane only while logged in. The counter increments before the
        /// header is set, so the first pane is Deployment 1.
        /// </summary>
        private void CreateNewDeployment()
        {
            if (isConnected)
            {
                RadPane tab = new RadPane();
                Forms.Deployment.DeploymentPage1 form = new Forms.Deployment.DeploymentPage1(this, tab);
                deploymentCounter++;
                tab.Header = "Deployment " + deploymentCounter;
                tab.Content = form;
                documentGroup.AddItem(tab, DockPosition.Left);
                tab.IsActive = true;
            }
        }

        /// <summary>
        /// Opens a file copy step pane, numbered from the same counter as deployments.
        /// </summary>
        private void ApproveRequest()
        {
            if (isConnected)
            {
                var form = new Forms.StepFileCopy();
                RadPane tab = new RadPane();
                deploymentCounter++;
                tab.Header = "Deployment " + deploymentCounter;
                tab.Content = form;
                documentGroup.AddItem(tab, DockPosition.Left);
                tab.IsActive = true;
            }
        }

        private void ScriptDatabase(SQLServerCredentials credentials, string database)
        {
            databaseSync.ScriptDatabase(new SQLServerDatabase(credentials, database));
        }
        /// <summary>
        /// Opens the link through the system and marks the event handled, so the hosting element
        /// does not navigate itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Loads the settings stored under Servantt with no file name. When none load, a new config
        /// gets the merge tool path and is saved only if a path was found; without one, nothing is
        /// written and the search repeats at every start.
        /// </summary>
        ServanttConfig LoadConfig()
        {
            var manager = new ConfigurationManager<ServanttConfig>("Servantt", null);
            ServanttConfig config = (ServanttConfig)manager.Load();
            if (config == null)
            {
                config = new ServanttConfig();
                config.WinmergePath = FindWinmergeInRegistry();
                if (!string.IsNullOrWhiteSpace(config.WinmergePath))
                    SaveConfig(config);
            }
            return config;
        }

        /// <summary>
        /// Saves Config; a failure only shows a message.
        /// </summary>
        public void SaveConfig(ServanttConfig config)
        {
            var manager = new ConfigurationManager<ServanttConfig>("Servantt", null);
            if (!manager.Save(config))
            {
                MessageBox.Show("Error saving config", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Checks four registry places in turn for the merge tool's path and returns the first
        /// non-empty value, or an empty string. A missing key makes OpenSubKey return null and the
        /// next call throw, and the catch moves on to the next place.
        /// </summary>
        private string FindWinmergeInRegistry()
        {
            string result;
            //Default instalation path on 32 bits machine
            try
            {
                result = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WinMergeU.exe", false).GetValue("");
                if (!String.IsNullOrEmpty(result))
                    return result;
            }
            catch (Exception)
            { }
            try
            {
                //Default installation path on 32 bits machine for older WinMerge
                result = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WinMerge.exe", false).GetValue("");
                if (!String.IsNullOrEmpty(result))
                    return result;
            }
            catch (Exception)
            { }
            try
            {
                //Path in 64 bits machine
                result = (string)Registry.ClassesRoot.OpenSubKey(@"WinMerge.Project.File\shell\open\command", false).GetValue("");
                if (!String.IsNullOrEmpty(result))
                {
                    // This value is a shell open command. Dropping the leading quote and the
                    // trailing quoted %1 turns "C:\Tools\WinMergeU.exe" "%1" into
                    // C:\Tools\WinMergeU.exe.
                    return result.Substring(1).Replace(@""" ""%1""", "");
                }
            }
            catch (Exception)
            { }
            try
            {
                //Alternative path in 64 bits machine
                result = (string)Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Thingamahoochie\WinMerge", false).GetValue("Executable");
                if (!String.IsNullOrEmpty(result))
                    return result;
            }
            catch (Exception)
            { }
            return "";
        }

        /// <summary>
        /// Rereads only the scripts folder, using the current credentials and the folder text box.
        /// </summary>
        private void btnDatabaseRefreshFolder_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            databaseSync.RefreshOnlyFolder(CurrentCredentials, databaseSync.txtFolder.Text);
        }
    }
}
