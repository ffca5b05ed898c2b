/*
 * Models a database role as a SQL object with a single name part. ScriptCreate normalizes the
 * script on its first assignment and clears the cached ScriptAlter on later ones. ScriptAlter
 * swaps the matched CREATE keyword for ALTER. ParseBlocks sorts classified parts into SET, create,
 * extended-property and GRANT/DENY groups and rebuilds ScriptCreate from them, while DropScript
 * emits a DROP ROLE guarded by an existence check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using sm = Microsoft.SqlServer.Management.Smo;

namespace Dalraren.SQLServer.SQLObjects
{
    public class DatabaseRole : SQLObject
    {
        public SQLScript ScriptCreate { get { return _scriptCreate; } set { if (_scriptCreate == null) { _scriptCreate = value; var normalized = NormalizeObjectIdentifier(ScriptCreate); if (normalized != null) ScriptCreate = normalized; } else { _scriptCreate = value; _scriptAlter = null; } } }
        public SQLScript ScriptAlter { get { if (_scriptAlter == null) { var createBlock = SQLObject.FindCreateBlock(ScriptCreate.ScriptWithoutCommentsAndLiterals, this); if (createBlock != null && createBlock.Groups["CreateOrAlter"].Value.ToUpper() == "CREATE") { var grp = createBlock.Groups["CreateOrAlter"]; var newScript = ScriptCreate.Script.Substring(0, grp.Index) + "ALTER" + ScriptCreate.Script.Substring(grp.Index + grp.Length); _scriptAlter = new SQLScript(newScript); } } return _scriptAlter; } }
        public SQLScript ScriptExtendedProperties { get; set; }
        private SQLScript _scriptCreate = null, _scriptAlter = null;

        public DatabaseRole(String name)
            : base(SQLObjectType.DatabaseRole)
        {
            this.NameParts.Push(new SQLObjectNamePart(name, SQLObjectNamePartEnum.Name));
        }
        public DatabaseRole(sm.DatabaseRole obj) : this(obj.Name) { }

        public static DatabaseRole FromIdentifier(string bracketedIdentifier)
        {
            var names = SQLObject.ParseBracketedIdentifiers(bracketedIdentifier, 1);
            return new DatabaseRole(names[0]);
        }
        public static DatabaseRole FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            var ssql = FromIdentifier(fileNameIdentifier);
            ssql.ScriptCreate = scriptCreate;
            return ssql;
        }

        /// <summary>
        /// Codes are 1 for SET and 12 for GRANT or DENY, both tested as prefixes of the untrimmed
        /// text, and 100 for a trimmed script matching the CREATE ROLE regex. Anything else raises
        /// the unknown-block event and gets 99.
        /// </summary>
        public override int ClassifyScript(string script)
        {
            if (script.StartsWith("SET ")) return 1;
            else if (script.StartsWith("GRANT ") || script.StartsWith("DENY ")) return 12;
            else if (SQLScript.regex_CREATE_ROLE2.IsMatch(script.Trim())) return 100;
            else { OnUnknownBlock(new UnknownBlockEventArgs(script)); return 99; }
        }

        public void ParseBlocks(List<SQLScript> scriptParts)
        {
            var createObjectBlocks = new List<List<SQLScript.ClassifiedScript>>();
            var setBlocks = new List<List<SQLScript.ClassifiedScript>>();
            var permissioningBlocks = new List<List<SQLScript.ClassifiedScript>>();

            // SET parts are pulled first and the create block second; only code 1 counts as SET
            // here.
            Extract(x => x == 1, scriptParts, setBlocks);
            Extract(x => x == 100, scriptParts, createObjectBlocks);
            while (Extract(x => x == 13, scriptParts, createObjectBlocks) || Extract(x => x == 12, scriptParts, permissioningBlocks)) ;
            var count = scriptParts.Count;

            var props = createObjectBlocks.Where(x => x.All(y => y.Classification == 13) && x.Count > 0);
            // Null when no non-empty all-13 group was collected; otherwise built from every such
            // group.
            ScriptExtendedProperties = props == null || props.Count() == 0 ? null : new SQLScript(props);

            // ScriptCreate is rebuilt in this order: SET statements, the single CREATE ROLE,
            // GRANT/DENY statements, then extended properties. For example, parts given as GRANT
            // SELECT TO [r], CREATE ROLE [r] come out as CREATE ROLE [r] followed by the GRANT.
            var scripts = new List<List<SQLScript.ClassifiedScript>>();
            scripts.Add(new List<SQLScript.ClassifiedScript>(setBlocks.SelectMany(x => x.ToList())));
            // Single throws unless exactly one group consists only of create blocks and that group
            // holds exactly one block.
            scripts.Add(new List<SQLScript.ClassifiedScript> { createObjectBlocks.Single(x => x.All(y => y.Classification == 100) && x.Count > 0).Single() });
            scripts.Add(new List<SQLScript.ClassifiedScript>(permissioningBlocks.SelectMany(x => x.ToList())));
            scripts.Add(new List<SQLScript.ClassifiedScript>(props.SelectMany(x => x.ToList())));
            ScriptCreate = new SQLScript(scripts);

            // The same parts, in the same order, are appended to the static SQLScript.others list,
            // which every caller shares.
            SQLScript.others.AddRange(setBlocks.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.Add(createObjectBlocks.Single(x => x.All(y => y.Classification == 100) && x.Count > 0).Single().Script);
            SQLScript.others.AddRange(permissioningBlocks.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.AddRange(props.SelectMany(x => x.ToList()).Select(x => x.Script));
        }

        public override string DropScript()
        {
            // FullSQLName fills both placeholders: the name compared in sys.database_principals,
            // restricted to type 'R', and the DROP ROLE target.
            const string dropStatement = "IF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'{0}' AND  type='R')\nDROP ROLE {0}";
            return string.Format(dropStatement, this.FullSQLName);
        }
    }
}
