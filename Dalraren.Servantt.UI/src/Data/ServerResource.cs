namespace Dalraren.Servantt.Data.Model
{
    /// <summary>
    /// A server resource as the web API lists it; Data holds the JSON of a PostWebsiteData for IIS
    /// sites and applications.
    /// </summary>
    public class ServerResource
    {
        public int ServerResourceID { get; set; }
        public int? ParentResourceID { get; set; }
        public string Name { get; set; }
        public int ServerResourceTypeID { get; set; }
        public string Data { get; set; }
    }
}
