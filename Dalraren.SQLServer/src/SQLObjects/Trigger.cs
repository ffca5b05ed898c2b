/*
 * Models a table trigger as a three-part name (trigger, parent table, schema or owner) plus its
 * create, alter and extended-property scripts. An instance comes from an SMO trigger, a bracketed
 * identifier, or a script paired with a file-name identifier, and in the last case the
 * ScriptCreate setter normalizes the identifier. ParseBlocks pulls classified blocks out of split
 * script parts with the base Extract, rebuilds ScriptCreate and ScriptExtendedProperties in a
 * fixed order, and appends the same blocks to the shared SQLScript.others list. ScriptAlter is
 * derived lazily from ScriptCreate by swapping its CREATE keyword for ALTER.
 */
using Microsoft.SqlServer.Management.Smo;
using System.Collections.Generic;
using System.Linq;

namespace Dalraren.SQLServer.SQLObjects
{
    public class Trigger : SQLObject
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
                // First assignment stores the value before normalizing, because
                // NormalizeObjectIdentifier reads it back through the getter; a non-null result is
                // assigned again, which now takes the else branch, so normalization runs only
                // once.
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
                    // Dropping the cached alter script makes ScriptAlter rebuild it from the new
                    // create script on its next read.
                    _scriptAlter = null;
                }
            }
        }
        private SQLScript _scriptAlter;
        public SQLScript ScriptAlter
        {
            get
            {
                // If an alter script was not supplied and we can create one by changing the create script, do that
                if (_scriptAlter == null)
                {
                    // The keyword is located in the text without comments and literals, but its
                    // index is applied to the raw Script, so both texts must keep the same offsets
                    // up to that keyword.
                    var match = FindCreateBlock(ScriptCreate.ScriptWithoutCommentsAndLiterals, this);

                    // Only a CREATE keyword is rewritten, in any letter case; with no match or an
                    // existing ALTER, _scriptAlter stays null, null is returned and the search
                    // repeats on the next read.
                    if ((match != null) && (match.Groups["CreateOrAlter"].Value.ToUpper() == "CREATE"))
                    {
                        var group = match.Groups["CreateOrAlter"];
                        // Example: for "CREATE TRIGGER [dbo].[trg] ON ..." the group has index 0
                        // and length 6, giving "ALTER TRIGGER [dbo].[trg] ON ..."; text on both
                        // sides of the keyword is kept as it was.
                        string strNew = ScriptCreate.Script.Substring(0, group.Index) + "ALTER" + ScriptCreate.Script.Substring(group.Index + group.Length);

                        _scriptAlter = new SQLScript(strNew);
                    }
                }

                return _scriptAlter;
            }
        }
        public SQLScript ScriptExtendedProperties { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// The SMO parent is cast to Table, so this overload takes only triggers on tables; the
        /// schema is used, falling back to the owner when Schema is null.
        /// </summary>
        public Trigger(Microsoft.SqlServer.Management.Smo.Trigger obj)
            : this(obj.Name, ((Microsoft.SqlServer.Management.Smo.Table)obj.Parent).Name, ((Microsoft.SqlServer.Management.Smo.Table)obj.Parent).Schema ?? ((Microsoft.SqlServer.Management.Smo.Table)obj.Parent).Owner)
        {
        }
        public Trigger(string name, string tableName, string tableSchemaOrOwner) : base(SQLObject.SQLObjectType.Trigger)
        {
            NameParts.Push(new SQLObject.SQLObjectNamePart(name, SQLObject.SQLObjectNamePartEnum.Name));
            NameParts.Push(new SQLObject.SQLObjectNamePart(tableName, SQLObject.SQLObjectNamePartEnum.ParentTable));
            NameParts.Push(new SQLObject.SQLObjectNamePart(tableSchemaOrOwner, SQLObject.SQLObjectNamePartEnum.SchemaOrOwner));
        }
        #endregion

        #region Constructors - From bracketed identifier
        public static Trigger FromIdentifier(string bracketedIdentifier)
        {
            // The identifier must split into three parts, read here in the same order as the
            // constructor's parameters.
            var parts = SQLObject.ParseBracketedIdentifiers(bracketedIdentifier, 3);
            var name = parts[0];
            var tableName = parts[1];
            var tableSchemaOrOwner = parts[2];

            return new Trigger(name, tableName, tableSchemaOrOwner);
        }

        public static Trigger FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            var obj = FromIdentifier(fileNameIdentifier);
            // Assigning after construction sends the script through the ScriptCreate setter, so
            // its first-assignment normalization runs.
            obj.ScriptCreate = scriptCreate;

            return obj;
        }
        #endregion

        #region Functions - Use in building filename, search and replace, etc.

        #region Properties - More for convenience
        /// <summary>
        /// Single throws unless exactly one ParentTable part exists; the constructor pushes one.
        /// </summary>
        public string TableName { get { return NameParts.Single(x => x.PartType == SQLObjectNamePartEnum.ParentTable).PartName; } }
        #endregion

        /// <summary>
        /// Tests run in order and the first hit wins; the prefix checks see the untrimmed block and
        /// only the create regex sees trimmed text.
        /// </summary>
        public override int ClassifyScript(string script)
        {
            if (script.StartsWith("SET ")) return (int)ScriptPartType.Misc;
            if (script.StartsWith("EXEC ")) return (int)ScriptPartType.ExtendedProperty;
            if (SQLScript.regex_CREATE_TRIGGER2.IsMatch(script.Trim())) return (int)ScriptPartType.MainObjectCreate;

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
            // Takes every classification whose integer value lies between Misc and SchemaChange
            // inclusive, so it depends on the enum's numeric order.
            Extract(x => x >= (int)ScriptPartType.Misc && x <= (int)ScriptPartType.SchemaChange, scriptParts, clean_comments_only);
            // The create block is extracted once; extended properties are extracted in a loop
            // until Extract reports nothing more.
            Extract(x => x == (int)ScriptPartType.MainObjectCreate, scriptParts, clean);
            while (Extract(x => x == (int)ScriptPartType.ExtendedProperty, scriptParts, clean)) ;

            // Output extended properties
            IEnumerable<List<SQLScript.ClassifiedScript>> extendedProperties = clean.Where(x => x.All(y => y.Classification == (int)ScriptPartType.ExtendedProperty) && x.Count > 0);

            ScriptExtendedProperties = (extendedProperties == null || extendedProperties.Count() == 0 ? null : new SQLScript(extendedProperties));

            // Output together create script
            var clean2 = new List<List<SQLScript.ClassifiedScript>>();
            // Rebuilt order: the Misc-to-SchemaChange blocks, the create block, literal blocks,
            // then extended properties.
            clean2.Add(new List<SQLScript.ClassifiedScript>(clean_comments_only.SelectMany(x => x.ToList())));
            // The double Single requires exactly one non-empty all-create group holding exactly
            // one block; zero or several throw InvalidOperationException.
            clean2.Add(new List<SQLScript.ClassifiedScript>() { clean.Where(x => x.All(y => y.Classification == (int)ScriptPartType.MainObjectCreate) && x.Count > 0).Single().Single() });
            clean2.Add(new List<SQLScript.ClassifiedScript>(clean_literals_only.SelectMany(x => x.ToList())));
            clean2.Add(new List<SQLScript.ClassifiedScript>(extendedProperties.SelectMany(x => x.ToList())));

            ScriptCreate = new SQLScript(clean2); // Since this method simply reorders things, it can't be unknown

            // Output the blocks into the shared list
            SQLScript.others.AddRange(clean_comments_only.SelectMany(x => x.ToList()).Select(x => x.Script));
            // The same blocks go, in the rebuilt order, into SQLScript.others, which is reached
            // through the type rather than this instance, so every call appends to one list.
            SQLScript.others.Add(clean.Where(x => x.All(y => y.Classification == (int)ScriptPartType.MainObjectCreate) && x.Count > 0).Single().Single().Script);
            SQLScript.others.AddRange(clean_literals_only.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.AddRange(extendedProperties.SelectMany(x => x.ToList()).Select(x => x.Script));
        }
        #endregion

        #region Functions - Scripting
        /// <summary>
        /// The EXISTS check against sys.triggers makes the drop do nothing when the trigger is
        /// absent; the two statements are joined by a newline.
        /// </summary>
        public override string DropScript()
        {
            return
$"IF  EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'{FullSQLName}'))\nDROP TRIGGER {FullSQLName}";
        }
        #endregion
    }
}
