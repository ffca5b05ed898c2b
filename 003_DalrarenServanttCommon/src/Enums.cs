namespace Dalraren.Servantt.Common
{
    public class Enums
    {
        /// <summary>
        /// Numeric values are fixed explicitly, so any stored or transmitted ids stay stable if
        /// members are reordered.
        /// </summary>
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
            FileServerDrive = 9
        }

        /// <summary>
        /// Values are not in declaration order: IIS application, virtual directory and logical
        /// folder were given 10 to 12, so existing numbers must not be renumbered.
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
            SqlServerObject = 9            
        }
    }
}
