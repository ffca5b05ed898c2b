using System;
using System.Collections.Generic;
using System.Linq;
using SQLObjectType = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectType;
using SQLObjectNamePart = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectNamePart;
using SQLObjectNamePartEnum = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectNamePartEnum;

namespace Dalraren.SQLServer.SQLObjects
{
    /// <summary>
    /// Represents a schema, as well as the permissions, and extended properties set on the schema.
    /// </summary>
    public class Schema : SQLObject
    {
        /// <summary>
        /// Starts null so the first assignment to ScriptCreate can be told apart from later ones,
        /// which must also clear the cached alter script.
        /// </summary>
        private SQLScript _scriptCreate = null;
        /// <summary>
        /// The scripts to create the object.
        /// </summary>
        public SQLScript ScriptCreate
        {
            get => _scriptCreate;
            set
            {
                // First assignment: the value is normalized, and if normalization yields a new
                // script the setter runs again with it; _scriptCreate is then non-null, so that
                // second pass takes the else branch and stores the normalized script.
                if (_scriptCreate == null)
                {
                    _scriptCreate = value;
                    SQLScript newScript = NormalizeObjectIdentifier(ScriptCreate);
                    if (newScript != null)
                    {
                        // Recursion stops here because _scriptCreate was set above, so this call
                        // cannot re-enter the first branch.
                        ScriptCreate = newScript;
                        return;
                    }
                }
                else
                {
                    _scriptCreate = value;
                    //if script_create is changed, the value of script_alter needs to change
                    _scriptAlter = null;
                }
            }
        }

        private SQLScript _scriptAlter = null;
        /// <summary>
        /// Scripts to alter the object, created by transforming the scripts to create the object.
        /// </summary>
        public SQLScript ScriptAlter
        {
            get
            {
                // Built lazily and cached; the ScriptCreate setter clears the cache whenever the
                // create script is replaced after its first assignment.
                if (_scriptAlter == null)
                {
                    // The block is located in the text without comments and literals so that a
                    // CREATE inside a comment or string is never matched, then the found offsets
                    // are applied to the full Script; this relies on both texts keeping the same
                    // character positions.
                    System.Text.RegularExpressions.Match createBlock = FindCreateBlock(ScriptCreate.ScriptWithoutCommentsAndLiterals, this);
                    // Only a CREATE keyword is rewritten; if the block already says ALTER or no
                    // block is found, this returns null.
                    if (createBlock != null && createBlock.Groups["CreateOrAlter"].Value.ToUpper() == "CREATE")
                    {
                        System.Text.RegularExpressions.Group findMe = createBlock.Groups["CreateOrAlter"];

                        // Only the matched keyword is replaced; e.g. with the keyword at index 0
                        // of "CREATE SCHEMA [s]" the result is "ALTER SCHEMA [s]".
                        string alterScript = ScriptCreate.Script.Substring(0, findMe.Index) + "ALTER" + ScriptCreate.Script.Substring(findMe.Index + findMe.Length);
                        _scriptAlter = new SQLScript(alterScript);

                    }
                }
                return _scriptAlter;
            }
        }

        /// <summary>
        /// SQL Script that creates permissions on the schema.
        /// </summary>
        public SQLScript ScriptPermissions { get; set; } = null;

        /// <summary>
        /// SQL Script that deals with extended properties as they relate to the schema.
        /// </summary>
        public SQLScript ScriptExtendedProperties { get; set; } = null;

        /// <summary>
        /// Initializes a new instance of a Schema with the specified name.
        /// </summary>
        /// <param name="name">The name of the Schema.</param>
        public Schema(string name) : base(SQLObjectType.Schema)
        {
            // A schema has a single name part, so the stack holds only the name.
            NameParts.Push(new SQLObjectNamePart(name, SQLObjectNamePartEnum.Name));
        }

        /// <summary>
        /// Initializes a new instance of a Schema as described by the SMO Schema.
        /// </summary>
        /// <param name="obj">A SMO Schema.</param>
        public Schema(global::Microsoft.SqlServer.Management.Smo.Schema obj) : this(obj.Name) { }

        /// <summary>
        /// Create an instance of Schema based on a file name identifier converted from a bracked identifier.
        /// </summary>
        /// <param name="bracketedIdentifier">The unescaped, bracketed identifier.</param>
        public static Schema FromIdentifier(string bracketedIdentifier) => new Schema(ParseBracketedIdentifiers(bracketedIdentifier, 1)[0]);
        /// <summary>
        /// Create an instance of Schema based on SQL scripts and file name identifier converted from a bracked identifier.
        /// </summary>
        /// <param name="scriptCreate">SQLScript of create/alter object statement.</param>
        /// <param name="fileNameIdentifier">The unescaped, bracketed identifier </param>
        public static Schema FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            // Only the first bracketed part of the identifier is used as the schema name.
            Schema x = FromIdentifier(fileNameIdentifier);
            // This is the first assignment, so the setter normalizes the object identifier.
            x.ScriptCreate = scriptCreate;
            return x;
        }

        /// <summary>
        /// Classifies a partitioned block of SQL script.
        /// </summary>
        /// <param name="script">The partitioned block of SQL script.</param>
        /// <returns>A numeric value indicating the classification of the block.</returns>
        public override int ClassifyScript(string script)
        {
            // Prefix tests are case sensitive and expect no leading whitespace; only the CREATE
            // SCHEMA test trims.
            if (script.StartsWith("SET "))
            {
                //blocks that start with "SET " are related to user settings
                return (int)BlockClassification.settings;
            }
            else if (script.StartsWith("GRANT ") || script.StartsWith("DENY "))
            {
                return (int)BlockClassification.permissions;
            }
            else if (script.StartsWith("EXEC "))
            {
                return (int)BlockClassification.extended_properties;
            }
            else if (SQLScript.regex_CREATE_SCHEMA2.IsMatch(script.Trim()))
            {
                return (int)BlockClassification.create_or_alter_object;
            }
            else
            {
                // Unknown blocks are reported to subscribers before being classified as unknown.
                OnUnknownBlock(new UnknownBlockEventArgs(script));
                return (int)BlockClassification.unknown;
            }
        }

        /// <summary>
        /// Assembles the different script blocks into the proper script elements.
        /// </summary>
        /// <param name="scriptParts">The split up SQL script.</param>
        public void ParseBlocks(List<SQLScript> scriptParts)
        {
            List<List<SQLScript.ClassifiedScript>> listCreates = new List<List<SQLScript.ClassifiedScript>>(), listSets = new List<List<SQLScript.ClassifiedScript>>(), listUnknown = new List<List<SQLScript.ClassifiedScript>>();

            //each pass here looks for one category, and moves them from fileParts into the various lists for reassembly
            //make sure settings are idempotent
            _ = Extract((int x) => x >= (int)BlockClassification.settings && x <= (int)BlockClassification.use_database, scriptParts, listSets, assumeIfSingle: true);
            // Order matters: each Extract moves matching blocks out of scriptParts, so settings
            // are taken first and later passes see only what remains.
            _ = Extract((int x) => x == (int)BlockClassification.create_or_alter_object, scriptParts, listCreates);
            // Permissions are collected with the create blocks and separated again below by
            // classification.
            _ = Extract((int x) => x == (int)BlockClassification.permissions, scriptParts, listCreates);
            while (Extract((int x) => x == (int)BlockClassification.extended_properties, scriptParts, listCreates)) ;

            //anything that looks like a GRANT or DENY statement, if it's just with execute, it goes in Deny/Grant
            var permissions = listCreates.Where(x => x.All(y => y.Classification == (int)BlockClassification.permissions) && x.Count > 0);
            // A group counts as permissions only if every block in it is a permission and it is
            // not empty.
            ScriptPermissions = (permissions == null || permissions.Count() == 0) ? null : new SQLScript(permissions);
            var extendedProperties = listCreates.Where(x => x.All(y => y.Classification == (int)BlockClassification.extended_properties) && x.Count > 0);
            ScriptExtendedProperties = (extendedProperties == null || extendedProperties.Count() == 0) ? null : new SQLScript(extendedProperties);

            // Assembly order is settings, the create statement, unknown blocks, then extended
            // properties; permissions are kept only in ScriptPermissions.
            List<List<SQLScript.ClassifiedScript>> assembled = new List<List<SQLScript.ClassifiedScript>>();
            assembled.Add(new List<SQLScript.ClassifiedScript>(listSets.SelectMany(x => x.ToList())));
            // Single() throws unless exactly one group of exactly one create block exists, so a
            // script without one CREATE SCHEMA block fails here.
            assembled.Add(new List<SQLScript.ClassifiedScript>() { listCreates.Where(x => x.All(y => y.Classification == (int)BlockClassification.create_or_alter_object) && x.Count > 0).Single().Single() });
            assembled.Add(new List<SQLScript.ClassifiedScript>(listUnknown.SelectMany(x => x.ToList())));
            assembled.Add(new List<SQLScript.ClassifiedScript>(extendedProperties.SelectMany(x => x.ToList())));
            // ScriptCreate is normally already set here, so this assignment also clears the cached
            // alter script.
            ScriptCreate = new SQLScript(assembled);
            // The same blocks are appended to the shared static SQLScript.others list in the same
            // order as the assembled script.
            SQLScript.others.AddRange(listSets.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.Add(listCreates.Where(x => x.All(y => y.Classification == (int)BlockClassification.create_or_alter_object) && x.Count > 0).Single().Single().Script);
            SQLScript.others.AddRange(listUnknown.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.AddRange(extendedProperties.SelectMany(x => x.ToList()).Select(x => x.Script));
        }

        /// <summary>
        /// The full script to drop the object.
        /// </summary>
        /// <returns>A full DROP SCHEMA statement.</returns>
        public override string DropScript() => $"IF  EXISTS (SELECT * FROM sys.schemas WHERE name = N'{FullSQLName}')\nDROP SCHEMA {FullSQLName}";
    }
}
