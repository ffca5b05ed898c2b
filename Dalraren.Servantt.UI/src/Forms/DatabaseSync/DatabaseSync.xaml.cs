/*
 * Compares SQL Server database objects with the script files in a folder and applies the sync
 * actions the user picks in a grid. Database scripting and folder reading run on
 * BackgroundWorkers. Each run first clears or rebuilds the grid rows in a Task, then starts its
 * worker from that Task's continuation. As the scripter's and reader's ExtractedSQLObjects
 * collections grow, the CollectionChanged handlers add or update a DatabaseSyncItem row in
 * synchedTreeView.Nodes, and per-type and end-of-pass calls to FinishedOneList compare the rows
 * still waiting. CompareAndUpdateActions sets each row's status and scripts. SyncDatabase joins
 * the checked rows back to their objects, runs a syncher on applyActionsThread, and recompares
 * each touched row through callbacks, with a static lock guarding Nodes and both object lists
 * across these threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Dalraren.SQLServer.SQLObjects;
using System.Windows.Threading;
using Dalraren.SQLServer;
using Dalraren.Servantt.Resources.SQLServer.Scripter;
using Dalraren.Servantt.Resources.SQLServer.Scripter.Desktop;
using System.Data;
using System.Collections.ObjectModel;
using System.IO;
using Dalraren.Controls;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Trigger = Dalraren.SQLServer.SQLObjects.Trigger;

namespace Dalraren.Servantt.UI.Forms.DatabaseSync
{
    /// <summary>
    /// Interaction logic for DatabaseSync.xaml
    /// </summary>
    public partial class DatabaseSync : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every DatabaseSync instance. Worker callbacks, the two
        /// CollectionChanged handlers, the clear methods and SyncDatabase all take it before
        /// touching Nodes or the object lists.
        /// </summary>
        private static readonly object synchedTreeViewNodesLock = new object();

        public BackgroundWorker connectThread;
        public BackgroundWorker scriptDatabaseThread;
        public BackgroundWorker readScriptsFolderThread;
        public BackgroundWorker scriptDatabaseAndReadScriptsThread;
        /// <summary>
        /// Created in DatabaseSync_Loaded. SyncDatabase reads its IsBusy flag and passes it the
        /// syncher to run.
        /// </summary>
        public BackgroundWorker applyActionsThread;
        private ServanttConfig Config;

        /// <summary>
        /// Lets one worker take both sources at once, because RunWorkerAsync accepts a single
        /// argument object.
        /// </summary>
        public class ReadersContainer
        {
            public MemoryDatabaseScripter Scripter;
            public FSScriptsReader Reader;
        }

        /// <summary>
        /// Created in DatabaseSync_Loaded. Its Nodes collection holds one row per object name and
        /// type, seen from either side.
        /// </summary>
        public SynchedTreeView synchedTreeView;

        /// <summary>
        /// Set to the current reader's ExtractedSQLObjects on each folder read. It stays null until
        /// the first read, which FinishedOneList checks for.
        /// </summary>
        public ObservableCollection<SQLObject> FileSystemObjects;
        /// <summary>
        /// Set to the current scripter's ExtractedSQLObjects on each database scan, and null until
        /// the first one.
        /// </summary>
        public ObservableCollection<SQLObject> DatabaseObjects;
        /// <summary>
        /// May be null here. The ParentWindow property then looks the window up and caches it.
        /// </summary>
        private MainWindow _parentWindow;

        public DatabaseSync(MainWindow parentWindow, ServanttConfig config)
        {
            InitializeComponent();
            
            // Workers and the tree view are built in the Loaded handler, not here, and the tree
            // view needs the parent window.
            this.Loaded += DatabaseSync_Loaded;


            _parentWindow = parentWindow;

            // Clears the context menu templates of the four panels.
            pnlDatbase.ContextMenuTemplate = null;
            pnlCompare.ContextMenuTemplate = null;
            pnlLog.ContextMenuTemplate = null;
            pnlScripts.ContextMenuTemplate = null;

            Config = config;
        }

        /// <summary>
        /// Builds the sync worker and the comparison tree view, then hooks the tree view's
        /// CanSyncDatabaseChange into this control.
        /// </summary>
        private void DatabaseSync_Loaded(object s, RoutedEventArgs e)
        {

            applyActionsThread = new BackgroundWorker();
            // Completion only logs an error. Rows are updated by the syncher callbacks set in
            // SyncDatabase.
            applyActionsThread.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e2)
            {
                if (e2.Error != null)
                    App.LogException(e2.Error);
            };
            applyActionsThread.DoWork += delegate (object sender, DoWorkEventArgs args)
            {
                var syncher = (DatabaseSyncher)args.Argument;
                // Runs with the config flag. SyncDatabase also sets DontApplyToSQL on the syncher
                // from its own argument before starting it.
                syncher.SynchAllSQLObjects(Config.DontApplyToSQL);
            };

            // The same tree view instance is both shown in the compare panel and kept in
            // synchedTreeView.
            pnlCompare.Content = synchedTreeView = new SynchedTreeView(this, ParentWindow);
            synchedTreeView.CanSyncDatabaseChange += new EventHandler<SynchedTreeView.CanSyncDatabaseEventArgs>(SynchedTreeView_CanSyncDatabaseChange);
        }
        /// <summary>
        /// Runs when a worker completes. If no row is left in Unknown, WaitingDatabase or
        /// WaitingFolder state and the folder list is empty, every row is ticked for a folder
        /// update. For example, comparing a database of three tables with an empty folder leaves
        /// three rows, all checked to be written out.
        /// </summary>
        private void FinishedOneSide()
        {
            // Count() == 0 here means no row is still waiting on either side.
            if (this.synchedTreeView.Nodes.Where(x => x.Status == DatabaseSyncItem.StatusEnum.Unknown || x.Status == DatabaseSyncItem.StatusEnum.WaitingDatabase || x.Status == DatabaseSyncItem.StatusEnum.WaitingFolder).Count() == 0)
            {
                if (FileSystemObjects.Count == 0)
                {
                    //nothing to in synch
                    this.synchedTreeView.Nodes.ToList().ForEach(x => x.UpdateFolder = true);
                    return;
                }
            }
        }

        /// <summary>
        /// The tree view can raise this from a worker thread, for instance through the syncher
        /// callback in SyncDatabase. Invoke runs the parent window's handler on the UI thread and
        /// blocks until it returns.
        /// </summary>
        private void SynchedTreeView_CanSyncDatabaseChange(object sender, SynchedTreeView.CanSyncDatabaseEventArgs e)
        {
            
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.ParentWindow.SynchedTreeView_CanSyncDatabaseChange(sender, e);
            }));
        }

        /// <summary>
        /// Compares the rows still waiting, either for one object type (the per-type callback) or
        /// for all types (null, after a whole pass). It does nothing until both lists exist, that
        /// is until each side has been loaded at least once. Each row is matched to at most one
        /// object per side by type and case-insensitive name. SingleOrDefault throws if two objects
        /// on a side match.
        /// </summary>
        private void FinishedOneList(SQLObject.SQLObjectType? type)
        {

            if (FileSystemObjects == null || DatabaseObjects == null) {
                return;
            }

            lock (synchedTreeViewNodesLock)
            {
                // Deferred query. It is evaluated by the foreach below, while the lock is held.
                var waitelements = this.synchedTreeView.Nodes.Where(x => x.Status == DatabaseSyncItem.StatusEnum.Unknown || x.Status == DatabaseSyncItem.StatusEnum.WaitingDatabase || x.Status == DatabaseSyncItem.StatusEnum.WaitingFolder);
                if (type.HasValue)
                {
                    waitelements = waitelements.Where(x => x.Type == type.Value);
                }

                foreach (var gridItem in waitelements)
                {
                    var fsObject = FileSystemObjects.SingleOrDefault(x => x.Type == gridItem.Type &&
                     x.FullName.Equals(gridItem.Name, StringComparison.CurrentCultureIgnoreCase));

                    var dbObject = DatabaseObjects.SingleOrDefault(x => x.Type == gridItem.Type &&
                     x.FullName.Equals(gridItem.Name, StringComparison.CurrentCultureIgnoreCase));

                    this.CompareAndUpdateActions(fsObject, dbObject, gridItem);
                }

                // The grid's filters are refreshed on the UI thread. While grid1 is null no grid
                // exists yet, so the refresh is skipped.
                Application.Current.Dispatcher.Invoke(new Action(() => {

                    if (this.synchedTreeView.grid1 != null)
                    {
                        this.synchedTreeView.RefreshFilters();
                    }

                }));
            }
        }

        public void BeginUpdate()
        {
            Application.Current.Dispatcher.Invoke(new Action(() => {

                var temp = this.synchedTreeView.grid1;

            }));
        }

        public void EndUpdate()
        {
            Application.Current.Dispatcher.Invoke(new Action(() => {

                var temp = this.synchedTreeView.grid1;

            }));
        }

        /// <summary>
        /// Returns the window passed to the constructor, or finds it with FindParentWindow on first
        /// use and caches it. The cast throws if that window is not a MainWindow.
        /// </summary>
        private MainWindow ParentWindow
        {
            get
            {
                if (this._parentWindow == null)
                    this._parentWindow = (MainWindow)this.FindParentWindow();
                return this._parentWindow;
            }
        }

        #region Database

        /// <summary>
        /// Replaced by ScriptDatabase, Connect and, in most cases, ScriptDatabaseAndReadFolder.
        /// </summary>
        public WPFMemoryDatabaseScripter scripter;
        /// <summary>
        /// Raised by Connect through OnDatabaseConnected and OnDatabaseDisconnected.
        /// </summary>
        public EventHandler DatabaseConnected;
        public EventHandler DatabaseDisconnected;

        /// <summary>
        /// Rescans only the database side and keeps the folder objects. A busy scan is refused with
        /// a message. The clearing Task is created first but started only after the connection
        /// succeeds, so a failed connection leaves the grid unchanged.
        /// </summary>
        public void ScriptDatabase(SQLServerDatabase database)
        {

            if (this.scriptDatabaseThread != null && this.scriptDatabaseThread.IsBusy)
            {
                MessageBox.Show("Thread is already running", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Created but not started. task.Start at the end runs it once the new collection and
            // handlers are in place.
            var task = new Task(() =>
            {
                this.ClearDatabaseObjects();
            });

            this.scripter = this.CreateScripter(database);
            // Connect runs on the calling thread and blocks it.
            if (scripter.Connect() != SQLServerDatabaseExplorer.ConnectResult.Success)
            {
                MessageBox.Show("Could not connect to specified Server/Database", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // After each object type is scripted, only the rows of that type are compared.
            this.scripter.ObjectsTypeScriptedCallback = (x) =>
            {
                FinishedOneList(x);
            };

            this.scriptDatabaseThread = new BackgroundWorker();
            // This worker is started from a Task continuation on a pool thread, not from the UI
            // thread, so BackgroundWorker does not marshal this handler to the UI thread.
            this.scriptDatabaseThread.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Error != null)
                    App.LogException(e.Error);

                FinishedOneSide();
            };
            this.scriptDatabaseThread.WorkerSupportsCancellation = true;
            this.scriptDatabaseThread.DoWork += delegate (object sender, DoWorkEventArgs args)
            {
                var scripter = (MemoryDatabaseScripter)args.Argument;
                // Hands the scripter the DoWork args before scripting starts.
                scripter.WorkEventArgs = args;
                scripter.ScriptAllSQLObjects();
                FinishedOneList(null);
                // Reached only if scripting returns without throwing. An exception skips this line
                // and arrives as e.Error in the completed handler.
                scripter.Result.Success = true;
                args.Result = scripter.Result;
            };

            // DatabaseObjects is switched to the new scripter's collection before the clearing
            // Task starts. ClearDatabaseObjects then empties this new collection, and its
            // CollectionChanged drives the row updates.
            this.DatabaseObjects = this.scripter.ExtractedSQLObjects;
            this.DatabaseObjects.CollectionChanged += ExtractedSQLObjects_CollectionChanged1;
            
            // A plain ContinueWith runs whether or not the clear succeeded. Either way the worker
            // starts only after the rows have been rebuilt from the folder side.
            task.ContinueWith((x) => { this.scriptDatabaseThread.RunWorkerAsync(this.scripter); });

            task.Start();
        }

        /// <summary>
        /// Connects and raises DatabaseConnected or DatabaseDisconnected, but reads no objects and
        /// leaves both lists and the grid untouched. The result is returned on success and on
        /// failure.
        /// </summary>
        public SQLServerDatabaseExplorer.ConnectResult Connect(SQLServerDatabase database)
        {

            this.scripter = this.CreateScripter(database);
            var result = scripter.Connect();
            
            if (result != SQLServerDatabaseExplorer.ConnectResult.Success)
            {
                this.OnDatabaseDisconnected(new EventArgs());
                MessageBox.Show("Could not connect to specified Server/Database", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return result;
            }

            this.OnDatabaseConnected(new EventArgs());

            return result;
        }

        /// <summary>
        /// Builds a scripter for the database, with an optional column order and one scripting flag
        /// per object type read from the parent window's checkboxes.
        /// </summary>
        private WPFMemoryDatabaseScripter CreateScripter(SQLServerDatabase database)
        {
            var scripter = new WPFMemoryDatabaseScripter(database);

            if (this.Config.ReorderColumns)
            {
                // Orders columns by primary key first, then identity, then name. Example: Name
                // (plain), Code (key) and Id (key, identity) sort to Id, Code, Name. Id and Code
                // are both key columns and only Id is an identity, and Name is neither.
                scripter.ReorderTableColumns = (columns) => {
                    columns.Sort(new Comparison<Microsoft.SqlServer.Management.Smo.Column>((x, y) =>
                    {
                        if (!x.InPrimaryKey && y.InPrimaryKey)
                            return 1;
                        if (x.InPrimaryKey && !y.InPrimaryKey)
                            return -1;

                        if (!x.Identity && y.Identity)
                            return 1;
                        if (x.Identity && !y.Identity)
                            return -1;

                        return x.Name.CompareTo(y.Name);

                    }));

                    return columns;
                };
            }

            // The checkboxes are read through the dispatcher, so this method can be called from
            // any thread. CreateReader reads them directly and must run on the UI thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var scriptTables = this.IsChecked(this.ParentWindow.chkScriptTables);
                var scriptViews = this.IsChecked(this.ParentWindow.chkScriptViews);
                var scriptStoredProcedures = this.IsChecked(this.ParentWindow.chkScriptProcedures);
                var scriptTriggers = this.IsChecked(this.ParentWindow.chkScriptTriggers);
                var scriptDDLTriggers = this.IsChecked(this.ParentWindow.chkScriptDDLTriggers);
                var scriptUserDefinedFunctions = this.IsChecked(this.ParentWindow.chkScriptUDF);
                var scriptSchemas = this.IsChecked(this.ParentWindow.chkScriptSchemas);
                var scriptRoles = this.IsChecked(this.ParentWindow.chkScriptRoles);
                var scriptUsers = this.IsChecked(this.ParentWindow.chkScriptUsers);
                // Only tables and views get the AtSingleStep flags, set to the same value as their
                // main flag.
                scripter.ShouldScriptTablesAtSingleStep = scripter.ShouldScriptTables = scriptTables;
                scripter.ShouldScriptViewsAtSingleStep = scripter.ShouldScriptViews = scriptViews;
                scripter.ShouldScriptStoredProcedures = scriptStoredProcedures;
                scripter.ShouldScriptTriggers = scriptTriggers;
                scripter.ShouldScriptDDLTriggers = scriptDDLTriggers;
                scripter.ShouldScriptUserDefinedFunctions = scriptUserDefinedFunctions;
                scripter.ShouldScriptSchemas = scriptSchemas;
                scripter.ShouldScriptDatabaseRoles = scriptRoles;
                scripter.ShouldScriptUsers = scriptUsers;
            }));

            return scripter;
        }

        public virtual void OnDatabaseConnected(EventArgs e)
        {
            if (this.DatabaseConnected != null)
            {
                this.DatabaseConnected(this, e);
            }
        }

        public virtual void OnDatabaseDisconnected(EventArgs e)
        {
            if (this.DatabaseDisconnected != null)
            {
                this.DatabaseDisconnected(this, e);
            }
        }

        /// <summary>
        /// Under the lock and on the UI thread, drops every row and the database objects, then
        /// rebuilds one row per folder object, marked as found in the folder. This keeps the folder
        /// side visible while the database is rescanned. Clearing the collection raises a Reset
        /// with no NewItems, which the CollectionChanged handler ignores.
        /// </summary>
        public void ClearDatabaseObjects()
        {
            lock (synchedTreeViewNodesLock)
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {

                    this.synchedTreeView.Nodes.Clear();
                    if (this.DatabaseObjects != null)
                    {
                        this.DatabaseObjects.Clear();
                    }
                    if (this.FileSystemObjects != null)
                    {
                        this.FileSystemObjects.ToList().ForEach(x => {

                            var temp = new DatabaseSyncItem(x.Type, x.FullName, DatabaseSyncItem.InitialLocation.Folder)
                            {
                                IsVisible = this.GetVisibility(x.Type),
                                FileSystemScript = this.ExtractScriptCreate(x).Script.Trim()
                            };

                            this.synchedTreeView.Nodes.Add(temp);
                        });
                    }
                    this.synchedTreeView.RefreshGridFilter();

                }));
            }
        }

        /// <summary>
        /// Drops every row and both object lists, so a full compare starts from an empty grid.
        /// </summary>
        public void ClearDatabaseAndFileSystemObjects()
        {
            lock (synchedTreeViewNodesLock)
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {

                    this.synchedTreeView.Nodes.Clear();
                    if (this.DatabaseObjects != null)
                    {
                        this.DatabaseObjects.Clear();
                    }
                    if (this.FileSystemObjects != null)
                    {
                        this.FileSystemObjects.Clear();
                    }
                    this.synchedTreeView.RefreshGridFilter();

                }));
            }
        }


        /// <summary>
        /// Maps an object type to the tree view's matching filter flag. Types with no case here,
        /// such as user-defined data and table types, stay visible.
        /// </summary>
        bool GetVisibility(SQLObject.SQLObjectType type) {

            bool newvalue = true;

            switch (type)
            {
                case SQLObject.SQLObjectType.DatabaseRole:
                    newvalue = this.synchedTreeView.chkScriptRoles2;
                    break;
                case SQLObject.SQLObjectType.DDLTrigger:
                    newvalue = this.synchedTreeView.chkScriptDDLTriggers2;
                    break;
                case SQLObject.SQLObjectType.Schema:
                    newvalue = this.synchedTreeView.chkScriptSchemas2;
                    break;
                case SQLObject.SQLObjectType.StoredProcedure:
                    newvalue = this.synchedTreeView.chkScriptProcedures2;
                    break;
                case SQLObject.SQLObjectType.Table:
                    newvalue = this.synchedTreeView.chkScriptTables2;
                    break;
                case SQLObject.SQLObjectType.Trigger:
                    newvalue = this.synchedTreeView.chkScriptTriggers2;
                    break;
                case SQLObject.SQLObjectType.User:
                    newvalue = this.synchedTreeView.chkScriptUsers2;
                    break;
                case SQLObject.SQLObjectType.UserDefinedFunction:
                    newvalue = this.synchedTreeView.chkScriptUDF2;
                    break;
                case SQLObject.SQLObjectType.View:
                    newvalue = this.synchedTreeView.chkScriptViews2;
                    break;
            }


            return newvalue;
        }


        #endregion

        #region File System

        public WPFFSScriptsReader reader;

        /// <summary>
        /// Full compare of both sides, delegated to ScriptDatabaseAndReadFolder.
        /// </summary>
        public void Compare(SQLServerDatabase database, string inputPath)
        {
            this.ScriptDatabaseAndReadFolder(database, inputPath);
        }

        /// <summary>
        /// Rereads only the folder, keeping the current database objects. The credentials argument
        /// is not read.
        /// </summary>
        public void RefreshOnlyFolder(SQLServerCredentials credentials, string inputPath)
        {
            this.ReadScriptsFolder(inputPath);
        }

        /// <summary>
        /// Mirrors ScriptDatabase for the folder side, without a connection step.
        /// ClearFileSystemObjects rebuilds the rows from the database objects before the worker
        /// reads. CreateReader reads WPF checkboxes directly, so this must be called on the UI
        /// thread.
        /// </summary>
        public void ReadScriptsFolder(string inputPath)
        {
            if (this.readScriptsFolderThread != null && this.readScriptsFolderThread.IsBusy)
            {
                MessageBox.Show("Thread is already running", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var task = new Task(() =>
            {
                this.ClearFileSystemObjects();
            });

            this.reader = this.CreateReader(inputPath);
            // After each object type is read, only the rows of that type are compared.
            this.reader.ObjectsTypeScriptedCallback = (x) =>
            {
                FinishedOneList(x);
            };


            this.readScriptsFolderThread = new BackgroundWorker();
            this.readScriptsFolderThread.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Error != null)
                    App.LogException(e.Error);

                FinishedOneSide();
            };
            this.readScriptsFolderThread.WorkerSupportsCancellation = true;
            this.readScriptsFolderThread.DoWork += delegate (object sender, DoWorkEventArgs args)
            {
                var reader = (FSScriptsReader)args.Argument;
                reader.WorkEventArgs = args;
                reader.ReadAllSQLObjects();
                FinishedOneList(null);
                reader.Result.Success = true;
                args.Result = reader.Result;
            };


            // Switched to the new reader's collection before the clear Task runs, so the clear
            // empties this new list.
            this.FileSystemObjects = this.reader.ExtractedSQLObjects;
            this.FileSystemObjects.CollectionChanged += ExtractedSQLObjects_CollectionChanged2;
            task.ContinueWith((x) => { this.readScriptsFolderThread.RunWorkerAsync(this.reader); });
            task.Start();
        }

        /// <summary>
        /// Scans the database and then reads the folder on one worker. Unlike the single-side
        /// methods, a busy compare worker makes this throw instead of showing a message. The sync
        /// worker is not checked here.
        /// </summary>
        public void ScriptDatabaseAndReadFolder(SQLServerDatabase database, string inputPath)
        {
            if ((this.scriptDatabaseThread != null && this.scriptDatabaseThread.IsBusy) ||
                (this.readScriptsFolderThread != null && this.readScriptsFolderThread.IsBusy) ||
                (this.scriptDatabaseAndReadScriptsThread != null && this.scriptDatabaseAndReadScriptsThread.IsBusy))
            {
                throw new Exception("Thread is already running");
            }

            //make sure grid is cleared
            var task = new Task(() =>
            {
                this.ClearDatabaseAndFileSystemObjects();
            });

            // A new scripter is built when there is none yet, when it is for another database, or
            // when it is connected, so each compare starts afresh. Only a scripter of this
            // database whose connection failed is reused as it is.
            if (this.scripter == null || !this.scripter.Database.ConnectionString.Equals(database.ConnectionString)
                || this.scripter.ConnectionStatus == SQLServerDatabaseExplorer.ConnectResult.Success)
            {
                this.scripter = this.CreateScripter(database);
                // Connection failure returns before the clear Task starts or the reader is built,
                // so the grid keeps its current rows.
                if (scripter.Connect() != SQLServerDatabaseExplorer.ConnectResult.Success)
                {
                    MessageBox.Show("Could not connect to specified Server/Database", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            this.reader = this.CreateReader(inputPath);
            // Only the reader's per-type callback is assigned here. Database rows are compared by
            // the FinishedOneList(null) call after scripting, or by a callback left over from
            // ScriptDatabase on a reused scripter.
            this.reader.ObjectsTypeScriptedCallback = (x) =>
            {
                FinishedOneList(x);
            };

            this.scriptDatabaseAndReadScriptsThread = new BackgroundWorker();
            this.scriptDatabaseAndReadScriptsThread.WorkerSupportsCancellation = true;
            this.scriptDatabaseAndReadScriptsThread.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Error != null)
                    App.LogException(e.Error);

                FinishedOneSide();
            };
            // The database is scripted in full before the folder is read. At the first
            // FinishedOneList(null) the folder list is the new reader's empty one, so each waiting
            // row with a database object becomes OnlyInDatabase. When a folder object arrives,
            // ExtractedSQLObjects_CollectionChanged2 finds its row and recompares it. For example,
            // a table in both places turns from OnlyInDatabase to Identical or Different.
            this.scriptDatabaseAndReadScriptsThread.DoWork += delegate (object sender, DoWorkEventArgs args)
            {
                var readersContainer = (ReadersContainer)args.Argument;

                var scripter = (DatabaseScripter)readersContainer.Scripter;
                scripter.WorkEventArgs = args;
                scripter.ScriptAllSQLObjects();
                FinishedOneList(null);

                var reader = (ScriptsReader)readersContainer.Reader;
                reader.WorkEventArgs = args;
                reader.ReadAllSQLObjects();
                FinishedOneList(null);
            };

            // Both lists are switched to the new collections before the Task clears them and
            // before the worker starts.
            this.DatabaseObjects = this.scripter.ExtractedSQLObjects;
            this.DatabaseObjects.CollectionChanged += ExtractedSQLObjects_CollectionChanged1;

            this.FileSystemObjects = this.reader.ExtractedSQLObjects;
            this.FileSystemObjects.CollectionChanged += ExtractedSQLObjects_CollectionChanged2;

            var container = new ReadersContainer() {
                Scripter = this.scripter,
                Reader = this.reader
            };
            task.ContinueWith((x) => {
                this.scriptDatabaseAndReadScriptsThread.RunWorkerAsync(container);

            }); 

            task.Start();
        }

        /// <summary>
        /// Builds a folder reader with the same per-type flags as CreateScripter. Because it
        /// touches WPF checkboxes without the dispatcher, it must run on the UI thread.
        /// </summary>
        private WPFFSScriptsReader CreateReader(string inputPath)
        {
            var reader = new WPFFSScriptsReader(inputPath);

            var scriptTables = this.IsChecked(this.ParentWindow.chkScriptTables);
            var scriptViews = this.IsChecked(this.ParentWindow.chkScriptViews);
            var scriptStoredProcedures = this.IsChecked(this.ParentWindow.chkScriptProcedures);
            var scriptTriggers = this.IsChecked(this.ParentWindow.chkScriptTriggers);
            var scriptDDLTriggers = this.IsChecked(this.ParentWindow.chkScriptDDLTriggers);
            var scriptUserDefinedFunctions = this.IsChecked(this.ParentWindow.chkScriptUDF);
            var scriptSchemas = this.IsChecked(this.ParentWindow.chkScriptSchemas);
            var scriptRoles = this.IsChecked(this.ParentWindow.chkScriptRoles);
            var scriptUsers = this.IsChecked(this.ParentWindow.chkScriptUsers);
            reader.ShouldScriptTables = scriptTables;
            reader.ShouldScriptViews = scriptViews;
            reader.ShouldScriptStoredProcedures = scriptStoredProcedures;
            reader.ShouldScriptTriggers = scriptTriggers;
            reader.ShouldScriptDDLTriggers = scriptDDLTriggers;
            reader.ShouldScriptUserDefinedFunctions = scriptUserDefinedFunctions;
            reader.ShouldScriptSchemas = scriptSchemas;
            reader.ShouldScriptDatabaseRoles = scriptRoles;
            reader.ShouldScriptUsers = scriptUsers;


            return reader;
        }

        /// <summary>
        /// Mirror of ClearDatabaseObjects: empties the rows and folder objects, then rebuilds one
        /// row per database object, marked as found in the database.
        /// </summary>
        public void ClearFileSystemObjects()
        {
            lock (synchedTreeViewNodesLock)
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {

                    this.synchedTreeView.Nodes.Clear();
                    if (this.FileSystemObjects != null)
                    {
                        this.FileSystemObjects.Clear();
                    }
                    if (this.DatabaseObjects != null)
                    {
                        this.DatabaseObjects.ToList().ForEach(x => {

                            var temp = new DatabaseSyncItem(x.Type, x.FullName, DatabaseSyncItem.InitialLocation.Database)
                            {
                                IsVisible = this.GetVisibility(x.Type),
                                DatabaseScript = this.ExtractScriptCreate(x).Script.Trim()
                            };

                            this.synchedTreeView.Nodes.Add(temp);
                        });
                    }
                    this.synchedTreeView.RefreshGridFilter();
                }));
            }
        }

        #endregion

        /// <summary>
        /// Builds four action lists from the checked, visible, allowed rows, matched to objects by
        /// type and name. The first list writes database objects to the folder. The second
        /// drops from the database. The third applies folder objects to the database. The fourth
        /// deletes folder files. Names are joined ignoring case, as the rows are matched elsewhere in
        /// this class.
        /// </summary>
        public void SyncDatabase(SQLServerDatabase database, string folderPath, bool dontApplyToSQL)
        {

            // Refuses to sync while a compare worker is running, because the joins below read
            // lists those workers are still filling.
            if ((this.scriptDatabaseThread != null && this.scriptDatabaseThread.IsBusy) ||
                (this.readScriptsFolderThread != null && this.readScriptsFolderThread.IsBusy) ||
                (this.scriptDatabaseAndReadScriptsThread != null && this.scriptDatabaseAndReadScriptsThread.IsBusy))
            {
                MessageBox.Show(this.ParentWindow, "Cannot Synch while compare operation is running", "Cannot Synch", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // One sync at a time. This also keeps RunWorkerAsync below from being called on a busy
            // worker.
            if (this.applyActionsThread.IsBusy)
            {
                MessageBox.Show(this.ParentWindow, "Cannot Synch while a previous Synch is running", "Cannot Synch", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            lock (synchedTreeViewNodesLock)
            {
                // Join and Union are deferred. These queries read Nodes and the lists when the
                // syncher enumerates them, not under this lock. Example: a table named dbo.Orders
                // and a row named DBO.ORDERS both lower to dbo.orders and pair up, carrying the
                // row's folder action.
                var createInFolderToDb = this.DatabaseObjects.Join(this.synchedTreeView.Nodes.Where(x => x.CanUpdateFolderAction && x.UpdateFolder && x.IsVisible),
                    db => new { db.Type, Name = db.FullName.ToLower() },
                    selected => new { selected.Type, Name = selected.Name.ToLower() },
                    (db, selected) => new Tuple<SQLObject, SqlObjectActionEnum>(db, selected.UpdateFolderAction));

                var dropFromDbToDb = this.DatabaseObjects.Join(this.synchedTreeView.Nodes.Where(x => x.CanUpdateDatabaseAction && x.UpdateDatabase && x.IsVisible &&
                 x.UpdateDatabaseAction == SqlObjectActionEnum.DropObject),
                    db => new { db.Type, Name = db.FullName.ToLower() },
                    selected => new { selected.Type, Name = selected.Name.ToLower() },
                    (db, selected) => new Tuple<SQLObject, SqlObjectActionEnum>(db, selected.UpdateDatabaseAction));

                var createInDbToDb = this.FileSystemObjects.Join(this.synchedTreeView.Nodes.Where(x => x.CanUpdateDatabaseAction && x.UpdateDatabase && x.IsVisible),
                    fs => new { fs.Type, Name = fs.FullName.ToLower() },
                    selected => new { selected.Type, Name = selected.Name.ToLower() },
                    (fs, selected) => new Tuple<SQLObject, SqlObjectActionEnum>(fs, selected.UpdateDatabaseAction));

                var createInFsToFs = this.FileSystemObjects.Join(this.synchedTreeView.Nodes.Where(x => x.CanUpdateFolderAction && x.UpdateFolder && x.IsVisible &&
                 x.UpdateFolderAction == SqlObjectActionEnum.DeleteScript),
                   fs => new { fs.Type, Name = fs.FullName.ToLower() },
                   selected => new { selected.Type, Name = selected.Name.ToLower() },
                   (fs, selected) => new Tuple<SQLObject, SqlObjectActionEnum>(fs, selected.UpdateFolderAction));

                // Concatenated in this order. Union drops any tuple that Tuple's item-by-item
                // equality finds already present.
                var actions = createInFolderToDb.Union(createInDbToDb).Union(dropFromDbToDb).Union(createInFsToFs);

                var syncher = new WPFDatabaseSyncher(database, folderPath, this.DatabaseObjects, this.FileSystemObjects, actions);
                syncher.DontApplyToSQL = dontApplyToSQL;
                // After each object is synced, its row is recompared against the current contents
                // of both lists. If both are now gone, CompareAndUpdateActions removes the row.
                syncher.SynchObjectCallback = (obj) =>
                {
                    lock (synchedTreeViewNodesLock)
                    {
                        var gridItem = this.synchedTreeView.Nodes.SingleOrDefault(y => y.Type == obj.Type && y.Name.Equals(obj.FullName, StringComparison.CurrentCultureIgnoreCase));

                        var dbObject = this.DatabaseObjects.SingleOrDefault(y => y.Type == obj.Type && y.FullName.Equals(obj.FullName, StringComparison.CurrentCultureIgnoreCase));

                        var fsObject = this.FileSystemObjects.SingleOrDefault(y => y.Type == obj.Type && y.FullName.Equals(obj.FullName, StringComparison.CurrentCultureIgnoreCase));

                        this.CompareAndUpdateActions(fsObject, dbObject, gridItem);
                    }
                };

                // After each object type is synced, the tree view raises CanSyncDatabaseChange
                // with a zero count, which SynchedTreeView_CanSyncDatabaseChange passes on to the
                // parent window through the dispatcher.
                syncher.ObjectsTypeSynchedCallback = (obj) =>
                {
                    lock (synchedTreeViewNodesLock)
                    {
                        this.synchedTreeView.OnCanSyncDatabaseChange(new SynchedTreeView.CanSyncDatabaseEventArgs(0));
                    }
                };

                // An earlier sync still running was refused above, so RunWorkerAsync does not throw.
                this.applyActionsThread.RunWorkerAsync(syncher);
            }
        }

        private bool IsChecked(RadToggleButton checkbox)
        {
            // IsChecked is a nullable bool. Value throws InvalidOperationException if the button
            // is in the indeterminate (null) state.
            return checkbox.IsChecked.Value;
        }
        private bool IsChecked(CheckBox checkbox)
        {
            return checkbox.IsChecked.Value;
        }


        /// <summary>
        /// Handles database objects as they are added. Events without NewItems, such as the Reset
        /// from Clear, are ignored. Single() expects one item per event and throws if an event
        /// carries several. A new name gets a row, added on the UI thread only once grid1 exists. A
        /// name already on the grid is compared with its folder object.
        /// </summary>
        private void ExtractedSQLObjects_CollectionChanged1(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                lock (synchedTreeViewNodesLock)
                {
                    var dbObject = e.NewItems.Cast<SQLObject>().Single();

                    var gridItem = this.synchedTreeView.Nodes.SingleOrDefault(x => x.Type == dbObject.Type &&
                     x.Name.Equals(dbObject.FullName, StringComparison.CurrentCultureIgnoreCase));

                    // No row yet, so the folder side has not produced this object. The row starts
                    // from the database script alone.
                    if (gridItem == null)
                    {
                        gridItem = new DatabaseSyncItem(dbObject.Type, dbObject.FullName, DatabaseSyncItem.InitialLocation.Database);
                        gridItem.IsVisible = this.GetVisibility(dbObject.Type);
                        gridItem.DatabaseScript = this.ExtractScriptCreate(dbObject).Script.Trim();

                        // If grid1 is still null the new row is dropped and not added to Nodes.
                        Application.Current.Dispatcher.Invoke(new Action(() => {

                            if (this.synchedTreeView.grid1 != null)
                            {
                                this.synchedTreeView.Nodes.Add(gridItem);
                            }

                        }));
                    }
                    else{
                        try
                        {
                            // Single throws when the folder list has no match, more than one
                            // match, or is null. All of these reach the retry below.
                            var fsObject = this.FileSystemObjects.Single(x => x.Type == dbObject.Type &&
                            x.FullName.Equals(dbObject.FullName, StringComparison.CurrentCultureIgnoreCase));

                            this.CompareAndUpdateActions(fsObject, dbObject, gridItem);
                        }
                        catch (Exception)
                        {
                            //sometimes an operation can duplicate the entry, so retry once after a short wait
                            Thread.Sleep(100);

                            try
                            {
                                var fsObject = this.FileSystemObjects.Single(x => x.Type == dbObject.Type &&
                                x.FullName.Equals(dbObject.FullName, StringComparison.CurrentCultureIgnoreCase));

                                this.CompareAndUpdateActions(fsObject, dbObject, gridItem);
                            }
                            catch
                            {

                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Folder-side counterpart of ExtractedSQLObjects_CollectionChanged1. A new name gets a row
        /// marked as found in the folder and the method returns. Unlike the database handler, a
        /// missing or duplicated database match throws here, with no retry.
        /// </summary>
        private void ExtractedSQLObjects_CollectionChanged2(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                lock (synchedTreeViewNodesLock)
                {
                    var fsObject = e.NewItems.Cast<SQLObject>().Single();

                    var gridItem = this.synchedTreeView.Nodes.SingleOrDefault(x => x.Type == fsObject.Type &&
                     x.Name.Equals(fsObject.FullName, StringComparison.CurrentCultureIgnoreCase));

                    if (gridItem == null)
                    {
                        gridItem = new DatabaseSyncItem(fsObject.Type, fsObject.FullName, DatabaseSyncItem.InitialLocation.Folder);
                        gridItem.IsVisible = this.GetVisibility(fsObject.Type);
                        gridItem.FileSystemScript = this.ExtractScriptCreate(fsObject).Script.Trim();

                        Application.Current.Dispatcher.Invoke(new Action(() => {

                            if (this.synchedTreeView.grid1 != null)
                            {
                                this.synchedTreeView.Nodes.Add(gridItem);
                            }

                        }));

                        return;
                    }


                    var dbObject = this.DatabaseObjects.Single(x => x.Type == fsObject.Type &&
                     x.FullName.Equals(fsObject.FullName, StringComparison.CurrentCultureIgnoreCase));
                    this.CompareAndUpdateActions(fsObject, dbObject, gridItem);
                }
            }
        }

        /// <summary>
        /// Picks the create script by casting on the object's Type tag. A mismatched concrete type
        /// throws InvalidCastException. A type with no case returns null, so callers that read
        /// .Script would fail on it.
        /// </summary>
        public SQLScript ExtractScriptCreate(SQLObject obj)
        {
            switch (obj.Type)
            {
                case SQLObject.SQLObjectType.Table:
                    return ((Table)obj).ScriptCreate;
                case SQLObject.SQLObjectType.View:
                    return ((View)obj).ScriptCreate;
                case SQLObject.SQLObjectType.StoredProcedure:
                    return ((StoredProcedure)obj).ScriptCreate;
                case SQLObject.SQLObjectType.Trigger:
                    return ((Trigger)obj).ScriptCreate;
                case SQLObject.SQLObjectType.DDLTrigger:
                    return ((DDLTrigger)obj).ScriptCreate;
                case SQLObject.SQLObjectType.UserDefinedFunction:
                    return ((UserDefinedFunction)obj).ScriptCreate;
                case SQLObject.SQLObjectType.Schema:
                    return ((Schema)obj).ScriptCreate;
                case SQLObject.SQLObjectType.DatabaseRole:
                    return ((DatabaseRole)obj).ScriptCreate;
                case SQLObject.SQLObjectType.User:
                    return ((User)obj).ScriptCreate;
                case SQLObject.SQLObjectType.UserDefinedDataType:
                    return ((UserDefinedDataType)obj).ScriptCreate;
                case SQLObject.SQLObjectType.UserDefinedTableType:
                    return ((UserDefinedTableType)obj).ScriptCreate;
            }

            return null;
        }

        /// <summary>
        /// Sets a row's status and both script panes from what exists on each side. An object only
        /// in the database shows its drop script in the folder pane. An object only in the folder
        /// shows a fixed message in the database pane. These two cases leave IsVisible unchanged.
        /// </summary>
        private void CompareAndUpdateActions(SQLObject fsObject, SQLObject dbObject, DatabaseSyncItem gridItem)
        {
            if (fsObject == null && dbObject != null)
            {
                gridItem.Status = DatabaseSyncItem.StatusEnum.OnlyInDatabase;

                gridItem.DatabaseScript = this.ExtractScriptCreate(dbObject).Script.Trim();
                gridItem.FileSystemScript = dbObject.DropScript();
            }
            else if (fsObject != null && dbObject == null)
            {
                gridItem.Status = DatabaseSyncItem.StatusEnum.OnlyInFolder;

                gridItem.FileSystemScript = this.ExtractScriptCreate(fsObject).Script.Trim();
                gridItem.DatabaseScript = $"Object does not exist in Database.";
            }
            else if (fsObject != null && dbObject != null)
            {
                // Both scripts are trimmed, then every CRLF, LF and lone CR is made CRLF. CRLF
                // goes to CR first, so the final step does not double it. Example: "a\nb" and
                // "a\r\nb" both become "a\r\nb" and compare as identical.
                var isScriptEqual = this.ExtractScriptCreate(dbObject).Script.Trim()
                    .Replace("\r\n", "\r").Replace("\n", "\r").Replace("\r", "\r\n")
                     .Equals(this.ExtractScriptCreate(fsObject).Script.Trim()
                     .Replace("\r\n", "\r").Replace("\n", "\r").Replace("\r", "\r\n"));

                gridItem.FileSystemScript = this.ExtractScriptCreate(fsObject).Script.Trim();
                gridItem.DatabaseScript = this.ExtractScriptCreate(dbObject).Script.Trim();

                if (isScriptEqual)
                {
                    gridItem.Status = DatabaseSyncItem.StatusEnum.Identical;
                    // Identical rows are shown only when the tree view's show-identical flag is
                    // set. Different rows are always shown.
                    gridItem.IsVisible = this.synchedTreeView.chkShowIdentical2;
                }
                else
                {
                    gridItem.Status = DatabaseSyncItem.StatusEnum.Different;
                    gridItem.IsVisible = true;
                }
            }
            else if (fsObject == null && dbObject == null)
            {
                // The status is set before the row is removed, in case anything still holds a
                // reference to it.
                gridItem.Status = DatabaseSyncItem.StatusEnum.Identical;

                // Reached when the object has left both lists, for example after a drop followed
                // by a folder delete. Nodes is bound to the grid, so it is changed on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() => this.synchedTreeView.Nodes.Remove(gridItem)));
            }
        }

        /// <summary>
        /// Empties the log pane's document.
        /// </summary>
        private void log_Clear(object sender, RoutedEventArgs e)
        {
            this.logTextBox.Document.Blocks.Clear();
        }
    }
}
