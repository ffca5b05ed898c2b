/*
 * Serializable wrapper whose public field holds a list of server resource records.
 */
using System;
using System.Collections.Generic;

namespace Dalraren.Servantt.Common
{
    [Serializable]
    public class ServerResourcesList 
    {

        public List<ServerResourceModel> ServerResources;

    }
}
