/*
 * Exercises the shared helpers one fact at a time: command-line switch lookup, folder path
 * splitting and slash normalization, writing and appending text to files, enum descriptions, and
 * an XML settings store. Each fact builds its own input, so no fact depends on another or on the
 * order they run in. The file and configuration facts work under new GUID-named paths so runs do
 * not share files. The configuration fact deletes its folder in a finally block.
 */
using System;
using System.ComponentModel;
using System.IO;
using Dalraren.Common.Configuration;
using Dalraren.Common.Console;
using Dalraren.Common.IO;
using Dalraren.Common.Utils;
using Xunit;

namespace Dalraren.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CommandLineParameterIgnoresCaseAndSlashes()
        {
            // Switches are written with one or two leading slashes and in any case, and the lookup
            // is expected to match them against the bare lower-case name.
            var args = new[] { "/OUT", @"c:\x", "//Db", "master", "/flag" };
            Assert.Equal(@"c:\x", ConsoleHelper.GetCommandLineParameterValue(args, "out"));
            Assert.Equal("master", ConsoleHelper.GetCommandLineParameterValue(args, "db"));
            // A switch with nothing after it yields an empty string, while an absent switch yields
            // null, so a caller can tell a bare flag from a missing one.
            Assert.Equal("", ConsoleHelper.GetCommandLineParameterValue(args, "flag"));
            Assert.Null(ConsoleHelper.GetCommandLineParameterValue(args, "server"));
        }

        [Fact]
        public void CommandLineParameterValuesCollectsEveryOccurrence()
        {
            // Each occurrence of the switch contributes the argument after it, in order; "x"
            // follows a value, not a switch, so it is skipped. A trailing switch with no value
            // throws ArgumentNullException rather than returning a partial list.
            Assert.Equal(new[] { "a", "b" }, ConsoleHelper.GetCommandLineParameterValues(new[] { "/f", "a", "x", "/F", "b" }, "f"));
            Assert.Throws<ArgumentNullException>(() => ConsoleHelper.GetCommandLineParameterValues(new[] { "/f", "a", "/f" }, "f"));
        }

        [Fact]
        public void ParentFoldersFromRootToLeaf()
        {
            // The list runs from the drive root down to the full path: each folder ends in a
            // separator, and the last entry is the file itself, without one.
            Assert.Equal(new[] { @"C:\", @"C:\Dev\", @"C:\Dev\Project\", @"C:\Dev\Project\Main.cs" },
                IOHelper.GetParentFolders(@"C:\Dev\Project\Main.cs"));
            // Forward slashes work too, and the leading slash alone is not returned as an entry,
            // so "/a/b" gives two entries.
            Assert.Equal(new[] { "/a/", "/a/b" }, IOHelper.GetParentFolders("/a/b"));
        }

        [Fact]
        public void EnforceFolderSlashes()
        {
            // The result has no leading separator and ends in one; a path that is only a separator
            // becomes empty, not a lone slash.
            Assert.Equal("a/", IOHelper.EnforceFolderSlashes("/a", "/"));
            Assert.Equal(@"a\b\", IOHelper.EnforceFolderSlashes(@"a\b\", @"\"));
            Assert.Equal("", IOHelper.EnforceFolderSlashes("/", "/"));
        }

        [Fact]
        public void WriteAndAppendToFile()
        {
            // The file sits two folders below a new GUID folder that does not exist yet, so
            // WriteToFile is expected to create the missing folders.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "sub", "f.sql");
            IOHelper.WriteToFile(file, "one");
            IOHelper.AppendToFile(file, "two");
            // Each write ends its text with a newline, so the append adds a second line instead of
            // producing "onetwo".
            Assert.Equal("one" + Environment.NewLine + "two" + Environment.NewLine, File.ReadAllText(file));
            // WriteToFile replaces the whole file instead of adding to it.
            IOHelper.WriteToFile(file, "three");
            Assert.Equal("three" + Environment.NewLine, File.ReadAllText(file));
            // Whitespace-only or empty text is refused with NotImplementedException, and the final
            // assertion shows the file is left unchanged.
            Assert.Throws<NotImplementedException>(() => IOHelper.WriteToFile(file, " \r\n"));
            Assert.Throws<NotImplementedException>(() => IOHelper.AppendToFile(file, ""));
            Assert.Equal("three" + Environment.NewLine, File.ReadAllText(file));
        }

        /// <summary>
        /// Only the first member has a Description attribute, so the fact below covers both the
        /// attribute case and the name fallback.
        /// </summary>
        public enum Sample { [Description("With label")] Labelled, Plain }

        [Fact]
        public void EnumDescriptionOrName()
        {
            Assert.Equal("With label", EnumHelpers.GetEnumDescription(Sample.Labelled));
            // Without the attribute, the member's own name is returned.
            Assert.Equal("Plain", EnumHelpers.GetEnumDescription(Sample.Plain));
        }

        public class Settings { public string Name { get; set; } }

        [Fact]
        public void ConfigurationLoadsWhatIsStored()
        {
            // The GUID suffix gives each run its own settings name, and with it its own file at
            // FullPath.
            var manager = new ConfigurationManager<Settings>("DalrarenTests" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.False(manager.Exists());
                // With no stored file, Load returns null rather than throwing.
                Assert.Null(manager.Load());
                File.WriteAllText(manager.FullPath, "<?xml version=\"1.0\"?><Settings><Name>x</Name></Settings>");
                Assert.True(manager.Exists());
                Assert.Equal("x", ((Settings)manager.Load()).Name);
                // Malformed XML also loads as null, not as an exception.
                File.WriteAllText(manager.FullPath, "not xml");
                Assert.Null(manager.Load());
            }
            finally
            {
                // Removes the whole folder that contains FullPath, which is unique to this run
                // because of its name.
                Directory.Delete(Path.GetDirectoryName(manager.FullPath), true);
            }
        }
    }
}
