// Stand-in for the AlphaFS package (Alphaleonis.Win32.Filesystem): the real one calls kernel32
// and fails under Mono. Only the members this solution calls, handed on to System.IO.
using System.Collections.Generic;
using System.Linq;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        public static string Combine(params string[] paths) { return System.IO.Path.Combine(paths); }
    }

    public static class File
    {
        public static bool Exists(string path) { return System.IO.File.Exists(path); }
        public static string ReadAllText(string path) { return System.IO.File.ReadAllText(path); }
        public static void WriteAllText(string path, string contents) { System.IO.File.WriteAllText(path, contents); }
        public static void Delete(string path) { System.IO.File.Delete(path); }
        public static System.IO.FileStream Open(string path, System.IO.FileMode mode) { return System.IO.File.Open(path, mode); }
    }

    public static class Directory
    {
        public static bool Exists(string path) { return System.IO.Directory.Exists(path); }
        public static DirectoryInfo CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); return new DirectoryInfo(path); }
        public static string[] GetDirectories(string path) { return System.IO.Directory.GetDirectories(path); }
        public static string[] GetFiles(string path) { return System.IO.Directory.GetFiles(path); }

        public static IEnumerable<T> EnumerateFileSystemEntryInfos<T>(string path) where T : class
        {
            // Only FileSystemInfo objects come out here, so a T of string or FileSystemEntryInfo,
            // which AlphaFS also accepts, fails the cast when the result is enumerated.
            return new System.IO.DirectoryInfo(path).EnumerateFileSystemInfos()
                .Select(i => (FileSystemInfo)(i is System.IO.DirectoryInfo ? new DirectoryInfo(i.FullName) : (FileSystemInfo)new FileInfo(i.FullName)))
                .Cast<T>();
        }
    }

    /// <summary>
    /// What the entry is; a symbolic link counts as a reparse point, as on Windows.
    /// </summary>
    public class FileSystemEntryInfo
    {
        private readonly System.IO.FileSystemInfo info;

        internal FileSystemEntryInfo(System.IO.FileSystemInfo info) { this.info = info; }

        public bool IsDirectory { get { return (info.Attributes & System.IO.FileAttributes.Directory) != 0; } }
        public bool IsReparsePoint { get { return (info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0; } }
        public bool IsSymbolicLink { get { return IsReparsePoint; } }
        /// <summary>
        /// Always false in this stub, while AlphaFS reports true for a reparse point tagged as a
        /// mount point.
        /// </summary>
        public bool IsMountPoint { get { return false; } }
    }

    public abstract class FileSystemInfo
    {
        protected readonly System.IO.FileSystemInfo Info;

        protected FileSystemInfo(System.IO.FileSystemInfo info) { Info = info; }

        public string FullName { get { return Info.FullName; } }
        public string Name { get { return Info.Name; } }
        public bool Exists { get { Info.Refresh(); return Info.Exists; } }
        public FileSystemEntryInfo EntryInfo { get { return new FileSystemEntryInfo(Info); } }
    }

    public class FileInfo : FileSystemInfo
    {
        public FileInfo(string fileName) : base(new System.IO.FileInfo(fileName)) { }

        public string DirectoryName { get { return ((System.IO.FileInfo)Info).DirectoryName; } }
        public DirectoryInfo Directory { get { return new DirectoryInfo(DirectoryName); } }
    }

    public class DirectoryInfo : FileSystemInfo
    {
        public DirectoryInfo(string path) : base(new System.IO.DirectoryInfo(path)) { }

        public FileInfo[] GetFiles(string searchPattern)
        {
            return ((System.IO.DirectoryInfo)Info).GetFiles(searchPattern).Select(f => new FileInfo(f.FullName)).ToArray();
        }
    }
}
