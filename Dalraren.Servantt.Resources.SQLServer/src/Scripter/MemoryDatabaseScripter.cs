/*
 * Collects scripted database objects in memory: the constructor attaches a handler to each of
 * eleven scripted events, and every handler appends its event's object to ExtractedSQLObjects.
 * Only ScriptTables clears that collection, so a run that starts with tables gets a fresh list and
 * later Script calls add to it. Separately, rollback scripts are extracted for one named object or
 * for a list of them and written through the overridable WriteToFile. The SUBFOLDER_ constants
 * serve both as folder names and as the type keys that extraction matches.
 */
using System;
using System.Linq;
using System.IO;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{
    public class MemoryDatabaseScripter : DatabaseScripter
    {
        /// <summary>
        /// Besides naming folders, these strings are the keys matched against object types in
        /// ExtractSpecifiedObjects and, in the console scripter, the names of the single-object
        /// switches.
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

        public MemoryDatabaseScripter(SQLServerDatabase database) : base(database)
        {
            // These handlers are what fill ExtractedSQLObjects, and each one adds its event's
            // object unchanged.
            TableScripted += DatabaseFilesystemScripter_TableScripted;
            StoredProcedureScripted += DatabaseFilesystemScripter_StoredProcedureScripted;
            ViewScripted += DatabaseFilesystemScripter_ViewScripted;
            UserDefinedFunctionScripted += DatabaseFilesystemScripter_UserDefinedFunctionScripted;
            UserDefinedDataTypeScripted += DatabaseScripter_UserDefinedDataTypeScripted;
            UserDefinedTableTypeScripted += DatabaseScripter_UserDefinedTableTypeScripted;
            TriggerScripted += DatabaseFilesystemScripter_TriggerScripted;
            DDLTriggerScripted += DatabaseFilesystemScripter_DDLTriggerScripted;
            SchemaScripted += DatabaseFilesystemScripter_SchemaScripted;
            DatabaseRoleScripted += DatabaseFilesystemScripter_DatabaseRoleScripted;
            UserScripted += DatabaseFilesystemScripter_UserScripted;
        }


        /// <summary>
        /// Holds every object reported by the scripted events and is emptied only by ScriptTables.
        /// </summary>
        public SQLObjectCollection ExtractedSQLObjects = new SQLObjectCollection();

        private void DatabaseFilesystemScripter_TableScripted(object sender, DatabaseScripter.TableEventArgs e)
        {
            ExtractedSQLObjects.Add(e.Table);
        }

        public override void ScriptTables()
        {
            // Clearing happens before the base call, so objects from an earlier run are dropped.
            // Anything added by a Script call made before ScriptTables is lost here too.
            ExtractedSQLObjects.Clear();
            base.ScriptTables();
        }

        private void DatabaseFilesystemScripter_StoredProcedureScripted(object sender, DatabaseScripter.StoredProcedureEventArgs e)
        {
            ExtractedSQLObjects.Add(e.StoredProcedure);
        }

        /// <summary>
        /// Like the other pass-through overrides, this adds nothing to the base call; collection
        /// happens in the event handler.
        /// </summary>
        public override void ScriptStoredProcedures()
        {
            base.ScriptStoredProcedures();
        }

        private void DatabaseFilesystemScripter_ViewScripted(object sender, DatabaseScripter.ViewEventArgs e)
        {
            ExtractedSQLObjects.Add(e.View);
        }

        public override void ScriptViews()
        {
            base.ScriptViews();
        }

        private void DatabaseFilesystemScripter_UserDefinedFunctionScripted(object sender, DatabaseScripter.UserDefinedFunctionEventArgs e)
        {
            ExtractedSQLObjects.Add(e.UserDefinedFunction);
        }

        private void DatabaseScripter_UserDefinedDataTypeScripted(object sender, DatabaseScripter.UserDefinedDataTypeEventArgs e)
        {
            ExtractedSQLObjects.Add(e.UserDefinedDataType);
        }

        private void DatabaseScripter_UserDefinedTableTypeScripted(object sender, DatabaseScripter.UserDefinedTableTypeEventArgs e)
        {
            ExtractedSQLObjects.Add(e.UserDefinedTableType);
        }

        public override void ScriptUserDefinedFunctions()
        {
            base.ScriptUserDefinedFunctions();
        }

        private void DatabaseFilesystemScripter_TriggerScripted(object sender, DatabaseScripter.TriggerEventArgs e)
        {
            ExtractedSQLObjects.Add(e.Trigger);
        }

        public override void ScriptTriggers()
        {
            base.ScriptTriggers();
        }

        private void DatabaseFilesystemScripter_DDLTriggerScripted(object sender, DatabaseScripter.DDLTriggerEventArgs e)
        {
            ExtractedSQLObjects.Add(e.DDLTrigger);
        }

        public override void ScriptDDLTriggers()
        {
            base.ScriptDDLTriggers();
        }

        private void DatabaseFilesystemScripter_SchemaScripted(object sender, SchemaEventArgs e)
        {
            ExtractedSQLObjects.Add(e.Schema);
        }

        public override void ScriptSchemas()
        {
            base.ScriptSchemas();
        }

        private void DatabaseFilesystemScripter_DatabaseRoleScripted(object sender, DatabaseRoleEventArgs e)
        {
            ExtractedSQLObjects.Add(e.DatabaseRole);
        }

        public override void ScriptDatabaseRoles()
        {
            base.ScriptDatabaseRoles();
        }

        private void DatabaseFilesystemScripter_UserScripted(object sender, UserEventArgs e)
        {
            ExtractedSQLObjects.Add(e.User);
        }

        public override void ScriptUsers()
        {
            base.ScriptUsers();
        }



        /// <summary>
        /// Every file write in this class goes through this hook, so a subclass override, such as
        /// the console scripter's, also covers rollback and upgrade output.
        /// </summary>
        protected virtual void WriteToFile(string filePath, string script)
        {
            Dalraren.Common.IO.IOHelper.WriteToFile(filePath, script);
        }



        protected virtual void ExtractSpecificObject(string outputFile, string _StoredProcedure, string _View, string _UserDefinedFunction, string _Trigger)
        {
            // A missing file name is logged and ends the process with exit code -1, before any
            // object is looked up.
            if (string.IsNullOrEmpty(outputFile))
            {
                Info("Nome de arquivo não especificado");
                Environment.Exit(-1);
            }

            // Only the first non-empty argument in the order procedure, view, function, trigger is
            // scripted, because each branch exits with code 0. Given both _View "dbo.V" and
            // _Trigger "dbo.T", only dbo.V is written. If all four are empty, the method returns
            // without writing.
            if (!string.IsNullOrEmpty(_StoredProcedure))
            {
                StoredProcedure sp = StoredProcedure.FromIdentifier(_StoredProcedure);
                SQLScript script = ScriptRollback(sp, out bool skipped);
                WriteToFile(outputFile, script.Script);
                Environment.Exit(0);
            }

            if (!string.IsNullOrEmpty(_View))
            {
                View v = View.FromIdentifier(_View);
                SQLScript script = ScriptRollback(v, out bool skipped);
                WriteToFile(outputFile, script.Script);
                Environment.Exit(0);
            }

            if (!string.IsNullOrEmpty(_UserDefinedFunction))
            {
                UserDefinedFunction udf = UserDefinedFunction.FromIdentifier(_UserDefinedFunction);
                SQLScript script = ScriptRollback(udf, out bool skipped);
                WriteToFile(outputFile, script.Script);
                Environment.Exit(0);
            }

            if (!string.IsNullOrEmpty(_Trigger))
            {
                Trigger t = Trigger.FromIdentifier(_Trigger);
                SQLScript script = ScriptRollback(t, out bool skipped);
                WriteToFile(outputFile, script.Script);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Writes the rollback script for one object, named by its type, to the scriptRollback
        /// path. An objectType that matches no case throws NotImplementedException, and nothing is
        /// written or logged. The type is matched to one of the SUBFOLDER_ constants ignoring case.
        /// </summary>
        protected virtual void ExtractSpecifiedObjects(string objectType, string objectName, string scriptRollback, string scriptUpgrade)
        {
            // Matches the type to its folder constant ignoring case, as FSDatabaseScripter does.
            string knownType = new[] { SUBFOLDER_STOREDPROCEDURE, SUBFOLDER_TRIGGER, SUBFOLDER_USERDEFINEDDATATYPE, SUBFOLDER_USERDEFINEDTABLETYPE, SUBFOLDER_USERDEFINEDFUNCTION, SUBFOLDER_VIEW }
                .FirstOrDefault(t => string.Equals(t, objectType, StringComparison.OrdinalIgnoreCase)) ?? objectType;
            // Types outside the list pass through unchanged and reach default. For example,
            // "views" becomes "Views" and is scripted as a view, while "Tables" or "Schemas" stays
            // as given and throws.
            switch (knownType)
            {
                case SUBFOLDER_STOREDPROCEDURE:
                    {
                        // Each case parses the name into its object type, builds the rollback
                        // script and writes it to the scriptRollback path. The cases differ only
                        // in the type used.
                        StoredProcedure sp = StoredProcedure.FromIdentifier(objectName);
                        SQLScript script = ScriptRollback(sp, out bool skipped);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }
                case SUBFOLDER_TRIGGER:
                    {
                        Trigger t = Trigger.FromIdentifier(objectName);
                        SQLScript script = ScriptRollback(t, out bool skipped);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }
                case SUBFOLDER_USERDEFINEDDATATYPE:
                    {
                        UserDefinedDataType t = UserDefinedDataType.FromIdentifier(objectName);
                        SQLScript script = ScriptRollback(t, out bool skipped);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }

                case SUBFOLDER_USERDEFINEDTABLETYPE:
                    {
                        UserDefinedTableType t = UserDefinedTableType.FromIdentifier(objectName);
                        SQLScript script = ScriptRollback(t, out bool skipped);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }
                case SUBFOLDER_USERDEFINEDFUNCTION:
                    {
                        UserDefinedFunction udf = UserDefinedFunction.FromIdentifier(objectName);
                        SQLScript script = ScriptRollback(udf, out bool skipped);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }
                case SUBFOLDER_VIEW:
                    {
                        View v = View.FromIdentifier(objectName);
                        SQLScript script = ScriptRollback(v, out bool skipped);
                        WriteToFile(scriptRollback, script.Script);
                        break;
                    }
                default:
                    throw new NotImplementedException();
            }
            // The log uses objectType as passed, not the matched constant: "views" with dbo.V and
            // r.sql logs "views:dbo.V:r.sql".
            Info(objectType + ":" + objectName + ":" + scriptRollback);

            // Upgrade
            if (scriptUpgrade != null)
            {
                // When an upgrade path is given, that file's current text is read and written back
                // to the same path through WriteToFile, so an override of WriteToFile also sees
                // it. File.ReadAllText throws if the file does not exist.
                SQLScript script = new SQLScript(File.ReadAllText(scriptUpgrade));
                WriteToFile(scriptUpgrade, script.Script);
            }
        }
    }
}
