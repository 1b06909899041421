/*
 * Owns one HttpClient with a 15-second timeout and hands that same instance to every caller.
 * Disposing the provider disposes the client and sets the shared DidGetDisposed flag that the
 * registration service writes into its error logs; disposedValue makes later Dispose calls do
 * nothing.
 */
using System;
using System.Net.Http;

namespace WelriRia.Core.Providers
{
    public class HttpClientProvider : IHttpClientProvider, IDisposable
    {
        private readonly HttpClient client;
        private bool disposedValue;

        public HttpClientProvider()
        {
            client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        public HttpClient GetClient()
        {
            return client;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    client?.Dispose();

                    IHttpClientProvider.DidGetDisposed = true;
                }


                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
