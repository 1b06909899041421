/*
 * Adds a license to the signed-in user, or renews their season pass, through
 * UserRegistrationService. On HTTP 201 Created it stores the returned license id on
 * AppWideCode.CurrentUser and persists it with StateData. Both methods return 0 on success, or an
 * error code from ParseUtils. With no current user they return 0 and make no request.
 */
using WelriRia.Core.Models;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;
using System.Threading.Tasks;


namespace WelriRia.Utils
{
    public class ServerUtils
    {
        public static async Task<int> CreateUserLicenseAsync(string licenseKey, string licenseEndDate)
        {
            int toReturn = 0;

            if (AppWideCode.CurrentUser != null)
            {
                try
                {
                    UserLicenseInfo newUserLicenseInfo = new UserLicenseInfo() { LicenseKey = licenseKey, LicenseEndDate = licenseEndDate};
                    var response = await WelriRia.JaApp.AppInstance.UserRegistrationService.AddLicenseToUserAsync(AppWideCode.CurrentUser.objectId, newUserLicenseInfo, WelriRia.JaApp.AppInstance.ApiCredentialsProvider.GetApiCredentials());
                    // Only 201 counts as success; any other status gives
                    // ERROR_USER_NOT_UPDATED_WITH_NEW_LICENSE.
                    if (response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        toReturn = 0;
                        AppWideCode.CurrentUser.userLicenseId = response.UserLicenseId;
                        StateData.SaveUserLicenseId(AppWideCode.CurrentUser.userLicenseId);
                    }
                    else
                        toReturn = ParseUtils.ERROR_USER_NOT_UPDATED_WITH_NEW_LICENSE;
                }
                catch
                {
                    // Any exception from the request, including network failures, maps to this
                    // code.
                    toReturn = ParseUtils.ERROR_LICENSE_NOT_CREATED;
                }
            }

            return toReturn;

        }

        public static async Task<int> RenewSeasonPass()
        {
            int toReturn = 0;

            if (AppWideCode.CurrentUser != null)
            {
                try
                {
                    var response = await WelriRia.JaApp.AppInstance.UserRegistrationService.RenewSeasonPassAsync(AppWideCode.CurrentUser.objectId, WelriRia.JaApp.AppInstance.ApiCredentialsProvider.GetApiCredentials());
                    if (response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        AppWideCode.CurrentUser.userLicenseId = response.UserLicenseId;
                        // Unlike CreateUserLicenseAsync, this also re-registers the updated user
                        // as current before saving the id.
                        AppWideCode.SetUserAsCurrent(AppWideCode.CurrentUser);
                        StateData.SaveUserLicenseId(AppWideCode.CurrentUser.userLicenseId);
                    }
                    else
                        toReturn = ParseUtils.ERROR_USER_NOT_UPDATED_WITH_NEW_LICENSE;
                }
                catch
                {
                    // Here exceptions give the same code as a non-201 reply, so callers cannot
                    // tell them apart.
                    toReturn = ParseUtils.ERROR_USER_NOT_UPDATED_WITH_NEW_LICENSE;
                }
            }
            return toReturn;
        }
    }
}
