/*
 * Writes scripts for SQL Server database objects into a folder tree under an output directory,
 * with one subfolder per object kind. The constructor subscribes a private handler to each
 * per-object event of the base DatabaseScripter. Each public Script* override creates its
 * subfolder and then calls the base method, whose events reach these handlers. Each handler builds
 * the target path from OutputPath, the subfolder and the object's NameFileSystem, then writes the
 * create script and, for most kinds, a permissions script. Two further methods script the rollback
 * of one named object into a caller-given file.
 */
using Dalraren.Common.IO;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using System;
using System.Linq;
using System.IO;
using Dalraren.Common;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{
    public class FSDatabaseScripter : DatabaseScripter
    {
        /// <summary>
        /// These subfolder names are also the objectType keys accepted by ExtractSpecifiedObjects,
        /// so renaming one changes both the folder on disk and the accepted key text, spaces
        /// included.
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
        public const string SUBFOLDER_TABLE = "Tables";


        /// <summary>
        /// Root under which every subfolder is created and every scripted file is written; the
        /// handlers read it each time they build a path.
        /// </summary>
        protected string OutputPath { get; set; }

        /// <summary>
        /// Handlers are attached once here, so every later Script* call on this instance writes
        /// files through them; a null outputPath falls back to the process's current directory at
        /// construction time, while an empty string is kept as given.
        /// </summary>
        public FSDatabaseScripter(SQLServerDatabase database, string outputPath):
            base(database)
        {
            base.TableScripted += DatabaseFilesystemScripter_TableScripted;
            base.StoredProcedureScripted += DatabaseFilesystemScripter_StoredProcedureScripted;
            base.ViewScripted += DatabaseFilesystemScripter_ViewScripted;
            base.UserDefinedFunctionScripted += DatabaseFilesystemScripter_UserDefinedFunctionScripted;
            base.UserDefinedDataTypeScripted += DatabaseScripter_UserDefinedDataTypeScripted;
            base.UserDefinedTableTypeScripted += DatabaseScripter_UserDefinedTableTypeScripted;
            base.TriggerScripted += DatabaseFilesystemScripter_TriggerScripted;
            base.DDLTriggerScripted += DatabaseFilesystemScripter_DDLTriggerScripted;
            base.SchemaScripted += DatabaseFilesystemScripter_SchemaScripted;
            base.DatabaseRoleScripted += DatabaseFilesystemScripter_DatabaseRoleScripted;
            base.UserScripted += DatabaseFilesystemScripter_UserScripted;

            this.OutputPath = outputPath;
            if (OutputPath == null)
            {
                OutputPath = System.IO.Directory.GetCurrentDirectory();
            }
        }

        /// <summary>
        /// Virtual so a subclass can change or suppress folder creation; Directory.CreateDirectory
        /// also creates any missing parent folders of the path.
        /// </summary>
        protected virtual void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// The file name comes from wrapping the event's SMO table in a new Table and taking its
        /// NameFileSystem, while the script text comes from e.Table; for a NameFileSystem of
        /// "dbo.Customer" the files are OutputPath/Tables/dbo.Customer.sql and
        /// dbo.Customer.Permissions.sql.
        /// </summary>
        private void DatabaseFilesystemScripter_TableScripted(object sender, DatabaseScripter.TableEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_TABLE), new Table(e.SMOTable).NameFileSystem + ".sql");

            WriteToFile(path, e.Table.ScriptCreate.Script);

            string pathPermissions = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_TABLE), new Table(e.SMOTable).NameFileSystem + ".Permissions.sql");

            // A permissions file is written only when a permissions script exists and holds more
            // than whitespace, so objects without grants get no empty .Permissions.sql file.
            if (e.Table.ScriptPermissions != null && !string.IsNullOrWhiteSpace(e.Table.ScriptPermissions.Script))
            {
                WriteToFile(pathPermissions, e.Table.ScriptPermissions.Script);
            }
        }
        /// <summary>
        /// The folder is created before the base call because the base raises the TableScripted
        /// events whose handler writes into this folder.
        /// </summary>
        public override void ScriptTables()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_TABLE));
            base.ScriptTables();
        }

        /// <summary>
        /// Same layout as tables: a create script in "Stored Procedures" plus an optional
        /// permissions file built from the same NameFileSystem.
        /// </summary>
        private void DatabaseFilesystemScripter_StoredProcedureScripted(object sender, DatabaseScripter.StoredProcedureEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_STOREDPROCEDURE), new StoredProcedure(e.SMOStoredProcedure).NameFileSystem + ".sql");

            WriteToFile(path, e.StoredProcedure.ScriptCreate.Script);

            string pathPermissions = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_STOREDPROCEDURE), new StoredProcedure(e.SMOStoredProcedure).NameFileSystem + ".Permissions.sql");

            if (e.StoredProcedure.ScriptPermissions != null && !string.IsNullOrWhiteSpace(e.StoredProcedure.ScriptPermissions.Script))
            {
                WriteToFile(pathPermissions, e.StoredProcedure.ScriptPermissions.Script);
            }
        }
        /// <summary>
        /// Creates "Stored Procedures" first so the handler has its folder when the base raises the
        /// per-procedure events.
        /// </summary>
        public override void ScriptStoredProcedures()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_STOREDPROCEDURE));
            base.ScriptStoredProcedures();
        }

        /// <summary>
        /// Writes each view's create script to Views and adds a permissions file only when that
        /// script has non-blank text.
        /// </summary>
        private void DatabaseFilesystemScripter_ViewScripted(object sender, DatabaseScripter.ViewEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_VIEW), new View(e.SMOView).NameFileSystem + ".sql");

            WriteToFile(path, e.View.ScriptCreate.Script);

            string pathPermissions = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_VIEW), new View(e.SMOView).NameFileSystem + ".Permissions.sql");

            if (e.View.ScriptPermissions != null && !string.IsNullOrWhiteSpace(e.View.ScriptPermissions.Script))
            {
                WriteToFile(pathPermissions, e.View.ScriptPermissions.Script);
            }
        }
        /// <summary>
        /// Creates the Views folder before the base scripting raises the view events.
        /// </summary>
        public override void ScriptViews()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_VIEW));
            base.ScriptViews();
        }



        /// <summary>
        /// The function's file name comes from its SMO object wrapped in UserDefinedFunction; the
        /// permissions file follows the same non-blank rule as the other kinds.
        /// </summary>
        private void DatabaseFilesystemScripter_UserDefinedFunctionScripted(object sender, DatabaseScripter.UserDefinedFunctionEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_USERDEFINEDFUNCTION), new UserDefinedFunction(e.SMOUserDefinedFunction).NameFileSystem + ".sql");

            WriteToFile(path, e.UserDefinedFunction.ScriptCreate.Script);

            string pathPermissions = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_USERDEFINEDFUNCTION), new UserDefinedFunction(e.SMOUserDefinedFunction).NameFileSystem + ".Permissions.sql");

            if (e.UserDefinedFunction.ScriptPermissions != null && !string.IsNullOrWhiteSpace(e.UserDefinedFunction.ScriptPermissions.Script))
            {
                WriteToFile(pathPermissions, e.UserDefinedFunction.ScriptPermissions.Script);
            }
        }

        /// <summary>
        /// Writes into the UserDefinedDataTypes folder; no override in this class creates that
        /// folder before these events are raised.
        /// </summary>
        private void DatabaseScripter_UserDefinedDataTypeScripted(object sender, DatabaseScripter.UserDefinedDataTypeEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_USERDEFINEDDATATYPE), new UserDefinedDataType(e.SMOUserDefinedDataType).NameFileSystem + ".sql");

            WriteToFile(path, e.UserDefinedDataType.ScriptCreate.Script);

            string pathPermissions = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_USERDEFINEDDATATYPE), new UserDefinedDataType(e.SMOUserDefinedDataType).NameFileSystem + ".Permissions.sql");

            if (e.UserDefinedDataType.ScriptPermissions != null && !string.IsNullOrWhiteSpace(e.UserDefinedDataType.ScriptPermissions.Script))
            {
                WriteToFile(pathPermissions, e.UserDefinedDataType.ScriptPermissions.Script);
            }
        }

        
        /// <summary>
        /// Writes into the UserDefinedTableTypes folder, following the same naming and permissions
        /// rule as the data type handler.
        /// </summary>
        private void DatabaseScripter_UserDefinedTableTypeScripted(object sender, DatabaseScripter.UserDefinedTableTypeEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_USERDEFINEDTABLETYPE), new UserDefinedTableType(e.SMOUserDefinedTableType).NameFileSystem + ".sql");

            WriteToFile(path, e.UserDefinedTableType.ScriptCreate.Script);

            string pathPermissions = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_USERDEFINEDTABLETYPE), new UserDefinedTableType(e.SMOUserDefinedTableType).NameFileSystem + ".Permissions.sql");

            if (e.UserDefinedTableType.ScriptPermissions != null && !string.IsNullOrWhiteSpace(e.UserDefinedTableType.ScriptPermissions.Script))
            {
                WriteToFile(pathPermissions, e.UserDefinedTableType.ScriptPermissions.Script);
            }
        }

        /// <summary>
        /// Creates Functions before the base raises the function events handled above.
        /// </summary>
        public override void ScriptUserDefinedFunctions()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_USERDEFINEDFUNCTION));
            base.ScriptUserDefinedFunctions();
        }

        /// <summary>
        /// Triggers get only a create script; no permissions file is written for them.
        /// </summary>
        private void DatabaseFilesystemScripter_TriggerScripted(object sender, DatabaseScripter.TriggerEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_TRIGGER), new Trigger(e.SMOTrigger).NameFileSystem + ".sql");

            WriteToFile(path, e.Trigger.ScriptCreate.Script);
        }
        /// <summary>
        /// Creates Triggers before the base raises the trigger events.
        /// </summary>
        public override void ScriptTriggers()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_TRIGGER));
            base.ScriptTriggers();
        }

        /// <summary>
        /// DDL triggers get only a create script, written under "DDL Triggers".
        /// </summary>
        private void DatabaseFilesystemScripter_DDLTriggerScripted(object sender, DatabaseScripter.DDLTriggerEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_DDLTRIGGER), new DDLTrigger(e.SMODDLTrigger).NameFileSystem + ".sql");

            WriteToFile(path, e.DDLTrigger.ScriptCreate.Script);
        }
        /// <summary>
        /// Creates "DDL Triggers" before the base raises the DDL trigger events.
        /// </summary>
        public override void ScriptDDLTriggers()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_DDLTRIGGER));
            base.ScriptDDLTriggers();
        }

        /// <summary>
        /// Schemas get a create script and, when it has non-blank text, a permissions file.
        /// </summary>
        private void DatabaseFilesystemScripter_SchemaScripted(object sender, DatabaseScripter.SchemaEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_SCHEMA), new Schema(e.SMOSchema).NameFileSystem + ".sql");

            WriteToFile(path, e.Schema.ScriptCreate.Script);

            string pathPermissions = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_SCHEMA), new Schema(e.SMOSchema).NameFileSystem + ".Permissions.sql");

            if (e.Schema.ScriptPermissions != null && !string.IsNullOrWhiteSpace(e.Schema.ScriptPermissions.Script))
            {
                WriteToFile(pathPermissions, e.Schema.ScriptPermissions.Script);
            }
        }

        /// <summary>
        /// Creates Schemas before the base raises the schema events.
        /// </summary>
        public override void ScriptSchemas()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_SCHEMA));
            base.ScriptSchemas();
        }

        /// <summary>
        /// Roles get only a create script under Roles.
        /// </summary>
        private void DatabaseFilesystemScripter_DatabaseRoleScripted(object sender, DatabaseScripter.DatabaseRoleEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_DATABASEROLE), new DatabaseRole(e.SMODatabaseRole).NameFileSystem + ".sql");

            WriteToFile(path, e.DatabaseRole.ScriptCreate.Script);
        }
        /// <summary>
        /// Creates Roles before the base raises the role events.
        /// </summary>
        public override void ScriptDatabaseRoles()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_DATABASEROLE));
            base.ScriptDatabaseRoles();
        }


        /// <summary>
        /// Users get only a create script under Users.
        /// </summary>
        private void DatabaseFilesystemScripter_UserScripted(object sender, DatabaseScripter.UserEventArgs e)
        {
            string path = System.IO.Path.Combine(Path.Combine(this.OutputPath, SUBFOLDER_USER), new User(e.SMOUser).NameFileSystem + ".sql");

            WriteToFile(path, e.User.ScriptCreate.Script);
        }
        /// <summary>
        /// Creates Users before the base raises the user events.
        /// </summary>
        public override void ScriptUsers()
        {
            CreateDirectoryIfNotExists(Path.Combine(OutputPath, SUBFOLDER_USER));
            base.ScriptUsers();
        }

        /// <summary>
        /// Every file write in this class goes through this virtual method, so a subclass can
        /// redirect or capture output by overriding it alone.
        /// </summary>
        protected virtual void WriteToFile(string filePath, string script)
            => Dalraren.Common.IO.IOHelper.WriteToFile(filePath, script);

        /// <summary>
        /// Ends the process with exit code -1 after logging when outputFile is null or empty.
        /// Otherwise the arguments are checked in the order procedure, view, function, trigger. The
        /// first non-empty one is resolved with FromIdentifier, its rollback script is written to
        /// outputFile, and the process exits with code 0, so any later arguments are ignored. If
        /// all four are empty the method returns without writing anything.
        /// </summary>
        protected virtual void ExtractSpecificObject(string outputFile, string _StoredProcedure, string _View, string _UserDefinedFunction, string _Trigger)
        {
            if (string.IsNullOrEmpty(outputFile))
            {
                Info(String.Format("Nome de arquivo não especificado"));
                System.Environment.Exit(-1);
            }

            bool generationError = false;

            if (!string.IsNullOrEmpty(_StoredProcedure))
            {
                StoredProcedure sp = StoredProcedure.FromIdentifier(_StoredProcedure);
                // ScriptRollback comes from the base class and yields an object whose Script text
                // is written to the output file.
                var script = ScriptRollback(sp, out generationError);
                WriteToFile(outputFile, script.Script);
                System.Environment.Exit(0);
            }

            if (!string.IsNullOrEmpty(_View))
            {
                View v = View.FromIdentifier(_View);
                var script = ScriptRollback(v, out generationError);
                WriteToFile(outputFile, script.Script);
                System.Environment.Exit(0);
            }

            if (!string.IsNullOrEmpty(_UserDefinedFunction))
            {
                UserDefinedFunction udf = UserDefinedFunction.FromIdentifier(_UserDefinedFunction);
                var script = ScriptRollback(udf, out generationError);
                WriteToFile(outputFile, script.Script);
                System.Environment.Exit(0);
            }

            if (!string.IsNullOrEmpty(_Trigger))
            {
                Trigger t = Trigger.FromIdentifier(_Trigger);
                var script = ScriptRollback(t, out generationError);
                WriteToFile(outputFile, script.Script);
                System.Environment.Exit(0);
            }
        }

        protected virtual void ExtractSpecifiedObjects(string objectType, string objectName, string scriptRollback, string scriptUpgrade)
        {
            bool generationError;
            // Maps objectType case-insensitively onto one of four subfolder constants so the
            // switch can match it, turning "views" into "Views". Stored procedures need the full
            // "stored procedures" text with its space. An unmatched value passes through unchanged
            // and reaches the default case.
            string knownType = new[] { SUBFOLDER_STOREDPROCEDURE, SUBFOLDER_TRIGGER, SUBFOLDER_USERDEFINEDFUNCTION, SUBFOLDER_VIEW }
                .FirstOrDefault(t => string.Equals(t, objectType, StringComparison.OrdinalIgnoreCase)) ?? objectType;
            // Each case resolves objectName through the matching type's FromIdentifier and writes
            // that object's rollback script to the scriptRollback path.
            switch (knownType)
            {
                case SUBFOLDER_STOREDPROCEDURE:
                    {
                        StoredProcedure sp = StoredProcedure.FromIdentifier(objectName);

                        var script = ScriptRollback(sp, out generationError);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }

                case SUBFOLDER_TRIGGER:
                    {
                        Trigger t = Trigger.FromIdentifier(objectName);

                        var script = ScriptRollback(t, out generationError);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }


                case SUBFOLDER_USERDEFINEDFUNCTION:
                    {
                        UserDefinedFunction udf = UserDefinedFunction.FromIdentifier(objectName);

                        var script = ScriptRollback(udf, out generationError);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }

                case SUBFOLDER_VIEW:
                    {
                        View v = View.FromIdentifier(objectName);

                        var script = ScriptRollback(v, out generationError);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }
                default:
                    {
                        // Object kinds other than the four listed, such as Tables, throw here
                        // before anything is logged or any upgrade file is touched.
                        throw new NotImplementedException();
                    }
            }

            // The log line uses the caller's objectType as given, not the normalized constant.
            Info(objectType + ":" + objectName + ":" + scriptRollback);

            // When an upgrade path is given, the file is read, wrapped in an SQLScript and written
            // back to the same path through WriteToFile; this file must already exist or
            // File.ReadAllText throws.
            if (scriptUpgrade != null)
            {
                SQLScript upgradeSQLScript = new SQLScript(File.ReadAllText(scriptUpgrade));
                WriteToFile(scriptUpgrade, upgradeSQLScript.Script);
            }
        }
    }
}
