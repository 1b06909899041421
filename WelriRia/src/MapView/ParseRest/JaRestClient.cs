/*
 * Builds RestSharp clients for the backend REST endpoints. Every instance comes from the private
 * constructor, which attaches the application, master and REST key headers from
 * AppWideCode.JaParseBackEndServer. Each static factory then sets BaseUrl to that server URL plus
 * a path for a class, an object, a user, login, logout or sign-up. The logout, user-update and
 * current-user factories also add the session token header. Headers and URL are read when a client
 * is created, so a later change to JaParseBackEndServer affects only clients made afterwards.
 * BuildDebugUri is separate and renders a built request as one readable URI.
 */
using System;
using System.Linq;
using MapView.Utils;
using RestSharp;
using Uri = System.Uri;

namespace MapView.ParseRest
{
    /// <summary>
    /// Default headers are set once per instance, so every request sent through a client carries
    /// the same three keys.
    /// </summary>
    class JaRestClient : RestClient
    {
        private JaRestClient()
        {
            // only used internally
            this.AddDefaultHeader("X-Parse-Application-Id", AppWideCode.JaParseBackEndServer.ApplicationId);
            this.AddDefaultHeader("X-Parse-Master-Key", AppWideCode.JaParseBackEndServer.MasterKey);
            this.AddDefaultHeader("X-Parse-REST-API-Key", AppWideCode.JaParseBackEndServer.RestKey);
        }

        public static JaRestClient CreateClientForClass(string className)
        {
            // No separator is inserted before "classes/", so ServerUrl must end with a slash.
            // String.Format replaces any {0} in the joined text with nothing, and a lone brace in
            // that text would throw a FormatException.
            return new JaRestClient { BaseUrl = new Uri(String.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "classes/" + className, String.Empty)) };
        }

        public static JaRestClient CreateClientForObjectId(string className, string objectId)
        {
            // A null id becomes empty, and an empty or whitespace-only id gets no slash. For class
            // Guide and id "abc", the path ends in classes/Guide/abc.
            if (objectId == null) objectId = "";
            if (!string.IsNullOrEmpty(objectId) && !string.IsNullOrWhiteSpace(objectId)) objectId = "/" + objectId;
            return new JaRestClient { BaseUrl = new Uri(String.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "classes/" + className + objectId, String.Empty)) };
        }

        /// <summary>
        /// addSlash decides whether the URL ends in "login/" or "login".
        /// </summary>
        public static JaRestClient CreateClientForLogin(bool addSlash)
        {
            return CreateClientFor(addSlash, "login");
        }

        /// <summary>
        /// Adds the session token header on top of the key headers; the path is ServerUrl plus
        /// "logout", with no slash option.
        /// </summary>
        public static JaRestClient CreateClientForLogout(string sessionToken)
        {
            var result = new JaRestClient();
            result.AddDefaultHeader("X-Parse-Session-Token", sessionToken);
            result.BaseUrl = new Uri(string.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "logout", String.Empty));
            return result;
        }

        public static JaRestClient CreateClientForSignUp(bool addSlash)
        {
            return CreateClientFor(addSlash, "users");
        }

        /// <summary>
        /// Example: addSlash true with forWhat "users" gives ServerUrl + "users/". Login and
        /// sign-up both go through here.
        /// </summary>
        public static JaRestClient CreateClientFor(bool addSlash, string forWhat)
        {
            var result = new JaRestClient();
            var slashToAdd = addSlash ? "/" : "";
            result.BaseUrl = new Uri(string.Format(AppWideCode.JaParseBackEndServer.ServerUrl + forWhat + slashToAdd, String.Empty));
            return result;
        }

        /// <summary>
        /// Targets users/{objectId} and carries the session token header;
        /// CreateClientForUserRetrieval builds the same URL without that header.
        /// </summary>
        public static JaRestClient CreateClientForUserUpdate(string sessionToken, string objectId)
        {
            var result = new JaRestClient();
            result.AddDefaultHeader("X-Parse-Session-Token", sessionToken);
            result.BaseUrl = new Uri(string.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "users/" + objectId, String.Empty));
            return result;
        }

        public static JaRestClient CreateClientForUserRetrieval(string objectId)
        {
            var result = new JaRestClient();
            result.BaseUrl = new Uri(string.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "users/" + objectId, String.Empty));
            return result;
        }

        public static JaRestClient CreateClientForRetrieveUser(string userObjectId)
        {
            var result = new JaRestClient();
            result.BaseUrl = new Uri(String.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "users/" + userObjectId, String.Empty));
            return result;
        }

        /// <summary>
        /// addSlash chooses whether a slash separates className from objectId, so false with an
        /// empty objectId points at the class itself.
        /// </summary>
        public static JaRestClient CreateClientForObjectUpdate(string sessionToken, string className, string objectId, bool addSlash)
        {
            var result = new JaRestClient();
            var slashToAdd = addSlash ? "/" : "";
            result.BaseUrl = new Uri(String.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "classes/" + className + slashToAdd + objectId, String.Empty));
            return result;
        }

        /// <summary>
        /// The users/me path identifies the user by the session token header rather than by an id.
        /// </summary>
        public static JaRestClient CreateClientForCurrentParseUser(string sessionToken)
        {
            var result = new JaRestClient();
            result.AddDefaultHeader("X-Parse-Session-Token", sessionToken);
            result.BaseUrl = new Uri(String.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "users/me", String.Empty));
            return result;
        }

        public static JaRestClient CreateClientForParseMessage(string messageClassName)
        {
            var result = new JaRestClient();
            result.BaseUrl = new Uri(String.Format(AppWideCode.JaParseBackEndServer.ServerUrl + "classes/" + messageClassName, String.Empty));
            return result;
        }

        /// <summary>
        /// For POST, PATCH and PUT, RestSharp sends GetOrPost parameters in the body, so they are
        /// appended here as an escaped query string to show the whole request as one URI. Other
        /// methods already carry those parameters in the URL and are returned unchanged.
        /// </summary>
        public static Uri BuildDebugUri(IRestClient client, IRestRequest request)
        {
            var url = client.BuildUri(request);

            //Don't want to mess with GET params
            if (request.Method != Method.POST && request.Method != Method.PATCH &&
                request.Method != Method.PUT) return url;

            var queryParams =
                request.Parameters.Where(p => p.Type == ParameterType.GetOrPost).Select(
                    p => string.Format("{0}={1}", Uri.EscapeDataString(p.Name), Uri.EscapeDataString(p.Value.ToString())));

            if (!queryParams.Any()) return url;

            // Trailing slashes are trimmed first. A POST to .../classes/Guide/ with name "a b"
            // yields .../classes/Guide?name=a%20b.
            var url2 = url.OriginalString.TrimEnd('/');
            var queryString = String.Join("&", queryParams);
            url = new Uri(url2 + "?" + queryString);

            return url;
        }
    }
}
