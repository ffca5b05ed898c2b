using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalraren.Servantt.UI.Forms.FileSystem
{
    /// <summary>
    /// The local disk as the explorers list it: drives, then the names (not paths) of a folder's
    /// folders and files.
    /// </summary>
    public class DataHelper
    {
        public static DataHelper Instance { get; } = new DataHelper();

        public IEnumerable<string> GetLogicalDrives()
        {
            return Directory.GetLogicalDrives();
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path).Select(Path.GetFileName).ToArray();
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path).Select(Path.GetFileName).ToArray();
        }
    }
}
