using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Threading;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using Microsoft.SqlServer.Management.Smo;
using System.Diagnostics;
using Dalraren.Common;
using System.Linq;
using SCI = Microsoft.SqlServer.Management.Smo;
using Table = Dalraren.SQLServer.SQLObjects.Table;
using View = Dalraren.SQLServer.SQLObjects.View;
using StoredProcedure = Dalraren.SQLServer.SQLObjects.StoredProcedure;
using UserDefinedDataType = Dalraren.SQLServer.SQLObjects.UserDefinedDataType;
using UserDefinedTableType = Dalraren.SQLServer.SQLObjects.UserDefinedTableType;
using UserDefinedFunction = Dalraren.SQLServer.SQLObjects.UserDefinedFunction;
using Trigger = Dalraren.SQLServer.SQLObjects.Trigger;
using Schema = Dalraren.SQLServer.SQLObjects.Schema;
using DatabaseRole = Dalraren.SQLServer.SQLObjects.DatabaseRole;
using User = Dalraren.SQLServer.SQLObjects.User;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{
    /// <summary>
    /// Abstract base for database scripting. Subclasses receive every progress and error line
    /// through Info, which does nothing here, and can override the virtual per-type passes, the
    /// per-object Script* hooks, ScriptingMessage and the On* event raisers to change what is
    /// produced or logged.
    /// </summary>
    public abstract class DatabaseScripter
    {
        /// <summary>
        /// Starts as a failed result in the constructor; no member of this class assigns it or its
        /// Success afterwards.
        /// </summary>
        public DatabaseScriptResult Result;

        #region Properties

        /// <summary>
        /// Only read by Connect, which logs its server address, so it must be non-null before the
        /// first connection.
        /// </summary>
        public SQLServerCredentials Credentials { get; set; }
        /// <summary>
        /// Passed to the SQLServerDatabaseExplorer built by each Connect call.
        /// </summary>
        public SQLServerDatabase Database { get; set; }

        private SQLServerDatabaseExplorer _explorer;
        protected SQLServerDatabaseExplorer Explorer
        {
            get
            {
                // Connects lazily on first use. A connection that does not report Success throws
                // here instead of returning null, and so does every later use of it.
                if ((_explorer == null ? Connect() : _connectionStatus) != SQLServerDatabaseExplorer.ConnectResult.Success)
                    throw new Exception("Could not connect to SQL Server");
                return _explorer;
            }

            // Assigning an explorer leaves _connectionStatus as it is, so the getter still throws
            // for an assigned explorer unless an earlier Connect reported Success; assigning null
            // makes the next read reconnect.
            set
            {
                _explorer = value;
            }
        }

        /// <summary>
        /// Optional per-object filter: returning false skips the object, and null lets everything
        /// through. It is applied in every enumerating pass except ScriptDatabaseRoles, which never
        /// calls it.
        /// </summary>
        public Func<SqlSmoObject, bool> ShouldScriptObject { get; set; }

        /// <summary>
        /// When false, passes skip objects flagged IsSystemObject. Schemas are also skipped by ID
        /// and roles by fixed-role status or the dbo-owned public role, while user-defined data and
        /// table types never consult this flag.
        /// </summary>
        public bool ShouldScriptSystemObjects { get; set; }
        public bool ShouldScriptTables { get; set; }

        private bool _shouldScriptTablesAtSingleStep;
        /// <summary>
        /// Turning this on also forces ShouldScriptTables on, since the single-step scripter is
        /// only chosen when both are true; turning it off leaves ShouldScriptTables as it was.
        /// </summary>
        public bool ShouldScriptTablesAtSingleStep
        {
            get { return _shouldScriptTablesAtSingleStep; }
            set
            {
                _shouldScriptTablesAtSingleStep = value;
                if (_shouldScriptTablesAtSingleStep)
                {
                    ShouldScriptTables = true;
                }
            }
        }

        public bool _shouldScriptViewsAtSingleStep;
        /// <summary>
        /// Mirrors the table switch: turning it on forces ShouldScriptViews on, because
        /// ScriptAllSQLObjects runs the view preload only when both flags are true.
        /// </summary>
        public bool ShouldScriptViewsAtSingleStep
        {
            get { return _shouldScriptViewsAtSingleStep; }
            set
            {
                _shouldScriptViewsAtSingleStep = value;
                if(_shouldScriptViewsAtSingleStep)
                {
                    ShouldScriptViews = true;
                }
            }
        }

        public bool ShouldScriptStoredProcedures { get; set; }
        public bool ShouldScriptUserDefinedDataTypes { get; set; }
        public bool ShouldScriptUserDefinedTableTypes { get; set; }
        public bool ShouldScriptViews { get; set; }
        public bool ShouldScriptTriggers { get; set; }
        public bool ShouldScriptUserDefinedFunctions { get; set; }
        public bool ShouldScriptUsers { get; set; }
        public bool ShouldScriptDatabaseRoles { get; set; }
        public bool ShouldScriptDDLTriggers { get; set; }
        public bool ShouldScriptSchemas { get; set; }

        /// <summary>
        /// Schema names whose objects are skipped. Most passes lower-case both sides, so "Audit"
        /// and "audit" match; ScriptTriggers compares the raw string against the parent table's
        /// schema, so there the case must match exactly.
        /// </summary>
        public List<string> IgnoredSchemas { get; set; }
        /// <summary>
        /// When set and its Cancel flag is true, each pass sets CancelEvent and returns, both
        /// before starting and before each object it would script.
        /// </summary>
        public DoWorkEventArgs WorkEventArgs;
        /// <summary>
        /// Set once for every cancellation a pass observes; as an AutoResetEvent each Set releases
        /// one waiter and then resets.
        /// </summary>
        public AutoResetEvent CancelEvent = new AutoResetEvent(false);

        /// <summary>
        /// Copied onto the shared scripter at the start of BatchScriptTables and ScriptTables, so
        /// changing it between runs takes effect on the next table pass.
        /// </summary>
        public Func<List<Column>, List<Column>> ReorderTableColumns { get; set; }

        /// <summary>
        /// Called once with the object type after a pass has gone through all its objects. A pass
        /// that is switched off or cancelled returns before this, and the two batch preloads never
        /// call it.
        /// </summary>
        public Action<SQLObject.SQLObjectType> ObjectsTypeScriptedCallback { get; set; }

        private SQLObjectScripter _scripter;
        /// <summary>
        /// Built once, on first use, from the table and trigger switches as they are at that
        /// moment. Example: single-step and tables both on adds TableAtSingleStep; tables off but
        /// triggers on gives keys and triggers without single-step; both off gives permissions
        /// only. Later switch changes have no effect until _scripter is set back to null, as
        /// ScriptAllSQLObjects does after single-step tables.
        /// </summary>
        private SQLObjectScripter Scripter
        {
            get
            {
                if (_scripter == null)
                {
                    // Reading Explorer connects if needed and throws on a failed connection, so
                    // scripter creation is where a bad connection first surfaces in a run.
                    var explorer = Explorer;
                    if (explorer == null)
                        return null;

                    if (ShouldScriptTablesAtSingleStep && ShouldScriptTables)
                    {
                        _scripter = new SQLObjectScripter(explorer, SQLObjectScripter.ObjectIncludes.Permissions | SQLObjectScripter.ObjectIncludes.TableWithKeys | SQLObjectScripter.ObjectIncludes.TableWithTriggers | SQLObjectScripter.ObjectIncludes.TableAtSingleStep);
                    }
                    else if (ShouldScriptTables || ShouldScriptTriggers)
                    {
                        _scripter = new SQLObjectScripter(explorer, SQLObjectScripter.ObjectIncludes.Permissions | SQLObjectScripter.ObjectIncludes.TableWithKeys | SQLObjectScripter.ObjectIncludes.TableWithTriggers);
                    }
                    else
                    {
                        _scripter = new SQLObjectScripter(explorer, SQLObjectScripter.ObjectIncludes.Permissions);
                    }

                    // Subscribed once per scripter instance; each block the scripter cannot
                    // classify is logged as a warning and scripting goes on.
                    _scripter.UnknownBlock += (sender, e) =>
                    {
                        Info("Warning - Unknown Block: {0}", e.Script);
                    };
                }
                return _scripter;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Each event below is raised by its On* method only when at least one handler is attached.
        /// The Script* hooks call these after scripting succeeds and the object passes the
        /// DateLimit check, so subclasses can override an On* method to intercept every scripted
        /// object of that type.
        /// </summary>
        public event EventHandler<ViewEventArgs> ViewScripted;
        protected virtual void OnViewScripted(ViewEventArgs e)
        {
            if (ViewScripted != null)
                ViewScripted(this, e);
        }

        public event EventHandler<StoredProcedureEventArgs> StoredProcedureScripted;
        protected virtual void OnStoredProcedureScripted(StoredProcedureEventArgs e)
        {
            if (StoredProcedureScripted != null)
                StoredProcedureScripted(this, e);
        }

        public event EventHandler<UserDefinedDataTypeEventArgs> UserDefinedDataTypeScripted;
        protected virtual void OnUserDefinedDataTypeScripted(UserDefinedDataTypeEventArgs e)
        {
            if (UserDefinedDataTypeScripted != null)
                UserDefinedDataTypeScripted(this, e);
        }

        public event EventHandler<UserDefinedTableTypeEventArgs> UserDefinedTableTypeScripted;
        protected virtual void OnUserDefinedTableTypeScripted(UserDefinedTableTypeEventArgs e)
        {
            if (UserDefinedTableTypeScripted != null)
                UserDefinedTableTypeScripted(this, e);
        }

        public event EventHandler<TableEventArgs> TableScripted;
        protected virtual void OnTableScripted(TableEventArgs e)
        {
            if (TableScripted != null)
                TableScripted(this, e);
        }

        public event EventHandler<UserDefinedFunctionEventArgs> UserDefinedFunctionScripted;
        protected virtual void OnUserDefinedFunctionScripted(UserDefinedFunctionEventArgs e)
        {
            if (UserDefinedFunctionScripted != null)
                UserDefinedFunctionScripted(this, e);
        }

        public event EventHandler<TriggerEventArgs> TriggerScripted;
        protected virtual void OnTriggerScripted(TriggerEventArgs e)
        {
            if (TriggerScripted != null)
                TriggerScripted(this, e);
        }

        public event EventHandler<DDLTriggerEventArgs> DDLTriggerScripted;
        protected virtual void OnDDLTriggerScripted(DDLTriggerEventArgs e)
        {
            if (DDLTriggerScripted != null)
                DDLTriggerScripted(this, e);
        }

        public event EventHandler<SchemaEventArgs> SchemaScripted;
        protected virtual void OnSchemaScripted(SchemaEventArgs e)
        {
            if (SchemaScripted != null)
                SchemaScripted(this, e);
        }

        public event EventHandler<DatabaseRoleEventArgs> DatabaseRoleScripted;
        protected virtual void OnDatabaseRoleScripted(DatabaseRoleEventArgs e)
        {
            if (DatabaseRoleScripted != null)
                DatabaseRoleScripted(this, e);
        }

        public event EventHandler<UserEventArgs> UserScripted;
        protected virtual void OnUserScripted(UserEventArgs e)
        {
            if (UserScripted != null)
                UserScripted(this, e);
        }

        /// <summary>
        /// Each args class below pairs the live SMO object with the scripted object built from it,
        /// so handlers can read both the source metadata and the generated scripts.
        /// </summary>
        public class ViewEventArgs : EventArgs
        {
            public View View { get; set; }
            public SCI.View SMOView { get; set; }

            public ViewEventArgs(SCI.View smoView, View view)
            {
                SMOView = smoView;
                View = view;
            }
        }

        public class StoredProcedureEventArgs : EventArgs
        {
            public StoredProcedure StoredProcedure { get; set; }
            public SCI.StoredProcedure SMOStoredProcedure { get; set; }

            public StoredProcedureEventArgs(SCI.StoredProcedure smoStoredProcedure, StoredProcedure storedProcedure)
            {
                SMOStoredProcedure = smoStoredProcedure;
                StoredProcedure = storedProcedure;
            }
        }

        public class UserDefinedDataTypeEventArgs : EventArgs
        {
            public UserDefinedDataType UserDefinedDataType { get; set; }
            public SCI.UserDefinedDataType SMOUserDefinedDataType { get; set; }

            public UserDefinedDataTypeEventArgs(SCI.UserDefinedDataType smoUserDefinedDataType, UserDefinedDataType userDefinedDataType)
            {
                SMOUserDefinedDataType = smoUserDefinedDataType;
                UserDefinedDataType = userDefinedDataType;
            }
        }

        public class UserDefinedTableTypeEventArgs : EventArgs
        {
            public UserDefinedTableType UserDefinedTableType { get; set; }
            public SCI.UserDefinedTableType SMOUserDefinedTableType { get; set; }

            public UserDefinedTableTypeEventArgs(SCI.UserDefinedTableType smoUserDefinedTableType, UserDefinedTableType userDefinedTableType)
            {
                SMOUserDefinedTableType = smoUserDefinedTableType;
                UserDefinedTableType = userDefinedTableType;
            }
        }

        public class TableEventArgs : EventArgs
        {
            public Dalraren.SQLServer.SQLObjects.Table Table { get; set; }
            public SCI.Table SMOTable { get; set; }

            public TableEventArgs(SCI.Table smoTable, Dalraren.SQLServer.SQLObjects.Table table)
            {
                SMOTable = smoTable;
                Table = table;
            }
        }

        public class UserDefinedFunctionEventArgs : EventArgs
        {
            public UserDefinedFunction UserDefinedFunction { get; set; }
            public SCI.UserDefinedFunction SMOUserDefinedFunction { get; set; }

            public UserDefinedFunctionEventArgs(SCI.UserDefinedFunction smoUserDefinedFunction, UserDefinedFunction userDefinedFunction)
            {
                SMOUserDefinedFunction = smoUserDefinedFunction;
                UserDefinedFunction = userDefinedFunction;
            }
        }
        
        public class TriggerEventArgs : EventArgs
        {
            public Trigger Trigger { get; set; }
            public SCI.Trigger SMOTrigger { get; set; }

            public TriggerEventArgs(SCI.Trigger smoTrigger, Trigger trigger)
            {
                SMOTrigger = smoTrigger;
                Trigger = trigger;
            }
        }

        public class DDLTriggerEventArgs : EventArgs
        {
            public DDLTrigger DDLTrigger { get; set; }
            public SCI.DatabaseDdlTrigger SMODDLTrigger { get; set; }

            public DDLTriggerEventArgs(SCI.DatabaseDdlTrigger smoDDLTrigger, DDLTrigger ddlTrigger)
            {
                SMODDLTrigger = smoDDLTrigger;
                DDLTrigger = ddlTrigger;
            }
        }

        public class SchemaEventArgs : EventArgs
        {
            public Schema Schema { get; set; }
            public SCI.Schema SMOSchema { get; set; }

            public SchemaEventArgs(SCI.Schema smoSchema, Schema schema)
            {
                SMOSchema = smoSchema;
                Schema = schema;
            }
        }

        public class DatabaseRoleEventArgs : EventArgs
        {
            public DatabaseRole DatabaseRole { get; set; }
            public SCI.DatabaseRole SMODatabaseRole { get; set; }

            public DatabaseRoleEventArgs(SCI.DatabaseRole smoDatabaseRole, DatabaseRole databaseRole)
            {
                SMODatabaseRole = smoDatabaseRole;
                DatabaseRole = databaseRole;
            }
        }
        
        public class UserEventArgs : EventArgs
        {
            public User User { get; set; }
            public SCI.User SMOUser { get; set; }

            public UserEventArgs(SCI.User smoUser, User user)
            {
                SMOUser = smoUser;
                User = user;
            }
        }

        /// <summary>
        /// Carries only a success flag; this class creates it as false and does not change it.
        /// </summary>
        public class DatabaseScriptResult
        {
            public bool Success { get; set; }

            public DatabaseScriptResult(bool success)
            {
                this.Success = success;
            }
        }

        #endregion

        /// <summary>
        /// Sets defaults so that a plain instance scripts every object type except system objects,
        /// with both single-step batch modes off.
        /// </summary>
        public DatabaseScripter(SQLServerDatabase database)
        {
            // The console scripters pass null and resolve the database themselves.
            Credentials = database?.Credentials;
            Database = database;
            IgnoredSchemas = new List<string>();

            ShouldScriptSystemObjects = false;
            ShouldScriptTables = true;
            // Assigning false here does not undo the true given to ShouldScriptTables just above,
            // because the setter only ever switches tables on.
            ShouldScriptTablesAtSingleStep = false;
            ShouldScriptViewsAtSingleStep = false;
            ShouldScriptStoredProcedures = true;
            ShouldScriptUserDefinedDataTypes = true;
            ShouldScriptUserDefinedTableTypes = true;
            ShouldScriptViews = true;
            ShouldScriptTriggers = true;
            ShouldScriptUserDefinedFunctions = true;
            ShouldScriptUsers = true;
            ShouldScriptDatabaseRoles = true;
            ShouldScriptDDLTriggers = true;
            ShouldScriptSchemas = true;

            Result = new DatabaseScriptResult(false);

            // Holds pairs of scripted object and SMO object from the batch preloads. ScriptTables
            // and ScriptViews look up their cached scripts here. ScriptAllSQLObjects empties it
            // first, so a second run does not add duplicates.
            PreloadedCachedScripts = new List<Tuple<SQLObject, SqlSmoObject>>();
        }

        /// <summary>
        /// Null until the first Connect, which records the explorer's answer here; the Explorer
        /// getter compares against it on every later read.
        /// </summary>
        private SQLServerDatabaseExplorer.ConnectResult? _connectionStatus;
        /// <summary>
        /// Connects on the first read only. A failed status is cached and returned as is on later
        /// reads; only an explicit Connect call tries again.
        /// </summary>
        public SQLServerDatabaseExplorer.ConnectResult? ConnectionStatus
        {
            get
            {
                if (!_connectionStatus.HasValue)
                    _connectionStatus = Connect();
                return _connectionStatus;
            }
        }

        /// <summary>
        /// Each call builds a new explorer and overwrites the stored status. A scripter already
        /// created keeps the explorer it was built with, because _scripter is not reset here.
        /// </summary>
        public SQLServerDatabaseExplorer.ConnectResult Connect()
        {
            Info("Connecting to SQL Server: " + Credentials.Server.ServerAddress);
            _explorer = new SQLServerDatabaseExplorer(Database);
            _connectionStatus = _explorer.Connect();
            return _connectionStatus.Value;
        }

        /// <summary>
        /// Tables and triggers run before _scripter is dropped, since the single-step scripter also
        /// carries table keys and triggers; the remaining object types then use a rebuilt scripter.
        /// </summary>
        public virtual void ScriptAllSQLObjects()
        {
            Info("========== Reading All SQL Objects... ==========");
            // Emptied before any preload so that a cache lookup in ScriptTables or ScriptViews
            // finds at most one entry per name and schema.
            PreloadedCachedScripts.Clear();

            // The preload uses the scripter built with TableAtSingleStep; DisableSingleStepLoad is
            // then called on that same instance before ScriptTables goes through the tables one by
            // one.
            if (ShouldScriptTablesAtSingleStep)
            {
                BatchScriptTables();
                Scripter.DisableSingleStepLoad();
            }

            ScriptTables();
            ScriptTriggers();

            // Drops the scripter and switches off single-step, tables and triggers, so the next
            // Scripter read builds one with permissions only. These switches stay off afterwards:
            // a second ScriptAllSQLObjects call on the same instance skips tables and triggers
            // unless the caller turns them back on.
            if (ShouldScriptTablesAtSingleStep && ShouldScriptTables)
            {
                _scripter = null;
                ShouldScriptTablesAtSingleStep = false;
                ShouldScriptTables = false;
                ShouldScriptTriggers = false;
            }

            // The view preload runs only when both view flags are still on; unlike the table
            // branch, nothing is reset afterwards.
            if (ShouldScriptViewsAtSingleStep && ShouldScriptViews)
            {
                BatchScriptViews();
            }

            ScriptViews();
            ScriptStoredProcedures();
            ScriptUserDefinedDataTypes();
            ScriptUserDefinedTableTypes();
            ScriptUserDefinedFunctions();
            ScriptUsers();
            ScriptDatabaseRoles();
            ScriptDDLTriggers();
            ScriptSchemas();

            Info("========== Reading All SQL Objects DONE! ==========");
        }

        /// <summary>
        /// Collects the tables that ScriptTables would also script, using the same system, schema,
        /// predicate and DateLimit filters, and scripts them in one batch so the results are cached
        /// for the per-table pass. It returns without caching anything when cancelled or when
        /// tables are switched off.
        /// </summary>
        public virtual void BatchScriptTables()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptTables)
                return;


            var localScripter = Scripter;

            Info("========== Preloading Tables... (may take some minutes!) ==========");

            localScripter.ReorderTableColumns = ReorderTableColumns;

            var tablesToBeScripted = new List<Microsoft.SqlServer.Management.Smo.Table>();

            foreach (Microsoft.SqlServer.Management.Smo.Table obj in Explorer.GetTables())
            {
                if (!ShouldScriptSystemObjects && obj.IsSystemObject) continue;
                // Lower-cases every ignored name and the table's schema, so the match ignores
                // case; the list is projected anew for each table.
                if (IgnoredSchemas.Select(x => x.ToLower()).Contains(obj.Schema.ToLower())) continue;
                if (ShouldScriptObject != null && !ShouldScriptObject(obj)) continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }
                
                // Tables whose last modification is at or after DateLimit are left out of the
                // batch, matching the same check in ScriptTables.
                if (obj.DateLastModified >= DateLimit) continue;

                tablesToBeScripted.Add(obj);
            }
                        
            // Any failure in the batch, including a lookup that finds no table, is swallowed; the
            // cache then holds nothing from this batch and ScriptTables scripts every table
            // without cached scripts.
            try
            {
                var objList = new List<SqlSmoObject>();
                objList.AddRange(tablesToBeScripted);

                ScriptBatch(localScripter, objList);
            }
            catch (Exception ex)
            {
                /* Nothing */
            }
        }

        /// <summary>
        /// Does the same for views through ScriptBatch2, but with no DateLimit filter. A cancelled
        /// run returns before the batch, so nothing from it is cached.
        /// </summary>
        public virtual void BatchScriptViews()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptViews)
                return;

            var localScripter = Scripter;
            
            var viewsToScript = new List<SCI.View>();

            foreach (SCI.View obj in Explorer.GetViews())
            {
                if (ShouldScriptSystemObjects == false && obj.IsSystemObject == true) continue;
                if (IgnoredSchemas.Select(x => x.ToLower()).Contains(obj.Schema.ToLower())) continue;

                if (ShouldScriptObject != null && ShouldScriptObject.Invoke(obj) == false)
                    continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }
                viewsToScript.Add(obj);
            }

            // As with tables, a failed view batch is swallowed, leaving ScriptViews to script each
            // view without cached scripts.
            try
            {
                var objList = new List<SqlSmoObject>();
                objList.AddRange(viewsToScript);

                ScriptBatch2(localScripter, objList);
            }
            catch (Exception ex)
            {
                /* Nothing */
            }
        }

        /// <summary>
        /// Scripts each table that passes the filters, handing in its cached create scripts when
        /// the table preload produced them. One failing table is logged and skipped; cancellation
        /// stops the pass without calling ObjectsTypeScriptedCallback.
        /// </summary>
        public virtual void ScriptTables()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptTables)
                return;

            Info("========== Reading Tables... (may take some minutes!) ==========");

            var localScripter = Scripter;
            // Set again here because ScriptTables can run without BatchScriptTables, and after
            // ScriptAllSQLObjects drops the scripter a new instance has no reorder function.
            localScripter.ReorderTableColumns = ReorderTableColumns;

            foreach (Microsoft.SqlServer.Management.Smo.Table smoTable in Explorer.GetTables())
            {
                if (!ShouldScriptSystemObjects && smoTable.IsSystemObject) continue;
                if (IgnoredSchemas.Select(x => x.ToLower()).Contains(smoTable.Schema.ToLower())) continue;

                if(ShouldScriptObject != null && ShouldScriptObject(smoTable) == false)
                    continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                // Checked before scripting so such a table is neither scripted nor reported;
                // ScriptTable repeats the check for callers that reach it directly.
                if (smoTable.DateLastModified >= DateLimit) continue;

                // Reuses the scripts cached by BatchScriptTables for a table with the same name
                // and schema, compared case-sensitively. The cache holds one match at most, since
                // each run empties it before preloading.
                var obj = PreloadedCachedScripts.SingleOrDefault(x => 
                x.Item2 is Microsoft.SqlServer.Management.Smo.Table && ((Microsoft.SqlServer.Management.Smo.Table)x.Item2).Name == smoTable.Name && 
                ((Microsoft.SqlServer.Management.Smo.Table)x.Item2).Schema == smoTable.Schema);

                // Stays null when the preload did not cover this table. Otherwise every create
                // block is flattened in block order into one list, so a table with blocks
                // [[a],[b,c]] passes [a,b,c].
                List<SQLScript> createScripts = null;
                if (obj != null)
                    createScripts = obj.Item1.CombinedCreateBlocks.SelectMany(x => x).Select(x => x.Script).ToList();

                // Catching per table lets the pass go on after one table fails; the message names
                // the table but not its schema.
                try
                {
                    ScriptTable(localScripter, smoTable, createScripts);
                }
                catch (Exception e)
                {
                    Info("ERROR on {0}: {1}", smoTable.Name, e.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.Table);
        }

        /// <summary>
        /// Prefix for the per-object log lines; subclasses can override it to describe their own
        /// kind of run.
        /// </summary>
        protected virtual string ScriptingMessage()
        {
            return "Generating Script from Database for";
        }

        /// <summary>
        /// Scripts the table first and only then checks DateLimit, so a late-modified table still
        /// costs a scripting call but returns null and raises no TableScripted event.
        /// </summary>
        protected virtual Table ScriptTable(SQLObjectScripter scripter, SCI.Table obj, List<SQLScript> createScripts)
        {
            // The wrapper built here serves only to produce the full name for the log line.
            Info(ScriptingMessage() + " Table {0}...", new Table(obj).FullName);

            var table = (Table)scripter.Script(obj, createScripts);

            if (obj.DateLastModified >= DateLimit) return null;

            OnTableScripted(new TableEventArgs(obj, table));
            

            return table;
        }

        /// <summary>
        /// Compared with each object's DateLastModified; objects at or after it are skipped by the
        /// passes or return null from the hooks before their event.
        /// </summary>
        readonly DateTime DateLimit = new DateTime(2027, 3, 1);

        /// <summary>
        /// Written only by ScriptBatch and ScriptBatch2 and read only by ScriptTables and
        /// ScriptViews, which find entries by SMO type, name and schema.
        /// </summary>
        List<Tuple<SQLObject, SqlSmoObject>> PreloadedCachedScripts;

        /// <summary>
        /// Runs the scripter's batch, merges the extra create scripts it produced into its tables,
        /// and then caches every result. It returns the same list that was cached.
        /// </summary>
        protected virtual IEnumerable<Tuple<SQLObject, SqlSmoObject>> ScriptBatch(SQLObjectScripter scripter, List<SqlSmoObject> objects)
        {
            // Logs the count of objects handed in, which is the filtered table list from
            // BatchScriptTables.
            Info(ScriptingMessage() + " {0} Tables...", objects.Count);

            var createScripts = new List<SQLScript>();
            // The scripter returns one scripted and SMO pair per object and puts the loose scripts
            // it could not attach into createScripts; the loop below tries to fold each of those
            // into its table.
            var result = scripter.ScriptBatch(objects, createScripts).ToList();

            foreach (var createScript in createScripts)
            {
                // A matching ADD DEFAULT script is merged into the table's CREATE TABLE text
                // instead of being kept as a separate step.
                var regexAddDefault = SQLScript.regex_ADD_DEFAULT.Match(createScript.Script.Trim());
                Match regex = null;

                if (regexAddDefault.Success)
                {
                    var name = regexAddDefault.Groups["Name"].Value;
                    var schema = regexAddDefault.Groups["Schema"].Value;
                    var column = regexAddDefault.Groups["Column"].Value;
                    // Matches the table by object name and schema, ignoring case. Single throws
                    // when the ADD DEFAULT names a table absent from the batch result, and the
                    // caller swallows that exception, so nothing of the batch is cached and each
                    // table is scripted on its own.
                    var objData = result.Single(x => x.Item1 is Table && x.Item1.ObjectName.ToLower() ==  name.ToLower() && x.Item1.Schema.ToLower() == schema.ToLower());

                    // Finds the one non-empty block whose scripts all have Classification 100. An
                    // empty block is excluded by the count check, since All is true for an empty
                    // list.
                    var blockIndex = objData.Item1.CombinedCreateBlocks.FindIndex(x => x.All(y=> y.Classification == 100) && x.Count > 0);

                    // Single throws if no block or more than one block fits, so blockIndex and
                    // block2 always point at the same block when execution gets past this line.
                    var block2 = objData.Item1.CombinedCreateBlocks.Single(x => x.All(y => y.Classification == 100) && x.Count > 0);

                    // The block must hold exactly one script; Single throws otherwise, abandoning
                    // the batch as described above.
                    var script = block2.Single().Script.Script;
                    var list = SQLScript.SplitByLinebreaks(script).ToList();

                    // Finds the CREATE TABLE line; the column lines are the tab-indented lines
                    // that follow it.
                    var createTableIndex = list.FindIndex(x => SQLScript.regex_CREATE_TABLE2.IsMatch(x.Trim()));
                    // Example: for the lines "CREATE TABLE [dbo].[T](", "\t[Id] [int] NOT NULL,",
                    // "\t[Name] [nvarchar](50) NULL", ") ON [PRIMARY]", createTableIndex is 0 and
                    // the first column line is at 1.
                    var columnHeaderIndex = list.FindIndex(createTableIndex, x => x.StartsWith("\t"));
                    var columnHeaderIndex2 = columnHeaderIndex;
                    while (list.Count > columnHeaderIndex2 + 1 && list[columnHeaderIndex2+1].StartsWith("\t"))
                    {
                        columnHeaderIndex2++;
                    }

                    if(columnHeaderIndex == -1 || columnHeaderIndex2 == -1)
                        throw new Exception("Table without columns?");

                    // Takes the column lines inclusive of both ends: 1 + 2 - 1 = 2 lines in the
                    // example.
                    var columnHeader = list.GetRange(columnHeaderIndex, 1 + columnHeaderIndex2-columnHeaderIndex);

                    // Finds the first column line that contains the bracketed column name from the
                    // ADD DEFAULT, for example "[Name]".
                    var indexColumnHeader = columnHeader.FindIndex(row => row.Contains("[" + column + "]"));
                    
                    var oldColumnLine = list[columnHeaderIndex + indexColumnHeader];
                    var newColumnLine = oldColumnLine;
                    // Drops one trailing comma so the constraint goes after the column definition
                    // rather than after its separator.
                    if (newColumnLine.EndsWith(",")) newColumnLine = newColumnLine.Substring(0, newColumnLine.Length - 1);
                    // The rebuilt line always ends with a comma. In the example "\t[Name]
                    // [nvarchar](50) NULL" becomes that text plus a space, the trimmed Constraint
                    // group and a comma.
                    newColumnLine = newColumnLine + " " + regexAddDefault.Groups["Constraint"].Value.Trim() + ",";

                    // String.Replace changes every occurrence of the old line's exact text in the
                    // block's script, not only the line found above.
                    var newScript = objData.Item1.CombinedCreateBlocks[blockIndex].Single().Script.Script.Replace(oldColumnLine, newColumnLine);

                    // Writes the merged script back into the result entry itself, so the cached
                    // pair later carries the default inside its CREATE TABLE.
                    objData.Item1.CombinedCreateBlocks[blockIndex][0].Script = new SQLScript(newScript);
                }
                else if (!SQLScript.regex_createIndex.Match(createScript.Script.Trim()).Success &&
                !createScript.Script.StartsWith("SET ANSI_PADDING ON") &&
                !createScript.Script.StartsWith("ALTER TABLE") &&
                !createScript.Script.Contains(" FOREIGN KEY") &&
                !createScript.Script.Contains(" CHECK CONSTRAINT"))
                {
                    // Scripts for indexes, ANSI_PADDING, ALTER TABLE, foreign keys and check
                    // constraints do not enter this branch, so this loop does nothing with them.
                    regex = null;
                    // Only extended-property scripts are attached to a table; anything else
                    // reaching this branch is dropped.
                    regex = SQLScript.regex_EXTENDED_PROPERTY.Match(createScript.Script.Trim());
                    if(regex.Success)
                    {
                        // Takes the name from the first level, 0 then 1 then 2, whose type is
                        // TABLE, and uses the text "null" when none is; that text finds no table
                        // unless one is so named, and Single then throws.
                        var name = regex.Groups["Level0Type"].Value == "TABLE" ? regex.Groups["Level0Name"].Value : regex.Groups["Level1Type"].Value == "TABLE" ? regex.Groups["Level1Name"].Value : regex.Groups["Level2Type"].Value == "TABLE" ? regex.Groups["Level2Name"].Value : "null";
                        // Picks the schema the same way from the first level whose type is SCHEMA.
                        var schema = regex.Groups["Level0Type"].Value == "SCHEMA" ? regex.Groups["Level0Name"].Value : regex.Groups["Level1Type"].Value == "SCHEMA" ? regex.Groups["Level1Name"].Value : regex.Groups["Level2Type"].Value == "SCHEMA" ? regex.Groups["Level2Name"].Value : "null";
                        // Matches the table ignoring case; a missing table throws here and ends
                        // the batch just as for ADD DEFAULT.
                        var objData = result.Single(x => x.Item1 is Table && x.Item1.ObjectName.ToLower() == name.ToLower() && x.Item1.Schema.ToLower() == schema.ToLower());
                        
                        // Appends the extended property as a block of its own, with classification
                        // 13, after the table's existing blocks.
                        objData.Item1.CombinedCreateBlocks.Add(new List<SQLScript.ClassifiedScript> { new SQLScript.ClassifiedScript(createScript, 13) } );
                    }
                    else
                    {
                        // Breaks into an attached debugger for an unrecognised script, and again
                        // if it mentions DEFAULT; without a debugger the script is simply skipped.
                        if (Debugger.IsAttached)
                            Debugger.Break();

                        if (createScript.Script.Contains("DEFAULT") && Debugger.IsAttached)
                        {
                            Debugger.Break();
                        }
                    }
                    
                }
            }

            // Caching happens only after every loose script has been handled, so a throw anywhere
            // above leaves the cache without any of this batch.
            foreach (var el in result)
                PreloadedCachedScripts.Add(el);
            return result;
        }

        /// <summary>
        /// The view counterpart of ScriptBatch: it caches every result the scripter returns
        /// unchanged and does nothing with the loose scripts collected in createScripts.
        /// </summary>
        protected virtual IEnumerable<Tuple<SQLObject, SqlSmoObject>> ScriptBatch2(SQLObjectScripter scripter, List<SqlSmoObject> objects)
        {
            Info(ScriptingMessage() + " {0} Views...", objects.Count);

            var createScripts = new List<SQLScript>();
            var result = scripter.ScriptBatch2(objects, createScripts).ToList();
            foreach (var el in result)
                PreloadedCachedScripts.Add(el);
            
            return result;
        }

        /// <summary>
        /// Follows the common pass shape: cancellation check, switch check, then per object the
        /// system, schema and predicate filters, a cancellation check, and scripting with errors
        /// logged per procedure.
        /// </summary>
        public virtual void ScriptStoredProcedures()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptStoredProcedures)
                return;

            Info("========== Reading Stored Procedures... ==========");
            var localScripter = Scripter;
            foreach (var obj in Explorer.GetStoredProcedures())
            {
                // A procedure flagged as system is skipped unless system objects are requested.
                if (!ShouldScriptSystemObjects && obj.IsSystemObject) continue;
                if (IgnoredSchemas.Select(x => x.ToLower()).Contains(obj.Schema.ToLower())) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptStoredProcedure(localScripter, obj);
                }
                catch (Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.StoredProcedure);
        }

        /// <summary>
        /// Like the other hooks, it scripts before checking DateLimit and returns null without an
        /// event for late-modified procedures.
        /// </summary>
        protected virtual StoredProcedure ScriptStoredProcedure(SQLObjectScripter scripter, SCI.StoredProcedure obj)
        {
            Info(ScriptingMessage() + " Stored Procedure {0}...", new StoredProcedure(obj).FullName);

            var storedProcedure = (StoredProcedure)scripter.Script(obj);
            if (obj.DateLastModified >= DateLimit) return null;
            OnStoredProcedureScripted(new StoredProcedureEventArgs(obj, storedProcedure));
            return storedProcedure;
        }                
        
        /// <summary>
        /// Unlike most passes it has no system-object filter, so every data type passes that step
        /// whatever ShouldScriptSystemObjects says.
        /// </summary>
        public virtual void ScriptUserDefinedDataTypes()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptUserDefinedDataTypes)
                return;

            Info("========== Reading User Defined Data Types... ==========");
            
            var localScripter = Scripter;

            foreach (SCI.UserDefinedDataType obj in Explorer.GetUserDefinedDataTypes())
            {
                if (IgnoredSchemas.Select(x=>x.ToLower()).Contains(obj.Schema.ToLower())) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptUserDefinedDataType(localScripter, obj);
                }
                catch (Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.UserDefinedDataType);
        }

        /// <summary>
        /// Has no DateLimit check, so every data type it scripts raises UserDefinedDataTypeScripted
        /// and is returned.
        /// </summary>
        protected virtual UserDefinedDataType ScriptUserDefinedDataType(SQLObjectScripter scripter, SCI.UserDefinedDataType obj)
        {
            Info(ScriptingMessage() + " User Defined Data Type {0}...", new UserDefinedDataType(obj).FullName);

            var storedProcedure = (UserDefinedDataType)scripter.Script(obj);
            OnUserDefinedDataTypeScripted(new UserDefinedDataTypeEventArgs(obj, storedProcedure));
            return storedProcedure;
        }

        /// <summary>
        /// Like the data-type pass, this one skips no system objects and applies only the schema
        /// and predicate filters.
        /// </summary>
        public virtual void ScriptUserDefinedTableTypes()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptUserDefinedTableTypes)
                return;

            Info("========== Reading User Defined Table Types... ==========");

            var localScripter = Scripter;

            foreach (SCI.UserDefinedTableType obj in Explorer.GetUserDefinedTableTypes())
            {
                if (IgnoredSchemas.Select(x => x.ToLower()).Contains(obj.Schema.ToLower())) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptUserDefinedTableType(localScripter, obj);
                }
                catch (Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.UserDefinedTableType);
        }

        /// <summary>
        /// Also has no DateLimit check, so every scripted table type is reported.
        /// </summary>
        protected virtual UserDefinedTableType ScriptUserDefinedTableType(SQLObjectScripter scripter, SCI.UserDefinedTableType obj)
        {
            Info(ScriptingMessage() + " User Defined Table Type {0}...", new UserDefinedTableType(obj).FullName);

            var storedProcedure = (UserDefinedTableType)scripter.Script(obj);
            OnUserDefinedTableTypeScripted(new UserDefinedTableTypeEventArgs(obj, storedProcedure));
            return storedProcedure;
        }

        /// <summary>
        /// The view pass; it differs from ScriptTables only in having no DateLimit filter in the
        /// loop and no column reordering.
        /// </summary>
        public virtual void ScriptViews()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptViews)
                return;

            Info("========== Reading Views... ==========");
            
            var localScripter = Scripter;

            foreach (SCI.View smoView in Explorer.GetViews())
            {
                if (!ShouldScriptSystemObjects && smoView.IsSystemObject) continue;
                if (IgnoredSchemas.Select(x => x.ToLower()).Contains(smoView.Schema.ToLower())) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(smoView) == false)
                    continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                // Looks up the view cached by BatchScriptViews by exact name and schema; at most
                // one entry matches because each run empties the cache first.
                var obj = PreloadedCachedScripts.SingleOrDefault(x =>
                x.Item2 is Microsoft.SqlServer.Management.Smo.View && ((Microsoft.SqlServer.Management.Smo.View)x.Item2).Name == smoView.Name &&
                ((Microsoft.SqlServer.Management.Smo.View)x.Item2).Schema == smoView.Schema);

                // Null when the preload did not cover the view; otherwise all cached create blocks
                // are flattened in order, as for tables.
                List<SQLScript> createScripts = null;
                if (obj != null)
                    createScripts = obj.Item1.CombinedCreateBlocks.SelectMany(x => x).Select(x => x.Script).ToList();

                try
                {
                    ScriptView(localScripter, smoView, createScripts);
                }
                catch (Exception x)
                {
                    Info("ERROR on {0}: {1}", smoView.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.View);
        }

        /// <summary>
        /// Scripts the view, then returns null without ViewScripted when it was modified at or
        /// after DateLimit.
        /// </summary>
        protected virtual View ScriptView(SQLObjectScripter scripter, SCI.View obj, List<SQLScript>createScripts)
        {
            Info(ScriptingMessage() + " View {0}...", new View(obj).FullName);

            var view = (View)scripter.Script(obj, createScripts);
            if (obj.DateLastModified >= DateLimit) return null;
            OnViewScripted(new ViewEventArgs(obj, view));
            return view;
        }

        /// <summary>
        /// Scripts every function that passes the system, schema and predicate filters, logging and
        /// skipping any that fail.
        /// </summary>
        public virtual void ScriptUserDefinedFunctions()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptUserDefinedFunctions)
                return;

            Info("========== Reading Functions... ==========");
            
            var localScripter = Scripter;

            foreach (SCI.UserDefinedFunction obj in Explorer.GetUserDefinedFunctions())
            {
                if (!ShouldScriptSystemObjects && obj.IsSystemObject) continue;
                if (IgnoredSchemas.Select(x => x.ToLower()).Contains(obj.Schema.ToLower())) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if(WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptUserDefinedFunction(localScripter, obj);
                }
                catch(Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.UserDefinedFunction);
        }

        /// <summary>
        /// The wrapper built only for the log line uses the full type name, which is the same type
        /// as the UserDefinedFunction alias.
        /// </summary>
        protected virtual UserDefinedFunction ScriptUserDefinedFunction(SQLObjectScripter scripter, SCI.UserDefinedFunction obj)
        {
            Info(ScriptingMessage() + " Function {0}...", new Dalraren.SQLServer.SQLObjects.UserDefinedFunction(obj).FullName);

            var userDefinedFunction = (UserDefinedFunction)scripter.Script(obj);
            if (obj.DateLastModified >= DateLimit) return null;
            OnUserDefinedFunctionScripted(new UserDefinedFunctionEventArgs(obj, userDefinedFunction));
            return userDefinedFunction;
        }

        /// <summary>
        /// Runs right after ScriptTables in ScriptAllSQLObjects, while the scripter still includes
        /// table triggers.
        /// </summary>
        public virtual void ScriptTriggers()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptTriggers)
                return;

            Info("========== Reading Triggers... ==========");

            var localScripter = Scripter;

            foreach (SCI.Trigger obj in Explorer.GetTableTriggers())
            {
                if (!ShouldScriptSystemObjects && obj.IsSystemObject) continue;

                // Takes the schema from the parent object cast to an SMO table, and compares it
                // with IgnoredSchemas without lower-casing.
                if (IgnoredSchemas.Contains(((Microsoft.SqlServer.Management.Smo.Table)obj.Parent).Schema)) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if(WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptTrigger(localScripter, obj);
                }
                catch(Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.Trigger);
        }

        /// <summary>
        /// Scripts the trigger and reports it unless it was modified at or after DateLimit, in
        /// which case it returns null.
        /// </summary>
        protected virtual Trigger ScriptTrigger(SQLObjectScripter scripter, SCI.Trigger obj)
        {
            Info(ScriptingMessage() + " Trigger {0}...", new Trigger(obj).FullName);

            var trigger = (Trigger)scripter.Script(obj);
            if (obj.DateLastModified >= DateLimit) return null;
            OnTriggerScripted(new TriggerEventArgs(obj, trigger));
            return trigger;
        }

        /// <summary>
        /// DDL triggers belong to the database rather than a schema, so this pass applies only the
        /// system and predicate filters.
        /// </summary>
        public virtual void ScriptDDLTriggers()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptDDLTriggers)
                return;

            Info("========== Reading DDL Triggers... ==========");
            
            var localScripter = Scripter;

            foreach (DatabaseDdlTrigger obj in Explorer.GetDDLTriggers())
            {
                if (!ShouldScriptSystemObjects && obj.IsSystemObject) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if(WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptDDLTrigger(localScripter, obj);
                }
                catch(Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.DDLTrigger);
        }
        
        /// <summary>
        /// Returns null without DDLTriggerScripted when the trigger was modified at or after
        /// DateLimit.
        /// </summary>
        protected virtual DDLTrigger ScriptDDLTrigger(SQLObjectScripter scripter, SCI.DatabaseDdlTrigger obj)
        {
            Info(ScriptingMessage() + " DDL Trigger {0}...", new DDLTrigger(obj).FullName);

            var trigger = (DDLTrigger)scripter.Script(obj);
            if (obj.DateLastModified >= DateLimit) return null;
            OnDDLTriggerScripted(new DDLTriggerEventArgs(obj, trigger));
            return trigger;
        }

        /// <summary>
        /// Scripts database schemas; there is no IgnoredSchemas filter, so an ignored schema is
        /// still scripted here.
        /// </summary>
        public virtual void ScriptSchemas()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptSchemas)
                return;

            Info("========== Reading Schemas... ==========");
            
            var localScripter = Scripter;

            foreach (SCI.Schema obj in Explorer.GetSchemas())
            {
                // Without system objects only schemas with ID 5 through 16383 that are not flagged
                // system pass; IDs 1 to 4 and 16384 upwards are skipped.
                if (!ShouldScriptSystemObjects && (obj.IsSystemObject || obj.ID <= 4 || obj.ID >= 16384)) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if(WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptSchema(localScripter, obj);
                }
                catch(Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.Schema);
        }

        /// <summary>
        /// Has no DateLimit check, so every scripted schema raises SchemaScripted.
        /// </summary>
        protected virtual Dalraren.SQLServer.SQLObjects.Schema ScriptSchema(SQLObjectScripter scripter, SCI.Schema obj)
        {
            Info(ScriptingMessage() + " Schema {0}...", new Dalraren.SQLServer.SQLObjects.Schema(obj).FullName);

            var schema = (Dalraren.SQLServer.SQLObjects.Schema)scripter.Script(obj);
            OnSchemaScripted(new SchemaEventArgs(obj, schema));
            return schema;
        }

        /// <summary>
        /// The only pass with neither IgnoredSchemas nor the ShouldScriptObject predicate; which
        /// roles are included depends only on ShouldScriptSystemObjects.
        /// </summary>
        public virtual void ScriptDatabaseRoles()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptDatabaseRoles)
                return;

            Info("========== Reading Roles... ==========");
            
            var localScripter = Scripter;

            foreach (SCI.DatabaseRole obj in Explorer.GetDatabaseRoles())
            {
                // Fixed roles are skipped unless system objects are requested.
                if(!ShouldScriptSystemObjects && obj.IsFixedRole)            
                        continue;

                // Also skips the role named public owned by dbo, comparing both names with the
                // current culture and ignoring case.
                if (!ShouldScriptSystemObjects && obj.Owner.Equals("dbo", StringComparison.CurrentCultureIgnoreCase) && obj.Name.Equals("public", StringComparison.CurrentCultureIgnoreCase))
                    continue;
                
                if(WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptDatabaseRole(localScripter, obj);
                }
                catch(Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.DatabaseRole);
        }

        /// <summary>
        /// Returns null without DatabaseRoleScripted when the role was modified at or after
        /// DateLimit.
        /// </summary>
        protected virtual DatabaseRole ScriptDatabaseRole(SQLObjectScripter scripter, SCI.DatabaseRole obj)
        {
            Info(ScriptingMessage() + " Role {0}...", new Dalraren.SQLServer.SQLObjects.DatabaseRole(obj).FullName);

            var databaseRole = (DatabaseRole)scripter.Script(obj);
            if (obj.DateLastModified >= DateLimit) return null;
            OnDatabaseRoleScripted(new DatabaseRoleEventArgs(obj, databaseRole));
            return databaseRole;
        }

        /// <summary>
        /// Skips system users unless requested; no schema filter applies because users are scripted
        /// as database-level objects.
        /// </summary>
        public virtual void ScriptUsers()
        {
            if (WorkEventArgs != null && WorkEventArgs.Cancel)
            {
                CancelEvent.Set();
                return;
            }

            if (!ShouldScriptUsers)
                return;

            Info("========== Reading Users... ==========");

            var localScripter = Scripter;

            foreach (SCI.User obj in Explorer.GetUsers())
            {
                if (!ShouldScriptSystemObjects && obj.IsSystemObject == true) continue;

                if (ShouldScriptObject != null && ShouldScriptObject(obj) == false)
                    continue;

                if (WorkEventArgs != null && WorkEventArgs.Cancel)
                {
                    CancelEvent.Set();
                    return;
                }

                try
                {
                    ScriptUser(localScripter, obj);
                }
                catch (Exception x)
                {
                    Info("ERROR on {0}: {1}", obj.Name, x.Message);
                }
            }

            if (ObjectsTypeScriptedCallback != null)
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.User);
        }

        /// <summary>
        /// Returns null without UserScripted when the user was modified at or after DateLimit.
        /// </summary>
        protected virtual User ScriptUser(SQLObjectScripter scripter, SCI.User obj)
        {
            Info(ScriptingMessage() + " User {0}...", new Dalraren.SQLServer.SQLObjects.User(obj).FullName);

            var user = (User)scripter.Script(obj);
            if (obj.DateLastModified >= DateLimit) return null;
            OnUserScripted(new UserEventArgs(obj, user));
            return user;
        }

        // Rollback

        protected virtual SQLScript ScriptRollback(Dalraren.SQLServer.SQLObjects.StoredProcedure obj, out bool exists)
        {
            // Looks up the live procedure by name and schema. When it is gone, the rollback is the
            // given object's DROP and exists is false; otherwise the live procedure is scripted
            // again through the normal hook, which also logs and raises StoredProcedureScripted,
            // and its ALTER script is returned.
            var smo = Explorer.db.StoredProcedures[obj.ObjectName, obj.Schema];
            if (smo == null)
            {
                Info("Object not found {0}: generating DROP", obj.FullName);
                exists = false;
                return new SQLScript(obj.DropScript());
            }

            exists = true;
            return ScriptStoredProcedure(Scripter, smo).ScriptAlter;
        }

        protected virtual SQLScript ScriptRollback(Dalraren.SQLServer.SQLObjects.View obj, out bool exists)
        {
            // Same lookup-or-drop rule for views; createScripts is null, so the live view is
            // scripted without using the preload cache.
            var smo = Explorer.db.Views[obj.ObjectName, obj.Schema];
            if (smo == null)
            {
                Info("Object not found {0}: generating DROP", obj.FullName);
                exists = false;
                return new SQLScript(obj.DropScript());
            }

            exists = true;
            return ScriptView(Scripter, smo, null).ScriptAlter;
        }

        protected virtual SQLScript ScriptRollback(Dalraren.SQLServer.SQLObjects.UserDefinedFunction obj, out bool exists)
        {
            // Same lookup-or-drop rule for functions, returning the ALTER script of the live
            // function when it exists.
            var smo = Explorer.db.UserDefinedFunctions[obj.ObjectName, obj.Schema];
            if (smo == null)
            {
                Info("Object not found {0}: generating DROP", obj.FullName);
                exists = false;
                return new SQLScript(obj.DropScript());
            }

            exists = true;
            return ScriptUserDefinedFunction(Scripter, smo).ScriptAlter;
        }

        protected virtual SQLScript ScriptRollback(Dalraren.SQLServer.SQLObjects.UserDefinedDataType obj, out bool exists)
        {
            // Same lookup-or-drop rule for user-defined data types, going through the hook that
            // has no DateLimit check.
            var smo = Explorer.db.UserDefinedDataTypes[obj.ObjectName, obj.Schema];
            if (smo == null)
            {
                Info("Object not found {0}: generating DROP", obj.FullName);
                exists = false;
                return new SQLScript(obj.DropScript());
            }

            exists = true;
            return ScriptUserDefinedDataType(Scripter, smo).ScriptAlter;
        }

        protected virtual SQLScript ScriptRollback(Dalraren.SQLServer.SQLObjects.UserDefinedTableType obj, out bool exists)
        {
            // Same lookup-or-drop rule for user-defined table types, returning the live type's
            // ALTER script.
            var smo = Explorer.db.UserDefinedTableTypes[obj.ObjectName, obj.Schema];
            if (smo == null)
            {
                Info("Object not found {0}: generating DROP", obj.FullName);
                exists = false;
                return new SQLScript(obj.DropScript());
            }

            exists = true;
            return ScriptUserDefinedTableType(Scripter, smo).ScriptAlter;
        }

        protected virtual SQLScript ScriptRollback(Dalraren.SQLServer.SQLObjects.Trigger obj, out bool exists)
        {
            // Triggers are found through their parent table; a missing table means a missing
            // trigger.
            var smo = Explorer.db.Tables[obj.TableName, obj.Schema]?.Triggers[obj.ObjectName];
            if (smo == null)
            {
                Info("Object not found {0}: generating DROP", obj.FullName);
                exists = false;
                return new SQLScript(obj.DropScript());;
            }

            exists = true;
            // The trigger is scripted through ScriptTrigger with the current Scripter, whose
            // include options depend on the switches at the time it was built.
            return ScriptTrigger(Scripter, smo).ScriptAlter;
        }

        /// <summary>
        /// Formats with string.Format before passing the text on. A call with only a string binds
        /// to the one-argument overload, so such text is not formatted and may contain braces.
        /// </summary>
        protected void Info(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }

        /// <summary>
        /// Receives every finished message; this base keeps none, so subclasses override it to show
        /// or store progress and errors.
        /// </summary>
        protected virtual void Info(string format)
        {
            
        }
    }
}
