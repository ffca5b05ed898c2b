using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Dalraren.Servantt.Common;
using Dalraren.Servantt.Common.WebServiceClient;
using Dalraren.Servantt.Common.WebServiceDTO;
using Dalraren.Servantt.Data.Model;

namespace Dalraren.Servantt.UI.WebServices
{
    /// <summary>
    /// Posts the login to api/Login; LoggedUser is the user the service returns, or null when it
    /// refuses the login.
    /// </summary>
    public class LoginService : WebServiceClientAsync
    {
        private readonly PrincipalLoginInput input;

        public LoginService(PrincipalLoginInput input)
        {
            this.input = input;
        }

        public PrincipalModel LoggedUser { get; private set; }

        public override async Task CallWebServiceAsync(HttpClient client)
        {
            var response = await client.PostAsJsonAsync("api/Login", input);
            LoggedUser = response.IsSuccessStatusCode ? await response.Content.ReadAsAsync<PrincipalModel>() : null;
        }
    }

    /// <summary>
    /// The repository tree: its first levels, then the children of a node.
    /// </summary>
    public class RepositoryService
    {
        public Task<IEnumerable<RepositoryExplorerNode>> InitialLoad()
        {
            return Get<IEnumerable<RepositoryExplorerNode>>("api/Repositories");
        }

        public Task<IEnumerable<RepositoryExplorerNode>> GetResourcesAsync(RepositoryExplorerNode node)
        {
            return Get<IEnumerable<RepositoryExplorerNode>>("api/Repositories/" + node.RepositoryID);
        }

        /// <summary>
        /// A failed call throws, as HttpClient does.
        /// </summary>
        internal static async Task<T> Get<T>(string path)
        {
            using (var client = WebServiceClient.CreateHttpClient())
            {
                var response = await client.GetAsync(path);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsAsync<T>();
            }
        }
    }

    /// <summary>
    /// Every server resource, as one flat list.
    /// </summary>
    public class ServerResourceService
    {
        public static ServerResourceService Instance { get; } = new ServerResourceService();

        public Task<IEnumerable<ServerResource>> GetResourcesAsync()
        {
            return RepositoryService.Get<IEnumerable<ServerResource>>("api/ServerResources");
        }
    }

    /// <summary>
    /// The server resource tree: its first levels, then the children of a node.
    /// </summary>
    public class ServerResourceService2
    {
        public Task<IEnumerable<ServerExplorerNode>> InitialLoad()
        {
            return RepositoryService.Get<IEnumerable<ServerExplorerNode>>("api/ServerExplorer");
        }

        public Task<IEnumerable<ServerExplorerNode>> GetResourcesAsync(ServerExplorerNode node)
        {
            return RepositoryService.Get<IEnumerable<ServerExplorerNode>>("api/ServerExplorer/" + node.ServerResourceID);
        }
    }
}
