/*
 * Models a SQL Server view that can be built from a name and schema, an SMO view, a bracketed
 * identifier or a script file. ParseBlocks and ParseBlocksUntilEndOfFirstTable take script parts,
 * which Extract groups using the classifications from ClassifyScript. They sort these parts into
 * create, permission, index and extended-property scripts. ScriptCreate is the central state, and
 * ScriptAlter is derived from it on demand. DropScript emits a guarded DROP VIEW.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace Dalraren.SQLServer.SQLObjects
{
    public class View : SQLObject
    {
        public SQLScript ScriptCreate
        {
            get => _scriptCreate;
            // On the first assignment the value is stored and NormalizeObjectIdentifier runs on
            // it. A non-null result is assigned again through this setter, which then takes the
            // else branch. Later assignments replace the script and clear the cached ALTER text,
            // so ScriptAlter is rebuilt from the new script.
            set
            {
                if (_scriptCreate == null)
                {
                    _scriptCreate = value;
                    var newScriptCreate = NormalizeObjectIdentifier(ScriptCreate);
                    if (newScriptCreate != null)
                    {
                        ScriptCreate = newScriptCreate;
                    }
                }
                else
                {
                    _scriptCreate = value;
                    _scriptAlter = null; // flush
                }
            }
        }
        SQLScript _scriptCreate;

        public SQLScript ScriptAlter
        {
            // Built on first read and cached until ScriptCreate changes. The CREATE keyword is
            // found in the text with comments and literals removed, and its index and length are
            // applied to the original Script, so both texts must keep the same offsets. For
            // example, "CREATE VIEW [dbo].[V] AS ..." becomes "ALTER VIEW [dbo].[V] AS ...". If no
            // block is found, or the block already says ALTER, null is returned and the search
            // repeats on the next read.
            get
            {
                if (_scriptAlter == null)
                {
                    var matchCreateBlock = FindCreateBlock(ScriptCreate.ScriptWithoutCommentsAndLiterals, this);
                    if ((matchCreateBlock != null) && (matchCreateBlock.Groups["CreateOrAlter"].Value.ToUpper() == "CREATE"))
                    {
                        var createGroup = matchCreateBlock.Groups["CreateOrAlter"];
                        string newScript = ScriptCreate.Script.Substring(0, createGroup.Index) + "ALTER" +
                                           ScriptCreate.Script.Substring(createGroup.Index + createGroup.Length);
                        _scriptAlter = new SQLScript(newScript);
                    }
                }

                return _scriptAlter;
            }
        }
        SQLScript _scriptAlter;

        public SQLScript ScriptPermissions { get; set; }

        public SQLScript ScriptForeignKeysAndIndexes { get; set; }

        public SQLScript ScriptExtendedProperties { get; set; }


        public View(string name, string schemaOrOwner)
            : base(SQLObject.SQLObjectType.View)
        {
            // The name part is pushed before the schema or owner part.
            NameParts.Push(new SQLObjectNamePart(name, SQLObjectNamePartEnum.Name));
            NameParts.Push(new SQLObjectNamePart(schemaOrOwner, SQLObjectNamePartEnum.SchemaOrOwner));
        }

        /// <summary>
        /// Uses Schema, falling back to Owner when Schema is null.
        /// </summary>
        public View(Microsoft.SqlServer.Management.Smo.View obj)
			: this(obj.Name, obj.Schema ?? obj.Owner)
        {
        }

        public static View FromIdentifier(string bracketedIdentifier)
        {
            // Two parts are requested; index 0 is taken as the view name and index 1 as the schema
            // or owner.
            List<string> nameAndSchemaOrOwner = ParseBracketedIdentifiers(bracketedIdentifier, 2);
			string name = nameAndSchemaOrOwner[0];
			string schemaOrOwner = nameAndSchemaOrOwner[1];
			return new View(name, schemaOrOwner);
        }

        public static View FromScript(SQLScript scriptCreate, string fileNameIdentifier)
        {
            // Determine Name and Schema from file's name
            var view = View.FromIdentifier(fileNameIdentifier);
            // Assigning through the property setter makes the first-assignment normalization run
            // on the file's script.
            view.ScriptCreate = scriptCreate;
            return view;
        }

        /// <summary>
        /// The tests run in this order, so a script starting with "SET " is classified as SET
        /// before the index regex is tried, and any "EXEC " statement counts as an extended
        /// property. The prefix checks are case-sensitive and not trimmed; only the CREATE VIEW
        /// regex sees trimmed text. A script that matches nothing raises the unknown-block event
        /// and is classified Unknown.
        /// </summary>
        public override int ClassifyScript(string script)
        {
            if (script.StartsWith("SET "))
            {
                return (int)SQLScript.ScriptClassification.SET;
            }
            if (SQLScript.regex_createIndex.IsMatch(script))
            {
                return (int)SQLScript.ScriptClassification.Foreign_keys_and_indexes;
            }
            if ((script.StartsWith("GRANT ") || script.StartsWith("DENY ")))
			{
				return (int)SQLScript.ScriptClassification.Permissions;
			}
            if (script.StartsWith("EXEC "))
            {
                return (int)SQLScript.ScriptClassification.Extended_properties;
            }
			if (SQLScript.regex_CREATE_VIEW2.IsMatch(script.Trim()))
            {
                return (int)SQLScript.ScriptClassification.CREATE_VIEW;
            }
            OnUnknownBlock(new UnknownBlockEventArgs(script));
            return (int)SQLScript.ScriptClassification.Unknown;
        }
        public void ParseBlocks(List<SQLScript> scriptParts, bool addToSingleFileScripts)
        {
            var blocks = new List<List<SQLScript.ClassifiedScript>>();
            var blocksCreate = new List<List<SQLScript.ClassifiedScript>>();
            var blocksSET = new List<List<SQLScript.ClassifiedScript>>();

            // The SET range covers classifications from SET up to, but excluding,
            // Foreign_keys_and_indexes.
            Extract(x => x >= (int)SQLScript.ScriptClassification.SET && x < (int)SQLScript.ScriptClassification.Foreign_keys_and_indexes,
                scriptParts, blocksSET);
            Extract(x => x == (int)SQLScript.ScriptClassification.CREATE_VIEW, scriptParts, blocksCreate);
            // The loop repeats while any of the three extractions returns true. Because of
            // short-circuiting, each success restarts at extended properties, so interleaved
            // post-create statements are collected until none is left.
            while (Extract(x => x == (int)SQLScript.ScriptClassification.Extended_properties, scriptParts, blocksCreate)
                || Extract(x => x == (int)SQLScript.ScriptClassification.Permissions, scriptParts, blocksCreate)
                || Extract(x => x == (int)SQLScript.ScriptClassification.Foreign_keys_and_indexes, scriptParts, blocksCreate));

            // Only non-empty blocks whose scripts all share one classification are kept, and index
            // scripts containing "PRIMARY KEY" are left out.
            var indexesAndKeys = blocksCreate
                .Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.Foreign_keys_and_indexes) && x.Count > 0)
                .ToList();
            ScriptForeignKeysAndIndexes = indexesAndKeys == null || indexesAndKeys.Count() == 0
                    ? null
                    : new SQLScript(indexesAndKeys.SelectMany(x => x.ToList()).Where(x => !x.Script.Script.Contains("PRIMARY KEY")));
            var permissions = blocksCreate
                .Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.Permissions) && x.Count > 0);
            ScriptPermissions = permissions == null || permissions.Count() == 0
                    ? null
                    : new SQLScript(permissions);
            var extendeds = blocksCreate
                .Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.Extended_properties) && x.Count > 0);
            // RemoveAll edits the blocks in place. Because extendeds is a deferred query, the
            // later Count and SelectMany filter again and skip any block this step emptied.
            extendeds.ToList().ForEach(x => x.RemoveAll(y => y.Script.Script.StartsWith("EXEC sys.sp_addextendedproperty @name=N'MS_DiagramPane")));
            ScriptExtendedProperties = extendeds == null || extendeds.Count() == 0
				? null
				: new SQLScript(extendeds);

            // The combined create script holds, in this order, SET statements, the CREATE VIEW
            // script, the contents of blocks and the extended properties. Permissions and indexes
            // stay only in their own properties.
            CombinedCreateBlocks = new List<List<SQLScript.ClassifiedScript>>();
            CombinedCreateBlocks.Add(new List<SQLScript.ClassifiedScript>(blocksSET.SelectMany(x => x.ToList())));
            // Single().Single() throws unless exactly one CREATE VIEW block holding exactly one
            // script was extracted.
            CombinedCreateBlocks.Add(new List<SQLScript.ClassifiedScript>() { blocksCreate.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.CREATE_VIEW) && x.Count > 0).Single().Single() });
            CombinedCreateBlocks.Add(new List<SQLScript.ClassifiedScript>(blocks.SelectMany(x => x.ToList())));
            CombinedCreateBlocks.Add(new List<SQLScript.ClassifiedScript>(extendeds.SelectMany(x => x.ToList())));
            // This assignment either triggers normalization, if ScriptCreate was still null, or
            // clears the cached ALTER script.
            ScriptCreate = new SQLScript(CombinedCreateBlocks);

            if (addToSingleFileScripts)
            {
                // Appends to the shared static SQLScript.others list in the same order as the
                // combined script.
                SQLScript.others.AddRange(blocksSET.SelectMany(x => x.ToList()).Select(x => x.Script));
                SQLScript.others.Add(blocksCreate.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.CREATE_VIEW) && x.Count > 0).Single().Single().Script);
                SQLScript.others.AddRange(blocks.SelectMany(x => x.ToList()).Select(x => x.Script));
				SQLScript.others.AddRange(extendeds.SelectMany(x => x.ToList()).Select(x => x.Script));
			}
        }
        /// <summary>
        /// Index statements go to the caller's postCreateScripts. The create parts are returned as
        /// a flat list ordered SET, CREATE VIEW, permissions, then extended properties.
        /// </summary>
        public List<SQLScript> ParseBlocksUntilEndOfFirstTable(List<SQLScript> scriptParts, List<SQLScript> postCreateScripts)
		{
			var scriptParts2 = new List<SQLScript>();
			while (true)
			{
                var blocksCreate = new List<List<SQLScript.ClassifiedScript>>();
				var blocksSET = new List<List<SQLScript.ClassifiedScript>>();
				var blocksGRANT = new List<List<SQLScript.ClassifiedScript>>();
                var blocksINDEXES = new List<List<SQLScript.ClassifiedScript>>();

				Extract(x => x >= (int)SQLScript.ScriptClassification.SET && x < (int)SQLScript.ScriptClassification.Foreign_keys_and_indexes,
					scriptParts, blocksSET);
                Extract(x => x == (int)SQLScript.ScriptClassification.CREATE_VIEW, scriptParts, blocksCreate);
                // When no CREATE VIEW was extracted but a SET statement was, a leading part
                // matching the CREATE VIEW regex is discarded and the loop retries.
                if (blocksCreate.Count == 0 
					&& blocksSET.Select(x => x.Select(y => y.Script)).SelectMany(x => x).Select(x => x.Script).Any(x => x.StartsWith("SET "))
                    && scriptParts.Count > 0
                    && SQLScript.regex_CREATE_VIEW2.IsMatch(scriptParts.First().Script.Trim()))
                {
                    scriptParts.RemoveAt(0);
                    continue;
                }

                // With no SET statement extracted, a leading CREATE INDEX part ends the loop and
                // the method returns an empty list. Otherwise the part is discarded and the loop
                // retries.
                if (blocksCreate.Count == 0 && scriptParts.Count > 0 && SQLScript.regex_createIndex.IsMatch(scriptParts.First().Script))
                {
                    if (!blocksSET.Select(x => x.Select(y => y.Script)).SelectMany(x => x).Select(x => x.Script).ToList().Any(x => x.Trim().StartsWith("SET ")))
                    {
                        break;
                    }
                    else
                    {
                        scriptParts.RemoveAt(0);
                        continue;
                    }
                }

				while (Extract(x => x == (int)SQLScript.ScriptClassification.Extended_properties, scriptParts, blocksCreate)
					|| Extract(x => x == (int)SQLScript.ScriptClassification.Permissions, scriptParts, blocksCreate)
					|| Extract(x => x == (int)SQLScript.ScriptClassification.Foreign_keys_and_indexes, scriptParts, blocksINDEXES));
				// Index statements are handed to the caller's list instead of being stored on the
				// view.
				postCreateScripts.AddRange(blocksINDEXES.SelectMany(x => x.ToList()).Select(x => x.Script));

				var permissions = blocksCreate
					.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.Permissions) && x.Count > 0);
				ScriptPermissions = permissions == null || permissions.Count() == 0
						? null
						: new SQLScript(permissions);
				var extendeds = blocksCreate
					.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.Extended_properties) && x.Count > 0);
				ScriptExtendedProperties = extendeds == null || extendeds.Count() == 0
						? null
						: new SQLScript(extendeds);

				scriptParts2.AddRange(blocksSET.SelectMany(x => x.ToList()).Select(x => x.Script));
				// Throws unless exactly one CREATE VIEW block holding one script was extracted in
				// this pass.
				scriptParts2.Add(blocksCreate.Where(x => x.All(y => y.Classification == (int)SQLScript.ScriptClassification.CREATE_VIEW) && x.Count > 0).Single().Single().Script);
                scriptParts2.AddRange(permissions.SelectMany(x => x.ToList()).Select(x => x.Script));
				scriptParts2.AddRange(extendeds.SelectMany(x => x.ToList()).Select(x => x.Script));
                break;
			}
			return scriptParts2;
		}

		/// <summary>
		/// The IF EXISTS check against sys.views makes the DROP do nothing when the view is absent.
		/// The two statements are joined by a newline.
		/// </summary>
		public override string DropScript()
            => $"IF  EXISTS (SELECT * FROM sys.views WHERE object_id = OBJECT_ID(N'{FullSQLName}'))\nDROP VIEW {FullSQLName}";
    }

}
