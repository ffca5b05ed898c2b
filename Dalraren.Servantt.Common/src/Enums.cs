/*
 * Numeric kinds of repositories and of server resources, nested in Enums. Each enum has primary
 * values, then alias names that reuse those values, plus a few kinds with numbers of their own.
 * Because aliases share values, Enum.ToString on such a value may return any of the names that
 * share it.
 */
namespace Dalraren.Servantt.Common
{
    public class Enums
    {
        public enum RepositoryTypeEnum
        {
            ServanttFolder = 1,
            WindowsServer = 2,
            MyComputer = 3,
            SourceSafe = 4,
            Subversion = 5,
            Git = 6,
            FileServerFolder = 7,
            FileServerFile = 8,
            FileServerDrive = 9,

            // The names the explorers and their icons use for the same kinds, and the kinds only
            // they have.
            AS = ServanttFolder,
            FileSystemPhysical = ServanttFolder,
            Host = MyComputer,
            Folder = FileServerFolder,
            FileSystemFolder = FileServerFolder,
            PhysicalFolder = FileServerDrive,
            FileSystemDrive = FileServerDrive,
            Txt = FileServerFile,
            File = FileServerFile,
            /// <summary>
            /// From here the repository kinds take new numbers, 10 to 13, after the nine primary
            /// kinds.
            /// </summary>
            DatabaseServer = 10,
            VirtualRootNetwork = 11,
            VirtualRootForms = 12,
            VirtualRootProjects = 13
        }

        /// <summary>
        /// Values are not declared in numeric order: the IIS application, virtual directory and
        /// logical folder kinds are 10 to 12, placed right after IISWebsite, which is 4.
        /// </summary>
        public enum ServerResourceTypeEnum
        {
            ServanttFolder = 1,
            WindowsServer = 2,
            FileServer = 3,
            IISWebsite = 4,
            IISWebApplication = 10,
            IISVirtualDirectory = 11,
            IISLogicalFolder = 12,
            SqlServer = 5,
            FileServerFolder = 6,
            FileServerFile = 7,
            SqlServerFolder = 8,
            SqlServerObject = 9,

            // The names the explorers and their icons use for the same kinds, and the kinds only
            // they have.
            Domain = ServanttFolder,
            Host = WindowsServer,
            Repository = FileServer,
            MapFolder = FileServer,
            IIS = IISWebsite,
            Database = SqlServer,
            DatabaseServer = SqlServer,
            FileSystemFolder = FileServerFolder,
            PhysicalFile = FileServerFile,
            File = FileServerFile,
            WebFolder = IISLogicalFolder,
            /// <summary>
            /// The kinds with numbers of their own continue from 13 to 19.
            /// </summary>
            WebServer = 13,
            WebFile = 14,
            VSTS = 15,
            VirtualRootFileSystem = 16,
            VirtualRootSQLServer = 17,
            VirtualRootSQLServerRegistered = 18,
            FileSystemDrive = 19
        }
    }
}
