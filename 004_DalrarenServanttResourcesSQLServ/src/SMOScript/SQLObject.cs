using Dalraren.SQLServer.SQLObjects;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.IO;
using SQLObjectType = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectType;

namespace Dalraren.Servantt.Resources.SQLServer.SMOScript
{
    public class SQLObject
    {
        public SQLObjectType ObjectType;
        public string FullFilePath;
        public SQLObjectStatus ObjectStatus;
        public SqlSmoObject Object;
        public string CreateScript;
        public string PreviousCreateScript;
        public string DropScript;
        public string LocalFilePath;

        /// <summary>
        /// LocalFilePath is the file name with its extension. The dotted name parts with brackets
        /// trimmed are worked out but not kept.
        /// </summary>
        public SQLObject(string fullFilePath, SQLObjectType objectType, SQLObjectStatus objectStatus)
        {
            FullFilePath = fullFilePath;
            ObjectType = objectType;
            ObjectStatus = objectStatus;
            FileInfo file = new FileInfo(fullFilePath);
            LocalFilePath = file.Name;
            string[] parts = LocalFilePath.Substring(0, LocalFilePath.Length - file.Extension.Length).Split('.');
            for (int i = 0; i != parts.Length; i++)
            {
                parts[i] = parts[i].TrimStart('[').TrimEnd(']');
            }

            // Only a placeholder keyword until a full drop statement is set.
            DropScript = "DROP";
        }
    }

    public static class ExistingObjects
    {
        public static void LoadPreviouslyExistingObjects(this List<SQLObject> list, string outputPath)
        {
        }
    }
}
