using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalraren.SQLServer.SQLObjects
{
    /// <summary>
    /// A database object known by its name parts, whose script is split into classified blocks.
    /// FullName ([schema].[name], [schema].[table].[trigger] or [name]) gives the same object back
    /// through the subclass's FromIdentifier, and NameFileSystem through FromScript.
    /// </summary>
    public abstract class SQLObject
    {
        public enum SQLObjectType
        {
            Table,
            View,
            StoredProcedure,
            UserDefinedFunction,
            Trigger,
            DDLTrigger,
            Schema,
            DatabaseRole,
            User,
            UserDefinedDataType,
            UserDefinedTableType,
            Relationships,
            Defaults
        }

        public enum SQLObjectNamePartEnum
        {
            Name,
            SchemaOrOwner,
            ParentTable
        }

        public class SQLObjectNamePart
        {
            public string PartName { get; private set; }
            public SQLObjectNamePartEnum PartType { get; private set; }

            public SQLObjectNamePart(string partName, SQLObjectNamePartEnum partType)
            {
                PartName = partName;
                PartType = partType;
            }
        }

        // The classification codes below are those of SQLScript.ClassifiedScript.
        public enum ScriptPartType
        {
            Misc = 1,
            SchemaChange = 2,
            Permissions = 12,
            ExtendedProperty = 13,
            Unknown = 99,
            MainObjectCreate = 100
        }

        public enum BlockClassification
        {
            settings = 1,
            use_database = 2,
            permissions = 12,
            extended_properties = 13,
            unknown = 99,
            create_or_alter_object = 100
        }

        public enum ScriptParts
        {
            SET = 1,
            SYNONYM = 2,
            PERMISSION = 12,
            EXTENDEDPROPERTY = 13,
            UNKNOWN = 99,
            CREATE_TYPE = 100
        }

        public class UnknownBlockEventArgs : EventArgs
        {
            public string Script { get; private set; }

            public UnknownBlockEventArgs(string script)
            {
                Script = script;
            }
        }

        public SQLObjectType Type { get; private set; }

        /// <summary>
        /// Pushed name first, schema last, so enumerating gives the SQL order.
        /// </summary>
        protected Stack<SQLObjectNamePart> NameParts = new Stack<SQLObjectNamePart>();

        public List<List<SQLScript.ClassifiedScript>> CombinedCreateBlocks { get; set; }

        public event EventHandler<UnknownBlockEventArgs> UnknownBlock;

        protected SQLObject(SQLObjectType type)
        {
            Type = type;
        }

        public string ObjectName { get { return PartName(SQLObjectNamePartEnum.Name); } }

        public string Schema { get { return PartName(SQLObjectNamePartEnum.SchemaOrOwner); } }

        public string FullName { get { return Bracket(NameParts); } }

        /// <summary>
        /// The name as the object's own CREATE and DROP write it: a trigger leaves its table out.
        /// </summary>
        string SQLIdentifier { get { return Bracket(NameParts.Where(x => x.PartType != SQLObjectNamePartEnum.ParentTable)); } }

        /// <summary>
        /// The name the drop scripts use: [schema].[name] where they look the object up with
        /// OBJECT_ID, the bare name where they compare it with name = N'…'.
        /// </summary>
        public string FullSQLName
        {
            get
            {
                bool byName = NameParts.Count == 1 || Type == SQLObjectType.UserDefinedDataType || Type == SQLObjectType.UserDefinedTableType;
                return byName ? ObjectName : SQLIdentifier;
            }
        }

        /// <summary>
        /// FullName with the characters Windows forbids in file names turned into '_'.
        /// </summary>
        public string NameFileSystem { get { return Regex.Replace(FullName, @"[<>:""/\\|?*]", "_"); } }

        string PartName(SQLObjectNamePartEnum type)
        {
            var part = NameParts.FirstOrDefault(x => x.PartType == type);
            return part == null ? null : part.PartName;
        }

        static string Bracket(IEnumerable<SQLObjectNamePart> parts)
        {
            return string.Join(".", parts.Select(x => "[" + (x.PartName ?? "").Replace("]", "]]") + "]"));
        }

        public abstract int ClassifyScript(string script);

        public abstract string DropScript();

        protected virtual void OnUnknownBlock(UnknownBlockEventArgs e)
        {
            UnknownBlock?.Invoke(this, e);
        }

        // Each block is classified once, so an unknown one is reported once.
        readonly Dictionary<SQLScript, int> classifications = new Dictionary<SQLScript, int>();

        /// <summary>
        /// Moves the run of blocks at the front of scriptParts whose classification passes filter
        /// into output, as one group, and tells whether it took any. With removeEmptyLines, blank
        /// blocks at the front are dropped first. isMainScript and assumeIfSingle change nothing.
        /// </summary>
        protected bool Extract(Func<int, bool> filter, List<SQLScript> scriptParts, List<List<SQLScript.ClassifiedScript>> output, bool isMainScript = false, bool removeEmptyLines = false, bool assumeIfSingle = false)
        {
            var taken = new List<SQLScript.ClassifiedScript>();
            while (scriptParts.Count > 0)
            {
                if (removeEmptyLines && string.IsNullOrWhiteSpace(scriptParts[0].Script))
                {
                    scriptParts.RemoveAt(0);
                    continue;
                }
                int classification;
                if (!classifications.TryGetValue(scriptParts[0], out classification))
                {
                    classification = classifications[scriptParts[0]] = ClassifyScript(scriptParts[0].Script);
                }
                if (!filter(classification))
                {
                    break;
                }
                taken.Add(new SQLScript.ClassifiedScript(scriptParts[0], classification));
                scriptParts.RemoveAt(0);
            }
            if (taken.Count > 0)
            {
                output.Add(taken);
            }
            return taken.Count > 0;
        }

        /// <summary>
        /// Parses [a].[b].[c] (with ]] escapes, "quoted" or bare parts) into exactly the given
        /// number of parts, last first: [dbo].[T] gives {T, dbo}.
        /// </summary>
        public static List<string> ParseBracketedIdentifiers(string bracketedIdentifier, int parts)
        {
            var identifiers = SQLScript.ExtractIdentifiers(bracketedIdentifier);
            if (identifiers.Count != 1 || identifiers[0].Count != parts)
            {
                throw new FormatException(string.Format("'{0}' is not an identifier of {1} part(s)", bracketedIdentifier, parts));
            }
            return identifiers[0];
        }

        static string Keyword(SQLObjectType type)
        {
            switch (type)
            {
                case SQLObjectType.Table: return "TABLE";
                case SQLObjectType.View: return "VIEW";
                case SQLObjectType.StoredProcedure: return "PROC(?:EDURE)?";
                case SQLObjectType.UserDefinedFunction: return "FUNCTION";
                case SQLObjectType.Trigger:
                case SQLObjectType.DDLTrigger: return "TRIGGER";
                case SQLObjectType.Schema: return "SCHEMA";
                case SQLObjectType.DatabaseRole: return "ROLE";
                case SQLObjectType.User: return "USER";
                default: return "TYPE";
            }
        }

        /// <summary>
        /// Finds the object's CREATE or ALTER statement in a text stripped of comments and
        /// literals. CreateOrAlter captures the keyword and Name the identifier after the kind;
        /// null when there is none.
        /// </summary>
        public static Match FindCreateBlock(string textWithoutCommentsAndLiterals, SQLObject obj)
        {
            var match = Regex.Match(textWithoutCommentsAndLiterals,
                @"(?<![\w@#$\[\]""])(?<CreateOrAlter>CREATE|ALTER)\s+" + Keyword(obj.Type) + @"\s+(?<Name>" + SQLScript.Identifier + ")",
                RegexOptions.IgnoreCase);
            return match.Success ? match : null;
        }

        /// <summary>
        /// Writes the object's own name after its CREATE, so that a script read from a file and one
        /// scripted from the database name the object alike. Null when nothing changes.
        /// </summary>
        protected SQLScript NormalizeObjectIdentifier(SQLScript script)
        {
            var match = FindCreateBlock(script.ScriptWithoutCommentsAndLiterals, this);
            if (match == null)
            {
                return null;
            }
            var name = match.Groups["Name"];
            if (name.Value == SQLIdentifier)
            {
                return null;
            }
            return new SQLScript(script.Script.Substring(0, name.Index) + SQLIdentifier + script.Script.Substring(name.Index + name.Length));
        }
    }
}
