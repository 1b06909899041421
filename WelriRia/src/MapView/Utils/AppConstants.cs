/*
 * Holds a button caption and a gray text color as app-wide constants.
 */
using Android.Graphics;

namespace MapView.Utils
{
    public static class AppConstants
    {
        public const string BTN_TXT_AUX_ENJOY_THIS_GUIDE = "Enjoy every story of this guide";

        public static readonly Color GrayText = Color.Gray;
    }
}
