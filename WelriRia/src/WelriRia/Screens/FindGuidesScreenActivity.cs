/*
 * Lists the available guides, fetched over the network, in a grid. OnCreate checks connectivity
 * and starts an asynchronous fetch. The fetch shows a progress dialog and can be cancelled through
 * _cts when the screen is destroyed. On the UI thread it then either binds the results to the grid
 * or offers Try Again and Cancel. Network-error events from GuideFromParse are handled between
 * OnStart and OnStop and lead to at most one message box. The static CheckAndOpen lets other
 * screens open this one only when a network is present.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using MapView.Data;
using MapView.Data.Repository;
using MapView.Data.Repository.Models;
using MapView.Utils;

namespace WelriRia.Screens
{
    [Activity(Label = "FindActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class FindGuidesScreenActivity : Activity
    {
        /// <summary>
        /// Set once guides are bound, so a retried CheckForNetAndGetGuides does not fetch again.
        /// </summary>
        bool _gotTheGuides;
        ProgressDialog _progress;
        /// <summary>
        /// Limits network-error events to one message box for the life of this instance; nothing
        /// shown here resets it.
        /// </summary>
        bool _messageBoxShown;
        /// <summary>
        /// Created for each fetch and cancelled in OnDestroy, so a pending fetch stops when the
        /// screen goes away.
        /// </summary>
        CancellationTokenSource _cts;

        ImageButton btnSettings;

        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        List<GuideFromParse> _guidesFromParse = new List<GuideFromParse>();

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.findguides);

            CheckForNetAndGetGuides();

            var grid = FindViewById<GridView>(Resource.Id.gridviewId);

            var fillWidth = JaApp.GridColumnWidth;

            grid.SetColumnWidth(fillWidth);
            // Column width and count come from app-wide values on JaApp.
            grid.SetNumColumns(JaApp.GridColumnCount);

            btnSettings = FindViewById<ImageButton>(Resource.Id.btnSettings);
        }

        protected override void OnStart()
        {
            GuideFromParse.ParseGuideEvent += new GuideFromParse.ParseEvent(GuideFromParse_ParseGuideEvent);
            base.OnStart();
        }

        protected override void OnStop()            
        {
            // Removing a new delegate instance works because delegates compare equal by target and
            // method, so this detaches the handler added in OnStart.
            GuideFromParse.ParseGuideEvent -= new GuideFromParse.ParseEvent(GuideFromParse_ParseGuideEvent);
            base.OnStop();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Attached in OnResume and detached in OnPause, so the pair stays balanced across
            // pause and resume cycles.
            btnSettings.Click += BtnSettings_Click;
        }

        protected override void OnPause()
        {
            base.OnPause();

            btnSettings.Click -= BtnSettings_Click;
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            Navigations.NavigateTo(this, typeof(ManageKeysActivity), null);
        }

        protected override void OnDestroy()
        {
            if(_cts != null)
            {
                _cts.Cancel();
            }

            if (_progress != null)
            {
                _progress.Dismiss();
            }

            base.OnDestroy();
        }

        private void GuideFromParse_ParseGuideEvent(object sender, ParseEventArgs e)
        {
            switch (e.ParseEventType)
            {
                case ParseEventType.NetworkAccessError:
                case ParseEventType.NetworkAccessException:
                    {
                        // Stops listening after the first network error. OnStart subscribes again
                        // when the screen restarts.
                        GuideFromParse.ParseGuideEvent -= new GuideFromParse.ParseEvent(GuideFromParse_ParseGuideEvent);
                        if (!_messageBoxShown)
                        {
                            MessageService.ShowMessage(this, "Network Problem", "Please check your Internet connection and try the last operation again.", 
                                showComplete: new Action(delegate
                                    { }));
                            _messageBoxShown = true;
                        }
                    }
                    break;
            }
        }

        async void CheckForNetAndGetGuides()
        {
            var networkState = NetworkMonitoring.GetNetworkStatus();
            if (networkState == NetworkState.Disconnected)
            {
                // With no connection the screen closes once the message is dismissed.
                MessageService.ShowMessage(this, "Network Problem", "Please check your Internet connection and try the last operation again.", 
                    showComplete: new Action(delegate
                    { Finish(); }));
            }
            else  if (_gotTheGuides == false)
            {
                AndroidSpecificUtils.ShowProgress(this, out _progress, "Loading guides...");

                _cts = new CancellationTokenSource();

                try
                {
                    // If the fetch is cancelled, the exception is swallowed. _guidesFromParse
                    // keeps its previous value and the UI step below still runs.
                    _guidesFromParse = await GuideFromParse.GetGuidesFromParseAsync(_cts.Token);
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {

                }

                this.RunOnUiThread(() =>
                {
                    AndroidSpecificUtils.HideProgress(_progress);

                    // A null result is treated as a network failure. Try Again re-enters this
                    // method and Cancel closes the screen.
                    if (_guidesFromParse != null)
                    {
                        _gotTheGuides = true;

                        // The adapter receives one extra entry, built from null, after the fetched
                        // guides.
                        _guidesFromParse.Add(new GuideFromParse(null));

                        var grid = FindViewById<GridView>(Resource.Id.gridviewId);
                        grid.Adapter = new FindGuideAdapter(this, _guidesFromParse);
                    }
                    else
                    {
                        MessageService.ShowMessage(this, "Network Error", "Please check your Internet connection.", MessageBoxButton.TryAgainCancel,
                            showTryAgain: new Action(() => { this.CheckForNetAndGetGuides(); }),
                            showCancel: new Action(() => { this.Finish(); }));
                    }
                });
            }
        }

        public static void CheckAndOpen(Activity sender)
        {
            var networkState = NetworkMonitoring.GetNetworkStatus();
            if (networkState == NetworkState.Disconnected)
            {
                MessageService.ShowMessage(sender, "Network Problem", "Please check your Internet connection and try the last operation again.");
            }
            else
            {
                // Opens the screen only after confirming a connection, asking Navigations to set
                // the clear-top flag.
                Navigations.NavigateTo(sender, typeof(FindGuidesScreenActivity), null, null, setClearTopFlag: true);
            }
        }
    }
}
