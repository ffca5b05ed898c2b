/*
 * Models a SQL Server function as a schema-qualified name plus its create, alter, permission and
 * extended-property scripts. An instance is built from a name and schema pair, an SMO function, or
 * a bracketed identifier, and FromScript then assigns the create script. ParseBlocks sorts
 * classified script parts into set statements, permissions, the create block and extended
 * properties, then rebuilds ScriptCreate from them. ScriptAlter is derived lazily from
 * ScriptCreate and cached until ScriptCreate is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalraren.SQLServer.SQLObjects
{
    public class UserDefinedFunction : SQLObject
    {
        SQLScript _scriptCreate = null;
        public SQLScript ScriptCreate
        {
            get { return _scriptCreate; }
            set
            {
                // The first assignment stores the value, then swaps in NormalizeObjectIdentifier's
                // result when it is non-null. That nested assignment takes the else branch,
                // because _scriptCreate is already set by then.
                if (_scriptCreate == null)
                {
                    _scriptCreate = value;
                    var newValue = NormalizeObjectIdentifier(this.ScriptCreate);
                    if (newValue != null)
                    {
                        this.ScriptCreate = newValue;
                    }
                }
                else
                {
                    // Later assignments replace the script and drop the cached ALTER text, so
                    // ScriptAlter rebuilds it from the new script.
                    _scriptCreate = value;
                    _scriptAlter = null;
                }
            }
        }
        private SQLScript _scriptAlter = null;
        public SQLScript ScriptAlter
        {
            get
            {
                if (_scriptAlter == null)
                {
                    // The search runs on the text stripped of comments and literals, so a CREATE
                    // inside a comment or string is not matched. Its group index is then applied
                    // to the original Script, which relies on both texts keeping the same
                    // character offsets.
                    var mtchCrOrAlter = SQLObject.FindCreateBlock(ScriptCreate.ScriptWithoutCommentsAndLiterals, this);
                    // An alter script is built only when the matched keyword is CREATE, in any
                    // case. If it is ALTER or nothing matches, null is returned and the search is
                    // retried on the next get.
                    if (mtchCrOrAlter != null && mtchCrOrAlter.Groups["CreateOrAlter"].Value.ToUpper() == "CREATE")
                    {
                        var grp = mtchCrOrAlter.Groups["CreateOrAlter"];
                        // For example, "CREATE FUNCTION [dbo].[f]" with the group at index 0 and
                        // length 6 becomes "ALTER FUNCTION [dbo].[f]".
                        var scriptAlter = this.ScriptCreate.Script.Substring(0, grp.Index) + "ALTER" + this.ScriptCreate.Script.Substring(grp.Index + grp.Length);
                        this._scriptAlter = new SQLScript(scriptAlter);
                    }
                }
                return _scriptAlter;
            }
        }
        public SQLScript ScriptPermissions { get; set; }
        public SQLScript ScriptExtendedProperties { get; set; }
        public UserDefinedFunction(string name, string schemaOrOwner) : base(SQLObject.SQLObjectType.UserDefinedFunction)
        {
            this.NameParts.Push(new SQLObject.SQLObjectNamePart(name, SQLObject.SQLObjectNamePartEnum.Name));
            this.NameParts.Push(new SQLObject.SQLObjectNamePart(schemaOrOwner, SQLObject.SQLObjectNamePartEnum.SchemaOrOwner));
        }
        /// <summary>
        /// Schema is used when present; Owner is the fallback when Schema is null.
        /// </summary>
        public UserDefinedFunction(Microsoft.SqlServer.Management.Smo.UserDefinedFunction obj) : this(obj.Name, obj.Schema ?? obj.Owner) { }
        /// <summary>
        /// Creates a UserDefinedFunction object based on the bracketed identifier of the function.
        /// </summary>
        /// <param name="bracketedIdentifier">Something like [REPORT1].[REPORT1]</param>
        public static new UserDefinedFunction FromIdentifier(string bracketedIdentifier)
        {
            // The list is expected to hold two parts: element 0 is taken as the function name and
            // element 1 as the schema or owner.
            var lst = SQLObject.ParseBracketedIdentifiers(bracketedIdentifier, 2);

            string name = lst[0];
            string schemaOrOwner = lst[1];

            var toReturn = new UserDefinedFunction(name, schemaOrOwner);
            return toReturn;
        }
        public static UserDefinedFunction FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            var toReturn = FromIdentifier(fileNameIdentifier);
            toReturn.ScriptCreate = scriptCreate;
            return toReturn;
        }

        /// <summary>
        /// The checks are case-sensitive and run in this order. The prefix tests look at the
        /// untrimmed text, so leading whitespace makes them miss, while the CREATE FUNCTION pattern
        /// is matched on trimmed text. Anything left over raises the unknown-block event and is
        /// returned as Unknown.
        /// </summary>
        public override int ClassifyScript(string script)
        {
            if (script.StartsWith("SET "))
                return (int)SQLScript.ScriptClassificationEnum.SetStatement;

            if (script.StartsWith("GRANT ") || script.StartsWith("DENY "))
                return (int)SQLScript.ScriptClassificationEnum.Permission;

            if (script.StartsWith("EXEC "))
                return (int)SQLScript.ScriptClassificationEnum.ExtendedProperty;

            if (SQLScript.regex_CREATE_FUNCTION2.IsMatch(script.Trim()))
                return (int)SQLScript.ScriptClassificationEnum.CreateFunction;

            OnUnknownBlock(new UnknownBlockEventArgs(script));
            return (int)SQLScript.ScriptClassificationEnum.Unknown;
        }
        public void ParseBlocks(List<SQLScript> scriptParts)
        {
            List<List<SQLScript.ClassifiedScript>> permissions = new List<List<SQLScript.ClassifiedScript>>();
            List<List<SQLScript.ClassifiedScript>> setStatements = new List<List<SQLScript.ClassifiedScript>>();
            List<List<SQLScript.ClassifiedScript>> xprops = new List<List<SQLScript.ClassifiedScript>>();

            // Classification codes 1 through 10 are collected as set statements.
            this.Extract(x => x >= 1 &&  x <= 10, scriptParts, setStatements, isMainScript: true, removeEmptyLines: true);

            // Is this a Global Permission or a Specific Permission?
            this.Extract(x => x == (int)SQLScript.ScriptClassificationEnum.Permission, scriptParts, permissions, isMainScript: true, removeEmptyLines: true);

            // Is the ScriptPart the main CREATE script?
            this.Extract(x => x == (int)SQLScript.ScriptClassificationEnum.CreateFunction, scriptParts, permissions, isMainScript: true, removeEmptyLines: true);

            

            // Is it a specific permission script?
            this.Extract(x => x == (int)SQLScript.ScriptClassificationEnum.Permission, scriptParts, permissions, isMainScript: true, removeEmptyLines: true);
            // Extract is repeated until it returns false, so every extended-property block is
            // collected. The create block, permissions and extended properties all share the
            // permissions list and are separated below by groups whose entries share one
            // classification.
            while (this.Extract(x => x == (int)SQLScript.ScriptClassificationEnum.ExtendedProperty, scriptParts, permissions, isMainScript: true, removeEmptyLines: true)) { }

            // ScriptPermissions is null when no non-empty group consists only of permission
            // entries.
            ScriptPermissions = permissions.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassificationEnum.Permission) && x.Count > 0).Count() == 0 ? null : new SQLScript(permissions.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassificationEnum.Permission) && x.Count > 0).Select(x => x.AsEnumerable()));
            var extendedProperties = permissions.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassificationEnum.ExtendedProperty) && x.Count > 0);
            ScriptExtendedProperties = extendedProperties.Count() == 0 ? null : new SQLScript(extendedProperties.Select(x => x.AsEnumerable()));




            List<List<SQLScript.ClassifiedScript>> finalScript = new List<List<SQLScript.ClassifiedScript>>();
            finalScript.Add((new List<SQLScript.ClassifiedScript>(setStatements.SelectMany(x => (x.ToList())))));
            // Single().Single() throws unless there is exactly one non-empty all-CreateFunction
            // group holding exactly one entry.
            finalScript.Add((new List<SQLScript.ClassifiedScript>() { (permissions.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassificationEnum.CreateFunction) && x.Count > 0).Single().Single()) }));  // Get Create Function Script
            finalScript.Add(new List<SQLScript.ClassifiedScript>(xprops.SelectMany(x => x.ToList())));
            finalScript.Add(new List<SQLScript.ClassifiedScript>(extendedProperties.SelectMany(x => x.ToList())));  // Get Extended Properties Part
            // The rebuilt script orders the parts as set statements, the create block, then
            // extended properties. Assigning it goes through the setter, which clears the cached
            // alter script.
            this.ScriptCreate = new SQLScript(finalScript.AsEnumerable());

            
            // The same pieces' text is appended to the static SQLScript.others list, so entries
            // accumulate across every ParseBlocks call.
            SQLScript.others.AddRange(setStatements.SelectMany(x => (x.ToList())).Select(x => x.Script));
            SQLScript.others.Add(permissions.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassificationEnum.CreateFunction) && x.Count > 0).Single().Single().Script);
            SQLScript.others.AddRange(xprops.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.AddRange(extendedProperties.SelectMany(x => x.ToList()).Select(x => x.Script));
            return;

        }
        public override string DropScript(){
            // The drop runs only if sys.objects holds the name with one of the function type
            // codes: scalar (FN), inline table-valued (IF), table-valued (TF), CLR scalar (FS) or
            // CLR table-valued (FT).
            return $"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'{FullSQLName}') AND type in (N'FN', N'IF', N'TF', N'FS', N'FT'))\nDROP FUNCTION {FullSQLName}";
        }

    }
}
