/*
 * Mirrors planned actions on SQL Server objects onto a folder of .sql files and onto a database,
 * or into a timestamped change file instead of the database. SynchAllSQLObjects calls one Synch
 * method per object type in a fixed order. Each method filters Actions by type and runs two
 * passes: first it writes or deletes script files and updates ExistingScripts, then it runs
 * create, alter or drop scripts, where the type allows them, and updates ExistingObjects. Every
 * database step goes through ApplyToSQL, which splits a script at GO lines and reports success
 * only when every batch returned -1. DontApplyToSQL and changeFilePath, both set by
 * SynchAllSQLObjects, choose between executing batches and appending them to the change file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using Dalraren.Common.IO;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using Path = Alphaleonis.Win32.Filesystem.Path;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{
    /// <summary>
    /// Base for syncing one database with a folder of object scripts. Each object type has its own
    /// Synch method with two passes over Actions. The first pass handles only Add, Change and
    /// Remove, which touch the script files and ExistingScripts. The second pass handles only
    /// Upgrade, Synch and DropAndCreate, which touch the database and ExistingObjects. Any other
    /// action value is ignored by both passes.
    /// </summary>
    public abstract class DatabaseSyncher
    {
        public SQLServerCredentials Credentials { get; set; }
        /// <summary>
        /// ApplyToSQL reads Database.ConnectionString each time it connects. Assigning a different
        /// database between Synch calls therefore sends later database steps there, while the
        /// folder and the collections stay the same.
        /// </summary>
        public SQLServerDatabase Database { get; set; }
        /// <summary>
        /// Objects known to be in the database. The database pass adds to it after a successful
        /// create and removes from it after a successful drop.
        /// </summary>
        protected ObservableCollection<SQLObject> ExistingObjects;
        /// <summary>
        /// Objects known to have script files in the folder. The file pass keeps it in line with
        /// what it writes and deletes.
        /// </summary>
        protected ObservableCollection<SQLObject> ExistingScripts;
        /// <summary>
        /// Each pair is an object and the action to take on it. Every Synch method filters this by
        /// object type, so an object whose Type does not match its runtime class fails the cast
        /// inside the query.
        /// </summary>
        protected IEnumerable<Tuple<SQLObject, SqlObjectActionEnum>> Actions;
        /// <summary>
        /// Subfolder names under OutputPath. Script files are read from and written to these
        /// folders, so renaming one moves where files land.
        /// </summary>
        public const string SUBFOLDER_STOREDPROCEDURE = "Stored Procedures";
        public const string SUBFOLDER_DATABASEROLE = "Roles";
        public const string SUBFOLDER_SCHEMA = "Schemas";
        public const string SUBFOLDER_USERDEFINEDFUNCTION = "Functions";
        public const string SUBFOLDER_USER = "Users";
        public const string SUBFOLDER_TRIGGER = "Triggers";
        public const string SUBFOLDER_USERDEFINEDDATATYPE = "UserDefinedDataTypes";
        public const string SUBFOLDER_USERDEFINEDTABLETYPE = "UserDefinedTableTypes";
        public const string SUBFOLDER_DDLTRIGGER = "DDL Triggers";
        public const string SUBFOLDER_VIEW = "Views";
        /// <summary>
        /// Tables get their own folder like every other type. The file pass writes table scripts
        /// here even though the database pass never alters or drops a table.
        /// </summary>
        public const string SUBFOLDER_TABLE = "Tables";

        /// <summary>
        /// Root of every path built in this class. Each subfolder constant and the change file sit
        /// directly under it, so a change file lands beside the subfolders, not inside one of them.
        /// </summary>
        protected string OutputPath { get; set; }
        /// <summary>
        /// Raised once after every processed action of a type, not once per type. It is not raised
        /// when that action throws.
        /// </summary>
        public Action<SQLObject.SQLObjectType> ObjectsTypeSynchedCallback { get; set; }
        /// <summary>
        /// Receives the incoming object from Actions, not the copy stored in ExistingScripts or
        /// ExistingObjects.
        /// </summary>
        public Action<SQLObject> SynchObjectCallback { get; set; }

        /// <summary>
        /// Stores references to the caller's collections and action list, not copies. Every Add and
        /// Remove made during a run is therefore visible to the caller and raises the collections'
        /// change notifications. A null database throws on the first line, because its Credentials
        /// are read before anything is stored.
        /// </summary>
        public DatabaseSyncher(SQLServerDatabase database, string outputPath, ObservableCollection<SQLObject> existingObjects, ObservableCollection<SQLObject> existingScripts, IEnumerable<Tuple<SQLObject, SqlObjectActionEnum>> actions)
        {
            Credentials = database.Credentials;
            Database = database;
            OutputPath = outputPath;
            ExistingObjects = existingObjects;
            ExistingScripts = existingScripts;
            // Actions is not evaluated here. Each Synch method enumerates it once per pass, so a
            // lazy query behind it runs twice per type, which is twenty-two times in a full run of
            // the eleven types.
            Actions = actions;
        }

        /// <summary>
        /// When true, ApplyToSQL opens no connection and appends scripts to the change file
        /// instead.
        /// </summary>
        public bool DontApplyToSQL;
        /// <summary>
        /// Set only when DontApplyToSQL is true. ApplyToSQL appends to this path in that mode.
        /// </summary>
        private string changeFilePath;

        /// <summary>
        /// Runs every type in a fixed order. Schemas, users and roles come first because other
        /// objects can belong to a schema or be granted to a principal. Tables come before
        /// procedures, views and triggers, which can refer to them.
        /// </summary>
        public virtual void SynchAllSQLObjects(bool dontApplyToSQL)
        {
            // The flag lives in a public field so that ApplyToSQL can read it. It keeps its value
            // after this method returns and also governs any later direct Synch call.
            DontApplyToSQL = dontApplyToSQL;

            // changeFilePath is assigned only in this branch. A later run with the flag off leaves
            // the old path in place, and ApplyToSQL then ignores it.
            if (DontApplyToSQL)
            {
                // The name is built to the second. Two runs in the same second share one change
                // file and append to it. For example, 14:05:09 gives
                // Change-yyyy-MM-dd-14h05m09s.sql, with that day's date in place of yyyy-MM-dd.
                var now = DateTime.Now;
                // All three ToString calls read the one captured DateTime, so the parts cannot
                // straddle a second boundary. DateTime.Now is local time and HH is the 24-hour
                // hour, so a run at 2:05:09 PM gives 14h05m09s.
                changeFilePath = Path.Combine(OutputPath, "Change-" + now.ToString("yyyy-MM-dd-HH") + "h" + now.ToString("mm") + "m" + now.ToString("ss") + "s" + ".sql");
            }
            // Each Synch method catches and logs per-object errors, so this sequence normally runs
            // to the end. Only an exception raised outside those try blocks stops the remaining
            // types and skips opening the change file. A failed cast while building an action list
            // is one such exception.
            Info("========== Synching All SQL Objects... ==========");
            SynchSchemas();
            SynchUsers();
            SynchDatabaseRoles();
            // User defined table and data types are handled after tables and routines. An object
            // in this run that uses a type created in the same run is therefore applied to the
            // database before that type is.
            SynchTables();
            SynchStoredProcedures();
            SynchViews();
            SynchTriggers();
            // Functions come after procedures, views and triggers. In one run, an object that
            // calls a newly created function is therefore applied before the function itself.
            SynchUserDefinedFunctions();
            SynchUserDefinedTableTypes();
            SynchUserDefinedDataTypes();
            // DDL triggers run last, after every other type has finished both of its passes.
            SynchDDLTriggers();
            // This line is logged even when individual actions failed, because the Synch methods
            // absorb their own errors. The ERROR lines before it show which actions went wrong.
            Info("========== Synching All SQL Objects DONE! ==========");
            // The change file is only created when at least one script was appended, so an empty
            // run opens nothing.
            if (DontApplyToSQL && File.Exists(changeFilePath))
            {
                // Opens the file with whatever program the shell associates with .sql.
                Process.Start(changeFilePath);
            }
        }
        #region Stored Procedures
        /// <summary>
        /// Serves as the pattern for the other Synch methods. The first loop handles CreateScript,
        /// UpdateScript and DeleteScript; the second handles CreateObject, UpgradeDatabase and
        /// DropObject. Every action of the type is seen by both loops. A value that a loop does not
        /// handle falls through its switch but still reaches the type callback.
        /// </summary>
        public virtual void SynchStoredProcedures()
        {
            Info("========== Scripting Stored Procedures to Folder... ==========");

            // ToList takes a snapshot, so changes made to the collections during the loop do not
            // affect which actions run. The cast fails for any object typed StoredProcedures that
            // is not a StoredProcedure.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.StoredProcedure).Select(x => new Tuple<StoredProcedure, SqlObjectActionEnum>((StoredProcedure)x.Item1, x.Item2)).ToList())
            {
                // An error on one object is logged and the loop moves on. Files already written
                // for that object stay on disk.
                try
                {
                    StoredProcedure newSp;

                    // Matches only the three file actions. A CreateObject pair, for example, falls
                    // through here with no effect and is dealt with by the second loop.
                    switch (sp.Item2)
                    {
                        // Writes both files and adds a new entry without looking anything up.
                        // Unlike UpdateScript and DeleteScript, it therefore cannot fail on a
                        // missing entry.
                        case SqlObjectActionEnum.CreateScript:
                            // The create file is written before the permissions file. If the
                            // second write throws, the create file stays on disk and
                            // ExistingScripts is not updated for this action.
                            WriteCreateScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE, sp.Item1.ScriptPermissions);
                            // ExistingScripts gets a fresh copy built from the name with only the
                            // create script set, not the incoming object itself.
                            newSp = StoredProcedure.FromIdentifier(sp.Item1.FullName);
                            // The stored entry gets its own SQLScript instance. Assigning a
                            // different ScriptCreate to the incoming object later does not alter
                            // the entry.
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            // No check for an existing entry is made. A CreateScript for a name
                            // already in ExistingScripts adds a second entry, and from then on
                            // Single throws for UpdateScript and DeleteScript on that name.
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                // Reached only after both writes and the collection change
                                // succeeded. A throw before this point skips the callback.
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            // Writes exactly what CreateScript writes. Only the collection step
                            // differs: it changes the stored entry in place instead of adding one.
                            WriteCreateScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE, sp.Item1.ScriptPermissions);
                            // Single throws if no script, or more than one, matches by type and
                            // case-insensitive name. The file was already written before the
                            // throw, so the folder and ExistingScripts can then disagree.
                            newSp = (StoredProcedure)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            // Only ScriptCreate on the stored entry is replaced. Membership of
                            // ExistingScripts is unchanged, so the collection raises no add or
                            // remove notification for an update.
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            // The file is deleted before the lookup. A failed lookup therefore
                            // still leaves the file removed.
                            DeleteCreateScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE);
                            newSp = (StoredProcedure)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            // The entry removed is the stored instance found by the lookup, not
                            // the incoming object. Because the match ignores case, a request for
                            // dbo.MySp removes an entry stored as DBO.MYSP.
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    // Runs for every action that reaches this point, including those the switch
                    // ignored. For example, three procedure actions with no errors fire this
                    // callback three times here and three more times in the second loop.
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.StoredProcedure);
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, without a stack trace. Exceptions
                    // thrown by either callback also land here and are logged the same way.
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Stored Procedures to Database... ==========");

            // The second pass runs after every file action of this type, so database changes never
            // interleave with file writes of the same type.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.StoredProcedure).Select(x => new Tuple<StoredProcedure, SqlObjectActionEnum>((StoredProcedure)x.Item1, x.Item2)).ToList())
            {
                // Each action has its own try, so a failed create, alter or drop is logged and the
                // next action still runs. Nothing wraps the actions or their batches in a
                // transaction.
                try
                {
                    StoredProcedure newSp;

                    // Only the three database actions are matched here. The file actions handled
                    // in the first loop fall through unchanged.
                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            // ExistingObjects is only updated when ApplyToSQL reports that every
                            // batch succeeded. In change-file mode it reports false, so the
                            // collection is left as it is.
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE, sp.Item1.ScriptCreate))
                            {
                                // Added only when every batch returned -1. If a later batch
                                // failed, the earlier ones remain applied in the database while
                                // ExistingObjects does not list the object.
                                newSp = StoredProcedure.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // The alter script is run, but the stored text is taken from
                            // ScriptCreate. This keeps the recorded text comparable with the
                            // script files.
                            if (ApplyAlterScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE, sp.Item1.ScriptAlter))
                            {
                                // Single needs exactly one stored entry with this Type and a
                                // case-insensitive name match. If the alter succeeded but no such
                                // entry exists, the lookup throws after the database was already
                                // changed, and the error is logged like any other.
                                newSp = (StoredProcedure)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        // This case only drops the object. Nothing here recreates it; the object
                        // is removed from ExistingObjects.
                        case SqlObjectActionEnum.DropObject:
                            // The drop text comes from the object's DropScript method, so dropping
                            // does not depend on any file in the folder.
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_STOREDPROCEDURE))
                            {
                                // The entry is looked up only after the drop succeeded. A missing
                                // entry therefore makes Single throw even though the object is
                                // already gone from the database.
                                newSp = (StoredProcedure)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.StoredProcedure);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion
        #region Views
        /// <summary>
        /// Runs after tables and stored procedures in SynchAllSQLObjects and before triggers.
        /// Within one run, both of those types have therefore finished their database pass before
        /// any view is applied.
        /// </summary>
        public virtual void SynchViews()
        {
            Info("========== Scripting Views to Folder... ==========");

            // Same two-pass layout and rules as SynchStoredProcedures, for views.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.View).Select(x => new Tuple<View, SqlObjectActionEnum>((View)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    View newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_VIEW, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_VIEW, sp.Item1.ScriptPermissions);
                            // The copy is built from FullName and given only the create text. This
                            // code copies no other property of the incoming View into
                            // ExistingScripts.
                            newSp = View.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_VIEW, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_VIEW, sp.Item1.ScriptPermissions);
                            // The cast after Single expects the stored entry with Type View to be
                            // a View instance. An entry of another class with that Type throws
                            // InvalidCastException here, after the files were already rewritten.
                            newSp = (View)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_VIEW);
                            newSp = (View)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.View);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Views to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.View).Select(x => new Tuple<View, SqlObjectActionEnum>((View)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    View newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_VIEW, sp.Item1.ScriptCreate))
                            {
                                newSp = View.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // Views accept UpgradeDatabase and run their own ScriptAlter. Schemas,
                            // roles, users and tables refuse this action instead.
                            if (ApplyAlterScript(sp.Item1, SUBFOLDER_VIEW, sp.Item1.ScriptAlter))
                            {
                                newSp = (View)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.DropObject:
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_VIEW))
                            {
                                newSp = (View)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.View);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion
        #region User Defined Functions

        /// <summary>
        /// Same two-pass layout and rules as SynchStoredProcedures, for functions.
        /// </summary>
        public virtual void SynchUserDefinedFunctions()
        {
            Info("========== Scripting Functions to Folder... ==========");

            // The cast in Select runs while ToList builds the list, which is before the try block.
            // An object whose Type is UserDefinedFunction but which is another class therefore
            // ends this method and, from SynchAllSQLObjects, skips every later type.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.UserDefinedFunction).Select(x => new Tuple<UserDefinedFunction, SqlObjectActionEnum>((UserDefinedFunction)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    UserDefinedFunction newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION, sp.Item1.ScriptPermissions);
                            newSp = UserDefinedFunction.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION, sp.Item1.ScriptPermissions);
                            newSp = (UserDefinedFunction)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION);
                            newSp = (UserDefinedFunction)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.UserDefinedFunction);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Functions to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.UserDefinedFunction).Select(x => new Tuple<UserDefinedFunction, SqlObjectActionEnum>((UserDefinedFunction)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    UserDefinedFunction newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            // In change-file mode ApplyCreateScript appends the batches and
                            // returns false. The function is then not added to ExistingObjects and
                            // SynchObjectCallback is not called, while the type callback still
                            // fires.
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION, sp.Item1.ScriptCreate))
                            {
                                newSp = UserDefinedFunction.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // A false result from the alter leaves the stored entry's text as it
                            // was. ExistingObjects then keeps the old create text for a function
                            // whose alter failed.
                            if (ApplyAlterScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION, sp.Item1.ScriptAlter))
                            {
                                newSp = (UserDefinedFunction)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.DropObject:
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_USERDEFINEDFUNCTION))
                            {
                                newSp = (UserDefinedFunction)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.UserDefinedFunction);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion
        #region User Defined Data Types

        /// <summary>
        /// Same two-pass layout and rules as SynchStoredProcedures, for user defined data types.
        /// </summary>
        public virtual void SynchUserDefinedDataTypes()
        {
            Info("========== Scripting User Defined Data Types to Folder... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.UserDefinedDataType).Select(x => new Tuple<UserDefinedDataType, SqlObjectActionEnum>((UserDefinedDataType)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    UserDefinedDataType newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE, sp.Item1.ScriptPermissions);
                            newSp = UserDefinedDataType.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE, sp.Item1.ScriptPermissions);
                            // The lookup compares Type as well as name, so a data type and a table
                            // type with the same FullName are kept apart in ExistingScripts.
                            newSp = (UserDefinedDataType)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            // Removes the create file and also any permissions file beside it, so
                            // both files of the data type go together.
                            DeleteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE);
                            newSp = (UserDefinedDataType)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.UserDefinedDataType);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading User Defined Data Types to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.UserDefinedDataType).Select(x => new Tuple<UserDefinedDataType, SqlObjectActionEnum>((UserDefinedDataType)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    UserDefinedDataType newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE, sp.Item1.ScriptCreate))
                            {
                                newSp = UserDefinedDataType.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            if (ApplyAlterScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE, sp.Item1.ScriptAlter))
                            {
                                newSp = (UserDefinedDataType)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.DropObject:
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_USERDEFINEDDATATYPE))
                            {
                                // Only the entry whose Type and name both match is removed. An
                                // object of another type with the same FullName stays in
                                // ExistingObjects.
                                newSp = (UserDefinedDataType)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.UserDefinedDataType);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion

        #region User Defined Table Types

        /// <summary>
        /// Same two-pass layout and rules as SynchStoredProcedures, for user defined table types.
        /// </summary>
        public virtual void SynchUserDefinedTableTypes()
        {
            Info("========== Scripting User Defined Table Types to Folder... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.UserDefinedTableType).Select(x => new Tuple<UserDefinedTableType, SqlObjectActionEnum>((UserDefinedTableType)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    UserDefinedTableType newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            // Table types write a permissions file like procedures do. It sits
                            // next to the create file as NameFileSystem.Permissions.sql.
                            WriteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE, sp.Item1.ScriptPermissions);
                            newSp = UserDefinedTableType.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE, sp.Item1.ScriptPermissions);
                            newSp = (UserDefinedTableType)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE);
                            newSp = (UserDefinedTableType)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.UserDefinedTableType);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading User Defined Table Types to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.UserDefinedTableType).Select(x => new Tuple<UserDefinedTableType, SqlObjectActionEnum>((UserDefinedTableType)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    UserDefinedTableType newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            // A false result covers a failing batch, an empty script and
                            // change-file mode alike, and this code does not tell them apart. Only
                            // the log shows which one occurred.
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE, sp.Item1.ScriptCreate))
                            {
                                newSp = UserDefinedTableType.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            if (ApplyAlterScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE, sp.Item1.ScriptAlter))
                            {
                                newSp = (UserDefinedTableType)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.DropObject:
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_USERDEFINEDTABLETYPE))
                            {
                                newSp = (UserDefinedTableType)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.UserDefinedTableType);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion

        #region Triggers

        /// <summary>
        /// Same layout as SynchStoredProcedures, but no permissions file is written for triggers.
        /// </summary>
        public virtual void SynchTriggers()
        {
            Info("========== Scripting Triggers to Folder... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.Trigger).Select(x => new Tuple<Trigger, SqlObjectActionEnum>((Trigger)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    Trigger newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            // Only the create file is written for triggers. A permissions file
                            // already in the folder is kept on UpdateScript, but DeleteScript
                            // removes it, since DeleteCreateScript checks for one regardless of
                            // type.
                            WriteCreateScript(sp.Item1, SUBFOLDER_TRIGGER, sp.Item1.ScriptCreate);
                            newSp = Trigger.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_TRIGGER, sp.Item1.ScriptCreate);
                            newSp = (Trigger)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_TRIGGER);
                            newSp = (Trigger)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.Trigger);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Triggers to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.Trigger).Select(x => new Tuple<Trigger, SqlObjectActionEnum>((Trigger)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    Trigger newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_TRIGGER, sp.Item1.ScriptCreate))
                            {
                                newSp = Trigger.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // If ScriptAlter is empty or only whitespace, ApplyToSQL runs no batch
                            // and returns false. The stored entry then keeps its old text and no
                            // SynchObjectCallback fires.
                            if (ApplyAlterScript(sp.Item1, SUBFOLDER_TRIGGER, sp.Item1.ScriptAlter))
                            {
                                newSp = (Trigger)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.DropObject:
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_TRIGGER))
                            {
                                newSp = (Trigger)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.Trigger);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion
        #region DDL Triggers

        /// <summary>
        /// Database-level triggers use the TriggersOnDatabase type. As with triggers, no
        /// permissions file is written.
        /// </summary>
        public virtual void SynchDDLTriggers()
        {
            Info("========== Scripting Database Triggers to Folder... ==========");

            // Selects pairs whose Type is DDLTrigger and casts them to DDLTrigger. Their files
            // live under the DDL Triggers subfolder.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.DDLTrigger).Select(x => new Tuple<DDLTrigger, SqlObjectActionEnum>((DDLTrigger)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    DDLTrigger newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_DDLTRIGGER, sp.Item1.ScriptCreate);
                            newSp = DDLTrigger.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_DDLTRIGGER, sp.Item1.ScriptCreate);
                            newSp = (DDLTrigger)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_DDLTRIGGER);
                            newSp = (DDLTrigger)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.DDLTrigger);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Database Triggers to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.DDLTrigger).Select(x => new Tuple<DDLTrigger, SqlObjectActionEnum>((DDLTrigger)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    DDLTrigger newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            // The database pass uses the object's ScriptCreate, ScriptAlter and
                            // DropScript. Nothing is read back from the files written in the first
                            // loop.
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_DDLTRIGGER, sp.Item1.ScriptCreate))
                            {
                                newSp = DDLTrigger.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            if (ApplyAlterScript(sp.Item1, SUBFOLDER_DDLTRIGGER, sp.Item1.ScriptAlter))
                            {
                                newSp = (DDLTrigger)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.DropObject:
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_DDLTRIGGER))
                            {
                                newSp = (DDLTrigger)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.DDLTrigger);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion
        #region SynchSchemas

        /// <summary>
        /// Same layout as SynchStoredProcedures, except that Synch is refused for schemas.
        /// </summary>
        public virtual void SynchSchemas()
        {
            Info("========== Scripting Schemas to Folder... ==========");

            // Schemas are handled first in SynchAllSQLObjects, so both passes for schemas end
            // before any user, role or table action starts.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.Schema).Select(x => new Tuple<Schema, SqlObjectActionEnum>((Schema)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    Schema newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_SCHEMA, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_SCHEMA, sp.Item1.ScriptPermissions);
                            newSp = Schema.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_SCHEMA, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_SCHEMA, sp.Item1.ScriptPermissions);
                            newSp = (Schema)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_SCHEMA);
                            newSp = (Schema)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.Schema);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Schemas to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.Schema).Select(x => new Tuple<Schema, SqlObjectActionEnum>((Schema)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    Schema newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_SCHEMA, sp.Item1.ScriptCreate))
                            {
                                newSp = Schema.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // Throwing skips the type callback for this action; the catch below
                            // logs the error a second time.
                            Info("Applying {0}... ERROR! Cannot automatically update Schemas", sp.Item1.FullName);
                            throw new Exception("Cannot automatically update Schemas");
                        case SqlObjectActionEnum.DropObject:
                            // Dropping a schema is attempted. If the server rejects it, the batch
                            // is logged as failed, ApplyDropScript returns false and the entry
                            // stays in ExistingObjects.
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_SCHEMA))
                            {
                                newSp = (Schema)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.Schema);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion
        #region SynchDatabaseRoles

        /// <summary>
        /// Roles write no permissions file, and Synch is refused for them.
        /// </summary>
        public virtual void SynchDatabaseRoles()
        {
            Info("========== Scripting Roles to Folder... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.DatabaseRole).Select(x => new Tuple<DatabaseRole, SqlObjectActionEnum>((DatabaseRole)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    DatabaseRole newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            // Roles get no WritePermissionsScript call, so the ScriptPermissions
                            // of a role is not read anywhere in this method.
                            WriteCreateScript(sp.Item1, SUBFOLDER_DATABASEROLE, sp.Item1.ScriptCreate);
                            newSp = DatabaseRole.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_DATABASEROLE, sp.Item1.ScriptCreate);
                            newSp = (DatabaseRole)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_DATABASEROLE);
                            newSp = (DatabaseRole)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.DatabaseRole);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Roles to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.DatabaseRole).Select(x => new Tuple<DatabaseRole, SqlObjectActionEnum>((DatabaseRole)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    DatabaseRole newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_DATABASEROLE, sp.Item1.ScriptCreate))
                            {
                                newSp = DatabaseRole.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // Any UpgradeDatabase for a role ends here without sending SQL or
                            // touching ExistingObjects.
                            Info("Applying {0}... ERROR! Cannot automatically update Roles", sp.Item1.FullName);
                            throw new Exception("Cannot automatically update Roles");
                        case SqlObjectActionEnum.DropObject:
                            // The drop is attempted through the role's DropScript. On success, the
                            // entry that matches by Type and case-insensitive name is removed.
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_DATABASEROLE))
                            {
                                newSp = (DatabaseRole)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.DatabaseRole);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion

        #region SynchUsers
        /// <summary>
        /// Users write no permissions file, and Synch is refused for them.
        /// </summary>
        public virtual void SynchUsers()
        {
            Info("========== Scripting Users to Folder... ==========");

            // Users are handled after schemas and before roles in SynchAllSQLObjects.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.User).Select(x => new Tuple<User, SqlObjectActionEnum>((User)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    User newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_USER, sp.Item1.ScriptCreate);
                            newSp = User.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_USER, sp.Item1.ScriptCreate);
                            newSp = (User)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_USER);
                            newSp = (User)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.User);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Users to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.User).Select(x => new Tuple<User, SqlObjectActionEnum>((User)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    User newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_USER, sp.Item1.ScriptCreate))
                            {
                                newSp = User.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // A user is never altered here. Separate DropObject and CreateObject
                            // pairs for one user run in the order they appear in Actions.
                            Info("Applying {0}... ERROR! Cannot automatically update Users", sp.Item1.FullName);
                            throw new Exception("Cannot automatically update Users");
                        case SqlObjectActionEnum.DropObject:
                            if (ApplyDropScript(sp.Item1, SUBFOLDER_USER))
                            {
                                newSp = (User)ExistingObjects.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                                ExistingObjects.Remove(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.User);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion
        #region SynchTables

        /// <summary>
        /// Tables can only be created in the database. Synch and DropAndCreate are refused, so no
        /// table is altered or dropped here.
        /// </summary>
        public virtual void SynchTables()
        {
            Info("========== Scripting Tables to Folder... ==========");

            // Tables keep full file handling in the first loop: create, update and delete of both
            // the create file and the permissions file.
            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.Table).Select(x => new Tuple<Table, SqlObjectActionEnum>((Table)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    Table newSp;

                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_TABLE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_TABLE, sp.Item1.ScriptPermissions);
                            newSp = Table.FromIdentifier(sp.Item1.FullName);
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            ExistingScripts.Add(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.UpdateScript:
                            WriteCreateScript(sp.Item1, SUBFOLDER_TABLE, sp.Item1.ScriptCreate);
                            WritePermissionsScript(sp.Item1, SUBFOLDER_TABLE, sp.Item1.ScriptPermissions);
                            newSp = (Table)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                        case SqlObjectActionEnum.DeleteScript:
                            DeleteCreateScript(sp.Item1, SUBFOLDER_TABLE);
                            newSp = (Table)ExistingScripts.Single(x => x.Type == sp.Item1.Type && x.FullName.Equals(sp.Item1.FullName, StringComparison.CurrentCultureIgnoreCase));
                            ExistingScripts.Remove(newSp);
                            if (SynchObjectCallback != null)
                            {
                                SynchObjectCallback(sp.Item1);
                            }
                            break;
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.Table);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }

            Info("========== Upgrading Tables to Database... ==========");

            foreach (var sp in Actions.Where(x => x.Item1.Type == SQLObject.SQLObjectType.Table).Select(x => new Tuple<Table, SqlObjectActionEnum>((Table)x.Item1, x.Item2)).ToList())
            {
                try
                {
                    // Only CreateObject changes the database for tables. The two refused actions
                    // throw before any SQL is sent.
                    switch (sp.Item2)
                    {
                        case SqlObjectActionEnum.CreateObject:
                            if (ApplyCreateScript(sp.Item1, SUBFOLDER_TABLE, sp.Item1.ScriptCreate))
                            {
                                Table newSp = Table.FromIdentifier(sp.Item1.FullName);
                                newSp.ScriptCreate = new SQLScript(sp.Item1.ScriptCreate.Script);
                                ExistingObjects.Add(newSp);
                                if (SynchObjectCallback != null)
                                {
                                    SynchObjectCallback(sp.Item1);
                                }
                            }
                            break;
                        case SqlObjectActionEnum.UpgradeDatabase:
                            // Refusing by throwing means that a table listed for UpgradeDatabase
                            // produces two log lines and no type callback.
                            Info("Applying {0}... ERROR! Cannot automatically update Tables", sp.Item1.FullName);
                            throw new Exception("Cannot automatically update Tables");
                        case SqlObjectActionEnum.DropObject:
                            // The thrown message says "update" while the log line says "drop".
                            // Both end up in the log.
                            Info("Applying {0}... ERROR! Cannot automatically drop Tables", sp.Item1.FullName);
                            throw new Exception("Cannot automatically update Tables");
                    }
                    if (ObjectsTypeSynchedCallback != null)
                    {
                        ObjectsTypeSynchedCallback(SQLObject.SQLObjectType.Table);
                    }
                }
                catch (Exception ex)
                {
                    Info("ERROR on {0}: {1}", sp.Item1.FullName, ex.Message);
                }
            }
        }
        #endregion

        #region Properties and Functions
        /// <summary>
        /// Formats with String.Format, so braces in an argument are safe, but braces in the format
        /// string must be balanced.
        /// </summary>
        protected void Info(string format, params object[] args)
        {
            // Formatting happens here, so a subclass sees only finished text. Calls that pass just
            // one string, such as SQL batches and exception messages, bind to the one-argument
            // overload instead. They are never formatted, so braces in them cannot break
            // formatting.
            Info(String.Format(format, args));
        }

        /// <summary>
        /// Does nothing here. Subclasses override it to show progress. Every message, including
        /// each SQL batch, goes through it.
        /// </summary>
        protected virtual void Info(string format)
        {

        }
        /// <summary>
        /// Every create file and permissions file goes through this virtual method. A subclass can
        /// therefore redirect or intercept file output without changing the Synch methods.
        /// </summary>
        protected virtual void WriteToFile(string filePath, string script)
        {
            IOHelper.WriteToFile(filePath, script);
        }
        /// <summary>
        /// Used only for the change file, once per batch, so the file grows batch by batch. A run
        /// that stops midway leaves the batches appended so far.
        /// </summary>
        protected virtual void AppendToFile(string filePath, string script)
        {
            IOHelper.AppendToFile(filePath, script);
        }

        /// <summary>
        /// Joins OutputPath, SUBFOLDER and NameFileSystem plus .sql into one path and hands the
        /// text to WriteToFile. For example, OutputPath C:\out, SUBFOLDER Stored Procedures and
        /// NameFileSystem abc give C:\out\Stored Procedures\abc.sql. A null script throws when its
        /// Script is read, after the log line, and the calling Synch method's catch logs it.
        /// </summary>
        private void WriteCreateScript(SQLObject obj, string SUBFOLDER, SQLScript script)
        {
            // The file is named from NameFileSystem, not FullName. Two objects with the same
            // NameFileSystem in one subfolder write to the same file.
            var fileName = Path.Combine(Path.Combine(OutputPath, SUBFOLDER), obj.NameFileSystem + ".sql");
            Info("Writing {0}...", fileName);
            WriteToFile(fileName, script.Script);
        }
        /// <summary>
        /// Touches only the folder. Nothing is written to the change file or sent to the database,
        /// whatever DontApplyToSQL holds.
        /// </summary>
        private void DeleteCreateScript(SQLObject obj, string SUBFOLDER)
        {
            var fileName = Path.Combine(Path.Combine(OutputPath, SUBFOLDER), obj.NameFileSystem + ".sql");
            Info("Deleting {0}...", fileName);
            // Any permissions file sits next to the create script with a .Permissions.sql suffix.
            // It is deleted only if present.
            File.Delete(fileName);

            // For example, NameFileSystem abc gives abc.sql and abc.Permissions.sql in the same
            // subfolder, which are the names the two writers produce.
            var fileNamePermission = Path.Combine(Path.Combine(OutputPath, SUBFOLDER), obj.NameFileSystem + ".Permissions.sql");

            if (File.Exists(fileNamePermission))
            {
                Info("Deleting {0}...", fileNamePermission);
                File.Delete(fileNamePermission);
            }
        }
        /// <summary>
        /// Procedures, views, functions, both user defined type kinds, schemas and tables call this
        /// method. Triggers, DDL triggers, roles and users never do.
        /// </summary>
        private void WritePermissionsScript(SQLObject obj, string SUBFOLDER, SQLScript script)
        {
            var fileName = Path.Combine(Path.Combine(OutputPath, SUBFOLDER), obj.NameFileSystem + ".Permissions.sql");

            // A null or blank permissions script writes nothing, and any stale permissions file is
            // left as it is.
            if (script != null && !String.IsNullOrWhiteSpace(script.Script))
            {
                Info("Writing {0}...", fileName);
                WriteToFile(fileName, script.Script);
            }
        }

        /// <summary>
        /// The file path is only used for the log line. The script text comes from the object, not
        /// from disk.
        /// </summary>
        private bool ApplyCreateScript(SQLObject obj, string SUBFOLDER, SQLScript script)
        {
            // The folder and file name only feed the log line, which lets a reader match an
            // applied object to its script file in the same subfolder.
            var folder = Path.Combine(OutputPath, SUBFOLDER);
            var fileName = Path.Combine(folder, obj.NameFileSystem + ".sql");
            Info("Applying {0}...", fileName);

            return ApplyToSQL(script);
        }
        /// <summary>
        /// Differs from ApplyCreateScript only in what its caller passes: the object's ScriptAlter,
        /// whose text alone decides what runs.
        /// </summary>
        private bool ApplyAlterScript(SQLObject obj, string SUBFOLDER, SQLScript script)
        {
            var folder = Path.Combine(OutputPath, SUBFOLDER);
            var fileName = Path.Combine(folder, obj.NameFileSystem + ".sql");
            Info("Applying {0}...", fileName);

            return ApplyToSQL(script);
        }
        /// <summary>
        /// The drop text comes from the object's DropScript. The file name is built but not used.
        /// </summary>
        private bool ApplyDropScript(SQLObject obj, string SUBFOLDER)
        {
            // The log line names the type and FullName rather than a file, since the drop text is
            // produced by the object.
            var folder = Path.Combine(OutputPath, SUBFOLDER);
            var fileName = Path.Combine(folder, obj.NameFileSystem + ".sql");
            Info("Dropping {0} {1}...", obj.Type.ToString(), obj.FullName);

            // DropScript is called for every drop, including in change-file mode, where its text
            // is appended to the change file rather than executed.
            var script = new SQLScript(obj.DropScript());

            return ApplyToSQL(script);
        }
        /// <summary>
        /// Returns true only when at least one batch ran and every batch returned -1. An empty
        /// script, a failed batch or change-file mode all return false.
        /// </summary>
        private bool ApplyToSQL(SQLScript script)
        {
            // Stays null in change-file mode. The null check before Close relies on that.
            SqlConnection conn = null;
            if (!DontApplyToSQL)
            {
                // One connection serves all batches of this script. It is closed at the end, but
                // not if Open or something before the loop throws.
                conn = new SqlConnection(Database.ConnectionString);
                // The connection is opened before the script is split, so an unreachable server
                // throws out of ApplyToSQL. The Synch method's catch then logs it for that object
                // and moves on.
                conn.Open();
            }

            // Batches split only on a GO line framed by CRLF on both sides. A GO with LF line
            // endings, trailing spaces or at the very end of the text stays inside a batch and is
            // sent to the server as is.
            var qs = script.Script.Split(new[] { "\r\nGO\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Collects one result per executed batch. It stays empty in change-file mode, which is
            // why that mode returns false.
            List<int> returns = new List<int>();

            // Drops batches that are only whitespace, so that lines between two GO lines do not
            // run as empty commands.
            qs.RemoveAll(x => x.Trim() == "");
            // For example, the text A, CRLF, GO, CRLF, B, CRLF, GO, CRLF splits into A, B and an
            // empty tail that RemoveEmptyEntries drops. The loop then sees two batches, and i
            // reaches qs.Count on B.
            var i = 0;
            foreach (var q in qs)
            {
                i++;
                // The log shows a GO between batches but none after the last. For example, three
                // batches are logged as batch1 GO batch2 GO batch3.
                Info(q.Trim() + (i == qs.Count ? "" : Environment.NewLine + "GO"));
                // The change file gets the trimmed batch followed by a GO line. Batches from many
                // objects therefore stay separated by GO lines, in the order they were reached.
                if (DontApplyToSQL)
                {
                    // Appends each batch once, closed by its GO line.
                    AppendToFile(changeFilePath, q.Trim() + Environment.NewLine + "GO");
                }
                else
                {
                    // The untrimmed batch is sent, so any leading or trailing whitespace left from
                    // the split reaches the server. Only the log and the change file use the
                    // trimmed text.
                    var sqlC = new SqlCommand(q, conn);

                    try
                    {
                        // For DDL and SET NOCOUNT ON the result is -1. A statement that reports
                        // affected rows returns a count and is treated as a failure.
                        var r = sqlC.ExecuteNonQuery();
                        // The result is kept even when it is not -1, so the final check sees it
                        // and reports failure.
                        returns.Add(r);
                        if (r != -1)
                        {
                            Info("ERROR running Script");
                        }
                    }
                    catch (Exception ex)
                    {
                        Info("ERROR running Script: " + ex.Message);
                        // -100 marks a batch that threw, so that All(-1) fails. The remaining
                        // batches still run.
                        returns.Add(-100);
                    }
                }
            }

            // Reached after the loop whether batches succeeded or failed, since batch errors are
            // caught inside the loop.
            if (conn != null)
            {
                conn.Close();
            }

            // For example, results -1 and -1 return true. Results -1 and 1, or -1 and -100, return
            // false. No results at all also return false.
            if (returns.Count() > 0)
            {
                if (returns.All(x => x == -1))
                {
                    // Logged only on full success. Its absence after an Applying line marks a
                    // script that failed or was only written to the change file.
                    Info("Command(s) completed successfully.");
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
