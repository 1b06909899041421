/*
 * RestSharp request preset for JSON bodies, with a timeout in milliseconds that defaults to 20000.
 */
using RestSharp;

namespace MapView.ParseRest
{
    public class JaRestRequest : RestRequest
    {
        public JaRestRequest(int timeout = 20000) : base()
        {
            Timeout = timeout;
            RequestFormat = DataFormat.Json;
        }
    }
}
