using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalraren.SQLServer
{
    /// <summary>
    /// A piece of T-SQL: one SMO batch, or several batches joined by GO lines. The regexes below
    /// recognize the statements SMO writes.
    /// </summary>
    public class SQLScript
    {
        /// <summary>
        /// One batch and its classification code: 1 to 10 settings, 11 keys and indexes, 12
        /// permissions, 13 extended properties, 20 and 21 ANSI_PADDING, 23 ENABLE TRIGGER, 99
        /// unknown, 100 the object's own CREATE.
        /// </summary>
        public class ClassifiedScript
        {
            public SQLScript Script { get; set; }
            public int Classification { get; private set; }

            public ClassifiedScript(SQLScript script, int classification)
            {
                Script = script;
                Classification = classification;
            }
        }

        public enum ScriptClassification
        {
            SET = 1,
            Foreign_keys_and_indexes = 11,
            Permissions = 12,
            Extended_properties = 13,
            Unknown = 99,
            CREATE_VIEW = 100
        }

        public enum ScriptClassificationEnum
        {
            SetStatement = 1,
            Permission = 12,
            ExtendedProperty = 13,
            Unknown = 99,
            CreateFunction = 100
        }

        /// <summary>
        /// Every statement parsed, in rebuilt order, for a single-file script of the database.
        /// </summary>
        public static List<SQLScript> others = new List<SQLScript>();

        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        // Comments and blanks that may stand before a statement.
        const string Lead = @"^(?:\s|--[^\n]*|/\*[\s\S]*?\*/)*";
        // One identifier part, and a dotted identifier of one or more parts.
        internal const string Part = @"(?:\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*""|[\w@#$]+)";
        internal const string Identifier = Part + @"(?:\s*\.\s*" + Part + ")*";
        const string IndexTail = @"\s*\([^)]*\)(?:\s*WITH\s*\([^)]*\))?(?:\s*ON\s+" + Part + @"(?:\s*\(\s*" + Part + @"\s*\))?)?";

        public static readonly Regex regex_CREATE_TABLE2 = new Regex(Lead + @"CREATE\s+TABLE\s", Options);
        public static readonly Regex regex_ALTER_TABLE2 = new Regex(Lead + @"ALTER\s+TABLE\s", Options);
        public static readonly Regex regex_createIndex = new Regex(Lead + @"CREATE\s+(?:UNIQUE\s+)?(?:(?:NONCLUSTERED|CLUSTERED)\s+)?(?:COLUMNSTORE\s+|(?:PRIMARY\s+)?XML\s+|SPATIAL\s+)?INDEX\s", Options);
        public static readonly Regex regex_CREATE_VIEW2 = new Regex(Lead + @"CREATE\s+VIEW\s", Options);
        public static readonly Regex regex_CREATE_PROCEDURE2 = new Regex(Lead + @"CREATE\s+PROC(?:EDURE)?\s", Options);
        public static readonly Regex regex_CREATE_FUNCTION2 = new Regex(Lead + @"CREATE\s+FUNCTION\s", Options);
        public static readonly Regex regex_CREATE_TRIGGER2 = new Regex(Lead + @"CREATE\s+TRIGGER\s+" + Identifier + @"\s+ON\s+(?!DATABASE\b|ALL\s+SERVER\b)" + Identifier, Options);
        public static readonly Regex regex_CREATE_DDL_TRIGGER2 = new Regex(Lead + @"CREATE\s+TRIGGER\s+" + Identifier + @"\s+ON\s+DATABASE\b", Options);
        public static readonly Regex regex_ENABLE_DDL_TRIGGER2 = new Regex(Lead + @"ENABLE\s+TRIGGER\s+" + Identifier + @"\s+ON\s+DATABASE\b", Options);
        public static readonly Regex regex_CREATE_SCHEMA2 = new Regex(Lead + @"CREATE\s+SCHEMA\s", Options);
        public static readonly Regex regex_CREATE_ROLE2 = new Regex(Lead + @"CREATE\s+ROLE\s", Options);
        public static readonly Regex regex_CREATE_USER2 = new Regex(Lead + @"CREATE\s+USER\s", Options);
        public static readonly Regex regex_CREATE_TYPE = new Regex(Lead + @"CREATE\s+TYPE\s+" + Identifier + @"\s+(?:FROM|AS\s+TABLE)\b", Options);

        /// <summary>
        /// The primary key written inside a CREATE TABLE, from its leading comma to the end of its
        /// ON clause.
        /// </summary>
        public static readonly Regex regex_EMBEDDED_PRIMARY_KEY = new Regex(@",\s*(?:CONSTRAINT\s+" + Part + @"\s+)?PRIMARY\s+KEY(?:\s+(?:NONCLUSTERED|CLUSTERED))?" + IndexTail, Options);
        /// <summary>
        /// An index or unique constraint written inside a CREATE TABLE.
        /// </summary>
        public static readonly Regex regex_EMBEDDED_INDEX = new Regex(@",\s*(?:INDEX\s+" + Part + @"(?:\s+UNIQUE)?|CONSTRAINT\s+" + Part + @"\s+UNIQUE)(?:\s+(?:NONCLUSTERED|CLUSTERED))?" + IndexTail, Options);
        /// <summary>
        /// ALTER TABLE … ADD CONSTRAINT … PRIMARY KEY (…); each key column is a capture of Column.
        /// </summary>
        public static readonly Regex regex_ISOLATED_PRIMARY_KEY = new Regex(@"ALTER\s+TABLE\s+" + Identifier + @"\s+ADD\s+(?:CONSTRAINT\s+" + Part + @"\s+)?PRIMARY\s+KEY(?:\s+(?:NONCLUSTERED|CLUSTERED))?\s*\(\s*(?:\[(?<Column>(?:[^\]]|\]\])*)\](?:\s+(?:ASC|DESC))?\s*,?\s*)+\)", Options);
        /// <summary>
        /// ALTER TABLE [Schema].[Name] ADD [CONSTRAINT [x]] DEFAULT (…) FOR [Column]; Constraint is
        /// the text that goes on the column line.
        /// </summary>
        public static readonly Regex regex_ADD_DEFAULT = new Regex(@"^\s*ALTER\s+TABLE\s+\[(?<Schema>(?:[^\]]|\]\])*)\]\.\[(?<Name>(?:[^\]]|\]\])*)\]\s+ADD\s+(?<Constraint>(?:CONSTRAINT\s+" + Part + @"\s+)?DEFAULT\s*[\s\S]*?)\s+FOR\s+\[(?<Column>(?:[^\]]|\]\])*)\]\s*$", Options);
        /// <summary>
        /// EXEC sys.sp_addextendedproperty with its level types and names, without the N'…'.
        /// </summary>
        public static readonly Regex regex_EXTENDED_PROPERTY = new Regex(@"^\s*EXEC(?:UTE)?\s+(?:sys\.)?sp_addextendedproperty\s+@name\s*=\s*N?'(?:[^']|'')*'\s*,\s*@value\s*=\s*(?:N?'(?:[^']|'')*'|[^,]*?)\s*" +
            @"(?:,\s*@level0type\s*=\s*N?'(?<Level0Type>[^']*)'\s*,\s*@level0name\s*=\s*N?'(?<Level0Name>(?:[^']|'')*)'\s*)?" +
            @"(?:,\s*@level1type\s*=\s*N?'(?<Level1Type>[^']*)'\s*,\s*@level1name\s*=\s*N?'(?<Level1Name>(?:[^']|'')*)'\s*)?" +
            @"(?:,\s*@level2type\s*=\s*N?'(?<Level2Type>[^']*)'\s*,\s*@level2name\s*=\s*N?'(?<Level2Name>(?:[^']|'')*)'\s*)?", Options);

        static readonly Regex regex_INDEX_OPTIONS = new Regex(@"\s*\bWITH\s*\((?<Options>[^()]*=[^()]*)\)", Options);
        static readonly string[] IndexDefaults = { "PAD_INDEX = OFF", "STATISTICS_NORECOMPUTE = OFF", "SORT_IN_TEMPDB = OFF", "DROP_EXISTING = OFF", "ONLINE = OFF", "IGNORE_DUP_KEY = OFF", "ALLOW_ROW_LOCKS = ON", "ALLOW_PAGE_LOCKS = ON", "OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF", "DATA_COMPRESSION = NONE" };

        public string Script { get; private set; }

        string _scriptWithoutCommentsAndLiterals;
        /// <summary>
        /// Script with comments and string literals blanked to spaces, newlines kept, so every
        /// position still fits Script.
        /// </summary>
        public string ScriptWithoutCommentsAndLiterals
        {
            get { return _scriptWithoutCommentsAndLiterals ?? (_scriptWithoutCommentsAndLiterals = BlankCommentsAndLiterals(Script)); }
        }

        public SQLScript(string script)
        {
            Script = script;
        }

        /// <summary>
        /// Joins the blocks in order as batches, each closed by a GO line.
        /// </summary>
        public SQLScript(IEnumerable<ClassifiedScript> blocks)
            : this(string.Concat(blocks.Select(x => x.Script.Script.TrimEnd() + "\r\nGO\r\n")))
        {
        }

        public SQLScript(IEnumerable<IEnumerable<ClassifiedScript>> groups)
            : this(groups.SelectMany(x => x))
        {
        }

        static string BlankCommentsAndLiterals(string text)
        {
            var result = new StringBuilder(text);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                if (c == '[' || c == '"')
                {
                    // Identifiers stay as they are, so "--" or "'" inside one starts nothing.
                    char close = c == '[' ? ']' : '"';
                    for (i++; i < text.Length; i++)
                    {
                        if (text[i] == close)
                        {
                            if (i + 1 < text.Length && text[i + 1] == close) { i++; continue; }
                            break;
                        }
                    }
                    i++;
                }
                else if (c == '-' && next == '-')
                {
                    for (; i < text.Length && text[i] != '\r' && text[i] != '\n'; i++)
                        result[i] = ' ';
                }
                else if (c == '/' && next == '*')
                {
                    // Block comments nest in T-SQL.
                    int depth = 0;
                    while (i < text.Length)
                    {
                        string pair = i + 1 < text.Length ? text.Substring(i, 2) : "";
                        if (pair == "/*" || pair == "*/")
                        {
                            depth += pair == "/*" ? 1 : -1;
                            Blank(result, i++);
                            Blank(result, i++);
                            if (depth == 0) break;
                        }
                        else
                        {
                            Blank(result, i++);
                        }
                    }
                }
                else if (c == '\'')
                {
                    Blank(result, i++);
                    while (i < text.Length)
                    {
                        bool quote = text[i] == '\'';
                        Blank(result, i++);
                        if (quote)
                        {
                            if (i < text.Length && text[i] == '\'') Blank(result, i++);
                            else break;
                        }
                    }
                }
                else
                {
                    i++;
                }
            }
            return result.ToString();
        }

        static void Blank(StringBuilder text, int i)
        {
            if (i < text.Length && text[i] != '\r' && text[i] != '\n')
                text[i] = ' ';
        }

        public static IEnumerable<string> SplitByLinebreaks(string script)
        {
            return script.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Every identifier of the text outside comments and literals, bare, [bracketed] or
        /// "quoted", each as its dotted parts, last part first: [dbo].[T] gives {T, dbo}.
        /// </summary>
        public static List<List<string>> ExtractIdentifiers(string script)
        {
            return Tokenize(script).Select(x => x.Item1).ToList();
        }

        /// <summary>
        /// As ExtractIdentifiers, keeping only the identifiers with a bracketed or quoted part.
        /// </summary>
        public static IEnumerable<List<string>> ExtractBracketedIdentifiers(string script)
        {
            return Tokenize(script).Where(x => x.Item2).Select(x => x.Item1);
        }

        static List<Tuple<List<string>, bool>> Tokenize(string script)
        {
            string text = BlankCommentsAndLiterals(script);
            var result = new List<Tuple<List<string>, bool>>();
            List<string> current = null;
            bool dotted = false;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                string part = null;
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    for (i++; i < text.Length; i++)
                    {
                        if (text[i] == close)
                        {
                            if (i + 1 < text.Length && text[i + 1] == close) { sb.Append(close); i++; continue; }
                            break;
                        }
                        sb.Append(text[i]);
                    }
                    i++;
                    part = sb.ToString();
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '@' || text[i] == '#' || text[i] == '$')) i++;
                    part = text.Substring(start, i - start);
                }
                else
                {
                    if (c == '.' && current != null) dotted = true;
                    else if (!char.IsWhiteSpace(c)) { current = null; dotted = false; }
                    i++;
                    continue;
                }

                bool quoted = c == '[' || c == '"';
                if (current != null && dotted)
                {
                    current.Insert(0, part);
                    if (quoted) result[result.Count - 1] = Tuple.Create(current, true);
                }
                else
                {
                    current = new List<string> { part };
                    result.Add(Tuple.Create(current, quoted));
                }
                dotted = false;
            }
            return result;
        }

        /// <summary>
        /// Drops the index options that only repeat their default value, and a WITH () left empty.
        /// </summary>
        public static string RemoveIndexDefaults(string script)
        {
            return regex_INDEX_OPTIONS.Replace(script, m =>
            {
                var kept = m.Groups["Options"].Value.Split(',').Select(x => Regex.Replace(x.Trim(), @"\s*=\s*", " = "))
                    .Where(x => !IndexDefaults.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
                return kept.Count == 0 ? "" : m.Value.Substring(0, m.Groups["Options"].Index - m.Index) + string.Join(", ", kept) + ")";
            });
        }
    }

    public static class SQLScriptHelper
    {
        /// <summary>
        /// Joins lines with CRLF, the inverse of SQLScript.SplitByLinebreaks.
        /// </summary>
        public static string Aggregate(IEnumerable<string> rows)
        {
            return string.Join("\r\n", rows);
        }
    }
}
