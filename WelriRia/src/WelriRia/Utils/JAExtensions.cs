/*
 * Maps the UserInfo model field by field onto the JaUserJson shape used by the REST layer,
 * renaming each PascalCase property to its camelCase counterpart. Calling it on a null UserInfo
 * throws when the first property is read.
 */
using Android.Content;
using Android.Widget;
using WelriRia.Core.Models;
using MapView.ParseRest;

namespace WelriRia.Utils
{
    public static class JAExtensions
    {
        public static JaUserJson ToUserJson(this UserInfo owner)
        {
            return new JaUserJson()
            {
                emailVerified = owner.EmailVerified,
                jaEmail = owner.JaEmail,
                userLicenseId = owner.UserLicenseId,
                note = owner.Note,
                username = owner.Username,
                password = owner.Password,
                email = owner.Email,
                needsEmail = owner.NeedsEmail,
                objectId = owner.ObjectId,
                sessionToken = owner.SessionToken,
                appVersion = owner.AppVersion,
                activatedDeviceIds = owner.ActivatedDeviceIds,
                activatedDevicesCount = owner.ActivatedDevicesCount,
                activatedDevicesCountOverride = owner.ActivatedDevicesCountOverride
            };
        }
    }
}
