/*
 * Path and file utilities. GetParentFolders walks a path upward by cutting it at its last
 * separator and orders the results with CompareByLength. WriteToFile and AppendToFile both create
 * the target folder, log the file name to the console and reject blank contents before writing the
 * text followed by a newline.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Alphaleonis.Win32.Filesystem;

namespace Dalraren.Common.IO
{
    public class IOHelper
    {
        [DllImport("kernel32.dll")]
        static extern uint GetShortPathName(string lpszLongPath, [Out] StringBuilder lpszShortPath, uint cchBuffer);

        /// <summary>
        /// https://www.pinvoke.net/default.aspx/kernel32/GetShortPathName.html
        /// </summary>
        /// <param name="longName"></param>
        /// <returns></returns>
        public static string ToShortPathName(string longName)
        {
            // Shares one static 256-char buffer across calls, so concurrent callers can overwrite
            // each other's result; a failed call or a longer path comes back empty.
            uint length = GetShortPathName(longName, shortNameBuffer, bufferSize);
            return length > 0 && length < bufferSize ? shortNameBuffer.ToString() : "";
        }

        /// <summary>
        /// Capacity in characters passed as cchBuffer; when it is too small the API returns the
        /// size it needs, which is at least this value, hence the length &lt; bufferSize check.
        /// </summary>
        static uint bufferSize = 256;
        static StringBuilder shortNameBuffer = new StringBuilder((int)bufferSize);

        /// <summary>
        /// Gets the given path plus all of its parent folders, all the way up to drive letter, sorted from shortest to longest.
        /// For instance: given "C:\Dev\Repository\Project\Main.cs" this will return a list of these paths:
        ///     "C:\"
        ///     "C:\Dev\"
        ///     "C:\Dev\Repository\"
        ///     "C:\Dev\Repository\Project\"
        ///     "C:\Dev\Repository\Project\Main.cs"
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static List<string> GetParentFolders(string filename)
        {
            char separator = '/';
            string slash = "/";

            // Backslash is the separator whenever the path contains one, so mixed paths are cut
            // only at backslashes.
            if (filename.Contains("\\"))
            {
                separator = '\\';
                slash = "\\";
            }

            List<string> parentFolders = new List<string>();
            parentFolders.Add(filename);

            // Trimming the trailing separator first finds the separator before the last segment:
            // for C:\Dev\Main.cs the cut at index 6 gives C:\Dev\, at index 2 gives C:\, then C:
            // has none (-1) and the loop ends.
            int lastSeparatorIndex = filename.TrimEnd(separator).LastIndexOf(slash);
            // The loop also stops at index 0, so a root separator is never added alone: /a/b
            // yields /a/b and /a/ but not /.
            while (lastSeparatorIndex > 0)
            {
                filename = filename.Substring(0, lastSeparatorIndex + 1);
                parentFolders.Add(filename);

                lastSeparatorIndex = filename.TrimEnd(separator).LastIndexOf(slash);
            }

            // Each cut is a strict prefix of the previous entry, so lengths are distinct and the
            // sort reverses the collected order.
            parentFolders.Sort(CompareByLength);
            return parentFolders;
        }

        public static int CompareByLength(string x, string y)
        {
            return x.Length.CompareTo(y.Length);
        }

        /// <summary>
        /// Removes one leading slash, ensures a trailing one and turns a lone slash into empty:
        /// "/src" gives "src/", while "/", "//" and "" all give "".
        /// </summary>
        public static string EnforceFolderSlashes(string folder, string slash)
        {
            if (folder.StartsWith(slash))
            {
                folder = folder.Substring(1);
            }

            if (!folder.EndsWith(slash))
            {
                folder += slash;
            }

            if (folder == slash)
            {
                folder = "";
            }

            return folder;
        }

        public static void WriteToFile(string filePath, string contents)
        {
            var outputFile = new FileInfo(filePath);
            if (!Directory.Exists(outputFile.DirectoryName))
            {
                Directory.CreateDirectory(outputFile.DirectoryName);
            }
            var outputDirectory = new DirectoryInfo(outputFile.DirectoryName);
            System.Console.WriteLine("Writing " + outputDirectory.Name + "\\" + outputFile.Name);

            // Empty or whitespace-only contents raise NotImplementedException after the folder has
            // already been created.
            if (contents.Trim() == "")
            {
                throw new NotImplementedException();
            }

            // FileMode.Create truncates an existing file.
            using (System.IO.FileStream stream = File.Open(filePath, System.IO.FileMode.Create))
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream))
            {
                writer.WriteLine(contents);
                writer.Flush();
                writer.Close();
            }
        }

        public static void AppendToFile(string filePath, string contents)
        {
            var outputFile = new FileInfo(filePath);
            if (!Directory.Exists(outputFile.DirectoryName))
            {
                Directory.CreateDirectory(outputFile.DirectoryName);
            }
            var outputDirectory = new DirectoryInfo(outputFile.DirectoryName);
            System.Console.WriteLine("Writing " + outputDirectory.Name + "\\" + outputFile.Name);

            if (contents.Trim() == "")
            {
                throw new NotImplementedException();
            }

            // FileMode.Append writes after existing text, and FileShare.Write lets other writers
            // keep the file open at the same time.
            using (System.IO.FileStream stream = System.IO.File.Open(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Write))
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream))
            {
                writer.WriteLine(contents);
                writer.Flush();
                writer.Close();
            }
        }
    }
}
