using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Dalraren.Servantt.Common;
using Dalraren.Servantt.Common.WebServiceDTO;
using Dalraren.Servantt.UI.Forms.DatabaseSync;
using Dalraren.Servantt.UI.Forms.FileSystem;
using Dalraren.Servantt.UI.WebServices;
using Dalraren.SQLServer;
using Xunit;
using Kind = Dalraren.SQLServer.SQLObjects.SQLObject.SQLObjectType;
using Status = Dalraren.Servantt.UI.Forms.DatabaseSync.DatabaseSyncItem.StatusEnum;

namespace Dalraren.Tests
{
    // Servantt.exe's WPF windows cannot run here; these go through the parts of its jobs that need no window.
    [Collection("Port 50380")]
    public class ServanttUITests
    {
        /// <summary>
        /// Builds a row found in the database, with a fixed object name and the given status, so
        /// each test only sets the kind and the status.
        /// </summary>
        static DatabaseSyncItem Row(Kind kind, Status status)
        {
            return new DatabaseSyncItem(kind, "[dbo].[X]", DatabaseSyncItem.InitialLocation.Database) { Status = status };
        }

        [Fact]
        public void StartFindsTheMainWindowPage()
        {
            // App.xaml's StartupUri, MainWindow.xaml, is looked up at the assembly root.
            using (var reader = new System.Resources.ResourceReader(typeof(DatabaseSyncItem).Assembly.GetManifestResourceStream("Servantt.g.resources")))
                Assert.Contains("mainwindow.baml", reader.Cast<System.Collections.DictionaryEntry>().Select(x => (string)x.Key));
        }

        [Fact]
        public void CompareRowActionsFollowItsStatus()
        {
            // A row found in the database starts as WaitingFolder, and neither action is available
            // until its folder state is known.
            var row = new DatabaseSyncItem(Kind.View, "[dbo].[V]", DatabaseSyncItem.InitialLocation.Database);
            Assert.Equal(Status.WaitingFolder, row.Status);
            Assert.False(row.CanUpdateFolderAction || row.CanUpdateDatabaseAction);

            var changed = new List<string>();
            // The listener records the names of changed properties to check that the derived flags
            // are announced along with Status.
            row.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            row.Status = Status.OnlyInDatabase;
            // Changing Status also raises a change for the derived CanUpdateDatabaseAction, so
            // anything bound to it refreshes.
            Assert.Contains(nameof(row.CanUpdateDatabaseAction), changed);
            Assert.Equal(SqlObjectActionEnum.CreateScript, row.UpdateFolderAction);
            Assert.Equal(SqlObjectActionEnum.DropObject, row.UpdateDatabaseAction);

            // A row only in the folder gets the opposite actions to one only in the database:
            // delete the script, or create the object.
            var folderRow = Row(Kind.StoredProcedure, Status.OnlyInFolder);
            Assert.Equal(SqlObjectActionEnum.DeleteScript, folderRow.UpdateFolderAction);
            Assert.Equal(SqlObjectActionEnum.CreateObject, folderRow.UpdateDatabaseAction);

            var different = Row(Kind.StoredProcedure, Status.Different);
            Assert.Equal(SqlObjectActionEnum.UpdateScript, different.UpdateFolderAction);
            Assert.Equal(SqlObjectActionEnum.UpgradeDatabase, different.UpdateDatabaseAction);
            // A differing stored procedure can be pushed either way.
            Assert.True(different.CanUpdateFolderAction && different.CanUpdateDatabaseAction);

            // Identical rows offer no action on either side.
            Assert.False(Row(Kind.View, Status.Identical).CanUpdateFolderAction);
            Assert.Equal(SqlObjectActionEnum.None, Row(Kind.View, Status.Identical).UpdateDatabaseAction);
        }

        [Fact]
        public void DatabaseActionsTheSyncherRefusesCannotBeChosen()
        {
            var table = Row(Kind.Table, Status.OnlyInDatabase);
            // A table that exists only in the database cannot be dropped. Its database action is
            // CannotUpgradeDatabase, and it is disabled.
            Assert.Equal(SqlObjectActionEnum.CannotUpgradeDatabase, table.UpdateDatabaseAction);
            Assert.False(table.CanUpdateDatabaseAction);
            // The folder side still lets the table be scripted.
            Assert.True(table.CanUpdateFolderAction);

            // For tables, schemas, database roles and users, a differing row never enables the
            // database action.
            foreach (var kind in new[] { Kind.Table, Kind.Schema, Kind.DatabaseRole, Kind.User })
                Assert.False(Row(kind, Status.Different).CanUpdateDatabaseAction);
            // A schema that is only in the database is still offered DropObject, unlike a table.
            Assert.Equal(SqlObjectActionEnum.DropObject, Row(Kind.Schema, Status.OnlyInDatabase).UpdateDatabaseAction);
        }

        [Fact]
        public void ExplorersListFolderAndFileNames()
        {
            // A random name under the temp path keeps runs apart. The finally block removes the
            // folder even when an assertion fails.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "Sub"));
            File.WriteAllText(Path.Combine(folder, "a.sql"), "");
            try
            {
                // The listings return bare names, not full paths.
                Assert.Equal(new[] { "Sub" }, DataHelper.Instance.GetDirectories(folder));
                Assert.Equal(new[] { "a.sql" }, DataHelper.Instance.GetFiles(folder));
                Assert.NotEmpty(DataHelper.Instance.GetLogicalDrives());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task LoginAndExplorerServicesCallTheConfiguredService()
        {
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:50380/");
                listener.Start();
                var requests = new List<string>();
                var served = Task.Run(() =>
                {
                    // Three requests are served: two logins and one repository listing.
                    for (int i = 0; i < 3; i++)
                    {
                        var context = listener.GetContext();
                        // The request body is read before answering. A login succeeds only when
                        // the posted JSON holds "secret" as a quoted string.
                        var posted = new StreamReader(context.Request.InputStream).ReadToEnd();
                        requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                        string body = null;
                        if (context.Request.Url.AbsolutePath == "/api/Login")
                        {
                            if (posted.Contains("\"secret\""))
                                body = "{\"Login\":\"ann\",\"Name\":\"Ann\"}";
                            else
                                context.Response.StatusCode = 401;
                        }
                        else
                            body = "[{\"RepositoryID\":8,\"ParentRepositoryID\":3,\"Name\":\"Scripts\",\"RepositoryTypeID\":7}]";
                        // A null body becomes an empty response, so the 401 reply still writes and
                        // closes cleanly.
                        var bytes = Encoding.UTF8.GetBytes(body ?? "");
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });

                var login = new LoginService(new PrincipalLoginInput { Login = "ann", Password = "secret" });
                await login.Invoke();
                var refused = new LoginService(new PrincipalLoginInput { Login = "ann", Password = "wrong" });
                // A refused login does not throw. It only leaves LoggedUser null, which is
                // asserted below.
                await refused.Invoke();
                // The node's RepositoryID, 3, is appended to the path, which gives GET
                // /api/Repositories/3.
                var children = (await new RepositoryService().GetResourcesAsync(new RepositoryExplorerNode { RepositoryID = 3 })).ToList();
                await served;

                Assert.Equal("Ann", login.LoggedUser.Name);
                Assert.Null(refused.LoggedUser);
                // The recorded order matches the call order, because each call is awaited before
                // the next one starts.
                Assert.Equal(new[] { "POST /api/Login", "POST /api/Login", "GET /api/Repositories/3" }, requests);
                Assert.Equal("Scripts", children.Single().Name);
                // The RepositoryTypeID sent by the listener passes through to the child unchanged
                // and is expected to equal FileSystemFolder's value.
                Assert.Equal((int)Dalraren.Servantt.Common.Enums.RepositoryTypeEnum.FileSystemFolder, children.Single().RepositoryTypeID);
            }
        }
    }
}
