/*
 * Drives the SQL Server scripting layer against temporary folders. It reads a folder of .sql
 * scripts back into typed objects and syncs script files and a change script from a list of
 * actions. It resolves the target database from command-line switches and console input. It also
 * sorts objects into added, modified, unmodified or deleted between two scripting runs. The
 * helpers give each fact a new GUID-named folder and write each script under a type-named
 * subfolder, which is the layout the readers expect. Log replaces NLog's global configuration, and
 * the console fact swaps Console.In and Console.Out and restores them in finally, so these facts
 * touch process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalraren.Servantt.Resources.SQLServer.Scripter;
using Dalraren.Servantt.Resources.SQLServer.Scripter.Desktop;
using ExistingObjects = Dalraren.Servantt.Resources.SQLServer.SMOScript.ExistingObjects;
using SQLObjectStatus = Dalraren.Servantt.Resources.SQLServer.SMOScript.SQLObjectStatus;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using NLog;
using NLog.Targets;
using Xunit;
using SQLObjectType = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectType;

namespace Dalraren.Tests
{
    public class ResourcesSQLServerTests
    {
        /// <summary>
        /// Each fact gets its own folder under the temp path, so its file listings do not see files
        /// from other facts.
        /// </summary>
        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The subfolder is created first because File.WriteAllText does not create missing
        /// folders. The subfolder name, such as "Stored Procedures", is what picks the object type.
        /// </summary>
        static void Write(string folder, string subfolder, string file, string text)
        {
            Directory.CreateDirectory(Path.Combine(folder, subfolder));
            File.WriteAllText(Path.Combine(folder, subfolder, file), text);
        }

        /// <summary>
        /// Shared target: database Shop on server srv, built with the credentials constructor that
        /// takes only a server, which gives integrated security.
        /// </summary>
        static SQLServerDatabase Database()
        {
            return new SQLServerDatabase(new SQLServerCredentials(new Dalraren.SQLServer.SQLServer("srv")), "Shop");
        }

        [Fact]
        public void ScriptsFolderIsReadBack()
        {
            string folder = NewFolder();
            Write(folder, "Tables", "[dbo].[Orders].sql", "CREATE TABLE [dbo].[Orders]([Id] int)");
            // A Permissions file beside the table's script does not become an object of its own.
            Write(folder, "Tables", "[dbo].[Orders].Permissions.sql", "GRANT SELECT ON [dbo].[Orders] TO [public]");
            // broken.sql has no bracketed schema.name file name, and the expected list shows it
            // yields no object.
            Write(folder, "Tables", "broken.sql", "CREATE TABLE broken([Id] int)");
            Write(folder, "Views", "[dbo].[V].sql", "CREATE VIEW [dbo].[V] AS SELECT 1 AS A");
            Write(folder, "Stored Procedures", "[dbo].[P].sql", "CREATE PROCEDURE [dbo].[P] AS SELECT 1");
            Write(folder, "Functions", "[dbo].[F].sql", "CREATE FUNCTION [dbo].[F]() RETURNS int AS BEGIN RETURN 1 END");
            // A trigger's file name carries its parent table as well as its own name, which gives
            // the three-part FullName [dbo].[Orders].[trg].
            Write(folder, "Triggers", "[dbo].[Orders].[trg].sql", "CREATE TRIGGER [dbo].[trg] ON [dbo].[Orders] AFTER INSERT AS SELECT 1");
            Write(folder, "DDL Triggers", "[ddl].sql", "CREATE TRIGGER [ddl] ON DATABASE FOR CREATE_TABLE AS SELECT 1");
            Write(folder, "Schemas", "[Sales].sql", "CREATE SCHEMA [Sales]");
            Write(folder, "Roles", "[readers].sql", "CREATE ROLE [readers]");
            Write(folder, "Users", "[app].sql", "CREATE USER [app] WITHOUT LOGIN");
            Write(folder, "UserDefinedDataTypes", "[dbo].[Phone].sql", "CREATE TYPE [dbo].[Phone] FROM [varchar](20) NULL");
            Write(folder, "UserDefinedTableTypes", "[dbo].[Lines].sql", "CREATE TYPE [dbo].[Lines] AS TABLE([Id] int)");

            var reader = new WPFFSScriptsReader(folder);
            reader.ReadAllSQLObjects();

            // Thirteen files give eleven objects, because the permissions file and broken.sql add
            // none. The list is sorted ordinally so the result does not depend on folder
            // enumeration order.
            Assert.Equal(new[] { "DDLTrigger [ddl]", "DatabaseRole [readers]", "Schema [Sales]", "StoredProcedure [dbo].[P]", "Table [dbo].[Orders]", "Trigger [dbo].[Orders].[trg]",
                "User [app]", "UserDefinedDataType [dbo].[Phone]", "UserDefinedFunction [dbo].[F]", "UserDefinedTableType [dbo].[Lines]", "View [dbo].[V]" },
                reader.ExtractedSQLObjects.Select(x => x.Type + " " + x.FullName).OrderBy(x => x, StringComparer.Ordinal));
            // A script with no GO separators is kept in ScriptCreate exactly as written.
            Assert.Equal("CREATE VIEW [dbo].[V] AS SELECT 1 AS A", ((View)reader.ExtractedSQLObjects.Single(x => x.Type == SQLObjectType.View)).ScriptCreate.Script);
        }

        static StoredProcedure Procedure(string name, string body)
        {
            // Builds a procedure as if it had been read from a file named [dbo].[name]. Two calls
            // with the same name give two separate objects.
            return StoredProcedure.FromScript(new SQLScript("CREATE PROCEDURE [dbo].[" + name + "] AS " + body), "[dbo].[" + name + "]");
        }

        static MemoryTarget Log()
        {
            // Captures only the message text, at every level, into memory, and replaces any
            // configuration set earlier, so the fact can look for the error line.
            var log = new MemoryTarget { Layout = "${message}" };
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(log);
            LogManager.Configuration = config;
            return log;
        }

        [Fact]
        public void SyncherWritesRewritesAndDeletesScripts()
        {
            string folder = NewFolder();
            string procedures = Path.Combine(folder, "Stored Procedures");
            Write(folder, "Stored Procedures", "[dbo].[Old].sql", "old");
            Write(folder, "Stored Procedures", "[dbo].[Old].Permissions.sql", "old");
            Write(folder, "Stored Procedures", "[dbo].[Changed].sql", "old");
            // Script-side collection of the procedures on disk; it is checked later to see Old
            // removed, Changed replaced and New added.
            var scripts = new SQLObjectCollection { Procedure("Old", "SELECT 0"), Procedure("Changed", "SELECT 0") };
            var added = Procedure("New", "SELECT 1");
            // Setting permissions makes CreateScript also write a [dbo].[New].Permissions.sql
            // file.
            added.ScriptPermissions = new SQLScript("GRANT EXECUTE ON [dbo].[New] TO [app]");
            // Missing is updated although it is not in scripts. Its file is still written, then
            // its lookup fails and an error is logged. The actions after it still run, as the
            // checks on Changed and New show.
            var actions = new[]
            {
                Tuple.Create<SQLObject, SqlObjectActionEnum>(Procedure("Missing", "SELECT 9"), SqlObjectActionEnum.UpdateScript),
                Tuple.Create<SQLObject, SqlObjectActionEnum>(added, SqlObjectActionEnum.CreateScript),
                Tuple.Create<SQLObject, SqlObjectActionEnum>(Procedure("Changed", "SELECT 2"), SqlObjectActionEnum.UpdateScript),
                Tuple.Create<SQLObject, SqlObjectActionEnum>(Procedure("Old", "SELECT 0"), SqlObjectActionEnum.DeleteScript),
            };
            var log = Log();

            // The empty collection is the database side. With false, the actions go to script
            // files; the next fact passes true and gets a change file instead.
            new WPFDatabaseSyncher(Database(), folder, new SQLObjectCollection(), scripts, actions).SynchAllSQLObjects(false);

            // The failing object's file is written before its lookup fails.
            Assert.Equal(new[] { "[dbo].[Changed].sql", "[dbo].[Missing].sql", "[dbo].[New].Permissions.sql", "[dbo].[New].sql" }, Directory.GetFiles(procedures).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            // Written script text ends with a newline.
            Assert.Equal("CREATE PROCEDURE [dbo].[New] AS SELECT 1" + Environment.NewLine, File.ReadAllText(Path.Combine(procedures, "[dbo].[New].sql")));
            Assert.Equal("CREATE PROCEDURE [dbo].[Changed] AS SELECT 2" + Environment.NewLine, File.ReadAllText(Path.Combine(procedures, "[dbo].[Changed].sql")));
            // The in-memory collection follows the disk: Old is gone, Changed holds its new body,
            // and New comes after it.
            Assert.Equal(new[] { "[dbo].[Changed] CREATE PROCEDURE [dbo].[Changed] AS SELECT 2", "[dbo].[New] CREATE PROCEDURE [dbo].[New] AS SELECT 1" },
                scripts.Cast<StoredProcedure>().Select(x => x.FullName + " " + x.ScriptCreate.Script));
            // Only the message prefix is checked, so the wording after the object name can change.
            Assert.Contains(log.Logs, x => x.StartsWith("ERROR on [dbo].[Missing]"));
        }

        [Fact]
        public void SyncherWritesTheChangeFileInsteadOfTheDatabase()
        {
            string folder = NewFolder();
            // The view's script already has its own GO batches, and it is expected in the change
            // file exactly as written.
            var view = View.FromScript(new SQLScript("SET ANSI_NULLS ON\r\nGO\r\nCREATE VIEW [dbo].[V] AS SELECT 1 AS A\r\nGO\r\n"), "[dbo].[V]");
            var dropped = Procedure("Q", "SELECT 0");
            var objects = new SQLObjectCollection { dropped };
            var actions = new[]
            {
                Tuple.Create<SQLObject, SqlObjectActionEnum>(view, SqlObjectActionEnum.CreateObject),
                Tuple.Create<SQLObject, SqlObjectActionEnum>(Procedure("P", "SELECT 1"), SqlObjectActionEnum.UpgradeDatabase),
                Tuple.Create<SQLObject, SqlObjectActionEnum>(dropped, SqlObjectActionEnum.DropObject),
            };

            // Opening the change file needs a Windows shell; what was written is read whatever it does.
            Record.Exception(() => new WPFDatabaseSyncher(Database(), folder, objects, new SQLObjectCollection(), actions).SynchAllSQLObjects(true));

            // Exactly one Change-*.sql file is expected. Newlines are normalized so the comparison
            // does not depend on the platform's newline.
            string change = File.ReadAllText(Directory.GetFiles(folder, "Change-*.sql").Single()).Replace(Environment.NewLine, "\n");
            // The expected order differs from the action order: first the upgraded procedure,
            // turned from CREATE into ALTER, then the drop, each ended by GO, and last the created
            // view, copied with its own GO lines.
            Assert.Equal("ALTER PROCEDURE [dbo].[P] AS SELECT 1\nGO\n" + dropped.DropScript() + "\nGO\n" + "SET ANSI_NULLS ON\nGO\nCREATE VIEW [dbo].[V] AS SELECT 1 AS A\nGO\n", change);
            Assert.Equal(new SQLObject[] { dropped }, objects);
        }

        [Fact]
        public void ConsoleStartResolvesTheDatabase()
        {
            // With all four switches given, the connection string comes from them alone;
            // TrustServerCertificate is appended and Database comes last.
            var fromCommandLine = new ConsoleFSDatabaseScripter(new[] { "/server", "srv", "/login", "sa", "/password", "pw", "/database", "Shop" });
            Assert.Equal("Data Source=srv;User ID=sa;Password=pw;TrustServerCertificate=True;Database=Shop", fromCommandLine.Database.ConnectionString);

            // Saved so the finally block can restore the process-wide console streams.
            var input = Console.In;
            var output = Console.Out;
            try
            {
                // The password given on the command line is not printed.
                var printed = new StringWriter();
                Console.SetOut(printed);
                // Output is captured only while the scripter is built. The printed connection
                // string masks the password while the real one keeps it.
                var withLogin = new ConsoleMemoryDatabaseScripter(new[] { "/server", "srv", "/login", "sa", "/password", "pw", "/database", "Shop" });
                Console.SetOut(output);
                Assert.Contains("Password=*****", printed.ToString());
                Assert.DoesNotContain("Password=pw", printed.ToString());
                Assert.Contains("Password=pw", withLogin.Database.ConnectionString);

                // The console answers for the missing server and login: "srv", then an empty line,
                // which ends with integrated security, as the expected string shows.
                Console.SetIn(new StringReader("srv\n\n"));
                var fromConsole = new ConsoleMemoryDatabaseScripter(new[] { "/database", "Shop" });
                Assert.Equal("Data Source=srv;Integrated Security=True;TrustServerCertificate=True;Database=Shop", fromConsole.Database.ConnectionString);

                // With /integrated and no /database, the whitespace line is not taken as a
                // database name, and the next line, Sales, is.
                Console.SetIn(new StringReader(" \nSales\n"));
                var master = new ConsoleFSDatabaseScripter(new[] { "/server", "srv", "/integrated" });
                Assert.Equal("Sales", master.Database.DatabaseName);
                // The database holds the same credentials object the scripter built.
                Assert.Same(master.Credentials, master.Database.Credentials);
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
        }

        [Fact]
        public void ConsoleStartRunsTheObjectList()
        {
            // A one-line object list that names a table.
            string list = Path.Combine(NewFolder(), "objects.txt");
            File.WriteAllText(list, "Tables [dbo].[Orders] rollback.sql");

            // Only procedures, triggers, functions and views are extracted: a table throws before the server is asked.
            Assert.Throws<NotImplementedException>(() => new ConsoleFSDatabaseScripter(new[] { "/server", "srv", "/login", "sa", "/password", "pw", "/database", "Shop", "/SqlObjects", list }));
        }

        /// <summary>
        /// Simulates two scripting runs over one folder. Existing files are aged one hour and read
        /// as the previous run, then the given scripts are written now, and objects are compared
        /// against a cutoff one minute back. As the fact below expects, an object whose file is not
        /// rewritten counts as deleted only when its type's folder was scripted in this run.
        /// </summary>
        static List<Dalraren.Servantt.Resources.SQLServer.SMOScript.SQLObject> ScriptingRun(string folder, params string[][] written)
        {
            // Backdating makes every earlier file older than the cutoff set below, so only files
            // written afterwards count as part of this run.
            foreach (var file in Directory.GetFiles(folder, "*.sql", SearchOption.AllDirectories))
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
            // The previous scripts are read before anything is rewritten, so a Modified object can
            // be compared with its old text.
            var previous = ExistingObjects.ReadScripts(folder);
            // The cutoff sits between the backdated files (one hour ago) and the writes that
            // follow.
            var since = DateTime.UtcNow.AddMinutes(-1);
            foreach (var script in written)
                Write(folder, script[0], script[1], script[2]);
            var objects = new List<Dalraren.Servantt.Resources.SQLServer.SMOScript.SQLObject>();
            ExistingObjects.LoadPreviouslyExistingObjects(objects, folder, previous, since);
            return objects;
        }

        [Fact]
        public void PreviousScriptsGiveEachObjectItsStatusOnce()
        {
            string folder = NewFolder();
            Write(folder, "Tables", "[dbo].[Kept].sql", "CREATE TABLE [dbo].[Kept]([Id] int)");
            // notes.sql has no bracketed name and must not become an object.
            Write(folder, "Tables", "notes.sql", "-- notes");
            Write(folder, "Views", "[dbo].[Changed].sql", "CREATE VIEW [dbo].[Changed] AS SELECT 1 AS A");
            Write(folder, "Stored Procedures", "[dbo].[Gone].sql", "CREATE PROCEDURE [dbo].[Gone] AS SELECT 1");
            // Gone also has a permissions file, which RemoveDeletedScripts is expected to delete
            // together with its script.
            Write(folder, "Stored Procedures", "[dbo].[Gone].Permissions.sql", "GRANT EXECUTE ON [dbo].[Gone] TO [app]");
            // No users are written in this run, so [app] is expected to be left out rather than
            // reported as deleted.
            Write(folder, "Users", "[app].sql", "CREATE USER [app] WITHOUT LOGIN");
            var run = new[]
            {
                new[] { "Tables", "[dbo].[Kept].sql", "CREATE TABLE [dbo].[Kept]([Id] int)" },
                new[] { "Views", "[dbo].[Changed].sql", "CREATE VIEW [dbo].[Changed] AS SELECT 2 AS A" },
                new[] { "Stored Procedures", "[dbo].[Stays].sql", "CREATE PROCEDURE [dbo].[Stays] AS SELECT 2" },
                new[] { "Functions", "[dbo].[New].sql", "CREATE FUNCTION [dbo].[New]() RETURNS int AS BEGIN RETURN 1 END" },
            };

            var objects = ScriptingRun(folder, run);

            // notes.sql is no object, and the users were not scripted this run.
            var byFile = objects.ToDictionary(x => x.LocalFilePath);
            // Keys are bare file names. There are five objects: the four written this run plus
            // Gone.
            Assert.Equal(new[] { "[dbo].[Changed].sql", "[dbo].[Gone].sql", "[dbo].[Kept].sql", "[dbo].[New].sql", "[dbo].[Stays].sql" }, byFile.Keys.OrderBy(x => x, StringComparer.Ordinal));
            // Rewriting the same text counts as Unmodified, not Modified.
            Assert.Equal(SQLObjectStatus.Unmodified, byFile["[dbo].[Kept].sql"].ObjectStatus);
            var changed = byFile["[dbo].[Changed].sql"];
            // A Modified object keeps both the new and the previous CREATE text, and its type
            // comes from the Views folder.
            Assert.Equal(new object[] { SQLObjectStatus.Modified, SQLObjectType.View, "CREATE VIEW [dbo].[Changed] AS SELECT 2 AS A", "CREATE VIEW [dbo].[Changed] AS SELECT 1 AS A" },
                new object[] { changed.ObjectStatus, changed.ObjectType, changed.CreateScript, changed.PreviousCreateScript });
            var gone = byFile["[dbo].[Gone].sql"];
            // A Deleted object has no current script, and its drop script is the one a stored
            // procedure named Gone in dbo produces.
            Assert.Equal(new object[] { SQLObjectStatus.Deleted, null, "CREATE PROCEDURE [dbo].[Gone] AS SELECT 1", new StoredProcedure("Gone", "dbo").DropScript() },
                new object[] { gone.ObjectStatus, gone.CreateScript, gone.PreviousCreateScript, gone.DropScript });
            var added = byFile["[dbo].[New].sql"];
            // An Added object has no previous script and gets a user-defined function's drop
            // script.
            Assert.Equal(new object[] { SQLObjectStatus.Added, "CREATE FUNCTION [dbo].[New]() RETURNS int AS BEGIN RETURN 1 END", null, new UserDefinedFunction("New", "dbo").DropScript() },
                new object[] { added.ObjectStatus, added.CreateScript, added.PreviousCreateScript, added.DropScript });

            // Once reported, the deleted object's scripts are gone, so the same run again reports nothing.
            ExistingObjects.RemoveDeletedScripts(objects);
            // Both of Gone's files are removed, and only Stays remains.
            Assert.Equal(new[] { "[dbo].[Stays].sql" }, Directory.GetFiles(Path.Combine(folder, "Stored Procedures")).Select(Path.GetFileName));
            // Rerunning the same scripts over the cleaned folder gives every object Unmodified:
            // Changed, Stays and New now match their previous text, and Gone is no longer there.
            Assert.All(ScriptingRun(folder, run), x => Assert.Equal(SQLObjectStatus.Unmodified, x.ObjectStatus));
        }
    }
}
