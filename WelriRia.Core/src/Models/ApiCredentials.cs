/*
 * Carries the API key, API version and app version sent as request headers.
 */
namespace WelriRia.Core.Models
{
    public class ApiCredentials : BaseModel
    {
        public string ApiKey { get; set; }

        public string ApiVersion { get; set; }

        public string AppVersion { get; set; }
    }
}
