/*
 * Models one stored procedure: its two-part name, its creation script, and the permission and
 * extended-property scripts split out of it. ParseBlocks scores script parts with ClassifyScript,
 * sorts them into groups through Extract, and rebuilds ScriptCreate, ScriptPermissions and
 * ScriptExtendedProperties from those groups. It also appends the chosen blocks to the static
 * SQLScript.others list. The first assignment of ScriptCreate normalizes the object identifier,
 * and later assignments clear the cached ALTER script. ScriptAlter rebuilds that script on demand
 * by swapping CREATE for ALTER, and DropScript yields a guarded DROP PROCEDURE statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalraren.SQLServer.SQLObjects
{
    /// <summary>
    /// Represents a stored procedure in a SQL Server database.
    /// </summary>
    public class StoredProcedure : SQLObject
    {
        /// <summary>
        /// Backing field that is null until the first assignment; the setter tests it to decide
        /// whether to normalize or to treat the value as an update.
        /// </summary>
        SQLScript _scriptCreate;
        /// <summary>
        /// Gets or sets the full definition of the creation script for this stored procedure.
        /// </summary>
        public SQLScript ScriptCreate
        {
            get
            {
                return _scriptCreate;
            }
            set
            {
                if (_scriptCreate == null)
                {
                    // The value is stored first because NormalizeObjectIdentifier is passed the
                    // getter's result, which reads this field.
                    _scriptCreate = value;

                    // Normalize the name
                    SQLScript newScript = NormalizeObjectIdentifier(ScriptCreate);
                    if (newScript != null)
                    {
                        // The field is now set, so re-entering the setter takes the update branch:
                        // the normalized script replaces the original and the ALTER cache is
                        // cleared. If normalization returns null, the script is kept as given.
                        ScriptCreate = newScript;
                        return;
                    }
                }
                else
                {
                    // We received an update
                    _scriptCreate = value;

                    // ensure the script is regenerated if requested
                    _scriptAlter = null;
                }                
            }
        }

        /// <summary>
        /// Gets the full definition of the alter script for this procedure/function.
        /// </summary>
        SQLScript _scriptAlter;
        /// <summary>
        /// Built on demand and cached. It stays null, and is retried on the next read, when no
        /// CREATE keyword is found, for example in a script that already says ALTER. Reading it
        /// before ScriptCreate is set throws NullReferenceException.
        /// </summary>
        public SQLScript ScriptAlter
        {
            get
            {
                if (_scriptAlter == null)
                {
                    // The match is made on ScriptWithoutCommentsAndLiterals, but its index is used
                    // to cut the full Script, so offsets in both texts must line up.
                    Match mCreateBlock = SQLObject.FindCreateBlock(this.ScriptCreate.ScriptWithoutCommentsAndLiterals, this);
                    // ToUpper makes the keyword test case-insensitive.
                    if (mCreateBlock != null && mCreateBlock.Groups["CreateOrAlter"].Value.ToUpper() == "CREATE")
                    {
                        Group gCreateOrAlter = mCreateBlock.Groups["CreateOrAlter"];
                        // Example: for "create procedure dbo.P" with the group at index 0 and
                        // length 6, the result is "ALTER procedure dbo.P"; every other character
                        // is kept as it was.
                        string newScript = this.ScriptCreate.Script.Substring(0, gCreateOrAlter.Index) + "ALTER" + this.ScriptCreate.Script.Substring(gCreateOrAlter.Index + gCreateOrAlter.Length);
                        _scriptAlter = new SQLScript(newScript);
                    }
                }

                return _scriptAlter;
            }
        }

        public SQLScript ScriptPermissions
        {
            get;
            set;
        }

        public SQLScript ScriptExtendedProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Pushes the name first, then the schema or owner.
        /// </summary>
        public StoredProcedure(string name, string schemaOrOwner)
            : base(SQLObjectType.StoredProcedure)
        {
            NameParts.Push(new SQLObjectNamePart(name, SQLObjectNamePartEnum.Name));
            NameParts.Push(new SQLObjectNamePart(schemaOrOwner, SQLObjectNamePartEnum.SchemaOrOwner));
        }

        /// <summary>
        /// Uses the SMO object's Schema, falling back to Owner when Schema is null.
        /// </summary>
        public StoredProcedure(Microsoft.SqlServer.Management.Smo.StoredProcedure obj)
            :
                this(obj.Name, obj.Schema ?? obj.Owner)
        {
        }

        /// <summary>
        /// Parses the identifier into two parts, taking the first as the procedure name and the
        /// second as the schema or owner; no script is attached.
        /// </summary>
        public static StoredProcedure FromIdentifier(string bracketedIdentifier)
        {
            // Determine the name.
            List<string> stuff = ParseBracketedIdentifiers(bracketedIdentifier, 2);
            string name = stuff[0];
            string schemaOrOwner = stuff[1];

            StoredProcedure StoredProcedure = new StoredProcedure(name, schemaOrOwner);

            return StoredProcedure;
        }

        public static StoredProcedure FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            StoredProcedure StoredProcedure = FromIdentifier(fileNameIdentifier);
            // On the new object this takes the setter's first-assignment branch, so the script's
            // identifier is normalized.
            StoredProcedure.ScriptCreate = scriptCreate;

            return StoredProcedure;
        }

        /// <summary>
        /// Returns a classification integer for the specified script.
        /// </summary>
        /// <param name="script"></param>
        /// <returns>Integer between 1 and 100.</returns>
        public override int ClassifyScript(string script)
        {
            // The first matching test wins. The prefix tests are case-sensitive and run on the
            // untrimmed text, while the CREATE PROCEDURE regex is tried on the trimmed text.
            if (script.StartsWith("SET "))
            {
                return 1;
            }
            else if (script.StartsWith("GRANT ") || script.StartsWith("DENY "))
            {
                return 12;
            }
            else if (script.StartsWith("EXEC "))
            {
                return 13;
            }
            else if (SQLScript.regex_CREATE_PROCEDURE2.IsMatch(script.Trim()))
            {
                return 100;
            }
            else
            {
                // Any other block raises the unknown-block event and scores 99, a value that none
                // of ParseBlocks' extractions selects.
                OnUnknownBlock(new UnknownBlockEventArgs(script));
                return 99;
            }
        }

        /// <param name="scriptParts">List of strings in (approximately) the form of lines. Each line MAY end with a newline character; for performance reasons, this is not be checked.</param>
        public void ParseBlocks(List<SQLScript> scriptParts)
        {
            // Used for tracking and counting the number of scripts.
            List<List<SQLScript.ClassifiedScript>> permissionScripts = new List<List<SQLScript.ClassifiedScript>>();
            // GRANT, CREATE and EXEC groups all go into permissionScripts. The filters below split
            // them apart again by requiring every entry of a non-empty group to share one
            // classification.
            List<List<SQLScript.ClassifiedScript>> createScripts = new List<List<SQLScript.ClassifiedScript>>();
            List<List<SQLScript.ClassifiedScript>> extendedPropertyScripts = new List<List<SQLScript.ClassifiedScript>>();

            // Extract all SET blocks.
            Extract(x => x >= 1 && x <= 10, scriptParts, createScripts, true, true);

            // Extract all GRANT scripts.
            Extract(x => x == 12, scriptParts, permissionScripts, true, true);

            // Extract CREATE PROCEDURE blocks.
            Extract(x => x == 100, scriptParts, permissionScripts, true, true);

            // GRANT blocks are extracted again after the CREATE block is removed; EXEC blocks are
            // then extracted repeatedly until Extract returns false.
            Extract(x => x == 12, scriptParts, permissionScripts, true, true);

            while (Extract(x => x == 13, scriptParts, permissionScripts, true, true)) ;

            // Null when there is no non-empty group made only of GRANT/DENY blocks (12); otherwise
            // one script built from those groups.
            this.ScriptPermissions =
                permissionScripts
                .Where(x => x.All(y => y.Classification == 12) && x.Count() > 0)
                .Count() == 0 ?
                    null : // empty script
                    new SQLScript(permissionScripts.Where(x => x.All(y => y.Classification == 12) && x.Count() > 0));

            // Works the same way for groups made only of EXEC blocks (13), so those blocks also
            // reappear in the rebuilt create script.
            this.ScriptExtendedProperties =
                permissionScripts
                .Where(x => x.All(y => y.Classification == 13) && x.Count() > 0)
                .Count() == 0 ?
                    null : // empty script
                    new SQLScript(permissionScripts.Where(x => x.All(y => y.Classification == 13) && x.Count() > 0));

            // New scripts will include set, create and extended property scripts.
            List<List<SQLScript.ClassifiedScript>> newScripts = new List<List<SQLScript.ClassifiedScript>>();
            // The rebuilt create script keeps this order: SET blocks, the CREATE block,
            // extendedPropertyScripts entries, then EXEC blocks.
            newScripts.Add(createScripts.SelectMany(x => x.ToList()).ToList());
            // Single().Single() requires exactly one all-100 group holding exactly one block; zero
            // or several CREATE blocks throw InvalidOperationException.
            newScripts.Add(new List<SQLScript.ClassifiedScript>() { permissionScripts.Where(x => x.All(y => y.Classification == 100) && x.Count() > 0).Single().Single() });
            newScripts.Add(extendedPropertyScripts.SelectMany(x => x.ToList()).ToList());
            newScripts.Add(permissionScripts.Where(x => x.All(y => y.Classification == 13) && x.Count() > 0).SelectMany(x => x.ToList()).ToList());
            // If ScriptCreate was already set, this clears the cached ALTER script; otherwise it
            // triggers identifier normalization.
            this.ScriptCreate = new SQLScript(newScripts);

            // Appends the same blocks' text, in the same order, to the static SQLScript.others
            // list, which all instances share and which grows on every call.
            SQLScript.others.AddRange(createScripts.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.Add(permissionScripts.Where(x => x.All(y => y.Classification == 100) && x.Count() > 0).Single().Single().Script);
            SQLScript.others.AddRange(extendedPropertyScripts.SelectMany(x => x.ToList()).Select(x => x.Script));
            SQLScript.others.AddRange(permissionScripts.Where(x => x.All(y => y.Classification == 13) && x.Count() > 0).SelectMany(x => x.ToList()).Select(x => x.Script));
        }

        public override string DropScript()
        {
            // See: https://technet.microsoft.com/en-us/library/ms186393(v=sql.90).aspx

            string script = 
                @"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'{0}') AND type in (N'P', N'PC'))
DROP PROCEDURE {0}";

            // FullSQLName fills both placeholders: inside the N'...' literal passed to OBJECT_ID
            // and as the DROP target. The type filter limits the check to P and PC, the SQL and
            // CLR procedure kinds.
            return string.Format(script, FullSQLName);
        }
    }
}
