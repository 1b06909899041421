/*
 * Sends the account requests to the API and turns each reply into a typed response model. Each
 * public call takes the shared HttpClient, joins the base URL and a relative path, and POSTs with
 * the three API headers and a JSON Accept header. It then hands the response to
 * CreateResponseModelAsync or its debug twin, which reads the body, records the status and decides
 * how much of the parsed model to keep. Exceptions, including timeouts and cancellation, are
 * caught, logged and turned into a model with StatusCode 0 and the exception message; only the
 * debug renewal skips logging.
 */
using WelriRia.Core.Models;
using WelriRia.Core.Providers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelriRia.Core.Services
{
    public class UserRegistrationService : IUserRegistrationService
    {
        private readonly IHttpClientProvider _clientProvider;
        private readonly IEndpointProvider _endpointProvider;
        private readonly IJsonSerializationService _jsonService;
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// Used both as the Accept media type and as the content type of JSON request bodies.
        /// </summary>
        private const string mimeType = "application/json";

        public UserRegistrationService(
            IHttpClientProvider clientProvider,
            IEndpointProvider endpointProvider,
            IJsonSerializationService jsonService,
            ILoggingService loggingService)
        {
            _clientProvider = clientProvider;
            _endpointProvider = endpointProvider;
            _jsonService = jsonService;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Serializes userData as the POST body for the user creation path and parses the reply as
        /// UserInfo, tagging its response log entry "CREATE USER".
        /// </summary>
        public async Task<UserInfo> CreateUserAsync(UserCreationInfo userData, ApiCredentials credentials, CancellationToken ct = default)
        {
            try
            {
                var client = _clientProvider.GetClient();

                // The base URL ends with a slash and the paths do not start with one, so simple
                // concatenation gives a valid address.
                string endpoint = _endpointProvider.GetBaseUrl() + _endpointProvider.GetUserCreationEndpoint();

                string postData = _jsonService.SerializeObject(userData);

                // The using declarations keep the request, content and response alive until the
                // method returns, after CreateResponseModelAsync has read the body; disposing the
                // response earlier would make that read fail.
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);
                AddApiHeaders(requestMessage.Headers, credentials);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mimeType));

                using var strContent = new StringContent(postData, Encoding.UTF8, mimeType);
                requestMessage.Content = strContent;

                // A client timeout or cancellation through ct throws here, and the catch below
                // turns it into a StatusCode 0 result instead of letting it reach the caller.
                using var responseMessage = await client.SendAsync(requestMessage, ct).ConfigureAwait(false);
                var statusCode = responseMessage.StatusCode;

                return await CreateResponseModelAsync<UserInfo>(statusCode, responseMessage, "CREATE USER");
            }
            catch (Exception ex)
            {
                // The value includes the shared disposal flag, so a failure caused by a disposed
                // client can be told apart in the logs.
                _loggingService.TrackError(ex, new Dictionary<string, string>
                {
                    { $"{GetType().Name}.{nameof(CreateUserAsync)}", $"Error creating user. Was client disposed: {IHttpClientProvider.DidGetDisposed}" }
                });

                // StatusCode 0 is no HTTP status, so callers can tell a call that produced no
                // usable reply from one the server answered.
                return new UserInfo
                {
                    StatusCode = 0,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Posts the license key and end date to the add-license path for userObjectId and parses a
        /// UserLicenseResponse. One GUID, created before the try so that catch and finally can use
        /// it, ties together the start event, the response event, any error entry and the end event
        /// of this call.
        /// </summary>
        public async Task<UserLicenseResponse> AddLicenseToUserAsync(string userObjectId, UserLicenseInfo licenseInfo, ApiCredentials credentials, CancellationToken ct = default)
        {
            var guid = Guid.NewGuid();

            try
            {
                _loggingService.TrackEvent("AddUserLicenseStart", new Dictionary<string, string>
                {
                    { "GUID", $"{guid}" }
                });

                var client = _clientProvider.GetClient();

                string endpoint = _endpointProvider.GetBaseUrl() + _endpointProvider.GetAddUserLicenseEndpoint(userObjectId);
                string postData = _jsonService.SerializeObject(licenseInfo);

                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);
                AddApiHeaders(requestMessage.Headers, credentials);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mimeType));

                using var strContent = new StringContent(postData, Encoding.UTF8, mimeType);
                requestMessage.Content = strContent;

                using var responseMessage = await client.SendAsync(requestMessage, ct).ConfigureAwait(false);
                var statusCode = responseMessage.StatusCode;

                return await CreateResponseModelAsync<UserLicenseResponse>(statusCode, responseMessage, guid.ToString());
            }
            catch (Exception ex)
            {
                _loggingService.TrackError(ex, new Dictionary<string, string>
                {
                    { $"{GetType().Name}.{nameof(AddLicenseToUserAsync)}", $"Error adding license to user. Was client disposed: {IHttpClientProvider.DidGetDisposed}. GUID: {guid}" }
                });

                return new UserLicenseResponse
                {
                    StatusCode = 0,
                    Message = ex.Message
                };
            }
            finally
            {
                // Runs on success and on failure, after the return value is built, so the end
                // event follows with the same GUID either way.
                _loggingService.TrackEvent("AddLicenseToUserEnd", new Dictionary<string, string>
                {
                    { "GUID", $"{guid}" }
                });
            }
        }

        /// <summary>
        /// Posts to the season-pass path for userObjectId and parses a UserLicenseResponse, logging
        /// start and end under one GUID like AddLicenseToUserAsync.
        /// </summary>
        public async Task<UserLicenseResponse> RenewSeasonPassAsync(string userObjectId, ApiCredentials credentials, CancellationToken ct = default)
        {
            var guid = Guid.NewGuid();

            try
            {
                _loggingService.TrackEvent("RenewSeasonPassStart", new Dictionary<string, string>
                {
                    { "GUID", $"{guid}" }
                });

                var client = _clientProvider.GetClient();

                string endpoint = _endpointProvider.GetBaseUrl() + _endpointProvider.GetRenewLicenseEndpoint(userObjectId);

                // No Content is assigned, so the POST carries an empty body and no content
                // headers; only Accept declares JSON.
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);
                AddApiHeaders(requestMessage.Headers, credentials);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mimeType));

                using var responseMessage = await client.SendAsync(requestMessage, ct).ConfigureAwait(false);
                var statusCode = responseMessage.StatusCode;

                return await CreateResponseModelAsync<UserLicenseResponse>(statusCode, responseMessage, guid.ToString());
            }
            catch (Exception ex)
            {
                _loggingService.TrackError(ex, new Dictionary<string, string>
                {
                    { $"{GetType().Name}.{nameof(RenewSeasonPassAsync)}", $"Error with season pass API. Was client disposed: {IHttpClientProvider.DidGetDisposed}. GUID: {guid}" }
                });

                // Joins the exception message and its stack trace with "--", so the caller
                // receives both in one string.
                return new UserLicenseResponse
                {
                    StatusCode = 0,
                    Message = $"{ex.Message}--{ex.StackTrace}"
                };
            }
            finally
            {
                _loggingService.TrackEvent("RenewSeasonPassEnd", new Dictionary<string, string>
                {
                    { "GUID", $"{guid}" }
                });
            }
        }

        /// <summary>
        /// Sends the same request as RenewSeasonPassAsync without any logging and returns the raw
        /// response body as the first tuple item, so the caller can see exactly what the server
        /// sent.
        /// </summary>
        public async Task<(string, UserLicenseResponse)> RenewSeasonPassDebugAsync(string userObjectId, ApiCredentials credentials, CancellationToken ct = default)
        {
            try
            {
                var client = _clientProvider.GetClient();

                string endpoint = _endpointProvider.GetBaseUrl() + _endpointProvider.GetRenewLicenseEndpoint(userObjectId);

                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);
                AddApiHeaders(requestMessage.Headers, credentials);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mimeType));

                using var responseMessage = await client.SendAsync(requestMessage, ct).ConfigureAwait(false);
                var statusCode = responseMessage.StatusCode;

                return await CreateResponseModelDebugAsync<UserLicenseResponse>(statusCode, responseMessage);
            }
            catch (Exception ex)
            {
                // On an exception the first item holds the exception message in place of the body.
                return (ex.Message, new UserLicenseResponse
                {
                    StatusCode = 0,
                    Message = $"{ex.Message}--{ex.StackTrace}"
                });
            }
        }

        /// <summary>
        /// Posts the serialized username and password to the sign-in path and parses the reply as
        /// UserInfo, tagging its response log entry "SIGN-IN".
        /// </summary>
        public async Task<UserInfo> SignInAsync(UserCredentials userCredentials, ApiCredentials apiCredentials, CancellationToken ct = default)
        {
            try
            {
                var client = _clientProvider.GetClient();

                string endpoint = _endpointProvider.GetBaseUrl() + _endpointProvider.GetSignInEndpoint();

                string postData = _jsonService.SerializeObject(userCredentials);

                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);
                AddApiHeaders(requestMessage.Headers, apiCredentials);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mimeType));

                using var strContent = new StringContent(postData, Encoding.UTF8, mimeType);
                requestMessage.Content = strContent;

                using var responseMessage = await client.SendAsync(requestMessage, ct).ConfigureAwait(false);
                var statusCode = responseMessage.StatusCode;

                return await CreateResponseModelAsync<UserInfo>(statusCode, responseMessage, "SIGN-IN");
            }
            catch (Exception ex)
            {
                _loggingService.TrackError(ex, new Dictionary<string, string>
                {
                    { $"{GetType().Name}.{nameof(SignInAsync)}", $"Error signing user in." }
                });

                return new UserInfo
                {
                    StatusCode = 0,
                    Message = ex.Message
                };
            }
        }

        #region Private methods

        /// <summary>
        /// Adds the key and both versions as custom headers; a null credentials object throws here,
        /// inside the caller's try block, and ends as a StatusCode 0 result.
        /// </summary>
        private void AddApiHeaders(HttpRequestHeaders headers, ApiCredentials credentials)
        {
            headers.Add("X-API-Key", credentials.ApiKey);
            headers.Add("X-Api-Version", credentials.ApiVersion);
            headers.Add("X-App-Version", credentials.AppVersion);
        }

        /// <summary>
        /// Reads the body, logs the status and body length under the given tag, deserializes, sets
        /// the status, then filters by status. The guid parameter is only a log tag and may be a
        /// label such as "SIGN-IN".
        /// </summary>
        private async Task<TResponseModel> CreateResponseModelAsync<TResponseModel>(HttpStatusCode statusCode, HttpResponseMessage responseMessage, string guid)
            where TResponseModel : ResponseModel, new()
        {
            string responseContent = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

            // Only the length of the body is logged, never its content; a null body counts as
            // length 0.
            _loggingService.TrackEvent("New API Response", new Dictionary<string, string>
            {
                { "Response", $"GUID: {guid}. HTTP: {statusCode}. Response length: {responseContent?.Length ?? 0}." }
            });

            TResponseModel response;
            try
            {
                // A null result, such as for a body of JSON null, is replaced by a new instance so
                // the status can still be set. If parsing throws on a 200 or 201 reply, the when
                // filter below does not match, and the exception reaches the public method's
                // catch, giving StatusCode 0.
                response = _jsonService.DeserializeObject<TResponseModel>(responseContent) ?? new TResponseModel();
            }
            catch (Exception) when (statusCode != HttpStatusCode.OK && statusCode != HttpStatusCode.Created)
            {
                // an error body that is not JSON (an error page): the status still tells the caller what happened
                response = new TResponseModel();
            }
            // StatusCode is outside the JSON mapping, so it is set here from the HTTP reply after
            // any fallback instance is created.
            response.StatusCode = statusCode;

            // The four listed statuses keep the whole parsed model, including Errors and typed
            // fields; any other status gets a fresh model with only Message and StatusCode. For a
            // 401 whose body is {"message":"denied"}, the result has Message "denied", StatusCode
            // 401 and an empty Errors dictionary.
            switch (statusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.UnprocessableEntity:
                    return response;
                default:
                    // An absent server message becomes an empty string, so these trimmed results
                    // never carry a null Message.
                    return new TResponseModel
                    {
                        Message = response.Message ?? "",
                        StatusCode = statusCode
                    };
            }
        }

        /// <summary>
        /// Mirrors CreateResponseModelAsync without the log event, with the same null fallback and
        /// status filtering, and returns the raw body beside the model.
        /// </summary>
        private async Task<(string, TResponseModel)> CreateResponseModelDebugAsync<TResponseModel>(HttpStatusCode statusCode, HttpResponseMessage responseMessage)
            where TResponseModel : ResponseModel, new()
        {
            string responseContent = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

            TResponseModel response;
            try
            {
                response = _jsonService.DeserializeObject<TResponseModel>(responseContent) ?? new TResponseModel();
            }
            catch (Exception) when (statusCode != HttpStatusCode.OK && statusCode != HttpStatusCode.Created)
            {
                response = new TResponseModel();
            }
            response.StatusCode = statusCode;

            switch (statusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.UnprocessableEntity:
                    // The raw body is returned unchanged for every status, even when the model is
                    // trimmed to Message and StatusCode.
                    return (responseContent, response);
                default:
                    return (responseContent, new TResponseModel
                    {
                        Message = response.Message ?? "",
                        StatusCode = statusCode
                    });
            }
        }

        #endregion
    }
}
