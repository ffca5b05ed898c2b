/*
 * Walks a directory tree breadth first with the Alphaleonis file system library, yielding paths
 * lazily as the caller enumerates. A folder that cannot be listed is written to standard error and
 * skipped, and the walk continues. GetFiles yields only file paths. GetFiles2 yields the root,
 * each directory with a trailing backslash and each file. It tracks in Node.SymbolicCount how many
 * mount points, reparse points or symbolic links lie on the way to a folder. Folder also keeps a
 * name-keyed child map through AddChild.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalraren.Servantt.Common.Resources.Files
{
    public class FilesHelper
    {
        public static IEnumerable<string> GetFiles(string path)
        {
            Queue<string> queue = new Queue<string>();
            queue.Enqueue(path);

            while (queue.Count > 0)
            {
                path = queue.Dequeue();

                try
                {
                    // Subfolders are queued before this folder's files are yielded, so all files
                    // of one depth come out before those of the next.
                    foreach (string subDir in Directory.GetDirectories(path))
                    {
                        queue.Enqueue(subDir);
                    }
                }
                catch (Exception ex)
                {
                    System.Console.Error.WriteLine(ex);
                }

                string[] files = null;

                try
                {
                    files = Directory.GetFiles(path);
                }
                catch (Exception ex)
                {
                    System.Console.Error.WriteLine(ex);
                }
                if (files != null)
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        yield return files[i];
                    }
                }
                files = null;
            }
        }


        public static IEnumerable<string> GetFiles2(string path)
        {
            Queue<Node> queue = new Queue<Node>();

            // Environment variables such as %TEMP% are expanded; the root is yielded first,
            // without the trailing backslash that other directories get.
            Folder root = new Folder(Environment.ExpandEnvironmentVariables(path), 0);

            yield return root.FSInfo.FullName;

            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                Folder currentFolder = (Folder)queue.Dequeue();

                path = currentFolder.FSInfo.FullName;

                IEnumerable<FileSystemInfo> fileSystemEntries = null;

                try
                {
                    // ToList reads the whole listing inside the try, since C# does not allow yield
                    // return inside a try block that has a catch; errors from enumerating are thus
                    // caught here.
                    fileSystemEntries = Directory.EnumerateFileSystemEntryInfos<FileSystemInfo>(path).ToList();
                }
                catch (Exception ex)
                {
                    System.Console.Error.WriteLine(ex);
                }

                if (fileSystemEntries != null)
                {
                    foreach (var entry in fileSystemEntries)
                    {
                        if (entry.EntryInfo.IsDirectory)
                        {

                            bool mountPoint = entry.EntryInfo.IsMountPoint || entry.EntryInfo.IsReparsePoint || entry.EntryInfo.IsSymbolicLink;

                            Folder child = new Folder(entry.FullName, currentFolder.SymbolicCount + (mountPoint ? 1 : 0));

                            yield return child.FSInfo.FullName + "\\"; //Adiciona a barra que informa que é diretório

                            // Counting starts at 0 for the root: a folder reached through three
                            // link crossings has count 3, so it is yielded but never listed.
                            if (child.SymbolicCount <= 2)
                                queue.Enqueue(child);
                        }
                        else
                        {
                            File child = new File(entry.FullName);
                            yield return child.FSInfo.FullName;
                        }

                    }
                }
            }
        }

    }


    public abstract class Node
    {
        public Alphaleonis.Win32.Filesystem.FileSystemInfo FSInfo;
        public int SymbolicCount;

        public Node(Alphaleonis.Win32.Filesystem.FileSystemInfo fi, int symbolicCount)
        {
            this.FSInfo = fi;
            this.SymbolicCount = symbolicCount;
        }
    }

    public class Folder : Node
    {
        private Dictionary<string, Node> _children = new Dictionary<string, Node>();

        public Folder(string fi, int symbolicCount) : base(new Alphaleonis.Win32.Filesystem.DirectoryInfo(fi), symbolicCount)
        {
        }

        public Folder(Alphaleonis.Win32.Filesystem.DirectoryInfo fi, int symbolicCount) : base(fi, symbolicCount)
        {
        }

        /// <summary>
        /// Children are keyed by Name with the default case-sensitive comparer; a second child with
        /// the same name throws an Exception whose message is DuplicateNameException.
        /// </summary>
        public void AddChild(Node child)
        {
            if (_children.ContainsKey(child.FSInfo.Name))
            {
                throw new Exception("DuplicateNameException");
            }

            _children[child.FSInfo.Name] = child;
        }
    }

    public class File : Node
    {

        public File(Alphaleonis.Win32.Filesystem.FileInfo fi) : base(fi, 0)
        {
        }

        public File(string fi) : base(new Alphaleonis.Win32.Filesystem.FileInfo(fi), 0)
        {
        }
    }

}
