/*
 * Holds layout constants for a startup guide and the step that ends it. That step marks the guide
 * as seen, then sends a returning user who has not opened the first stored guide for more than
 * seven days to a continue screen; anyone else has their start count raised and goes to the map.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using MapView.Data.Repository.InternalDataModels;
using Repository = MapView.Data.Repository;

namespace WelriRia.Screens {
    [Activity(Label = "StartupGuideActivity", ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/Theme.Splash")]
    public class StartupGuideActivity : Activity {

        public static readonly Color BoxColor = Color.Transparent;
        public static readonly Color SmallTextColor = MapView.Utils.AppConstants.GrayText;
        public const float ControllerMargin = 15;
        public const float NAV_BAR_HEIGHT = 44;
        public const float TITLE_TOP = 63;

        protected void DoContinue()
        {
            StateData.SetStartupGuideUsed();

            var guide = Repository.Models.Guide.GetFirst();
            // A new Guide with an empty location list is used when none is stored, so the checks
            // below have an object to read.
            if(guide == null)
            {
                guide = new Repository.Models.Guide();
                guide.Locations = new System.Collections.Generic.List<Repository.Models.JaLocation>();
            }
            System.DateTime now = System.DateTime.UtcNow;
            System.TimeSpan diff = now.Subtract(guide.LastOpened);

            // For example, a guide used before and last opened 10 days ago goes to
            // ContinueActivity without raising the start count; exactly 7 days does not exceed 7
            // and goes to the map.
            if (guide.UsageCounter > 0 && diff.TotalDays > 7)
            {
                Navigations.NavigateTo(this, typeof(ContinueActivity));
                return;
            }

            StateData.IncrementGuideStartCount();

            Navigations.NavigateTo(this, typeof(MapActivity));
        }
    }
}
