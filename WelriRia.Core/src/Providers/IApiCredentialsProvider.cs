/*
 * Declares the source of the credentials attached to each API request.
 */
using WelriRia.Core.Models;

namespace WelriRia.Core.Providers
{
    public interface IApiCredentialsProvider
    {
        ApiCredentials GetApiCredentials();
    }
}
