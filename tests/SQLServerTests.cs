/*
 * Checks how SQL object types turn script text into structured objects and back. A CREATE script
 * is parsed into an object named by its file, and its name is normalized to bracketed schema.name.
 * ALTER and DROP scripts are derived from it, and GO-separated blocks are sorted into create,
 * permission, index and extended-property scripts. Lower-level SQLScript tokenizing and regular
 * expressions are covered too. A theory runs the same checks over the eleven kinds yielded by
 * Kinds. The facts cover edge cases: escaped brackets, comments and literals, embedded primary
 * keys, index option defaults and connection strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using Xunit;

namespace Dalraren.Tests
{
    public class SQLServerTests
    {
        /// <summary>
        /// Every block, including the last, is followed by CRLF, GO and CRLF, and each expected
        /// script below is built this way.
        /// </summary>
        const string GO = "\r\nGO\r\n";

        /// <summary>
        /// Each string stands for one batch, as if the script had already been split on GO.
        /// </summary>
        static List<SQLScript> Parts(params string[] parts)
        {
            return parts.Select(x => new SQLScript(x)).ToList();
        }

        public static IEnumerable<object[]> Kinds()
        {
            // Row fields, in order: the file name, which is also the expected FullName; the type's
            // FromScript and FromIdentifier; the input CREATE; the expected ScriptCreate, where
            // null means the input unchanged; the expected ALTER, where null skips that check; and
            // the expected DROP.
            Func<string, Func<SQLScript, string, SQLObject>, Func<string, SQLObject>, string, string, string, string, object[]> row =
                (file, fromScript, fromIdentifier, create, expectedCreate, alter, drop) => new object[] { file, fromScript, fromIdentifier, create, expectedCreate, alter, drop };
            // The unbracketed dbo.Orders in the CREATE is rewritten to [dbo].[Orders], and the SET
            // block is kept.
            yield return row("[dbo].[Orders]", (s, n) => Table.FromScript(s, n), Table.FromIdentifier,
                "SET ANSI_NULLS ON" + GO + "CREATE TABLE dbo.Orders(\r\n\t[Id] [int] NOT NULL\r\n) ON [PRIMARY]" + GO,
                "SET ANSI_NULLS ON" + GO + "CREATE TABLE [dbo].[Orders](\r\n\t[Id] [int] NOT NULL\r\n) ON [PRIMARY]" + GO, null,
                "IF  EXISTS (SELECT * FROM sys.tables WHERE object_id = OBJECT_ID(N'[dbo].[Orders]'))\nDROP TABLE [dbo].[Orders]");
            // The lower-case "create view" becomes "ALTER view" while the rest keeps its case, and
            // the CREATE VIEW inside the string literal is left alone.
            yield return row("[dbo].[Totals]", (s, n) => View.FromScript(s, n), View.FromIdentifier,
                "SET QUOTED_IDENTIFIER ON" + GO + "create view [dbo].[Totals] as select 'CREATE VIEW' as a" + GO,
                null, "SET QUOTED_IDENTIFIER ON" + GO + "ALTER view [dbo].[Totals] as select 'CREATE VIEW' as a" + GO,
                "IF  EXISTS (SELECT * FROM sys.views WHERE object_id = OBJECT_ID(N'[dbo].[Totals]'))\nDROP VIEW [dbo].[Totals]");
            // The commented-out CREATE PROCEDURE is skipped and the name with a space is
            // bracketed. In this FromScript case the GRANT stays part of ScriptCreate.
            yield return row("[Sales].[Get Orders]", (s, n) => StoredProcedure.FromScript(s, n), StoredProcedure.FromIdentifier,
                "/* CREATE PROCEDURE [x] */\r\nCREATE PROCEDURE Sales.[Get Orders] AS SELECT 1" + GO + "GRANT EXECUTE ON [Sales].[Get Orders] TO [app]" + GO,
                "/* CREATE PROCEDURE [x] */\r\nCREATE PROCEDURE [Sales].[Get Orders] AS SELECT 1" + GO + "GRANT EXECUTE ON [Sales].[Get Orders] TO [app]" + GO,
                "/* CREATE PROCEDURE [x] */\r\nALTER PROCEDURE [Sales].[Get Orders] AS SELECT 1" + GO + "GRANT EXECUTE ON [Sales].[Get Orders] TO [app]" + GO,
                "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[Sales].[Get Orders]') AND type in (N'P', N'PC'))\nDROP PROCEDURE [Sales].[Get Orders]");
            yield return row("[dbo].[Twice]", (s, n) => UserDefinedFunction.FromScript(s, n), UserDefinedFunction.FromIdentifier,
                "CREATE FUNCTION [dbo].[Twice](@x int) RETURNS int AS BEGIN RETURN 2 * @x END" + GO,
                null, "ALTER FUNCTION [dbo].[Twice](@x int) RETURNS int AS BEGIN RETURN 2 * @x END" + GO,
                "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Twice]') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))\nDROP FUNCTION [dbo].[Twice]");
            // The trigger is named by its parent table and its own name, but its DROP names only
            // [dbo].[trgOrders].
            yield return row("[dbo].[Orders].[trgOrders]", (s, n) => Trigger.FromScript(s, n), Trigger.FromIdentifier,
                "CREATE TRIGGER [dbo].[trgOrders] ON [dbo].[Orders] AFTER INSERT AS SELECT 1" + GO + "EXEC sys.sp_addextendedproperty @name=N'MS_Description', @value=N'x'" + GO,
                null, "ALTER TRIGGER [dbo].[trgOrders] ON [dbo].[Orders] AFTER INSERT AS SELECT 1" + GO + "EXEC sys.sp_addextendedproperty @name=N'MS_Description', @value=N'x'" + GO,
                "IF  EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trgOrders]'))\nDROP TRIGGER [dbo].[trgOrders]");
            // A database-level trigger has a one-part name; its DROP adds ON DATABASE, and its
            // existence check requires parent_id=0.
            yield return row("[Audit]", (s, n) => DDLTrigger.FromScript(s, n), DDLTrigger.FromIdentifier,
                "CREATE TRIGGER [Audit] ON DATABASE FOR CREATE_TABLE AS SELECT 1" + GO + "ENABLE TRIGGER [Audit] ON DATABASE" + GO,
                null, "ALTER TRIGGER [Audit] ON DATABASE FOR CREATE_TABLE AS SELECT 1" + GO + "ENABLE TRIGGER [Audit] ON DATABASE" + GO,
                "IF  EXISTS (SELECT * FROM sys.triggers WHERE name = N'Audit' AND  parent_id=0)\nDROP TRIGGER Audit ON DATABASE");
            yield return row("[Sales]", (s, n) => Schema.FromScript(s, n), Schema.FromIdentifier,
                "CREATE SCHEMA [Sales] AUTHORIZATION [dbo]" + GO, null, "ALTER SCHEMA [Sales] AUTHORIZATION [dbo]" + GO,
                "IF  EXISTS (SELECT * FROM sys.schemas WHERE name = N'Sales')\nDROP SCHEMA Sales");
            // "ROLE readers" becomes [readers] in the CREATE, and the DROP uses the bare name.
            yield return row("[readers]", (s, n) => DatabaseRole.FromScript(s, n), DatabaseRole.FromIdentifier,
                "CREATE ROLE readers" + GO, "CREATE ROLE [readers]" + GO, "ALTER ROLE [readers]" + GO,
                "IF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'readers' AND  type='R')\nDROP ROLE readers");
            // A user has null for both optional values, so its CREATE must come back unchanged and
            // no ALTER is checked.
            yield return row("[app]", (s, n) => User.FromScript(s, n), User.FromIdentifier,
                "CREATE USER [app] FOR LOGIN [app] WITH DEFAULT_SCHEMA=[dbo]" + GO, null, null,
                "IF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'app')\nDROP USER app");
            // The existence check matches the type by name and is_user_defined only, without its
            // schema.
            yield return row("[dbo].[Phone]", (s, n) => UserDefinedDataType.FromScript(s, n), UserDefinedDataType.FromIdentifier,
                "CREATE TYPE [dbo].[Phone] FROM [varchar](20) NULL" + GO, null, "ALTER TYPE [dbo].[Phone] FROM [varchar](20) NULL" + GO,
                "IF  EXISTS (SELECT * FROM sys.types WHERE name = N'Phone' AND is_user_defined=1)\nDROP TYPE [dbo].[Phone]");
            yield return row("[dbo].[Lines]", (s, n) => UserDefinedTableType.FromScript(s, n), UserDefinedTableType.FromIdentifier,
                "CREATE TYPE [dbo].[Lines] AS TABLE(\r\n\t[Id] [int] NULL\r\n)" + GO, null, "ALTER TYPE [dbo].[Lines] AS TABLE(\r\n\t[Id] [int] NULL\r\n)" + GO,
                "IF  EXISTS (SELECT * FROM sys.types WHERE name = N'Lines' AND is_user_defined=1)\nDROP TYPE [dbo].[Lines]");
        }

        [Theory]
        [MemberData(nameof(Kinds))]
        public void ScriptFileBecomesAnObject(string file, Func<SQLScript, string, SQLObject> fromScript, Func<string, SQLObject> fromIdentifier, string create, string expectedCreate, string alter, string drop)
        {
            // dynamic because the script properties are read by name across unrelated result
            // types.
            dynamic obj = fromScript(new SQLScript(create), file);

            Assert.Equal(file, obj.FullName);
            // None of these names has a character that must be replaced, so the file-system name
            // equals the file name.
            Assert.Equal(file, obj.NameFileSystem);
            Assert.Equal(expectedCreate ?? create, ((SQLScript)obj.ScriptCreate).Script);
            if (alter != null)
                Assert.Equal(alter, ((SQLScript)obj.ScriptAlter).Script);
            Assert.Equal(drop, ((SQLObject)obj).DropScript());
            // Round trip: FullName parses back to the same name, and parsing the file name gives
            // the same type.
            Assert.Equal(file, fromIdentifier(((SQLObject)obj).FullName).FullName);
            Assert.Equal(((SQLObject)obj).Type, fromIdentifier(file).Type);
        }

        [Fact]
        public void NamesEscapeBracketsAndForbiddenCharacters()
        {
            // A closing bracket inside a name is doubled within brackets, and FromIdentifier
            // undoes the doubling.
            var table = new Table("Odd]Name", "dbo");
            Assert.Equal("[dbo].[Odd]]Name]", table.FullName);
            Assert.Equal("Odd]Name", Table.FromIdentifier(table.FullName).ObjectName);
            // The slash is replaced with an underscore in NameFileSystem.
            Assert.Equal("[dbo].[a_b]", new View("a/b", "dbo").NameFileSystem);
            // Double quotes delimit a name like brackets do, and the parts come back in reverse
            // order, name first, then schema.
            Assert.Equal(new[] { "T", "dbo" }, SQLObject.ParseBracketedIdentifiers("\"dbo\".T", 2));
            // A trigger identifier needs schema, table and trigger, so two parts raise
            // FormatException.
            Assert.Throws<FormatException>(() => Trigger.FromIdentifier("[dbo].[trg]"));
        }

        [Fact]
        public void AnUnknownBlockIsReported()
        {
            var procedure = new StoredProcedure("P", "dbo");
            var reported = new List<string>();
            procedure.UnknownBlock += (sender, e) => reported.Add(e.Script);
            const string property = "EXEC sys.sp_addextendedproperty @name=N'MS_Description', @value=N'x'";
            // The SET, CREATE and property blocks go to ScriptCreate, the GRANT only to
            // permissions, and the property also to extended properties. PRINT matches no rule, so
            // it raises UnknownBlock and appears in none of the checked scripts.
            procedure.ParseBlocks(Parts("SET ANSI_NULLS ON", "CREATE PROCEDURE [dbo].[P] AS SELECT 1", "GRANT EXECUTE ON [dbo].[P] TO [app]", property, "PRINT 'left'"));
            Assert.Equal(new[] { "PRINT 'left'" }, reported);
            Assert.Equal("SET ANSI_NULLS ON" + GO + "CREATE PROCEDURE [dbo].[P] AS SELECT 1" + GO + property + GO, procedure.ScriptCreate.Script);
            Assert.Equal("GRANT EXECUTE ON [dbo].[P] TO [app]" + GO, procedure.ScriptPermissions.Script);
            Assert.Equal(property + GO, procedure.ScriptExtendedProperties.Script);

            // A role keeps its settings and permissions around its CREATE.
            var role = new DatabaseRole("readers");
            role.ParseBlocks(Parts("SET ANSI_NULLS ON", "CREATE ROLE [readers]", "GRANT SELECT ON SCHEMA::[dbo] TO [readers]"));
            // Unlike the procedure, the role's GRANT stays inside ScriptCreate.
            Assert.Equal("SET ANSI_NULLS ON" + GO + "CREATE ROLE [readers]" + GO + "GRANT SELECT ON SCHEMA::[dbo] TO [readers]" + GO, role.ScriptCreate.Script);

            // The other kinds keep an extended property too.
            foreach (var kind in new[]
            {
                Tuple.Create<dynamic, string>(new UserDefinedFunction("F", "dbo"), "CREATE FUNCTION [dbo].[F]() RETURNS int AS BEGIN RETURN 1 END"),
                Tuple.Create<dynamic, string>(new UserDefinedDataType("Phone", "dbo"), "CREATE TYPE [dbo].[Phone] FROM [varchar](20) NULL"),
                Tuple.Create<dynamic, string>(new UserDefinedTableType("Lines", "dbo"), "CREATE TYPE [dbo].[Lines] AS TABLE([Id] int)"),
                Tuple.Create<dynamic, string>(new User("app"), "CREATE USER [app] WITHOUT LOGIN"),
                Tuple.Create<dynamic, string>(new Schema("Sales"), "CREATE SCHEMA [Sales]"),
                Tuple.Create<dynamic, string>(new DDLTrigger("Audit"), "CREATE TRIGGER [Audit] ON DATABASE FOR CREATE_TABLE AS SELECT 1"),
            })
            {
                // Each kind gets its CREATE plus the property block and must keep both, in order.
                kind.Item1.ParseBlocks(Parts(kind.Item2, property));
                Assert.Equal(kind.Item2 + GO + property + GO, ((SQLScript)kind.Item1.ScriptCreate).Script);
            }
        }

        const string CreateT = "CREATE TABLE [dbo].[T](\r\n\t[Id] [int] NOT NULL,\r\n\t[Name] [varchar](10) NULL\r\n) ON [PRIMARY]";
        const string PrimaryKey = "ALTER TABLE [dbo].[T] ADD  CONSTRAINT [PK_T] PRIMARY KEY CLUSTERED \r\n(\r\n\t[Id] ASC,\r\n\t[Name] ASC\r\n)";
        const string Index = "CREATE NONCLUSTERED INDEX [IX_T_Name] ON [dbo].[T]\r\n(\r\n\t[Name] ASC\r\n)";
        const string Grant = "GRANT SELECT ON [dbo].[T] TO [public]";
        const string Description = "EXEC sys.sp_addextendedproperty @name=N'MS_Description', @value=N'Orders' , @level0type=N'SCHEMA',@level0name=N'dbo', @level1type=N'TABLE',@level1name=N'T'";

        [Fact]
        public void TableBlocksAreSplit()
        {
            var table = new Table("T", "dbo");
            // The SET ANSI_PADDING ON and OFF blocks are left out of ScriptCreate, while the other
            // SET blocks keep their place.
            table.ParseBlocks(Parts("SET ANSI_NULLS ON", "SET QUOTED_IDENTIFIER ON", "SET ANSI_PADDING ON", CreateT, "SET ANSI_PADDING OFF", PrimaryKey, Index, Grant, Description), false);

            // Only the index goes to the indexes script; the primary key stays with the CREATE.
            Assert.Equal(Index + GO, table.ScriptForeignKeysAndIndexes.Script);
            Assert.Equal(Grant + GO, table.ScriptPermissions.Script);
            Assert.Equal(Description + GO, table.ScriptExtendedProperties.Script);
            // Besides the ANSI_PADDING pair, GRANT is the only block left out of ScriptCreate.
            Assert.Equal("SET ANSI_NULLS ON" + GO + "SET QUOTED_IDENTIFIER ON" + GO + CreateT + GO + PrimaryKey + GO + Index + GO + Description + GO, table.ScriptCreate.Script);
            // Exactly one combined create group is non-empty with every block classified 100, and
            // it holds only the CREATE TABLE.
            Assert.Equal(CreateT, table.CombinedCreateBlocks.Single(x => x.Count > 0 && x.All(y => y.Classification == 100)).Single().Script.Script);
            // The primary key pattern captures each key column, in order, from the ScriptCreate
            // text.
            Assert.Equal(new[] { "Id", "Name" }, SQLScript.regex_ISOLATED_PRIMARY_KEY.Match(table.ScriptCreate.Script).Groups["Column"].Captures.Cast<System.Text.RegularExpressions.Capture>().Select(x => x.Value));
        }

        [Fact]
        public void EmbeddedPrimaryKeyIsTakenOutOfTheFirstTable()
        {
            // Two tables in one part list; the first declares its primary key inside its CREATE
            // TABLE.
            var parts = Parts("SET ANSI_NULLS ON", "CREATE TABLE [dbo].[T](\r\n\t[Id] [int] NOT NULL,\r\n CONSTRAINT [PK_T] PRIMARY KEY CLUSTERED \r\n(\r\n\t[Id] ASC\r\n)WITH (PAD_INDEX = OFF) ON [PRIMARY]\r\n) ON [PRIMARY]", "SET ANSI_NULLS ON", "CREATE TABLE [dbo].[U]([Id] [int] NULL)");
            // Null names are enough because the blocks drive the split, and the second list
            // receives blocks meant to run after the create.
            var blocks = new Table(null, null).ParseBlocksUntilEndOfFirstTable(parts, new List<SQLScript>());

            // The constraint and its WITH options are cut out of the first CREATE TABLE, leaving
            // only the column.
            Assert.Equal(new[] { "SET ANSI_NULLS ON", "CREATE TABLE [dbo].[T](\r\n\t[Id] [int] NOT NULL\r\n) ON [PRIMARY]" }, blocks.Select(x => x.Script));
            // The blocks used up are removed from the input list, which leaves the second table's
            // two blocks for a later call.
            Assert.Equal(2, parts.Count);
        }

        [Fact]
        public void ViewBlocksAreSplit()
        {
            const string create = "CREATE VIEW [dbo].[V] AS SELECT 1 AS A";
            const string diagram = "EXEC sys.sp_addextendedproperty @name=N'MS_DiagramPane1', @value=N'x'";
            const string index = "CREATE UNIQUE CLUSTERED INDEX [IX_V] ON [dbo].[V]([A])";
            var view = new View("V", "dbo");
            // The diagram-pane property is dropped; the description is kept in ScriptCreate and in
            // ScriptExtendedProperties.
            view.ParseBlocks(Parts("SET ANSI_NULLS ON", create, "DENY SELECT ON [dbo].[V] TO [guest]", diagram, Description, index), false);

            Assert.Equal("SET ANSI_NULLS ON" + GO + create + GO + Description + GO, view.ScriptCreate.Script);
            Assert.Equal("DENY SELECT ON [dbo].[V] TO [guest]" + GO, view.ScriptPermissions.Script);
            Assert.Equal(Description + GO, view.ScriptExtendedProperties.Script);
            Assert.Equal(index + GO, view.ScriptForeignKeysAndIndexes.Script);

            // The batch split returns the view with its permissions, and hands its index on.
            var postCreate = new List<SQLScript>();
            // In this split the permission and description stay with the view in the returned
            // blocks, while the index is moved to postCreate.
            var blocks = new View(null, null).ParseBlocksUntilEndOfFirstTable(Parts("SET ANSI_NULLS ON", create, "DENY SELECT ON [dbo].[V] TO [guest]", Description, index), postCreate);
            Assert.Equal(new[] { "SET ANSI_NULLS ON", create, "DENY SELECT ON [dbo].[V] TO [guest]", Description }, blocks.Select(x => x.Script));
            Assert.Equal(new[] { index }, postCreate.Select(x => x.Script));
        }

        [Fact]
        public void CommentsAndLiteralsAreBlankedInPlace()
        {
            // Mixes a doubled quote inside a literal, a nested block comment, a line comment and a
            // bracketed name that contains --.
            var script = new SQLScript("SELECT 'it''s' /* a /* CREATE */ b */ -- CREATE\r\nFROM [a--b]");
            Assert.Equal("SELECT         " + new string(' ', 23) + new string(' ', 9) + "\r\nFROM [a--b]", script.ScriptWithoutCommentsAndLiterals);
            Assert.Equal(script.Script.Length, script.ScriptWithoutCommentsAndLiterals.Length);
        }

        [Fact]
        public void IdentifiersAreTokenized()
        {
            // Returns one group per bracketed reference, name first, with ]] unescaped.
            Assert.Equal(new[] { "Odd]Name", "dbo" }, SQLScript.ExtractBracketedIdentifiers("CREATE TABLE [dbo].[Odd]]Name]([Id] int)").First());
            // Plain words come back as single tokens, and a dotted name as its parts from last to
            // first, joined with | here. Quotes, brackets and ]] are resolved, and the comment and
            // the string literal produce no tokens.
            var identifiers = SQLScript.ExtractIdentifiers("drop table \"joao[]\".[jose]]].maria -- [x]\r\nselect 'O''malley'");
            Assert.Equal(new[] { "drop", "table", "maria|jose]|joao[]", "select" }, identifiers.Select(x => string.Join("|", x)));
        }

        [Fact]
        public void IndexDefaultsAreRemoved()
        {
            // Only options at their default are removed: FILLFACTOR = 90 survives, while PAD_INDEX
            // and ALLOW_PAGE_LOCKS go.
            Assert.Equal(Index + "WITH (FILLFACTOR = 90) ON [PRIMARY]", SQLScript.RemoveIndexDefaults(Index + "WITH (PAD_INDEX = OFF, FILLFACTOR = 90, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]"));
            // When every option is a default, the whole WITH clause is removed, leaving one space
            // before ON.
            Assert.Equal(Index + " ON [PRIMARY]", SQLScript.RemoveIndexDefaults(Index + "WITH (PAD_INDEX = OFF, ONLINE = OFF) ON [PRIMARY]"));
        }

        [Fact]
        public void DefaultsAndExtendedPropertiesAreRead()
        {
            // Named groups give the schema, table and column, and the constraint text up to the
            // default value.
            var add = SQLScript.regex_ADD_DEFAULT.Match("ALTER TABLE [dbo].[T] ADD  CONSTRAINT [DF_T_Name]  DEFAULT ('') FOR [Name]");
            Assert.Equal(new[] { "dbo", "T", "Name", "CONSTRAINT [DF_T_Name]  DEFAULT ('')" }, new[] { "Schema", "Name", "Column", "Constraint" }.Select(x => add.Groups[x].Value));
            // The level groups pick up all three type and name pairs, including the column level.
            var property = SQLScript.regex_EXTENDED_PROPERTY.Match(Description + ", @level2type=N'COLUMN',@level2name=N'Id'");
            Assert.Equal(new[] { "SCHEMA", "dbo", "TABLE", "T", "COLUMN", "Id" }, new[] { "Level0Type", "Level0Name", "Level1Type", "Level1Name", "Level2Type", "Level2Name" }.Select(x => property.Groups[x].Value));
        }

        [Fact]
        public void ConnectionStringsOfBothLogins()
        {
            var server = new Dalraren.SQLServer.SQLServer("srv");
            // Without a login the string uses integrated security, and it has no Database part
            // when no database is given.
            Assert.Equal("Data Source=srv;Integrated Security=True;TrustServerCertificate=True", new SQLServerCredentials(server).ConnectionString);
            var login = new SQLServerCredentials(server, "sa", "p;w");
            var changed = new List<string>();
            login.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // Setting Password raises PropertyChanged once, with that property's name.
            login.Password = "pw";
            Assert.Equal(new[] { "Password" }, changed);
            // The login form puts User ID and Password before TrustServerCertificate, and the
            // database name comes last.
            Assert.Equal("Data Source=srv;User ID=sa;Password=pw;TrustServerCertificate=True;Database=Sales", new SQLServerDatabase(login, "Sales").ConnectionString);
            // Servers compare equal regardless of the case of their names.
            Assert.True(server.Equals(new Dalraren.SQLServer.SQLServer("SRV")));
        }
    }
}
