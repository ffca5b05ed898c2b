using System;

namespace Dalraren.Servantt.Common
{
    /// <summary>
    /// The signed-in user the web API returns for a PrincipalLoginInput.
    /// </summary>
    [Serializable]
    public class PrincipalModel
    {
        public string Login { get; set; }
        public string Name { get; set; }
    }
}
