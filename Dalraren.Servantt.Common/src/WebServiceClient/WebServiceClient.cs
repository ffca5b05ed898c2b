using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Dalraren.Servantt.Common.WebServiceClient
{
    /// <summary>
    /// This class serves as an abstract base class to provide access to ASP.NET WebAPI 
    /// It is intended to be used by other code from library as part a of a base class or delegate class.
    /// </summary>
    public abstract class WebServiceClient
    {
        public abstract void CallWebService(HttpClient client);

        /// <summary>
        /// Needs the WebServiceUrl app setting; when it is absent, the Uri constructor throws on
        /// null.
        /// </summary>
        public static HttpClient CreateHttpClient()
        {
            var client = new HttpClient();

            client.BaseAddress = new Uri(ConfigurationManager.AppSettings["WebServiceUrl"]);

            client.DefaultRequestHeaders.Accept.Clear();

            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Ten-minute timeout to allow long server operations.
            client.Timeout = new TimeSpan(0, 10, 0);

            return client;
        }

        /// <summary>
        /// A new client is created and disposed for every call; the subclass must not keep it.
        /// </summary>
        public void Invoke()
        {
            using (HttpClient httpClient = CreateHttpClient())
            {
  
                this.CallWebService(httpClient);

            }
        }
    }
}
