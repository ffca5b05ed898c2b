using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Dalraren.Servantt.Common;
using Dalraren.Servantt.Common.Console;
using FilesHelper = Dalraren.Servantt.Common.Resources.Files.FilesHelper;
using Dalraren.Servantt.Common.Resources.WebServers;
using Dalraren.Servantt.Common.WebServiceClient;
using Xunit;

namespace Dalraren.Tests
{
    /// <summary>
    /// The UI test class uses the same collection name, so xUnit runs the two classes one after the
    /// other and only one listener binds port 50380 at a time.
    /// </summary>
    [Collection("Port 50380")]
    public class ServanttCommonTests
    {
        [Fact]
        public void FilesAreWalkedBreadthFirst()
        {
            // A GUID-named folder under the temp path keeps parallel or repeated runs from sharing
            // files.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "b");

            // GetFiles yields only files, and the root's own file comes before the file in the
            // subfolder.
            Assert.Equal(new[] { Path.Combine(root, "a.txt"), Path.Combine(root, "sub", "b.txt") }, FilesHelper.GetFiles(root).ToArray());

            var entries = FilesHelper.GetFiles2(root).ToList();
            Assert.Equal(root, entries[0]);
            // GetFiles2 lists the root first and then its direct children, marking the subfolder
            // with a trailing backslash. The order of the two children is not asserted, so they
            // are sorted ordinally before the comparison.
            Assert.Equal(new[] { Path.Combine(root, "a.txt"), Path.Combine(root, "sub") + "\\" }, entries.Skip(1).Take(2).OrderBy(e => e, StringComparer.Ordinal));
            // Entries from the subfolder come only after every entry of the root level, so the
            // nested file is at index 3.
            Assert.Equal(Path.Combine(root, "sub", "b.txt"), entries[3]);
            Directory.Delete(root, true);
        }

        [Fact]
        public void MachineIdentifiersMatchByShare()
        {
            // Two of three identifiers match, and the expected 0.67 shows the share is rounded to
            // two decimal places.
            Assert.Equal(0.67M, MachineIdentifier.Match(new List<string> { "a", "b", "c" }, new List<string> { "a", "b" }));
            // A null list on either side gives no match rather than an exception.
            Assert.Equal(0M, MachineIdentifier.Match(new List<string> { "a" }, null));
            Assert.Equal(1M, MachineIdentifier.Match(new List<string> { "a", "a" }, new List<string> { "a", "a" }));
            // Two empty lists count as a full match, 1, not as zero.
            Assert.Equal(1M, MachineIdentifier.Match(new List<string>(), new List<string>()));
        }

        [Fact]
        public void MachineIdentifierEqualsNeedsTheSameName()
        {
            // The factory varies only the machine name and the last of four volume identifiers.
            // The other identifier lists stay the same in every instance.
            Func<string, string, MachineIdentifier> make = (name, disk) => new MachineIdentifier
            {
                MachineNameIdentifiers = new List<string> { name },
                CPUIdentifiers = new List<string> { "cpu" },
                MotherBoardIdentifiers = new List<string> { "board" },
                NetworkAdapterIdentifiers = new List<string> { "nic1", "nic2", "nic3" },
                VolumeInfoIdentifiers = new List<string> { "disk1", "disk2", "disk3", disk },
                WindowsIdentifiers = new List<string> { "win" }
            };
            // One differing volume out of four still leaves the identifiers equal.
            Assert.True(make("pc", "disk4").Equals(make("pc", "other")));
            // The machine name comparison is case-sensitive, so "pc" and "PC" are not equal.
            Assert.False(make("pc", "disk4").Equals(make("PC", "disk4")));
            // Equal identifiers find each other in a set.
            Assert.Contains(make("pc", "other"), new HashSet<MachineIdentifier> { make("pc", "disk4") });
        }

        [Fact]
        public void WebApplicationsComeFromTheIISConfiguration()
        {
            // The expected results mirror this file, which is written to the current directory
            // before the helper is called with the IIS path.
            File.WriteAllText("applicationHost.config",
                "<configuration><system.applicationHost><sites>" +
                "<site name='Shop' id='2' serverAutoStart='false'>" +
                "<application path='/'><virtualDirectory path='/' physicalPath='c:\\shop' /></application>" +
                "<application path='/api/v1'><virtualDirectory path='/' physicalPath='c:\\api' /><virtualDirectory path='/img' physicalPath='c:\\img' /></application>" +
                "</site></sites></system.applicationHost></configuration>");

            var sites = Helpers.GetWebApplications("IIS://localhost/W3SVC").ToList();

            // The site keeps its own name. The application takes the last segment of its path
            // ("v1"), and the virtual directory takes "img".
            Assert.Equal(new[] { "Shop", "v1", "img" }, sites.Select(s => s.Name));
            // Logical paths end with a slash and nest: "/api/v1" plus "/img" gives "/api/v1/img/".
            // The root virtual directory of each application does not appear as an entry of its
            // own.
            Assert.Equal(new[] { "/", "/api/v1/", "/api/v1/img/" }, sites.Select(s => s.LogicalPath));
            Assert.Equal(new[] { Enums.ServerResourceTypeEnum.IISWebsite, Enums.ServerResourceTypeEnum.IISWebApplication, Enums.ServerResourceTypeEnum.IISVirtualDirectory }, sites.Select(s => s.ServerResourceTypeEnum).ToArray());
            // serverAutoStart='false' on the site marks the site and every application and
            // directory under it as Stopped.
            Assert.All(sites, s => Assert.Equal(Website.ServerState.Stopped, s.Status));
            Assert.Equal(2, sites[0].Identity);
            Assert.Equal(@"c:\img", sites[2].PhysicalPath);
        }

        [Fact]
        public void BatchHeaderWithoutUser()
        {
            var script = new WindowsBatchScript();
            script.AddBatchHeader("run.bat", "user", null);
            // With a null domain, no user check is written. The header is only echo off, pushd to
            // the script's folder, an echo of the current directory, and two blank lines. Newlines
            // are normalised to CRLF so the comparison does not depend on the platform.
            Assert.Equal("@echo off\r\npushd %~dp0\r\necho Diretorio atual: %CD%\r\n\r\n\r\n", script.ToString().Replace(Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void BatchHeaderChecksAndEscapesTheUser()
        {
            var script = new WindowsBatchScript();
            script.AddBatchHeader("run.bat", "a&b%", "D^<");
            string text = script.ToString();
            // "&" gets a caret and "%" is doubled, so "a&b%" becomes "a^&b%%".
            Assert.Contains("IF /I NOT [%USERNAME%]==[a^&b%%] GOTO NonSuperUser", text);
            // Each of "^" and "<" gets its own caret, so "D^<" becomes "D^^^<".
            Assert.Contains("IF /I NOT [%USERDOMAIN%]==[D^^^<] GOTO NonSuperUser", text);
            // The runas line joins the escaped user and domain with "@" and reruns the named
            // script from its own folder.
            Assert.Contains("runas /user:a^&b%%@D^^^< \"%~dp0run.bat %~dp0\\\"", text);
            Assert.StartsWith("@echo off", text);
        }

        class GetClient : WebServiceClient
        {
            public string Body;
            public override void CallWebService(HttpClient client)
            {
                // The sync hook blocks on the request with .Result. The base class's Invoke
                // supplies the HttpClient.
                Body = client.GetStringAsync("api/ServerResources").Result;
            }
        }

        class GetClientAsync : WebServiceClientAsync
        {
            public string Body;
            public override async Task CallWebServiceAsync(HttpClient client)
            {
                Body = await client.GetStringAsync("api/Repositories");
            }
        }

        [Fact]
        public async Task WebServiceClientsCallTheConfiguredService()
        {
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:50380/");
                listener.Start();
                // The listener serves exactly two requests, one from each client. It echoes each
                // request's path and Accept header, so the test checks both the resolved URL and
                // the header the base classes send.
                var served = Task.Run(() =>
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var context = listener.GetContext();
                        // The Accept value is inserted without quotes, which gives bodies like
                        // ["/api/Repositories",application/json].
                        byte[] body = Encoding.UTF8.GetBytes("[\"" + context.Request.Url.AbsolutePath + "\"," + context.Request.Headers["Accept"] + "]");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                var client = new GetClient();
                client.Invoke();
                var asyncClient = new GetClientAsync();
                await asyncClient.Invoke();
                // Awaiting the server task makes any exception in the listener loop fail the test.
                await served;

                Assert.Equal("[\"/api/ServerResources\",application/json]", client.Body);
                Assert.Equal("[\"/api/Repositories\",application/json]", asyncClient.Body);
            }
        }
    }
}
