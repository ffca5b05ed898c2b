/*
 * Lists IIS content through the ServerManager class of Microsoft.Web.Administration. It produces
 * one Website record for each virtual directory of each application of each site. Each record
 * holds the site id, a display name, the physical and logical paths, the site state and a resource
 * kind. The try block always throws, so the listing runs in its catch block, and the
 * DirectoryEntry built from Path does not feed the result. Each site also prints one summary line
 * to the console. PostWebsiteData bundles one record with a server id and a list of content
 * strings.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dalraren.Servantt.Common.Resources.WebServers
{
    public class Helpers
    {

        public static IEnumerable<Website> GetWebApplications(string Path)
        {

            DirectoryEntry w3svc = new DirectoryEntry(Path);

            List<Website> Websites = new List<Website>();


            try
            {
                throw new COMException("IIS6 not supported");
            }
            catch (COMException)
            {

                ServerManager serverManager = new ServerManager();

                foreach (var site in serverManager.Sites)
                {

                    // A site in the Unknown state keeps the Started default.
                    Website.ServerState websiteStatus = Website.ServerState.Started;

                    switch (site.State)
                    {
                        case Microsoft.Web.Administration.ObjectState.Started:
                            websiteStatus = Website.ServerState.Started;
                            break;
                        case Microsoft.Web.Administration.ObjectState.Starting:
                            websiteStatus = Website.ServerState.Starting;
                            break;
                        case Microsoft.Web.Administration.ObjectState.Stopped:
                            websiteStatus = Website.ServerState.Stopped;
                            break;
                        case Microsoft.Web.Administration.ObjectState.Stopping:
                            websiteStatus = Website.ServerState.Stopping;
                            break;
                        case Microsoft.Web.Administration.ObjectState.Unknown:
                            break;
                    }

                    foreach (var Application in site.Applications)
                    {

                        Enums.ServerResourceTypeEnum serverResourceTypeEnum;

                        string WebApplicationOrVirtualDirectoryName;
                        // The root application takes the site's name and the IISWebsite kind. Any
                        // other application takes its last path segment, so /shop/api gives api,
                        // with the IISWebApplication kind.
                        if (Application.Path == "/")
                        {
                            WebApplicationOrVirtualDirectoryName = site.Name;
                            serverResourceTypeEnum = Enums.ServerResourceTypeEnum.IISWebsite;
                        }
                        else
                        {
                            int der = Application.Path.LastIndexOf("/");
                            if (der == -1)
                            {
                                der = 0;
                            }
                            WebApplicationOrVirtualDirectoryName = Application.Path.Substring(der + 1);
                            serverResourceTypeEnum = Enums.ServerResourceTypeEnum.IISWebApplication;
                        }

                        foreach (var VirtualDir in Application.VirtualDirectories)
                        {
                            // A virtual directory other than / replaces the name with its last
                            // segment and the kind with IISVirtualDirectory; the / directory keeps
                            // the name and kind currently held.
                            if (VirtualDir.Path != "/")
                            {
                                int der = VirtualDir.Path.LastIndexOf("/");
                                if (der == -1)
                                {
                                    der = 0;
                                }
                                WebApplicationOrVirtualDirectoryName = VirtualDir.Path.Substring(der + 1);
                                serverResourceTypeEnum = Enums.ServerResourceTypeEnum.IISVirtualDirectory;
                            }

                            string app = Application.Path.Trim(new char[] { '/' });
                            string vd = VirtualDir.Path.Trim(new char[] { '/' });
                            // Slashes are trimmed and re-added so the path starts and ends with
                            // one slash: application /shop with directory /img gives /shop/img/,
                            // /shop with / gives /shop/, and / with / gives /.
                            string logicalPath = "/" + app + (app.Length > 0 ? "/" : "") + vd + (vd.Length > 0 ? "/" : "");

                            // site.Id is a long; Convert.ToInt32 throws OverflowException if it
                            // lies beyond the int range.
                            Websites.Add(new Website(Convert.ToInt32(site.Id), WebApplicationOrVirtualDirectoryName, VirtualDir.PhysicalPath, logicalPath, websiteStatus, serverResourceTypeEnum));

                        }




                    }

                    // A site with no root application or no virtual directory prints no path.
                    var root = site.Applications.FirstOrDefault(a => a.Path == "/");
                    System.Console.WriteLine(site.Name + " , " + site.Id + " , " + site.State +
                                      " , " + (root != null && root.VirtualDirectories.Count > 0 ? root.VirtualDirectories[0].PhysicalPath : ""));


                }

            }
            return Websites;
        }

        /// <summary>
        /// Returns the Path property of the first child whose schema class is IIsWebVirtualDir, or
        /// null when no child has that class.
        /// </summary>
        private static string GetPath(DirectoryEntry IIsWebServer)
        {
            foreach (DirectoryEntry vDir in IIsWebServer.Children)
            {
                if (vDir.SchemaClassName == "IIsWebVirtualDir")
                {
                    return vDir.Properties["Path"].Value.ToString();
                }
            }


            return null;
        }
    }

    [Serializable]
    public class Website
    {
        /// <summary>
        /// GetWebApplications sets only Starting, Started, Stopping and Stopped; it never produces
        /// the other values.
        /// </summary>
        public enum ServerState { Starting = 1, Started = 2, Stopping = 3, Stopped = 4, Pausing = 5, Paused = 6, Continuing = 7 }

        public int Identity { get; set; }
        public Enums.ServerResourceTypeEnum ServerResourceTypeEnum { get; set; }
        public string Name { get; set; }
        public string PhysicalPath { get; set; }
        public string LogicalPath { get; set; }
        public ServerState Status { get; set; }

        public Website(int Identity, string Name, string PhysicalPath, string LogicalPath, ServerState Status, Enums.ServerResourceTypeEnum ServerResourceTypeEnum)
        {
            this.Identity = Identity;
            this.Name = Name;
            this.PhysicalPath = PhysicalPath;
            this.LogicalPath = LogicalPath;
            this.Status = Status;
            this.ServerResourceTypeEnum = ServerResourceTypeEnum;
        }
    }

    public class PostWebsiteData
    {
        public Website Website;
        public int ServerID;
        public List<string> Contents;
    }
}
