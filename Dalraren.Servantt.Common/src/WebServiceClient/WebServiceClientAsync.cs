/*
 * Async client base: Invoke builds an HttpClient with WebServiceClient.CreateHttpClient, awaits
 * CallWebServiceAsync, then disposes the client. The default CallWebServiceAsync completes at once
 * without doing anything.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Dalraren.Servantt.Common.WebServiceClient
{
    public abstract class WebServiceClientAsync
    {
        public virtual Task CallWebServiceAsync(HttpClient client)
        {
            return Task.FromResult<object>(null);
        }
        public async Task Invoke()
        {
            using (var client = WebServiceClient.CreateHttpClient())
            {
                await this.CallWebServiceAsync(client);
            }
        }
    }
}
