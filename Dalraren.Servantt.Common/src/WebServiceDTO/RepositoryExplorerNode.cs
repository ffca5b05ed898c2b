/*
 * Data for one repository explorer node: nullable ids of it, its parent and its nearest physical
 * repository, plus its name, numeric kind, server and relative physical path.
 */
namespace Dalraren.Servantt.Common.WebServiceDTO
{
    public class RepositoryExplorerNode
    {
        public int? RepositoryID { get; set; }
        public int? ParentRepositoryID { get; set; }
        public string Name { get; set; } 
        public int RepositoryTypeID { get; set; }
        public string Server { get; set; }
        public int? ClosestPhysicalRepositoryID { get; set; }
        public string RelativePhysicalPath;
    }
}
