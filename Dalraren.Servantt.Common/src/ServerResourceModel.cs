/*
 * Serializable record of one server resource: its id, name, numeric kind and a list of content
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Dalraren.Servantt.Common
{
    [Serializable]
    public class ServerResourceModel 
    {

        public int ServerResourceID { get; set; }
        public string Name { get; set; }
        public int ServerResourceTypeID { get; set; }

        public List<string> Contents { get; set; }

    }
}
