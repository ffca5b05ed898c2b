/*
 * Models a database user named by a single part, with a create script and an extended-property
 * script. Instances come from an SMO user, a one-part bracketed identifier, or a script paired
 * with a file-name identifier, where the first assignment to ScriptCreate runs identifier
 * normalization. ParseBlocks pulls the create and extended-property blocks out of split script
 * parts with the base Extract, rebuilds ScriptCreate and ScriptExtendedProperties from them, and
 * appends the same blocks to the shared SQLScript.others list. DropScript emits a DROP USER
 * guarded by an existence check.
 */
using Microsoft.SqlServer.Management.Smo;
using System.Collections.Generic;
using System.Linq;

namespace Dalraren.SQLServer.SQLObjects
{
    public class User : SQLObject
    {
        #region Properties
        private SQLScript _scriptCreate;
        public SQLScript ScriptCreate
        {
            get
            {
                return _scriptCreate;
            }
            set
            {
                // First assignment stores the value, normalizes it through the getter and
                // reassigns any non-null result, which takes the else branch, so normalization
                // runs once; there is no alter script to clear here.
                if (_scriptCreate == null)
                {
                    _scriptCreate = value;
                    SQLScript scriptNew = NormalizeObjectIdentifier(ScriptCreate);
                    if (scriptNew != null)
                    {
                        ScriptCreate = scriptNew;
                    }
                }
                else
                {
                    _scriptCreate = value;
                }
            }
        }
        public SQLScript ScriptExtendedProperties { get; set; }
        #endregion

        #region Constructors
        public User(string name) : base(SQLObject.SQLObjectType.User)
        {
            NameParts.Push(new SQLObject.SQLObjectNamePart(name, SQLObject.SQLObjectNamePartEnum.Name));
        }
        public User(Microsoft.SqlServer.Management.Smo.User obj)
            : this(obj.Name)
        {
        }
        #endregion

        #region Constructors - From bracketed identifier
        public static User FromIdentifier(string bracketedIdentifier)
        {
            // The identifier must yield exactly one part, the user name.
            var parts = SQLObject.ParseBracketedIdentifiers(bracketedIdentifier, 1);
            var name = parts[0];

            return new User(name);
        }

        public static User FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            var obj = FromIdentifier(fileNameIdentifier);
            // Assigning after construction runs the setter's first-assignment normalization on the
            // script.
            obj.ScriptCreate = scriptCreate;

            return obj;
        }
        #endregion

        #region Functions - Use in building filename, search and replace, etc.
        public override int ClassifyScript(string script)
        {
            // Only the start of the raw block is tested, so leading whitespace sends SET, GRANT,
            // DENY and EXEC blocks on to the regex or to Unknown.
            if (script.StartsWith("SET ")) return (int)ScriptPartType.Misc;
            // GRANT and DENY blocks are classified as Permissions and are tested before EXEC and
            // the create regex.
            if (script.StartsWith("GRANT ") || script.StartsWith("DENY ")) return (int)ScriptPartType.Permissions;
            if (script.StartsWith("EXEC ")) return (int)ScriptPartType.ExtendedProperty;
            if (SQLScript.regex_CREATE_USER2.IsMatch(script.Trim())) return (int)ScriptPartType.MainObjectCreate;

            // Catch-all
            OnUnknownBlock(new UnknownBlockEventArgs(script));
            return (int)ScriptPartType.Unknown;
        }

        public void ParseBlocks(List<SQLScript> scriptParts)
        {
            // 1. Classify (based on rules from derived class)
            var clean = new List<List<SQLScript.ClassifiedScript>>();
            var clean_comments_only = new List<List<SQLScript.ClassifiedScript>>();
            var clean_literals_only = new List<List<SQLScript.ClassifiedScript>>();
            // Only create and extended-property blocks are extracted here, so SET, GRANT and DENY
            // blocks do not reach the rebuilt script and the comment and literal lists stay empty.
            Extract(x => x == (int)ScriptPartType.MainObjectCreate, scriptParts, clean);
            while (Extract(x => x == (int)ScriptPartType.ExtendedProperty, scriptParts, clean)) ;

            // Output extended properties
            IEnumerable<List<SQLScript.ClassifiedScript>> extendedProperties = clean.Where(x => x.All(y => y.Classification == (int)ScriptPartType.ExtendedProperty) && x.Count > 0);

            // Extended properties are the non-empty groups made only of ExtendedProperty blocks;
            // with none, the property is null.
            ScriptExtendedProperties = (extendedProperties == null || extendedProperties.Count() == 0 ? null : new SQLScript(extendedProperties));

            // Output together create script
            var clean2 = new List<List<SQLScript.ClassifiedScript>>();
            clean2.Add(new List<SQLScript.ClassifiedScript>(clean_comments_only.SelectMany(x => x.ToList())));
            // The double Single requires exactly one non-empty all-create group holding exactly
            // one block; otherwise InvalidOperationException is thrown.
            clean2.Add(new List<SQLScript.ClassifiedScript>() { clean.Where(x => x.All(y => y.Classification == (int)ScriptPartType.MainObjectCreate) && x.Count > 0).Single().Single() });
            clean2.Add(new List<SQLScript.ClassifiedScript>(clean_literals_only.SelectMany(x => x.ToList())));
            clean2.Add(new List<SQLScript.ClassifiedScript>(extendedProperties.SelectMany(x => x.ToList())));

            // The result is the create block followed by any extended properties; this replaces
            // ScriptCreate, or normalizes it if it was unset.
            ScriptCreate = new SQLScript(clean2); // Since this method simply reorders things, it can't be unknown

            // Output the blocks into the shared list
            SQLScript.others.AddRange(clean_comments_only.SelectMany(x => x.ToList()).Select(x => x.Script));
            // The create block and extended properties are appended to SQLScript.others, a list
            // reached through the type, so repeated calls accumulate there.
            SQLScript.others.Add(clean.Where(x => x.All(y => y.Classification == (int)ScriptPartType.MainObjectCreate) && x.Count > 0).Single().Single().Script);
            SQLScript.others.AddRange(clean_literals_only.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.AddRange(extendedProperties.SelectMany(x => x.ToList()).Select(x => x.Script));
        }
        #endregion

        #region Functions - Scripting
        /// <summary>
        /// The user is looked up in sys.database_principals by name before DROP USER, so nothing is
        /// dropped when it is absent.
        /// </summary>
        public override string DropScript()
        {
            return
$"IF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'{FullSQLName}')\nDROP USER {FullSQLName}";
        }
        #endregion
    }
}
