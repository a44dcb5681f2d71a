/*
 * Adds a PATCH extension method to HttpClient that builds the request by hand and returns the
 * SendAsync task without awaiting it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    public static class HttpClientExtension
    {
        public static Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUri, HttpContent content)
        {

            var method = new HttpMethod("PATCH");
            // The URI is the base address text with requestUri appended, so the slash must come
            // from one side; with no base address, requestUri alone must be absolute or the Uri
            // constructor throws.
            var request = new HttpRequestMessage(method, new Uri(client.BaseAddress?.ToString() + requestUri))
            {
                Content = content
            };

            return client.SendAsync(request);
        }
    }
}
