/*
 * Models a SQL Server table by name and schema and sorts the statements of its script into
 * categories. ClassifyScript gives each statement a numeric code from its prefix or a regex. The
 * parse methods pass predicates over those codes to Extract, which gathers matching statements
 * into groups. From those groups they fill ScriptPermissions, ScriptForeignKeysAndIndexes and
 * ScriptExtendedProperties, and then either rebuild ScriptCreate or return the statements in a
 * fixed order. ScriptCreate normalizes the object identifier only the first time it is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalraren.SQLServer.SQLObjects
{
    using ClassifiedScript = SQLScript.ClassifiedScript;

    public class Table : SQLObject
    {
        /// <summary>
        /// The first assignment stores the value and then runs NormalizeObjectIdentifier on it.
        /// Later assignments only store the value.
        /// </summary>
        public SQLScript ScriptCreate { get => _scriptCreate; set { 
                if (_scriptCreate == null) {
                    _scriptCreate = value;
                    // A null result from NormalizeObjectIdentifier keeps the script exactly as it
                    // was assigned.
                    SQLScript NuevoScript = NormalizeObjectIdentifier(ScriptCreate);
                    if (NuevoScript != null) { 
                        // This goes back through the setter, but _scriptCreate is no longer null
                        // at this point, so the else branch stores the normalized script without
                        // normalizing it again.
                        ScriptCreate = NuevoScript;
                    }
                }
                else
                {
                    _scriptCreate = value;
                }
            } 
        }
        public SQLScript ScriptPermissions { get; set; }
        public SQLScript ScriptForeignKeysAndIndexes { get; set; }
        public SQLScript ScriptExtendedProperties { get; set; }
        private SQLScript _scriptCreate;

        public Table(string name, string schemaOrOwner) : base(SQLObjectType.Table)
        {
            // NameParts is a stack, so after these two pushes the schema or owner part is on top
            // and the table name is beneath it.
            NameParts.Push(new SQLObjectNamePart(name, SQLObjectNamePartEnum.Name));
            NameParts.Push(new SQLObjectNamePart(schemaOrOwner, SQLObjectNamePartEnum.SchemaOrOwner));
        }

        /// <summary>
        /// The SMO Schema value is used when it is not null, and Owner is the fallback.
        /// </summary>
        public Table(Microsoft.SqlServer.Management.Smo.Table obj) : this(obj.Name, obj.Schema??obj.Owner)
        {
            
        }

        public static Table FromIdentifier(string bracketedIdentifier)
        {
            // Two identifier parts are requested; parts[0] is taken as the table name and parts[1]
            // as the schema or owner.
            List<string> parts = SQLObject.ParseBracketedIdentifiers(bracketedIdentifier, 2);
            // Asumimos en el orden correcto; osea, el primero es el nombre y el segundo el esquema o propietario
            string name = parts[0];
            string schemaOrOwner = parts[1];

            return new Table(name, schemaOrOwner);
        }
        public static Table FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            Table nuevo = FromIdentifier(fileNameIdentifier);
            // Assigning through the property on a new instance takes the first-assignment path, so
            // the given script is normalized.
            nuevo.ScriptCreate = scriptCreate;
            return nuevo;
        }

        public override int ClassifyScript(string script)
        {
            // The order of these tests matters. The two ANSI_PADDING prefixes must be tested
            // before "SET ANSI_" and before the generic "SET ", and the prefix tests are
            // case-sensitive. For example, "SET ANSI_PADDING ON" returns 21, while "SET NOCOUNT
            // ON" falls through to 3.
            if (script.StartsWith("SET ANSI_PADDING OFF"))
            {
                return 20;
            }
            else if (script.StartsWith("SET ANSI_PADDING ON"))
            {
                return 21;
            }
            else if (script.StartsWith("SET ANSI_NULLS "))
            {
                return 1;
            }
            else if (script.StartsWith("SET QUOTED_IDENTIFIER "))
            {
                return 2;
            }
            else if (script.StartsWith("SET "))
            {
                return 3;
            }
            else if (SQLScript.regex_ALTER_TABLE2.IsMatch(script) || SQLScript.regex_createIndex.IsMatch(script))
            {
                return 11;
            }
            else if (script.StartsWith("GRANT ") || script.StartsWith("DENY "))
            {
                return 12;
            }
            else if (script.StartsWith("EXEC "))
            {
                return 13;
            }
            else if (SQLScript.regex_CREATE_TABLE2.IsMatch(script))
            {
                return 100;
            }
            else
            {
                // A statement that matches no category raises the UnknownBlock event before it
                // gets code 99, which no parse method extracts.
                OnUnknownBlock(new UnknownBlockEventArgs(script));
                return 99;
            }
        }

        private static bool debug1 = true;

        /// <summary>
        /// Lo que hace este método es separar el script ScriptCreate de esta tabla en varios que se van guardando en propiedades como ScriptPermissions
        /// o ScriptForeignKeysAndIndexes
        /// </summary>
        public void ParseBlocks(List<SQLScript> scriptParts, bool addToSingleFileScripts)
        {
            List<List<ClassifiedScript>> clasifiedScriptsCreate = new List<List<ClassifiedScript>>();
            List<List<ClassifiedScript>> clasifiedScriptsAnsiIndexInfo = new List<List<ClassifiedScript>>();
            List<List<ClassifiedScript>> clasifiedScriptsAnsiIndexBodyHeaderAndFooter = new List<List<ClassifiedScript>>();

            // The ANSI settings that open the script are gathered first: codes 1 to 10 plus both
            // padding codes. The single CREATE TABLE statement (code 100) is gathered next.
            this.Extract(x => false || x >= 1 && x <= 10 || x == 20 || x == 21, scriptParts, clasifiedScriptsAnsiIndexInfo);
            this.Extract(x => false || x == 100, scriptParts, clasifiedScriptsCreate);

            // The opposite padding setting is chosen as the closing one. If OFF (20) was gathered,
            // ON (21) is sought, and vice versa. When neither was gathered, -1 matches no code
            // that ClassifyScript returns.
            int buscandoAnsi = -1;
            bool antes = clasifiedScriptsAnsiIndexInfo.Where(x => x.Any(y => y.Classification == 20)).Count() > 0;
            bool despues = clasifiedScriptsAnsiIndexInfo.Where(x => x.Any(y => y.Classification == 21)).Count() > 0;
            if (antes) {
                buscandoAnsi = 21;
            }
            else if (despues)
            {
                buscandoAnsi = 20;
            }
            // Codes 1 and 2 are left out here, so ANSI_NULLS and QUOTED_IDENTIFIER are only taken
            // at the head.
            this.Extract(x => false || x >= 3 && x <= 10 || x == buscandoAnsi, scriptParts, clasifiedScriptsAnsiIndexBodyHeaderAndFooter);
            bool huboReemplazoDeAnsis = clasifiedScriptsAnsiIndexBodyHeaderAndFooter.Where(x => x.Any(y => y.Classification == 21 || y.Classification == 20)).Count() > 0;
            // When ON was seen at the head and a padding statement was also found for the footer,
            // the ON entries are dropped from the head and the OFF entries from the footer. Groups
            // left empty are removed in both places.
            if (despues && huboReemplazoDeAnsis)
            {
                clasifiedScriptsAnsiIndexInfo.ForEach(x => x.RemoveAll(y => y.Classification == 21));
                clasifiedScriptsAnsiIndexInfo.RemoveAll(x => x.Count == 0);
                clasifiedScriptsAnsiIndexBodyHeaderAndFooter.ForEach(x => x.RemoveAll(y => y.Classification == 20));
                clasifiedScriptsAnsiIndexBodyHeaderAndFooter.RemoveAll(x => x.Count == 0);
            }

            // Because of short-circuit evaluation, each pass tries EXEC, then GRANT/DENY, then
            // ALTER TABLE or index statements, then padding. The next pass starts again at EXEC.
            // The loop ends only when all four Extract calls return false.
            while (this.Extract(x => x == 13, scriptParts, clasifiedScriptsCreate) || this.Extract(x => x == 12, scriptParts, clasifiedScriptsCreate) || this.Extract(x => x == 11, scriptParts, clasifiedScriptsCreate) || this.Extract(x => x == 20 || x == 21, scriptParts, clasifiedScriptsCreate))
            { }
            this.Extract(x => x >= 101 && x <= 199, scriptParts, clasifiedScriptsCreate);

            // Only non-empty groups whose members are all code 11 count as index groups.
            // Statements containing "PRIMARY KEY" are kept out of ScriptForeignKeysAndIndexes.
            List<List<ClassifiedScript>> indexesClassifiedScripts = clasifiedScriptsCreate.Where(x => x.All(y => y.Classification == 11) && x.Count > 0).ToList();
            ScriptForeignKeysAndIndexes = indexesClassifiedScripts == null || indexesClassifiedScripts.Count() == 0 ? null : 
                new SQLScript(indexesClassifiedScripts.SelectMany(x => x.ToList()).Where(x=> x.Script.Script.Contains("PRIMARY KEY") == false));
            List<List<ClassifiedScript>> grantsScripts = clasifiedScriptsCreate.Where(x => x.All(y => y.Classification == 12) && x.Count > 0).ToList();
            // A category with no groups leaves its property null rather than an empty script.
            ScriptPermissions = grantsScripts == null || grantsScripts.Count() == 0 ? null : new SQLScript(grantsScripts);

            List<List<ClassifiedScript>> execsScripts = clasifiedScriptsCreate.Where(x => x.All(y => y.Classification == 13) && x.Count > 0).ToList();
            ScriptExtendedProperties = execsScripts == null || execsScripts.Count() == 0 ? null : new SQLScript(execsScripts);

            // ScriptCreate is rebuilt in this order: head settings, the CREATE TABLE, footer
            // settings, primary keys, other indexes and foreign keys, and EXEC statements.
            // Permissions are not included; they stay only in ScriptPermissions.
            CombinedCreateBlocks = new List<List<ClassifiedScript>>();
            // Single throws unless exactly one non-empty all-100 group exists and that group holds
            // exactly one statement.
            CombinedCreateBlocks.Add(new List<ClassifiedScript>(clasifiedScriptsAnsiIndexInfo.SelectMany(x => x.ToList())));
            // Pongo la tabla con el nombre del .sql
            CombinedCreateBlocks.Add(new List<ClassifiedScript>() {
               clasifiedScriptsCreate.Single(x => x.All(y => y.Classification == 100) && x.Count > 0).Single()
            });
            CombinedCreateBlocks.Add(new List<ClassifiedScript>(clasifiedScriptsAnsiIndexBodyHeaderAndFooter.SelectMany(x => x.ToList())));
            CombinedCreateBlocks.Add(new List<ClassifiedScript>(indexesClassifiedScripts.SelectMany(x => x.ToList()).Where(x=>x.Script.Script.Contains("PRIMARY KEY"))));// En caso de que hubiera
            CombinedCreateBlocks.Add(new List<ClassifiedScript>(indexesClassifiedScripts.SelectMany(x => x.ToList()).Where(x => x.Script.Script.Contains("PRIMARY KEY") == false)));
            CombinedCreateBlocks.Add(new List<ClassifiedScript>(execsScripts.SelectMany(x => x.ToList())));

            // If ScriptCreate was still null, this assignment also goes through normalization.
            ScriptCreate = new SQLScript(CombinedCreateBlocks);
        }

        /// <summary>
        /// En este caso, lo que separa es los scripts que estén antes del fin de la tabla con los que estén después
        /// Me pide los scripts de los EXECs, GRANTs, ANSIs generales, y creación de indices ANSIs
        /// </summary>
        public List<SQLScript> ParseBlocksUntilEndOfFirstTable(List<SQLScript> scriptParts, List<SQLScript> postCreateScripts) 
        {
            // This follows the same head, CREATE and footer extraction as ParseBlocks. It then
            // returns the statements as a list instead of replacing ScriptCreate.
            List<SQLScript> rtrdr = new List<SQLScript>();

            List<List<ClassifiedScript>> clasifiedScriptsCreate = new List<List<ClassifiedScript>>();
            List<List<ClassifiedScript>> clasifiedScriptsAnsiIndexInfo = new List<List<ClassifiedScript>>();
            List<List<ClassifiedScript>> clasifiedScriptsAnsiIndexBodyHeaderAndFooter = new List<List<ClassifiedScript>>();

            List<List<ClassifiedScript>> otrosScripts = new List<List<ClassifiedScript>>();
            List<List<ClassifiedScript>> otroEmbedded = new List<List<ClassifiedScript>>();

            this.Extract(x => false || x >= 1 && x <= 10 || x == 20 || x == 21, scriptParts, clasifiedScriptsAnsiIndexInfo);
            this.Extract(x => false || x == 100, scriptParts, clasifiedScriptsCreate);

            int buscandoAnsi = -1;
            bool antes = clasifiedScriptsAnsiIndexInfo.Where(x => x.Any(y => y.Classification == 20)).Count() > 0;
            bool despues = clasifiedScriptsAnsiIndexInfo.Where(x => x.Any(y => y.Classification == 21)).Count() > 0;
            if (antes)
            {
                buscandoAnsi = 21;
            }
            else if (despues)
            {
                buscandoAnsi = 20;
            }
            this.Extract(x => false || x >= 3 && x <= 10 || x == buscandoAnsi, scriptParts, clasifiedScriptsAnsiIndexBodyHeaderAndFooter);
            bool huboReemplazoDeAnsis = clasifiedScriptsAnsiIndexBodyHeaderAndFooter.Where(x => x.Any(y => y.Classification == 21 || y.Classification == 20)).Count() > 0;
            if (despues && huboReemplazoDeAnsis)
            {
                clasifiedScriptsAnsiIndexInfo.ForEach(x => x.RemoveAll(y => y.Classification == 21));
                clasifiedScriptsAnsiIndexInfo.RemoveAll(x => x.Count == 0);
                clasifiedScriptsAnsiIndexBodyHeaderAndFooter.ForEach(x => x.RemoveAll(y => y.Classification == 20));
                clasifiedScriptsAnsiIndexBodyHeaderAndFooter.RemoveAll(x => x.Count == 0);
            }

            while (this.Extract(x => x == 20 || x == 21, scriptParts, otrosScripts))
            { }

            if (otroEmbedded.Count > 0) { 
                foreach(List<ClassifiedScript> miLista in otroEmbedded)
                {
                    foreach(ClassifiedScript miSubElemento in miLista)
                    {
                        postCreateScripts.Add(miSubElemento.Script);
                    }
                }
            }

            // Statements coded 101 to 199 are added to the CREATE groups. They stay in those
            // groups, because only the all-11, all-12 and all-13 groups are removed below.
            this.Extract(x => x >= 101 && x <= 199, scriptParts, clasifiedScriptsCreate);

            List<List<ClassifiedScript>> indexesClassifiedScripts = clasifiedScriptsCreate.Where(x => x.All(y => y.Classification == 11) && x.Count > 0).ToList();
            ScriptForeignKeysAndIndexes = indexesClassifiedScripts == null || indexesClassifiedScripts.Count() == 0 ? null : new SQLScript(indexesClassifiedScripts.SelectMany(x => x.ToList()).Where(x => x.Script.Script.Contains("PRIMARY KEY") == false));
            // After each category's groups are copied into their property, they are removed from
            // clasifiedScriptsCreate. This way the stripping loop below only touches the remaining
            // CREATE-side statements.
            clasifiedScriptsCreate.RemoveAll(x => x.All(y => y.Classification == 11) && x.Count > 0);
            List<List<ClassifiedScript>> grantsScripts = clasifiedScriptsCreate.Where(x => x.All(y => y.Classification == 12) && x.Count > 0).ToList();
            ScriptPermissions = grantsScripts == null || grantsScripts.Count() == 0 ? null : new SQLScript(grantsScripts);
            clasifiedScriptsCreate.RemoveAll(x => x.All(y => y.Classification == 12) && x.Count > 0);
            List<List<ClassifiedScript>> execsScripts = clasifiedScriptsCreate.Where(x => x.All(y => y.Classification == 13) && x.Count > 0).ToList();
            ScriptExtendedProperties = execsScripts == null || execsScripts.Count() == 0 ? null : new SQLScript(execsScripts);
            clasifiedScriptsCreate.RemoveAll(x => x.All(y => y.Classification == 13) && x.Count > 0);

            foreach (List<ClassifiedScript> miLista in clasifiedScriptsCreate)
            {
                foreach(ClassifiedScript miElemento in miLista)
                {
                    Match matchPK = SQLScript.regex_EMBEDDED_PRIMARY_KEY.Match(miElemento.Script.Script);
                    IEnumerable<Match> matchIND = SQLScript.regex_EMBEDDED_INDEX.Matches(miElemento.Script.Script).OfType<Match>();
                    List<Match> todosLosMatchs = new List<Match>();
                    if (matchPK.Success) { todosLosMatchs.Add(matchPK); }
                    todosLosMatchs.AddRange(matchIND.Where(x => { return x.Success; }));
                    // Matches are handled from the highest index down. Cutting text out of the
                    // script never shifts the start of a match that comes earlier and is still to
                    // be processed.
                    foreach (Match m in todosLosMatchs.OrderByDescending(x => x.Index))
                    {
                        // Only the first non-blank character after the match is inspected. A match
                        // with nothing after it is left in place.
                        string code = miElemento.Script.Script.Substring(m.Index + m.Length).Trim();
                        if (code.Length > 0) { 
                            code = code.Substring(0, 1);
                            if (code == ")") {
                                // When a closing parenthesis follows, the whitespace around the
                                // cut is trimmed and joined with a line break. For example, "c int
                                // X )" with X as the match becomes "c int" + "\r\n" + ")".
                                miElemento.Script = new SQLScript(miElemento.Script.Script.Substring(0, m.Index).TrimEnd() + "\r\n" + miElemento.Script.Script.Substring(m.Index + m.Length).TrimStart());
                            }
                            else
                            {
                                // Otherwise only the matched text is cut out, and the whitespace
                                // around it is kept.
                                miElemento.Script = new SQLScript(miElemento.Script.Script.Substring(0, m.Index) + miElemento.Script.Script.Substring(m.Index + m.Length));
                            }
                        }
                    }
                }
            }


            // The result order is head settings, the stripped CREATE statements, footer settings,
            // primary keys, other indexes, EXEC statements, and finally GRANT/DENY statements.
            rtrdr.AddRange(clasifiedScriptsAnsiIndexInfo.SelectMany(x => x.ToList().Select(y => y.Script)));
            rtrdr.AddRange(clasifiedScriptsCreate.SelectMany(x => x.ToList().Select(y => y.Script)));
            rtrdr.AddRange(clasifiedScriptsAnsiIndexBodyHeaderAndFooter.SelectMany(x => x.ToList().Select(y => y.Script)));
            rtrdr.AddRange(indexesClassifiedScripts.SelectMany(x => x.Select(y => y.Script)).Where(x => x.Script.Contains("PRIMARY KEY")));
            rtrdr.AddRange(indexesClassifiedScripts.SelectMany(x => x.Select(y => y.Script)).Where(x => !x.Script.Contains("PRIMARY KEY")));
            rtrdr.AddRange(execsScripts.SelectMany(x => x.Select(y => y.Script)));
            rtrdr.AddRange(grantsScripts.SelectMany(x => x.Select(y => y.Script)));

            return rtrdr;
        }
        public void ParseBlocksAfterEndOfLastTable(List<SQLScript> scriptParts, List<SQLScript> postCreateScripts) 
        {
            List<List<ClassifiedScript>> otrosScripts = new List<List<ClassifiedScript>>();

            // This uses the same short-circuit loop as in ParseBlocks, but everything it gathers
            // is routed to postCreateScripts instead of the table's own properties.
            while (this.Extract(x => x == 13, scriptParts, otrosScripts) || this.Extract(x => x == 12, scriptParts, otrosScripts) || this.Extract(x => x == 11, scriptParts, otrosScripts) || this.Extract(x => x == 20 || x == 21, scriptParts, otrosScripts))
            { }

            if (otrosScripts.Count > 0)
            {
                foreach (List<ClassifiedScript> miLista in otrosScripts)
                {
                    foreach (ClassifiedScript miSubElemento in miLista)
                    {
                        // Statements are appended in the order Extract gathered them, group by
                        // group, after whatever the caller already put in the list.
                        postCreateScripts.Add(miSubElemento.Script);
                    }
                }
            }

        }

        public override string DropScript()
        {
            // The DROP runs only if sys.tables has a row whose object_id equals OBJECT_ID of
            // FullSQLName. FullSQLName is inserted into both the N'' literal and the DROP TABLE
            // statement.
            return string.Format("IF  EXISTS (SELECT * FROM sys.tables WHERE object_id = OBJECT_ID(N'{0}'))\nDROP TABLE {0}", FullSQLName);
        }

    }
}
