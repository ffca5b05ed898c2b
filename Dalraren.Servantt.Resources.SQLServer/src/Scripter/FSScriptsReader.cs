/*
 * Reads SQL Server object definitions from a folder tree of .sql scripts. Each object kind lives
 * in its own subfolder under InputPath, and each script is turned into a typed object by that
 * type's FromScript factory. Every Get method is a lazy iterator, so no folder is checked and no
 * file is read until the caller enumerates, and each file is read only when its item is requested.
 * A missing subfolder gives an empty sequence, and files ending in ".permissions.sql" are skipped
 * for every kind. Only table parsing catches exceptions; for the other kinds, a read or parse
 * failure reaches the caller during enumeration.
 */
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{
    /// <summary>
    /// Implements the ScriptsReader overrides by mapping each object kind to one subfolder name and
    /// running the same filter, read and parse loop over that folder's files.
    /// </summary>
    public class FSScriptsReader : ScriptsReader
    {
        /// <summary>
        /// Subfolder names are joined to InputPath with Path.Combine, and each Get method reads
        /// exactly one of them, so renaming a constant changes where that kind is looked for.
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
		/// Only stores the path; the folder is not checked here, so a wrong path shows up later as
		/// empty results rather than an exception.
		/// </summary>
		public FSScriptsReader(string inputPath)
        {
            InputPath = inputPath;
        }

        /// <summary>
        /// The iterator bodies read InputPath on the first MoveNext, not when a Get method is
        /// called, so changing it between calling a Get method and enumerating its result changes
        /// which folder is read.
        /// </summary>
        public string InputPath
        {
            get; set;
        }

        public override IEnumerable<Table> GetTables()
        {
            // For example, an InputPath of C:\db gives C:\db\Tables.
            DirectoryInfo tableFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_TABLE));

            // A missing folder ends the iterator at once, giving an empty sequence instead of a
            // directory-not-found exception.
            if (tableFolder.Exists)
            {
                foreach (var tableFile in tableFolder.GetFiles("*.sql"))
                {
                    // Lower-casing makes the test case-insensitive, so both Orders.permissions.sql
                    // and Orders.Permissions.SQL are left out of the definitions.
                    if (!tableFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        // The read is outside the try, so an I/O failure here is not caught and
                        // ends the whole enumeration; earlier tables have already been yielded.
                        string fileContent = Alphaleonis.Win32.Filesystem.File.ReadAllText(tableFile.FullName);

                        // Starting at null lets the check below skip a file whose parse threw. The
                        // object name drops the last four characters, the ".sql" extension, so
                        // Orders.sql becomes Orders and dbo.Orders.sql becomes dbo.Orders.
                        Table table = null;
                        try
                        {
                            // Only table parsing is guarded: a script that fails to parse is
                            // reported and skipped, so a malformed table file drops out of the
                            // results instead of stopping the whole read.
                            table = Table.FromScript(new SQLScript(fileContent), tableFile.Name.Substring(0, tableFile.Name.Length - 4));
                        }
                        catch (Exception e) { Info("ERROR on " + tableFile.Name + ": " + e.Message); }

                        // Null here means the parse threw and was reported through Info, or
                        // FromScript itself returned null; either way nothing is yielded for this
                        // file.
                        if (table != null)
                        {
                            yield return table;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same folder and filter loop as GetTables, but without the try. A parse exception comes
        /// out of MoveNext, ending enumeration after any roles already yielded.
        /// </summary>
        public override IEnumerable<DatabaseRole> GetDatabaseRoles()
        {
            DirectoryInfo databaseRoleFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_DATABASEROLE));

            if (databaseRoleFolder.Exists)
            {
                foreach (var databaseRoleFile in databaseRoleFolder.GetFiles("*.sql"))
                {
                    if (!databaseRoleFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        // The name passed to FromScript is the file name minus ".sql", for example
                        // db_reader.sql gives db_reader.
                        DatabaseRole databaseRole = DatabaseRole.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(databaseRoleFile.FullName)), databaseRoleFile.Name.Substring(0, databaseRoleFile.Name.Length - 4));
                        yield return databaseRole;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Schemas subfolder in the same way. A failing schema script stops the whole
        /// sequence rather than being skipped.
        /// </summary>
        public override IEnumerable<Schema> GetSchemas()
        {
            DirectoryInfo schemaFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_SCHEMA));

            if (schemaFolder.Exists)
            {
                foreach (var schemaFile in schemaFolder.GetFiles("*.sql"))
                {
                    if (!schemaFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        Schema schema = Schema.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(schemaFile.FullName)), schemaFile.Name.Substring(0, schemaFile.Name.Length - 4));
                        yield return schema;
                    }
                }
            }
        }

        /// <summary>
        /// Stored procedures follow the unguarded pattern, so one unparsable script ends the
        /// enumeration at that file.
        /// </summary>
        public override IEnumerable<StoredProcedure> GetStoredProcedures()
        {
            DirectoryInfo storedProcedureFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_STOREDPROCEDURE));

            if (storedProcedureFolder.Exists)
            {
                foreach (var storedProcedureFile in storedProcedureFolder.GetFiles("*.sql"))
                {
                    if (!storedProcedureFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        StoredProcedure storedProcedure = StoredProcedure.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(storedProcedureFile.FullName)), storedProcedureFile.Name.Substring(0, storedProcedureFile.Name.Length - 4));

                        yield return storedProcedure;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Triggers subfolder, which holds table-level triggers; database-level ones are
        /// read from a separate folder by GetDDLTriggers.
        /// </summary>
        public override IEnumerable<Trigger> GetTriggers()
        {
            DirectoryInfo triggerFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_TRIGGER));

            if (triggerFolder.Exists)
            {
                foreach (var triggerFile in triggerFolder.GetFiles("*.sql"))
                {
                    if (!triggerFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        Trigger trigger = Trigger.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(triggerFile.FullName)), triggerFile.Name.Substring(0, triggerFile.Name.Length - 4));

                        yield return trigger;
                    }
                }
            }
        }

        /// <summary>
        /// Functions are parsed one file at a time as the caller advances, so a later broken file
        /// only fails when it is reached.
        /// </summary>
        public override IEnumerable<UserDefinedFunction> GetUserDefinedFunctions()
        {
            DirectoryInfo userDefinedFunctionFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_USERDEFINEDFUNCTION));

            if (userDefinedFunctionFolder.Exists)
            {
                foreach (var userDefinedFunctionFile in userDefinedFunctionFolder.GetFiles("*.sql"))
                {
                    if (!userDefinedFunctionFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        UserDefinedFunction userDefinedFunction = UserDefinedFunction.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(userDefinedFunctionFile.FullName)), userDefinedFunctionFile.Name.Substring(0, userDefinedFunctionFile.Name.Length - 4));

                        yield return userDefinedFunction;
                    }
                }
            }
        }

        /// <summary>
        /// User-defined data types come from their own folder and are kept separate from
        /// user-defined table types.
        /// </summary>
        public override IEnumerable<UserDefinedDataType> GetUserDefinedDataTypes()
        {
            DirectoryInfo userDefinedDataTypeFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_USERDEFINEDDATATYPE));

            if (userDefinedDataTypeFolder.Exists)
            {
                foreach (var userdefinedDataTypeFile in userDefinedDataTypeFolder.GetFiles("*.sql"))
                {
                    if (!userdefinedDataTypeFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        UserDefinedDataType userDefinedDataType = UserDefinedDataType.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(userdefinedDataTypeFile.FullName)), userdefinedDataTypeFile.Name.Substring(0, userdefinedDataTypeFile.Name.Length - 4));

                        yield return userDefinedDataType;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the UserDefinedTableTypes subfolder with the same skip-permissions and
        /// strip-extension rules.
        /// </summary>
        public override IEnumerable<UserDefinedTableType> GetUserDefinedTableTypes()
        {
            DirectoryInfo userDefinedTableTypeFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_USERDEFINEDTABLETYPE));

            if (userDefinedTableTypeFolder.Exists)
            {
                foreach (var userDefinedTableTypeFile in userDefinedTableTypeFolder.GetFiles("*.sql"))
                {
                    if (!userDefinedTableTypeFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        UserDefinedTableType userDefinedTableType = UserDefinedTableType.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(userDefinedTableTypeFile.FullName)), userDefinedTableTypeFile.Name.Substring(0, userDefinedTableTypeFile.Name.Length - 4));

                        yield return userDefinedTableType;
                    }
                }
            }
        }

		/// <summary>
		/// Users follow the unguarded pattern; a missing Users folder gives an empty sequence.
		/// </summary>
		public override IEnumerable<User> GetUsers()
		{
            DirectoryInfo userFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_USER));

            if (userFolder.Exists)
            {
                foreach (var userFile in userFolder.GetFiles("*.sql"))
                {
                    if (!userFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        User user = User.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(userFile.FullName)), userFile.Name.Substring(0, userFile.Name.Length - 4));
                        yield return user;
                    }
                }
            }
        }



        /// <summary>
        /// Views follow the same pattern, and the yielded order is whatever order GetFiles returns;
        /// no sorting is applied.
        /// </summary>
        public override IEnumerable<View> GetViews()
        {
            DirectoryInfo viewFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_VIEW));

            if (viewFolder.Exists)
            {
                foreach (var viewFile in viewFolder.GetFiles("*.sql"))
                {
                    if (!viewFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        View view = View.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(viewFile.FullName)), viewFile.Name.Substring(0, viewFile.Name.Length - 4));

                        yield return view;
                    }
                }
            }
        }

        /// <summary>
        /// Database-level triggers come from the DDL Triggers subfolder, whose name contains a
        /// space, which Path.Combine handles with no quoting.
        /// </summary>
        public override IEnumerable<DDLTrigger> GetDDLTriggers()
        {
            DirectoryInfo ddlTriggerFolder = new DirectoryInfo(Path.Combine(InputPath, SUBFOLDER_DDLTRIGGER));

            if (ddlTriggerFolder.Exists)
            {
                foreach (var ddlTriggerFile in ddlTriggerFolder.GetFiles("*.sql"))
                {
                    if (!ddlTriggerFile.FullName.ToLower().EndsWith(".permissions.sql"))
                    {
                        DDLTrigger ddlTrigger = DDLTrigger.FromScript(new SQLScript(Alphaleonis.Win32.Filesystem.File.ReadAllText(ddlTriggerFile.FullName)), ddlTriggerFile.Name.Substring(0, ddlTriggerFile.Name.Length - 4));

                        yield return ddlTrigger;
                    }
                }
            }
        }
    }
}
