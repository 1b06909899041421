/*
 * Holds the request codes to pass with Android runtime permission requests and checks what has
 * been granted. Devices below Android M count as already granted, and a permission callback passes
 * only if every result in it is granted.
 */
using System;

namespace RuntimePermissions
{
	public abstract class PermissionUtil
	{
        public const int REQUEST_LOCATION_PERMISSION = 2;
        public const int REQUEST_WRITE_EXTERNAL_STORAGE_PERMISSION = 3;
        public const int REQUEST_CAMERA_PERMISSION = 4;


        /// <summary>
        /// An empty grantResults array returns true, because the loop never finds a result that is
        /// not granted.
        /// </summary>
        public static bool VerifyPermissions(int[] grantResults)
        {
            foreach (int result in grantResults)
            {
                if (result != (int)Android.Content.PM.Permission.Granted)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool HasSelfPermission(Android.App.Activity activity, String permission)
        {
            // Below Android M the || short-circuits, so CheckSelfPermission is not called and the
            // method returns true.
            return !IsMarshmallowOrBigger() || activity.CheckSelfPermission(permission) ==
                Android.Content.PM.Permission.Granted;
        }

        public static bool IsMarshmallowOrBigger()
        {
            return Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M;
        }
    }
}
