using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Dalraren.SQLServer.SQLObjects;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter {
    /// <summary>
    /// Base for readers that collect SQL objects from some source. Subclasses supply each kind
    /// through the Get methods and can override Info to show progress and ScriptingMessage to
    /// change its wording.
    /// </summary>
    public abstract class ScriptsReader {
        // Stop reading once 2027/03/01 is reached:
        private DateTime dateLimit = new DateTime(2027, 03, 01);
        // This is used to determine whether or not the object provided should be scripted:
        public Func<SQLObject, Boolean> ShouldScriptObject { get; set; }
        // Whether it should script the tables:
        public Boolean ShouldScriptTables { get; set; }
        // Whether it should script the stored procedures:
        public Boolean ShouldScriptStoredProcedures { get; set; }
        // Whether it should script the views:
        public Boolean ShouldScriptViews { get; set; }
        // Whether it should script the triggers:
        public Boolean ShouldScriptTriggers { get; set; }
        // Whether it should script the user defined functions:
        public Boolean ShouldScriptUserDefinedFunctions { get; set; }
        // Whether it should script the user defined data types:
        public Boolean ShouldScriptUserDefinedDataTypes { get; set; }
        // Whether it should script the user defined table types:
        public Boolean ShouldScriptUserDefinedTableTypes { get; set; }
        // Whether it should script the users:
        public Boolean ShouldScriptUsers { get; set; }
        // Whether it should script the roles:
        public Boolean ShouldScriptDatabaseRoles { get; set; }
        // Whether it should script the ddl triggers:
        public Boolean ShouldScriptDDLTriggers { get; set; }
        // Whether it should script the schemas:
        public Boolean ShouldScriptSchemas { get; set; }
        // This is called after each type of objects is scripted:
        public Action<SQLObject.SQLObjectType> ObjectsTypeScriptedCallback { get; set; }
        // Contains the list of all the extracted SQL objects:
        public SQLObjectCollection ExtractedSQLObjects = new SQLObjectCollection();
        // This is used to keep track of the results of this class:
        public ScriptsReader.ScriptsReaderResult Result;
        // This controls the DoWork event if available:
        public DoWorkEventArgs WorkEventArgs = null;
        // This is used in combination with DoWorkEventArgs to make the thread wait while canceling:
        public AutoResetEvent CancelEvent = new AutoResetEvent(false);
        // This is the constructor:
        public ScriptsReader() {
            // Every kind is enabled by default. Callers switch kinds off after construction.
            ShouldScriptTables = true;
            ShouldScriptStoredProcedures = true;
            ShouldScriptViews = true;
            ShouldScriptTriggers = true;
            ShouldScriptUserDefinedFunctions = true;
            ShouldScriptUserDefinedDataTypes = true;
            ShouldScriptUserDefinedTableTypes = true;
            ShouldScriptUsers = true;
            ShouldScriptDatabaseRoles = true;
            ShouldScriptDDLTriggers = true;
            ShouldScriptSchemas = true;
            Result = new ScriptsReaderResult(false);
        }
        // This function is where all extracting takes place:
        public void ReadAllSQLObjects() {
            // The kinds are read in the order of the calls below, so ObjectsTypeScriptedCallback
            // reports them in that order. After a cancel, each later call sees Cancel at its
            // start, sets CancelEvent again and returns.
            Info("========== Reading All SQL Objects... ==========");
            // Read the tables:
            ReadTables();
            // Read the stored procedures:
            ReadStoredProcedures();
            // Read the views:
            ReadViews();
            // Read the triggers:
            ReadTriggers();
            // Read the user defined functions:
            ReadUserDefinedFunctions();
            ReadUserDefinedDataTypes();
            ReadUserDefinedTableTypes();
            // Read the users:
            ReadUsers();
            // Read the database roles:
            ReadDatabaseRoles();
            // Read the ddl triggers:
            ReadDDLTriggers();
            // Read the schemas:
            ReadSchemas();
            Info("========== Reading All SQL Objects DONE! ==========");
        }
        // This is the method called to print information anywhere:
        protected void Info(String format, params Object[] args) {
            // The arguments are formatted before the single-argument overload is called, so the
            // format must be valid for String.Format. A stray brace in the format string throws
            // FormatException.
            Info(String.Format(format, args));
        }
        /// <summary>
        /// Does nothing here, so messages are dropped unless a subclass overrides this.
        /// </summary>
        protected virtual void Info(String format) {
        }
        // Used inside messages, to describe what type of scripting is happening:
        protected virtual String ScriptingMessage() {
            // Put in front of each per-object message, for example "Reading Script from folder for
            // Table {0}...".
            return "Reading Script from folder for";
        }
        // All methods below are used to script different objects:
        public virtual void ReadTables() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                // Returning here skips both the kind's loop and its callback.
                CancelEvent.Set();
                return;
            }
            // A disabled kind returns without a message and without raising the callback.
            if (!ShouldScriptTables) {
                return;
            }
            Info("========== Reading Tables... ==========");
            // Loop through all the tables:
            foreach (Table table in GetTables()) {
                // The filter runs before the cancel check, so a long run of rejected objects is
                // walked through without looking at Cancel.
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(table)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    // Cancel is checked between objects, so objects already added stay in
                    // ExtractedSQLObjects and the collection holds a partial result.
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    // Unlike a cancel, this does not set CancelEvent, so a thread waiting for the
                    // cancel event is not released by this exit.
                    return;
                }
                Info(ScriptingMessage() + " Table {0}...", table.FullName);
                ExtractedSQLObjects.Add(table);
            }
            // Reached only when the loop finishes, even with zero objects.
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.Table);
            }
        }
        public virtual void ReadStoredProcedures() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptStoredProcedures) {
                return;
            }
            Info("========== Reading Stored Procedures... ==========");
            // Loop through all the stored procedures:
            foreach (StoredProcedure storedProcedure in GetStoredProcedures()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(storedProcedure)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " Stored Procedure {0}...", storedProcedure.FullName);
                ExtractedSQLObjects.Add(storedProcedure);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.StoredProcedure);
            }
        }
        public virtual void ReadViews() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptViews) {
                return;
            }
            Info("========== Reading Views... ==========");
            // Loop through all the views:
            foreach (View view in GetViews()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(view)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " View {0}...", view.FullName);
                ExtractedSQLObjects.Add(view);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.View);
            }
        }
        public virtual void ReadTriggers() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptTriggers) {
                return;
            }
            Info("========== Reading Triggers... ==========");
            // Loop through all the triggers:
            foreach (Trigger trigger in GetTriggers()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(trigger)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " Trigger {0}...", trigger.FullName);
                ExtractedSQLObjects.Add(trigger);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.Trigger);
            }
        }
        public virtual void ReadUserDefinedFunctions() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptUserDefinedFunctions) {
                return;
            }
            Info("========== Reading Functions... ==========");
            // Loop through all the user defined functions:
            foreach (UserDefinedFunction userDefinedFunction in GetUserDefinedFunctions()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(userDefinedFunction)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " Function {0}...", userDefinedFunction.FullName);
                ExtractedSQLObjects.Add(userDefinedFunction);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.UserDefinedFunction);
            }
        }
        public virtual void ReadUserDefinedDataTypes() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptUserDefinedDataTypes) {
                return;
            }
            Info("========== Reading Data Types... ==========");
            // Loop through all the user defined data types:
            foreach (UserDefinedDataType userDefinedDataType in GetUserDefinedDataTypes()) {
                if(ShouldScriptObject != null) {
                    if(!ShouldScriptObject(userDefinedDataType)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " Data Type {0}...", userDefinedDataType.FullName);
                ExtractedSQLObjects.Add(userDefinedDataType);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.UserDefinedDataType);
            }
        }
        public virtual void ReadUserDefinedTableTypes() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptUserDefinedTableTypes) {
                return;
            }
            Info("========== Reading Table Types... ==========");
            // Loop through all the user defined table types:
            foreach (UserDefinedTableType userDefinedTableType in GetUserDefinedTableTypes()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(userDefinedTableType)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " Table Type {0}...", userDefinedTableType.FullName);
                ExtractedSQLObjects.Add(userDefinedTableType);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.UserDefinedTableType);
            }
        }
        public virtual void ReadUsers() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptUsers) {
                return;
            }
            Info("========== Reading Users... ==========");
            foreach (User user in GetUsers()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(user)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " User {0}...", user.FullName);
                ExtractedSQLObjects.Add(user);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.User);
            }
        }
        public virtual void ReadDatabaseRoles() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptDatabaseRoles) {
                return;
            }
            Info("========== Reading Roles... ==========");
            // Loop through the database roles:
            foreach (DatabaseRole databaseRole in GetDatabaseRoles()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(databaseRole)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " Role {0}...", databaseRole.FullName);
                ExtractedSQLObjects.Add(databaseRole);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.DatabaseRole);
            }
        }
        public virtual void ReadDDLTriggers() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptDDLTriggers) {
                return;
            }
            Info("========== Reading DDL Triggers... ==========");
            // Loop through the ddl triggers:
            foreach (DDLTrigger ddlTrigger in GetDDLTriggers()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(ddlTrigger)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " DDL Trigger {0}...", ddlTrigger.FullName);
                ExtractedSQLObjects.Add(ddlTrigger);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.DDLTrigger);
            }
        }
        public virtual void ReadSchemas() {
            // If the worker is cancelled, stop the process:
            if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                CancelEvent.Set();
                return;
            }
            if (!ShouldScriptSchemas) {
                return;
            }
            Info("========== Reading Schemas... ==========");
            // Loop through all the schemas:
            foreach (Schema schema in GetSchemas()) {
                if (ShouldScriptObject != null) {
                    if (!ShouldScriptObject(schema)) {
                        continue;
                    }
                }
                // If the worker is cancelled, stop the process:
                if (WorkEventArgs != null && WorkEventArgs.Cancel) {
                    CancelEvent.Set();
                    return;
                }
                // If the date limit has been reached, stop the process:
                if (DateTime.Now >= dateLimit) {
                    return;
                }
                Info(ScriptingMessage() + " Schema {0}...", schema.FullName);
                ExtractedSQLObjects.Add(schema);
            }
            if (ObjectsTypeScriptedCallback != null) {
                ObjectsTypeScriptedCallback(SQLObject.SQLObjectType.Schema);
            }
        }
        /// <summary>
        /// Each Get method is enumerated at most once per Read call. If the enumeration is lazy,
        /// the cancel and date checks run between items as they are produced.
        /// </summary>
        public abstract IEnumerable<Table> GetTables();
        public abstract IEnumerable<StoredProcedure> GetStoredProcedures();
        public abstract IEnumerable<View> GetViews();
        public abstract IEnumerable<Trigger> GetTriggers();
        public abstract IEnumerable<UserDefinedFunction> GetUserDefinedFunctions();
        public abstract IEnumerable<UserDefinedDataType> GetUserDefinedDataTypes();
        public abstract IEnumerable<UserDefinedTableType> GetUserDefinedTableTypes();
        public abstract IEnumerable<User> GetUsers();
        public abstract IEnumerable<DatabaseRole> GetDatabaseRoles();
        public abstract IEnumerable<DDLTrigger> GetDDLTriggers();
        public abstract IEnumerable<Schema> GetSchemas();
        // This class is used to track the results of the scripts reader:
        public class ScriptsReaderResult {
            public Boolean Success { get; set; }
            public ScriptsReaderResult(Boolean success) {
                Success = success;
            }
        }
    }
}
