namespace Dalraren.Servantt.Common
{
    /// <summary>
    /// The signed-in user the web API returns for a PrincipalLoginInput.
    /// </summary>
    public class PrincipalModel
    {
        public string Login { get; set; }
        public string Name { get; set; }
    }
}
