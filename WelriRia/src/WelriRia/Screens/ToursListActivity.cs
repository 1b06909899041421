using System;
using System.Collections.Generic;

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
    [Activity(Label = "ToursListActivity", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ToursListActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.tours_list_main);

            var textView1 = FindViewById<TextView>(Resource.Id.txtView1);
            textView1.Text = "Tap a tour below to see its activities and to show or hide them on the map.";

            var textView2 = FindViewById<TextView>(Resource.Id.txtView2);
            textView2.Text = "Tours";
        }

        protected override void OnStart()
        {
            base.OnStart();

            FillInTable();
        }

        void FillInTable()
        {
            var tours = new List<JaTour>(WelriRiaLocationService.TheGuide.Tours);
            tours.Sort(new Locations1To10TourComparer());

            var table = FindViewById<TableLayout>(Resource.Id.tableTours);

            table.RemoveAllViews();

            foreach (var tour in tours)
            {
                var tableRow = (TableRow)LayoutInflater.Inflate(Resource.Layout.tourlocations_list_row, null);
                table.AddView(tableRow);

                var tourView1 = tableRow.FindViewById<TextView>(Resource.Id.txtLocationView1);
                var tourView2 = tableRow.FindViewById<TextView>(Resource.Id.txtLocationView2);

                tourView1.Text = tour.Title;

                tourView2.Text = tour.Description;

                // Use the tour marker if it exists.
                var tourMarker = AndroidSpecificUtils.GetDrawableFromResourceId(Resources, Resource.Drawable.default_icon);

                if (!string.IsNullOrEmpty(tour.Marker))
                {
                    tourMarker = AndroidSpecificUtils.GetMarkerFromName(Resources, tour.Marker, true);
                }

                var iconImageView = tableRow.FindViewById<ImageView>(Resource.Id.ImageView01);
                iconImageView.SetImageDrawable(tourMarker);

                var overlayImageView = tableRow.FindViewById<ImageView>(Resource.Id.overlay01);
                overlayImageView.Visibility = Android.Views.ViewStates.Gone;

                tableRow.Click += Row_Click;
                tableRow.Tag = new JavaObjectHolder<JaTour>(tour);
            }
        }

        private void Row_Click(object sender, EventArgs e)
        {
            var tableRow = sender as TableRow;
            if (tableRow != null)
            {
                var javaObject = (JavaObjectHolder<JaTour>)tableRow.Tag;
                var parameters = new[] { "TOUR_ID", javaObject.Value.Id.ToString() };
                Navigations.NavigateTo(this, typeof(TourLocationsActivity), "params", parameters);
            }
        }
    }
}
