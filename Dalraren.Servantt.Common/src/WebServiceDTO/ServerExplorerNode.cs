/*
 * Data for one server explorer node: nullable ids of it, its parent and its nearest physical
 * resource, plus its name, numeric kind and relative physical path.
 */
namespace Dalraren.Servantt.Common.WebServiceDTO
{
    public class ServerExplorerNode
    {
        public int? ServerResourceID { get; set; }
        public int? ParentResourceID { get; set; }
        public string Name { get; set; } 
        public int ServerResourceTypeID { get; set; }
        public int? ClosestPhysicalResourceID { get; set; }
        public string RelativePhysicalPath;

    }
}
