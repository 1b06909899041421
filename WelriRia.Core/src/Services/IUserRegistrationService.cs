/*
 * Declares the account calls (create user, add license, renew season pass, sign in), each taking
 * API credentials and an optional cancellation token. The debug renewal returns a string beside
 * the parsed result: the raw body, or the exception message on failure.
 */
using WelriRia.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace WelriRia.Core.Services
{
    public interface IUserRegistrationService
    {
        Task<UserInfo> CreateUserAsync(UserCreationInfo userData, ApiCredentials credentials, CancellationToken ct = default);

        Task<UserLicenseResponse> AddLicenseToUserAsync(string userObjectId, UserLicenseInfo licenseInfo, ApiCredentials credentials, CancellationToken ct = default);

        Task<UserLicenseResponse> RenewSeasonPassAsync(string userObjectId, ApiCredentials credentials, CancellationToken ct = default);

        Task<(string, UserLicenseResponse)> RenewSeasonPassDebugAsync(string userObjectId, ApiCredentials credentials, CancellationToken ct = default);

        Task<UserInfo> SignInAsync(UserCredentials userCredentials, ApiCredentials apiCredentials, CancellationToken ct = default);
    }
}
