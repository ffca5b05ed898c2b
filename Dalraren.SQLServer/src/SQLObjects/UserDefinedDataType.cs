/*
 * Models a SQL Server user-defined data type. It can be built from a name and schema, from an SMO
 * object, or from a bracketed identifier plus its create script. ParseBlocks classifies each
 * statement with ClassifyScript and sorts the statements into headers, permissions, the single
 * CREATE TYPE statement and extended properties. It then rebuilds ScriptCreate from everything
 * except the permissions. ScriptAlter is derived lazily from ScriptCreate and cached until
 * ScriptCreate is replaced.
 */
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalraren.SQLServer.SQLObjects
{
    public class UserDefinedDataType : SQLObject
    {
        SQLScript _scriptCreate = null;
        public SQLScript ScriptCreate
        {
            get
            {
                return _scriptCreate;
            }
            set
            {
                // The value is stored before NormalizeObjectIdentifier reads it back through the
                // getter. A non-null result is assigned again, and because the field is now set,
                // that pass takes the else branch, so normalization runs once and does not
                // recurse.
                if (_scriptCreate == null)
                {
                    _scriptCreate = value;
                    var scriptWithoutObjectName = NormalizeObjectIdentifier(ScriptCreate);
                    if (scriptWithoutObjectName != null)
                    {
                        ScriptCreate = scriptWithoutObjectName;
                    }
                }
                else
                {
                    // Replacing the script drops the cached alter script, so the next ScriptAlter
                    // read rebuilds it from the new text.
                    _scriptCreate = value;
                    _scriptAlter = null;
                }
            }
        }

        SQLScript _scriptAlter = null;
        public SQLScript ScriptAlter
        {
            get
            {
                // Throws if ScriptCreate is null. When no CREATE keyword matches, nothing is
                // cached and the search repeats on every read.
                if (_scriptAlter == null)
                {
                    // derived from ScriptCreate
                    var match = FindCreateBlock(ScriptCreate.ScriptWithoutCommentsAndLiterals, this);

                    // The match runs on the text stripped of comments and literals, but its
                    // capture index is applied to the raw Script, so both must keep the same
                    // character positions for the splice to hit the keyword.
                    if (match != null)
                    {
                        if (match.Groups["CreateOrAlter"].Value.ToUpper() == "CREATE")
                        {
                            var createOrAlterCapture = match.Groups["CreateOrAlter"];
                            // Only the keyword changes: in "CREATE TYPE [dbo].[T] FROM int" the
                            // capture sits at index 0 with length 6, giving "ALTER TYPE [dbo].[T]
                            // FROM int".
                            var alterScript = ScriptCreate.Script.Substring(0, createOrAlterCapture.Index) + "ALTER" +
                                ScriptCreate.Script.Substring(createOrAlterCapture.Index + createOrAlterCapture.Length);
                            _scriptAlter = new SQLScript(alterScript);
                        }
                    }
                }
                return _scriptAlter;
            }
        }

        public SQLScript ScriptPermissions { get; set; } = null;
        public SQLScript ScriptExtendedProperties { get; set; } = null;

        public UserDefinedDataType(string name, string schemaOrOwner) : base(SQLObjectType.UserDefinedDataType)
        {
            NameParts.Push(new SQLObjectNamePart(name, SQLObjectNamePartEnum.Name));
            NameParts.Push(new SQLObjectNamePart(schemaOrOwner, SQLObjectNamePartEnum.SchemaOrOwner));
        }

        public UserDefinedDataType(Microsoft.SqlServer.Management.Smo.UserDefinedDataType obj) : this(obj.Name, obj.Schema ?? obj.Owner)
        {
        }

        public static new UserDefinedDataType FromIdentifier(string bracketedIdentifier)
        {
            // The parser's first element is taken as the type name and the second as the schema or
            // owner.
            var parts = ParseBracketedIdentifiers(bracketedIdentifier, 2);
            var name = parts[0];
            var schemaOrOwner = parts[1];

            return new UserDefinedDataType(name, schemaOrOwner);
        }

        public static new UserDefinedDataType FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            var result = FromIdentifier(fileNameIdentifier);
            // On a fresh instance this is the first assignment, so the setter normalizes the
            // object identifier.
            result.ScriptCreate = scriptCreate;
            return result;
        }

        /// <summary>
        /// Tests run in order and the first hit wins. The prefix tests are case-sensitive and see
        /// untrimmed text, so leading spaces or a lowercase "grant" fall through to the CREATE TYPE
        /// regex, the only test run on trimmed text.
        /// </summary>
        public override int ClassifyScript(string script)
        {
            if (script.StartsWith("SET "))
                return (int)UserDefinedDataType.ScriptParts.SET;

            if (script.StartsWith("GRANT ") || script.StartsWith("DENY "))
                return (int)UserDefinedDataType.ScriptParts.PERMISSION;

            if (script.StartsWith("EXEC "))
                return (int)UserDefinedDataType.ScriptParts.EXTENDEDPROPERTY;

            if (SQLScript.regex_CREATE_TYPE.IsMatch(script.Trim()))
                return (int)UserDefinedDataType.ScriptParts.CREATE_TYPE;

            OnUnknownBlock(new UnknownBlockEventArgs(script));

            return (int)ScriptParts.UNKNOWN;
        }

        public void ParseBlocks(List<SQLScript> scriptParts)
        {
            List<List<SQLScript.ClassifiedScript>> primaryScripts = new List<List<SQLScript.ClassifiedScript>>();

            List<List<SQLScript.ClassifiedScript>> headers = new List<List<SQLScript.ClassifiedScript>>();
            List<List<SQLScript.ClassifiedScript>> extendedProperties = new List<List<SQLScript.ClassifiedScript>>();

            // initial SQL statements
            Extract(x => x >= (int)ScriptParts.SET && x <= (int)ScriptParts.SYNONYM, scriptParts, headers, true, true);

            // Permissions are extracted both before and after the CREATE TYPE, so GRANT or DENY
            // statements on either side are caught. Extended properties are then extracted until
            // Extract returns false.
            Extract(x => x == (int)ScriptParts.PERMISSION, scriptParts, primaryScripts, true, true);
            Extract(x => x == (int)ScriptParts.CREATE_TYPE, scriptParts, primaryScripts, true, true);
            Extract(x => x == (int)ScriptParts.PERMISSION, scriptParts, primaryScripts, true, true);
            while (Extract(x => x == (int)ScriptParts.EXTENDEDPROPERTY, scriptParts, primaryScripts, true, true)) ;

            // Every non-empty group made only of permission statements goes into
            // ScriptPermissions, which stays null when there are none.
            var schemas = primaryScripts.Where(x => x.All(y => y.Classification == (int)ScriptParts.PERMISSION) && x.Count > 0);
            ScriptPermissions = schemas == null || schemas.Count() == 0 ? null : new SQLScript(schemas);

            var extendedPropertiesDBOs = primaryScripts.Where(x => x.All(y => y.Classification == (int)ScriptParts.EXTENDEDPROPERTY) && x.Count > 0);
            ScriptExtendedProperties = extendedPropertiesDBOs == null || extendedPropertiesDBOs.Count() == 0 ? null : new SQLScript(extendedPropertiesDBOs);

            // (re)create new ScriptParts from primaryScripts
            List<List<SQLScript.ClassifiedScript>> scripts = new List<List<SQLScript.ClassifiedScript>>();

            scripts.Add(new List<SQLScript.ClassifiedScript>(headers.SelectMany(x => x.ToList())));
            // Single throws unless exactly one group consists only of CREATE_TYPE statements and
            // that group holds exactly one statement.
            scripts.Add(new List<SQLScript.ClassifiedScript>() { primaryScripts.Single(x => x.All(y => y.Classification == (int)ScriptParts.CREATE_TYPE) && x.Count > 0).Single() });
            scripts.Add(new List<SQLScript.ClassifiedScript>(extendedProperties.SelectMany(x => x.ToList())));
            scripts.Add(new List<SQLScript.ClassifiedScript>(extendedPropertiesDBOs.SelectMany(x => x.ToList())));

            // If ScriptCreate was already set, this replaces it and clears the cached ScriptAlter;
            // otherwise first-assignment normalization runs.
            ScriptCreate = new SQLScript(scripts);

            // SQLScript.others is static, so these statements pile up across every object parsed.
            SQLScript.others.AddRange(headers.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.Add(primaryScripts.Single(x => x.All(y => y.Classification == (int)ScriptParts.CREATE_TYPE) && x.Count > 0).Single().Script);
            SQLScript.others.AddRange(extendedProperties.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.AddRange(extendedPropertiesDBOs.SelectMany(x => x.ToList()).Select(x => x.Script));
        }

        public override string DropScript()
        {
            // The sys.types name filter takes the bare name (FullSQLName), and DROP TYPE the name
            // with its schema.
            return String.Format("IF  EXISTS (SELECT * FROM sys.types WHERE name = N'{0}' AND is_user_defined=1)\nDROP TYPE {1}", FullSQLName, FullName);
        }
    }
}
