using System;
using System.Linq;

#if __ANDROID__
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using MapView.Data.Repository.Models;
#endif

namespace WelriRia.Screens
{
    [Activity(Label = "BonusStoriesActivity", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BonusStoriesActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.bonusstories_list_main);

            var textView1 = FindViewById<TextView>(Resource.Id.txtView1);
            textView1.Text = "Tap a bonus story below to hear it.";

            var textView2 = FindViewById<TextView>(Resource.Id.txtView2);
            textView2.Text = "Bonus Stories";

            // get incoming parameters
            var parameters = Intent.GetStringArrayExtra("params");
            var lat = AndroidSpecificUtils.GetValueForValue("LATITUDE", parameters);
            var lon = AndroidSpecificUtils.GetValueForValue("LONGITUDE", parameters);

            // Same bonus locations as on the map, nearest first when the current location is known
            var bonusLocations = WelriRiaLocationService.TheGuide.BonusLocations
                .Where(location => location.Hidden == null || location.Hidden.CompareTo("X") != 0)
                .ToList();

            double latitude;
            double longitude;
            if (bonusLocations.Count > 0 && double.TryParse(lat, out latitude) && double.TryParse(lon, out longitude))
            {
                JaLocation.CalcDistances(bonusLocations, 0, bonusLocations.Count - 1, new MapView.Data.Location(latitude, longitude));
                bonusLocations.Sort(new LocationsDistanceComparer());
            }

            var table = FindViewById<TableLayout>(Resource.Id.tableBonusStories);

            foreach (var bonusLocation in bonusLocations)
            {
                var tableRow = (TableRow)LayoutInflater.Inflate(Resource.Layout.tourlocations_list_row, null);
                table.AddView(tableRow);

                var locationView1 = tableRow.FindViewById<TextView>(Resource.Id.txtLocationView1);
                var locationView2 = tableRow.FindViewById<TextView>(Resource.Id.txtLocationView2);

                locationView1.Text = bonusLocation.Title;

                locationView2.Text = bonusLocation.Description;

                var iconImageView = tableRow.FindViewById<ImageView>(Resource.Id.ImageView01);
                iconImageView.SetImageDrawable(AndroidSpecificUtils.GetDrawableFromResourceId(Resources, Resource.Drawable.pinkround01));

                var overlayImageView = tableRow.FindViewById<ImageView>(Resource.Id.overlay01);
                overlayImageView.Visibility = Android.Views.ViewStates.Gone;

                tableRow.Click += Row_Click;
                tableRow.Tag = new JavaObjectHolder<JaBonusLocation>(bonusLocation);
            }
        }

        private void Row_Click(object sender, EventArgs e)
        {
            var tableRow = sender as TableRow;
            if (tableRow != null)
            {
                var javaObject = (JavaObjectHolder<JaBonusLocation>)tableRow.Tag;
                JaMedia.PlayBonusStory(javaObject.Value, PlayMethod.BonusScreen);
                Finish();
            }
        }
    }
}
