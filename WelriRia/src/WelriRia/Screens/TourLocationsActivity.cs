using System;
using System.Collections.Generic;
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
    [Activity(Label = "TourLocationsActivity", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class TourLocationsActivity : Activity
    {
        private const int MIN_ROW_COUNT = 6;
        private int _tourId;
        public JaTour DisplayedTour { get; private set; }
        Android.Widget.TextView _selectButton;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.tourlocations_list_main);

            var textView1 = FindViewById<TextView>(Resource.Id.txtView1);
            textView1.Text = "Tap the Show/Hide button above to toggle the display of the activities below on the map.";

            var textView2 = FindViewById<TextView>(Resource.Id.txtView2);
            textView2.Text = "Activities";

            // get incoming parameters
            var parameters = Intent.GetStringArrayExtra("params");
            var tour = AndroidSpecificUtils.GetValueForValue("TOUR_ID", parameters);
            int.TryParse(tour, out _tourId);

            DisplayedTour = WelriRiaLocationService.TheGuide.GetTourById(_tourId);

            var textView3 = FindViewById<TextView>(Resource.Id.txtView3);
            textView3.Text = DisplayedTour.Title;


            _selectButton = FindViewById<Android.Widget.TextView>(Resource.Id.tv_select);
            _selectButton.Click += _selectButton_Click;

            if (WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Any(s => DisplayedTour.Id == s))
            {
                _selectButton.Text = "Hide";
                _selectButton.Tag = 1;
            }
            else
            {
                _selectButton.Text = "Show";
                _selectButton.Tag = 0;
            }
        }

        private void _selectButton_Click(object sender, EventArgs e)
        {
            var button = sender as Android.Widget.TextView;
            var select = (int)button.Tag == 0;
            SelectTour(select);
        }

        private void SelectTour(bool select)
        {
            if (select)
            {
                WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Add(DisplayedTour.Id);
                _selectButton.Text = "Hide";
                _selectButton.Tag = 1;
            }
            else
            {
                WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Remove(DisplayedTour.Id);
                _selectButton.Text = "Show";
                _selectButton.Tag = 0;
            }
            WelriRiaLocationService.TheGuide.GuideData.Save();
        }

        protected override void OnStart()
        {
            base.OnStart();

            FillInTable();
        }

        void FillInTable()
        {
            List<TourTableItem> tableItemsList = new List<TourTableItem>();
            var selectedTour = WelriRiaLocationService.TheGuide.GetTourById(_tourId);

            if (selectedTour != null)
            {
                selectedTour.TourLocations.Sort(new Locations1To10TourLocationComparer());
            }

            RunOnUiThread(() =>
            {
                tableItemsList.Clear();

                foreach (var tourLocation in selectedTour.TourLocations)
                {
                    tableItemsList.Add(new TourTableItem(WelriRiaLocationService.TheGuide, selectedTour, tourLocation));
                }

                var table = FindViewById<TableLayout>(Resource.Id.tableLocations);

                table.RemoveAllViews();

                if (tableItemsList.Count == 0)
                {
                    var tourLocation = new JaTourLocation();
                    tourLocation.Title = "Add an Activity";
                    tourLocation.Description = "To add an activity to this list simply tap the back button, browse through the list of tours and activities, then select an activity, and add it to the list.";
                    tableItemsList.Add(new TourTableItem(null, null, tourLocation));
                }
                AddRowsToTable(tableItemsList);


            });

        }


        void AddRowsToTable(List<TourTableItem> tableItemsList)
        {
            var tableRowCount = MIN_ROW_COUNT;

            if (tableItemsList.Count >= MIN_ROW_COUNT)
            {
                tableRowCount = tableItemsList.Count;
            }

            var table = FindViewById<TableLayout>(Resource.Id.tableLocations);

            if (tableRowCount > 0)
            {
                for (int i = 0; i < tableRowCount; i++)
                {
                    var tableRow = (TableRow)LayoutInflater.Inflate(Resource.Layout.tourlocations_list_row, null);
                    table.AddView(tableRow);

                    var iconImageView = tableRow.FindViewById<ImageView>(Resource.Id.ImageView01);


                    if (i < tableItemsList.Count)
                    {
                        iconImageView.Visibility = ViewStates.Visible;

                        var locationView1 = tableRow.FindViewById<TextView>(Resource.Id.txtLocationView1);
                        var locationView2 = tableRow.FindViewById<TextView>(Resource.Id.txtLocationView2);

                        locationView1.Text = tableItemsList[i].TourLocation.Title;

                        locationView2.Text = tableItemsList[i].TourLocation.Description;

                        if (locationView1.Text != "Add an Activity")
                        {
                            tableRow.Click += Row_Click;
                            tableRow.Tag = new JavaObjectHolder<TourTableItem>(tableItemsList[i]);
                        }
                        // Use the per-location marker if it exists.
                        var item = tableItemsList[i];
                        var tourMarker = AndroidSpecificUtils.GetDrawableFromResourceId(Resources, Resource.Drawable.default_icon);

                        if (!string.IsNullOrEmpty(item.TourLocation?.Marker))
                        {
                            tourMarker = AndroidSpecificUtils.GetMarkerFromName(Resources, item.TourLocation.Marker, true);
                        }
                        else if (!string.IsNullOrEmpty(item.Tour?.Marker))
                        {
                            tourMarker =
                                AndroidSpecificUtils.GetMarkerFromName(Resources, item.Tour.Marker, true);
                        }
                        // If the current default tour is Activities AND the location displayed is one of the guide's Activities,
                        // force it to map marker "my"
                        else if (WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Any(s => s == JaTour.UserTourId) &&            
                            WelriRiaLocationService.TheGuide.MyTour.TourLocations.Any(
                                s => s.Id == item.TourLocation?.Id))
                        {
                            tourMarker = AndroidSpecificUtils.GetMarkerFromName(Resources, "my", true);
                        }
                    
                        iconImageView.SetImageDrawable(tourMarker);
                    }
                    else
                    {
                        iconImageView.Visibility = ViewStates.Invisible;
                    }

                    var overlayImageView = tableRow.FindViewById<ImageView>(Resource.Id.overlay01);
                    overlayImageView.Visibility = Android.Views.ViewStates.Gone;
                }
            }
        }

        private void Row_Click(object sender, EventArgs e)
        {
            var tableRow = sender as TableRow;
            if (tableRow != null)
            {
                var javaObject = (JavaObjectHolder<TourTableItem>)tableRow.Tag;
                var item = javaObject.Value;
                var parameters = new[] { "TOUR_ID", item.Tour.Id.ToString(), "TOUR_LOCATION_ID", item.TourLocation.Id.ToString() };
                Navigations.NavigateTo(this, typeof(TourLocationDetailsActivity), "params", parameters);
            }
        }
    }
}
