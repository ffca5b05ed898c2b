/*
 * Serializable pair of a login name and a password, both plain strings.
 */
using System;

namespace Dalraren.Servantt.Common
{
    [Serializable]
    public class PrincipalLoginInput
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
