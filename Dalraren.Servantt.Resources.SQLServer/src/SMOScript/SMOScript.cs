/*
 * Builds upgrade and rollback SQL scripts from the changes one scripting run makes to the object
 * scripts in outputPath. Main saves the existing scripts and sets up a ConsoleFSDatabaseScripter
 * with a filter that skips some audit tables and with a column order. It then lets the scripter
 * rewrite the scripts and has ExistingObjects sort every script into Added, Modified, Unmodified
 * or Deleted. The changed objects fill two buffers in four sections bracketed by one GUID. The
 * buffers reach Upgrade.SQL and Rollback.SQL only when something changed. The MoveColumn helpers
 * move a column's definition line between two line lists and drop that column from a column list.
 */
using Dalraren.Common.Console;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SQLObjectType = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectType;
// Table here is SMO's table (the code reads its Schema and Parent.Tables), not the SQLObjects one.
using Table = Microsoft.SqlServer.Management.Smo.Table;

namespace Dalraren.Servantt.Resources.SQLServer.SMOScript
{
    public class SMOScript
    {
        public int Main(string[] args)
        {


            // Names the folder that holds the object scripts and that receives Upgrade.SQL and
            // Rollback.SQL.
            string outputPath = ConsoleHelper.GetCommandLineParameterValue(args, "outputpath");

            SQLServerCredentials credentials = new SQLServerCredentials(new Dalraren.SQLServer.SQLServer("localhost"), "sa", "<password>");
            Scripter.ConsoleFSDatabaseScripter scripter = new Scripter.ConsoleFSDatabaseScripter(args);
            // All values returned for IGNORESCHEMA are added; the audit filter below reads this
            // same list whenever the scripter calls it.
            scripter.IgnoredSchemas.AddRange(ConsoleHelper.GetCommandLineParameterValues(args, "IGNORESCHEMA"));
           

            SQLScript.ExtractIdentifiers(@"CREATE TABLE [Employee]]] 
(
EmployeeID int IDENTITY (1,1) NOT NULL,
FirstName varchar(30),
LastName varchar(30)
)

create table ""aleluia]["" (teste int)
drop table [aleluia]][]

        drop table[joao].[jose]
        e[joao].""jose""   e ""joao[]"".[jose]]].maria

'John', 'O''malley''s'
'John''Doe'");

            // Leaves out audit tables named "Audit_" + table + an ignored schema, so ignoring a
            // schema also drops its audit copies.
            scripter.ShouldScriptObject = delegate (SqlSmoObject obj)
            {
                // Objects other than SMO tables are always scripted, and so are tables outside the
                // AUDIT schema, compared upper-case.
                if (obj is Table)
                {
                    Table t = (Table)obj;
                    string tableName = t.Name;
                    // Example: with IGNORESCHEMA Sales, AUDIT.Audit_OrdersSales is skipped, while
                    // dbo.Audit_OrdersSales is kept because its schema is not AUDIT.
                    if (t.Schema.ToUpper() == "AUDIT" && scripter.IgnoredSchemas.Any(ignoredSchema => (tableName.StartsWith("Audit_") && tableName.EndsWith(ignoredSchema))))
                        return false;
                    return true;

                }
                return true;
            };
            // Sorts the given list in place and returns it; it expects at least one column, since
            // the parent table is read from the first one.
            scripter.ReorderTableColumns = delegate (List<Column> columns)
            {
                Table t = (Table)columns.First().Parent;
                Table originalTable = null;
                // For an audit table, the name after the six-character "Audit_" prefix is split at
                // its first uppercase letter to find the source table. For example, "Audit_abcDef"
                // gives "abc" and "Def", which go to the Tables indexer as its second and first
                // arguments; with no uppercase letter the second part is empty.
                if (t.Name.StartsWith("Audit_"))
                {
                    int i;
                    string tableName = t.Name.Substring(6);
                    for (i = 0; i < tableName.Length; i++)
                    {
                        if (char.IsUpper(tableName[i]))
                            break;
                    }
                    string schemaName = tableName.Substring(i);
                    tableName = tableName.Substring(0, i);
                    originalTable = t.Parent.Tables[schemaName, tableName];
                    // A missing source table stops the reorder with an exception instead of
                    // sorting without one.
                    if (originalTable == null)
                        throw new Exception("Original Table not found for table " + t.Name);
                }
                // The position of a name in this list sets the order of the audit columns among
                // themselves.
                List<string> auditColumns = new string[] { "AuditStartDate", "AuditEndDate", "AuditInsertUpdate", "AuditInsertUpdateUserID", "AuditInsertUpdateUsername", "AuditInsertUpdateTransactionGUID", "AuditDeleteUserID", "AuditDeleteUsername", "AuditDeleteTransactionGUID" }.ToList();
                // Column order: current primary key first, then columns that exist in the source
                // table ahead of new ones, then the source table's primary key, then the audit
                // columns in list order, then the other columns by name.
                columns.Sort(delegate (Column x, Column y)
                {
                    // Example for an audit table whose source has primary key Id, with columns
                    // AuditStartDate, Id, Name, NewCol and its own key AuditKey: the order is
                    // AuditKey, Id, Name, AuditStartDate, NewCol. AuditStartDate and NewCol are
                    // both absent from the source, so they come last, with the audit column first.
                    if (x.InPrimaryKey && !y.InPrimaryKey)
                        return -1;
                    if (!x.InPrimaryKey && y.InPrimaryKey)
                        return 1;

                    // A column is new when the source table lacks it. For a non-audit table
                    // originalTable is null, so no column is new and none counts as in the source
                    // key, which leaves: primary key, audit columns, then name.
                    bool xIsNewColumn = originalTable != null && originalTable.Columns[x.Name] == null;
                    bool yIsNewColumn = originalTable != null && originalTable.Columns[y.Name] == null;
                    if (xIsNewColumn && !yIsNewColumn)
                        return 1;
                    if (!xIsNewColumn && yIsNewColumn)
                        return -1;
                    if (!xIsNewColumn && !yIsNewColumn)
                    {
                        // Indexing originalTable.Columns cannot yield null here, because both
                        // columns were just found in the source table.
                        bool xInPrimaryKey = (originalTable != null ? originalTable.Columns[x.Name].InPrimaryKey : false);
                        bool yInPrimaryKey = (originalTable != null ? originalTable.Columns[y.Name].InPrimaryKey : false);

                        if (!xInPrimaryKey && yInPrimaryKey)
                            return 1;
                        if (xInPrimaryKey && !yInPrimaryKey)
                            return -1;
                    }

                    int xIndex = auditColumns.IndexOf(x.Name);
                    int yIndex = auditColumns.IndexOf(y.Name);
                    // Two audit columns follow the list order, an audit column goes before a plain
                    // one, and two plain columns are compared by name.
                    if (xIndex > -1 && yIndex > -1)
                        return xIndex.CompareTo(yIndex);
                    if (xIndex > -1 || yIndex > -1)
                        return (xIndex > -1) ? -1 : 1;
                    // String.CompareTo compares culture-sensitively, not by code point.
                    return x.Name.CompareTo(y.Name);
                });

                return columns;
            };
            // Taken before scripting, so the files the run writes carry a later LastWriteTimeUtc;
            // that is how ExistingObjects tells rewritten scripts from ones left over.
            var scriptedSince = DateTime.UtcNow;
            // Must run before ScriptAllSQLObjects overwrites these files, because the saved texts
            // are what Modified and Deleted objects roll back to.
            var previousScripts = ExistingObjects.ReadScripts(outputPath);
            scripter.ScriptAllSQLObjects();

            List<SQLObject> SQLObjects = new List<SQLObject>();
            SQLObjects.LoadPreviouslyExistingObjects(outputPath, previousScripts, scriptedSince);

            SQLScript masterScript = new SQLScript("");
            StringBuilder upgradeScript = new StringBuilder();
            StringBuilder rollbackScript = new StringBuilder();
            // One GUID tags the START and END markers of both buffers, so a run's block can be
            // matched across Upgrade.SQL and Rollback.SQL.
            string guid = Guid.NewGuid().ToString("D");
            upgradeScript.AppendLine("---------------------------[" + guid + "]-[START]----------------------------------------");
            upgradeScript.AppendLine("-- Database reverse-engineered at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            upgradeScript.AppendLine("---------------------------[" + guid + "]-[/START]---------------------------------------");

            rollbackScript.AppendLine("---------------------------[" + guid + "]-[START]----------------------------------------");
            rollbackScript.AppendLine("-- Database reverse-engineered at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            rollbackScript.AppendLine("---------------------------[" + guid + "]-[/START]---------------------------------------");

            upgradeScript.AppendLine("");
            rollbackScript.AppendLine("");

            // Each section prints its header only before its first object, so an empty section
            // leaves no header; the flag is reset before every section.
            bool first = true;

            // The sections come in this order: modified tables, added tables, other added or
            // modified objects, deleted objects.
            foreach (SQLObject obj in SQLObjects.Where(x => x.ObjectStatus == SQLObjectStatus.Modified && x.ObjectType == SQLObjectType.Table))
            {
                if (first)
                {
                    upgradeScript.AppendLine(" --------------- UPGRADE Modified Tables (this script should be hand-edited!) --------------- ");
                    rollbackScript.AppendLine(" --------------- ROLLBACK Modified Tables (this script should be hand-edited!) --------------- ");
                }
                first = false;
                upgradeScript.AppendLine(" -- " + obj.LocalFilePath);
                rollbackScript.AppendLine(" -- " + obj.LocalFilePath);
                // A modified table gets no generated statement, only a commented ALTER TABLE
                // sample in each buffer to be rewritten by hand.
                upgradeScript.AppendLine(@"/*
ALTER TABLE [{0}].[{1}]
    ADD coluna VARCHAR(20) NULL,
    ADD coluna2 INT NOT NULL
*/");
                rollbackScript.AppendLine(@"/*
ALTER TABLE [{0}].[{1}]
    DROP coluna,
    DROP coluna2
*/");
                upgradeScript.AppendLine("--");
                rollbackScript.AppendLine("--");
                upgradeScript.AppendLine("");
                rollbackScript.AppendLine("");
            }

            first = true;
            foreach (SQLObject obj in SQLObjects.Where(x => x.ObjectStatus == SQLObjectStatus.Added && x.ObjectType == SQLObjectType.Table))
            {
                if (first)
                {
                    upgradeScript.AppendLine(" --------------- UPGRADE Added Tables --------------- ");
                    rollbackScript.AppendLine(" --------------- ROLLBACK Added Tables --------------- ");
                }
                first = false;
                upgradeScript.AppendLine(" -- " + obj.LocalFilePath);
                rollbackScript.AppendLine(" -- " + obj.LocalFilePath);

                // An added table is created from its new script and removed on rollback by its
                // drop script.
                upgradeScript.AppendLine(obj.CreateScript);
                rollbackScript.AppendLine(obj.DropScript);
                upgradeScript.AppendLine("--");
                rollbackScript.AppendLine("--");

                upgradeScript.AppendLine("");
                rollbackScript.AppendLine("");

            }

            first = true;
            foreach (SQLObject obj in SQLObjects.Where(x => (x.ObjectStatus == SQLObjectStatus.Modified || x.ObjectStatus == SQLObjectStatus.Added) && x.ObjectType != SQLObjectType.Table))
            {
                if (first)
                {
                    upgradeScript.AppendLine(" --------------- UPGRADE Added/Modified Objects --------------- ");
                    rollbackScript.AppendLine(" --------------- ROLLBACK Added/Modified Objects --------------- ");
                }
                first = false;
                upgradeScript.AppendLine(" -- " + obj.LocalFilePath);
                rollbackScript.AppendLine(" -- " + obj.LocalFilePath);

                // An added object is created on upgrade and dropped on rollback. A modified one
                // reruns its new script, and its rollback reruns the text its file held before the
                // run.
                if (obj.ObjectStatus == SQLObjectStatus.Added)
                {
                    SQLScript sql = new SQLScript(obj.CreateScript);
                    if (obj.ObjectType != SQLObjectType.Relationships && obj.ObjectType != SQLObjectType.Defaults && obj.ObjectType != SQLObjectType.DatabaseRole)
                    {
                        obj.Object?.GetType().GetProperty("Name");
                        upgradeScript.AppendLine(sql.Script);
                        rollbackScript.AppendLine(obj.DropScript);
                    }
                    else
                    {
                        upgradeScript.AppendLine(sql.Script);
                        rollbackScript.AppendLine(obj.DropScript);
                    }

                }
                else if (obj.ObjectStatus == SQLObjectStatus.Modified)
                {
                    upgradeScript.AppendLine(obj.CreateScript);
                    rollbackScript.AppendLine(obj.PreviousCreateScript);
                }
                else
                    throw new InvalidOperationException("Unexpected object status " + obj.ObjectStatus);

                upgradeScript.AppendLine("--");
                rollbackScript.AppendLine("--");

                upgradeScript.AppendLine("");
                rollbackScript.AppendLine("");

            }

            first = true;
            foreach (SQLObject obj in SQLObjects.Where(x => x.ObjectStatus == SQLObjectStatus.Deleted))
            {
                if (first)
                {
                    upgradeScript.AppendLine(" --------------- UPGRADE Deleted Objects --------------- ");
                    rollbackScript.AppendLine(" --------------- ROLLBACK Deleted Objects --------------- ");
                }
                first = false;
                upgradeScript.AppendLine(" -- " + obj.LocalFilePath);
                rollbackScript.AppendLine(" -- " + obj.LocalFilePath);

                upgradeScript.AppendLine(obj.DropScript);
                // Other deleted objects are restored on rollback from their previous script; a
                // deleted table gets only notes.
                if (obj.ObjectType == SQLObjectType.Table)
                {
                    rollbackScript.AppendLine("-- this script should be hand-edited");
                    rollbackScript.AppendLine(" -- recreate table?? ");
                }
                else
                    rollbackScript.AppendLine(obj.PreviousCreateScript);

                upgradeScript.AppendLine("--");
                rollbackScript.AppendLine("--");

                upgradeScript.AppendLine("");
                rollbackScript.AppendLine("");
            }

            upgradeScript.AppendLine("---------------------------[" + guid + "]-[END]------------------------------------------");
            upgradeScript.AppendLine("-- Database reverse-engineered at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            upgradeScript.AppendLine("---------------------------[" + guid + "]-[/END]-----------------------------------------");

            rollbackScript.AppendLine("---------------------------[" + guid + "]-[END]------------------------------------------");
            rollbackScript.AppendLine("-- Database reverse-engineered at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            rollbackScript.AppendLine("---------------------------[" + guid + "]-[/END]-----------------------------------------");

            upgradeScript.AppendLine("");
            rollbackScript.AppendLine("");

            // Nothing is written when every object is Unmodified, so a run with no changes leaves
            // both files and the deleted scripts as they were.
            if (SQLObjects.Where(x => x.ObjectStatus != SQLObjectStatus.Unmodified).Count() > 0)
            {
                System.IO.FileInfo upgradeFile = new System.IO.FileInfo(System.IO.Path.Combine(outputPath, "Upgrade.SQL"));

                // Append opens Upgrade.SQL at its end and creates it when absent, so upgrade
                // blocks pile up oldest first.
                using (System.IO.Stream stream = upgradeFile.Open(System.IO.FileMode.Append, System.IO.FileAccess.Write))
                {
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(stream))
                    {
                        try
                        {
                            sw.WriteLine(upgradeScript.ToString());
                        }
                        catch (Exception ex)
                        {
                            // A write failure is reported and waits for Enter; the writer is still
                            // flushed and closed afterwards.
                            Console.WriteLine("Error writing " + upgradeFile.Name);
                            Console.Write("Press any key...");
                            Console.ReadLine();
                        }
                        sw.Flush();
                        sw.Close();
                    }
                }

                System.IO.FileInfo downgradeFile = new System.IO.FileInfo(System.IO.Path.Combine(outputPath, "Rollback.SQL"));
                string currentDowngradeFileContents = "";
                if (downgradeFile.Exists)
                {
                    currentDowngradeFileContents = System.IO.File.ReadAllText(downgradeFile.FullName);
                }
                // The new rollback block goes before the existing contents, so Rollback.SQL lists
                // runs newest first, the reverse of Upgrade.SQL.
                System.IO.File.WriteAllText(downgradeFile.FullName, rollbackScript.ToString() + currentDowngradeFileContents);
                // Runs only after both files are written, so a Deleted object is reported once and
                // not again on the next run.
                SQLObjects.RemoveDeletedScripts();
            }

            // Waits for Enter before the process exits with code 0.
            Console.ReadLine();
            Environment.Exit(0);
            return 0;
        }
        /// <summary>
        /// Moves match, the definition line already found, from fromList to the end of toList, and
        /// removes the column named columnName from columns. Single throws when columns holds no
        /// such column or more than one.
        /// </summary>
        private static void MoveColumn(List<Column> columns, List<string> fromList, List<string> toList, string columnName, string match)
        {
            if (match == null)
                throw new ArgumentNullException(nameof(match));

            columns.Remove(columns.Single(x => x.Name == columnName));
            fromList.Remove(match);
            toList.Add(match);
        }
        public static void MoveColumn(List<Column> columns, List<string> fromList, List<string> toList, string columnName)
        {
            // A line matches when it starts with a tab and the bracketed name: "\t[Id]" matches
            // "\t[Id] int NOT NULL". SingleOrDefault throws when two lines match.
            string match = fromList.SingleOrDefault(x => x.StartsWith("\t[" + columnName + "]"));
            // A column without a definition line raises InvalidDataException.
            if (match == null)
                throw new System.IO.InvalidDataException();
            MoveColumn(columns, fromList, toList, columnName, match);
        }
        /// <summary>
        /// Moves the columns of matches in turn; the first one without a line throws, and the moves
        /// before it stay done.
        /// </summary>
        public static void MoveColumn(List<Column> columns, List<string> fromList, List<string> toList, List<Column> matches)
        {
            foreach (Column col in matches)
                MoveColumn(columns, fromList, toList, col.Name);
        }
        /// <summary>
        /// Returns whether a line for columnName was found and moved; a column without a line stays
        /// in columns.
        /// </summary>
        public static bool MoveColumnIfExists(List<Column> columns, List<string> fromList, List<string> toList, string columnName)
        {
            string match = fromList.SingleOrDefault(x => x.StartsWith("\t[" + columnName + "]"));
            if (match != null)
                MoveColumn(columns, fromList, toList, columnName, match);
            return match != null;
        }
        /// <summary>
        /// Columns of matches that have no line are skipped.
        /// </summary>
        public static void MoveColumnIfExists(List<Column> columns, List<string> fromList, List<string> toList, List<Column> matches)
        {
            foreach (Column col in matches)
                MoveColumnIfExists(columns, fromList, toList, col.Name);
        }
    }
}
