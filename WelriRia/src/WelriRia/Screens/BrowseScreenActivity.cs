/*
 * Shows the user's guides in a grid whose rows come from BrowseScreenAdapter, and keeps the grid
 * in step with downloads. Guides are reloaded on every resume. Download progress from the static
 * WelriRiaDownloadService.DownloadChanged event is passed straight to the adapter. The settings
 * button's handler is attached on resume and removed on pause. The download subscription is
 * removed on back and again on destroy. ShowGrid switches between the grid and the no-free-guides
 * panel.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using WelriRia.Screens;
using MapView.Utils;
using System.Collections.Generic;

namespace WelriRia.Screens
{
    [Activity(Label = "BrowseScreenActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class BrowseScreenActivity : Activity
    {
        GridView _gridView;
        ImageButton btnSettings;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);           

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.BrowseScreen);

            _gridView = FindViewById<GridView>(Resource.Id.gridview1);
            _gridView.SetColumnWidth(JaApp.GridColumnWidth);
            _gridView.SetNumColumns(JaApp.GridColumnCount);
            _gridView.Adapter = new BrowseScreenAdapter(this);

            // DownloadChanged is static, so this handler keeps the activity reachable until it is
            // removed in OnBackPressed or OnDestroy.
            WelriRiaDownloadService.DownloadChanged += WelriRiaDownloadService_DownloadChanged;

            var FindGuideButton = FindViewById<Button>(Resource.Id.btnFindGuide);
            FindGuideButton.Click += (s, e) =>
            {
                FindGuidesScreenActivity.CheckAndOpen(this);
            };

            AppWideCode.ReadExtendedTrial();

            // No click handler is attached here; OnResume adds it and OnPause removes it, so at
            // most one subscription exists at a time.
            btnSettings = FindViewById<ImageButton>(Resource.Id.btnSettings);
        }

        void BtnSettings_Click(object sender, System.EventArgs e)
        {
            Navigations.NavigateTo(this, typeof(ManageKeysActivity));
        }

        protected override void OnPause()
        {
            base.OnPause();
            btnSettings.Click -= BtnSettings_Click;
        }

        protected override void OnResume()
        {
            base.OnResume();
            ((BrowseScreenAdapter)_gridView.Adapter).LoadGuides();
            btnSettings.Click += BtnSettings_Click;
        }

        public override void OnBackPressed()
        {
            // Removing the handler here and again in OnDestroy does no harm, because removing a
            // handler that is not attached does nothing.
            WelriRiaDownloadService.DownloadChanged -= WelriRiaDownloadService_DownloadChanged;
            Finish();
            base.OnBackPressed();
        }

        protected override void OnDestroy()
        {
            WelriRiaDownloadService.DownloadChanged -= WelriRiaDownloadService_DownloadChanged;
            base.OnDestroy();
        }

        /// <summary>
        /// Passes the sender and the list of download changes to the adapter unchanged.
        /// </summary>
        private void WelriRiaDownloadService_DownloadChanged(object sender, List<DownloadEventArgs> e)
        {
            ((BrowseScreenAdapter)_gridView.Adapter).WelriRiaDownloadService_DownloadChanged(sender, e);
        }

        public void ShowGrid(bool show)
        {
            var noFreeGuidesPanel = FindViewById<LinearLayout>(Resource.Id.pnlNoFreeGuides);
            var guidesPanel = FindViewById<GridView>(Resource.Id.gridview1);

            // The two panels always get opposite visibility: true shows the grid and hides
            // pnlNoFreeGuides, false does the reverse.
            guidesPanel.Visibility = show ? ViewStates.Visible : ViewStates.Gone;
            noFreeGuidesPanel.Visibility = show ? ViewStates.Gone : ViewStates.Visible;
        }
    }
}
