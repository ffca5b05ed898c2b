/*
 * Tracks the object scripts in an output folder across one scripting run and sorts each into
 * Added, Modified, Unmodified or Deleted. ReadScripts must be called before the run to save the
 * old texts. LoadPreviouslyExistingObjects is called after the run with those texts and the run's
 * start time, and it fills a list of SQLObject records with the new script, the old script and a
 * drop script. RemoveDeletedScripts then deletes the files of the Deleted records. Kinds maps each
 * scripter subfolder to an object type and to a parser that turns a file name into an identifier.
 */
using Dalraren.SQLServer.SQLObjects;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obj = Dalraren.SQLServer.SQLObjects;
using SQLObjectType = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectType;

namespace Dalraren.Servantt.Resources.SQLServer.SMOScript
{
    public class SQLObject
    {
        public SQLObjectType ObjectType;
        public string FullFilePath;
        public SQLObjectStatus ObjectStatus;
        public SqlSmoObject Object;
        /// <summary>
        /// The file's text after the run; null for Deleted objects.
        /// </summary>
        public string CreateScript;
        /// <summary>
        /// The file's text before the run; null for Added objects.
        /// </summary>
        public string PreviousCreateScript;
        public string DropScript;
        /// <summary>
        /// The file name with its extension, written as the heading of the object's entry in
        /// Upgrade.SQL and Rollback.SQL.
        /// </summary>
        public string LocalFilePath;

        public SQLObject(string fullFilePath, SQLObjectType objectType, SQLObjectStatus objectStatus)
        {
            FullFilePath = fullFilePath;
            ObjectType = objectType;
            ObjectStatus = objectStatus;
            FileInfo file = new FileInfo(fullFilePath);
            LocalFilePath = file.Name;
            string[] parts = LocalFilePath.Substring(0, LocalFilePath.Length - file.Extension.Length).Split('.');
            for (int i = 0; i != parts.Length; i++)
            {
                parts[i] = parts[i].TrimStart('[').TrimEnd(']');
            }

            // Starts as "DROP"; LoadPreviouslyExistingObjects replaces it with the statement built
            // from the file name before listing the object.
            DropScript = "DROP";
        }
    }

    public static class ExistingObjects
    {
        /// <summary>
        /// The object kinds by the subfolder FSDatabaseScripter writes them to.
        /// </summary>
        static readonly Dictionary<string, Tuple<SQLObjectType, Func<string, Obj.SQLObject>>> Kinds = new Dictionary<string, Tuple<SQLObjectType, Func<string, Obj.SQLObject>>>
        {
            { Scripter.FSDatabaseScripter.SUBFOLDER_SCHEMA, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.Schema, Obj.Schema.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_DATABASEROLE, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.DatabaseRole, Obj.DatabaseRole.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_USER, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.User, Obj.User.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_USERDEFINEDDATATYPE, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.UserDefinedDataType, Obj.UserDefinedDataType.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_USERDEFINEDTABLETYPE, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.UserDefinedTableType, Obj.UserDefinedTableType.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_TABLE, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.Table, Obj.Table.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_VIEW, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.View, Obj.View.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_USERDEFINEDFUNCTION, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.UserDefinedFunction, Obj.UserDefinedFunction.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_STOREDPROCEDURE, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.StoredProcedure, Obj.StoredProcedure.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_TRIGGER, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.Trigger, Obj.Trigger.FromIdentifier) },
            { Scripter.FSDatabaseScripter.SUBFOLDER_DDLTRIGGER, Tuple.Create<SQLObjectType, Func<string, Obj.SQLObject>>(SQLObjectType.DDLTrigger, Obj.DDLTrigger.FromIdentifier) },
        };

        /// <summary>
        /// Yields the .sql files of each kind folder that exists, folder by folder and by name
        /// ignoring case within a folder. Permissions scripts are left out, so they never count as
        /// objects.
        /// </summary>
        static IEnumerable<FileInfo> ObjectScripts(string outputPath)
        {
            return Kinds.Keys.Select(x => new DirectoryInfo(Path.Combine(outputPath, x))).Where(x => x.Exists)
                .SelectMany(x => x.GetFiles("*.sql").OrderBy(y => y.Name, StringComparer.OrdinalIgnoreCase))
                .Where(x => !x.Name.EndsWith(".Permissions.sql", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The object scripts outputPath holds, by path: taken before the scripting run overwrites
        /// them.
        /// </summary>
        public static Dictionary<string, string> ReadScripts(string outputPath)
        {
            // Keys are full paths, the same keys LoadPreviouslyExistingObjects looks up.
            return ObjectScripts(outputPath).ToDictionary(x => x.FullName, x => File.ReadAllText(x.FullName));
        }

        /// <summary>
        /// Compares the scripts outputPath held before the run (previousScripts) with those the
        /// run wrote since scriptedSince: a script the run wrote is Added when it is new, else
        /// Modified or Unmodified by its text; a previous script the run did not write again is
        /// Deleted when the run scripted its kind (wrote into its folder). A file whose name is no
        /// identifier of its kind is no object script.
        /// </summary>
        public static void LoadPreviouslyExistingObjects(this List<SQLObject> list, string outputPath, Dictionary<string, string> previousScripts, DateTime scriptedSince)
        {
            var files = ObjectScripts(outputPath).ToList();
            // A folder counts as scripted when at least one of its files was written at or after
            // scriptedSince. Files in other folders are skipped, so a kind the run did not script
            // reports nothing as Deleted.
            var scriptedKinds = new HashSet<string>(files.Where(x => x.LastWriteTimeUtc >= scriptedSince).Select(x => x.Directory.Name));
            foreach (var file in files.Where(x => scriptedKinds.Contains(x.Directory.Name)))
            {
                string previous;
                bool existed = previousScripts.TryGetValue(file.FullName, out previous);
                bool written = file.LastWriteTimeUtc >= scriptedSince;
                // Example: a file written this run and absent from previousScripts is Added; one
                // written with the same text as before is Unmodified; one present before but not
                // written this run is Deleted.
                var status = !written ? SQLObjectStatus.Deleted : !existed ? SQLObjectStatus.Added : previous == File.ReadAllText(file.FullName) ? SQLObjectStatus.Unmodified : SQLObjectStatus.Modified;
                var kind = Kinds[file.Directory.Name];
                var obj = new SQLObject(file.FullName, kind.Item1, status);
                obj.CreateScript = written ? File.ReadAllText(file.FullName) : null;
                obj.PreviousCreateScript = previous;
                try
                {
                    // The file name without its extension is parsed as the kind's identifier; a
                    // FormatException leaves the file out of the list, whatever its status.
                    obj.DropScript = kind.Item2(Path.GetFileNameWithoutExtension(file.Name)).DropScript();
                }
                catch (FormatException)
                {
                    continue;
                }
                list.Add(obj);
            }
        }

        /// <summary>
        /// Removes the scripts of the Deleted objects, with their .Permissions.sql, once they are
        /// reported, so that a later run does not report them again.
        /// </summary>
        public static void RemoveDeletedScripts(this List<SQLObject> list)
        {
            // Only the files are deleted and the list keeps its entries; File.Delete does nothing
            // when the .Permissions.sql file is absent.
            foreach (var obj in list.Where(x => x.ObjectStatus == SQLObjectStatus.Deleted))
            {
                File.Delete(obj.FullFilePath);
                File.Delete(Path.ChangeExtension(obj.FullFilePath, ".Permissions.sql"));
            }
        }
    }
}
