/*
 * Declares the HttpClient source and a static flag recording provider disposal.
 */
using System.Net.Http;

namespace WelriRia.Core.Providers
{
    public interface IHttpClientProvider
    {
        HttpClient GetClient();

        public static bool DidGetDisposed { get; set; }
    }
}
