// Stand-in for Microsoft.Web.Administration, which NuGet does not serve here. IIS itself is not
// rebuilt: the sites are read from an IIS applicationHost.config file, whose path the
// ApplicationHostConfig app setting gives (the Windows location by default). A site's state is
// what its serverAutoStart attribute says it will be.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting = 0, Started = 1, Stopping = 2, Stopped = 3, Unknown = 4 }

    public class ServerManager
    {
        public List<Site> Sites { get; private set; }

        public ServerManager()
        {
            string path = ConfigurationManager.AppSettings["ApplicationHostConfig"]
                ?? Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\config\applicationHost.config");
            Sites = XDocument.Load(path).Descendants("sites").Elements("site").Select(s => new Site(s)).ToList();
        }
    }

    public class Site
    {
        public string Name { get; private set; }
        public long Id { get; private set; }
        public ObjectState State { get; private set; }
        public ApplicationCollection Applications { get; private set; }

        internal Site(XElement site)
        {
            Name = (string)site.Attribute("name");
            Id = (long)site.Attribute("id");
            // A missing serverAutoStart counts as Started, and Starting, Stopping and Unknown
            // never occur here, whereas the real State asks the running server.
            State = (string)site.Attribute("serverAutoStart") == "false" ? ObjectState.Stopped : ObjectState.Started;
            Applications = new ApplicationCollection(site.Elements("application").Select(a => new Application(a)));
        }
    }

    public class ApplicationCollection : List<Application>
    {
        internal ApplicationCollection(IEnumerable<Application> applications) : base(applications) { }

        public Application this[string path] { get { return this.Single(a => a.Path == path); } }
    }

    public class Application
    {
        public string Path { get; private set; }
        public List<VirtualDirectory> VirtualDirectories { get; private set; }

        internal Application(XElement application)
        {
            Path = (string)application.Attribute("path");
            VirtualDirectories = application.Elements("virtualDirectory").Select(v => new VirtualDirectory(v)).ToList();
        }
    }

    public class VirtualDirectory
    {
        public string Path { get; private set; }
        public string PhysicalPath { get; private set; }

        internal VirtualDirectory(XElement virtualDirectory)
        {
            Path = (string)virtualDirectory.Attribute("path");
            PhysicalPath = (string)virtualDirectory.Attribute("physicalPath");
        }
    }
}
