/*
 * Shows a guide's locations, tours and bonus spots on a Mapbox map, and links the screen to the
 * shared location service, the audio player and the download service. OnCreate loads the guide
 * into WelriRiaLocationService.TheGuide when no guide is there yet, wires the toolbar buttons and
 * asks for location permission. OnStart computes the online and offline map bounds and then builds
 * the map, in that order, because the bounds step changes the map view's tile source and CreateMap
 * sets it again. OnResume connects to the location service, and its callback recenters the map,
 * prompts about switching between online and offline tiles, and offers bonus stories. Timer and
 * download callbacks post their view work through RunOnUiThread. Leaving by the back button tears
 * down the service link in the confirm action; any other destruction does the teardown in
 * OnDestroy and then ends the process.
 */
namespace WelriRia.Screens
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    using Android;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.Graphics;
    using Android.Locations;
    using Android.OS;
    using Android.Support.V4.Content;
    using Android.Views;
    using Android.Widget;

    using WelriRia.BroadcastReceivers;
    using WelriRia.Screens.MapScreen;

    using MapView;
    using MapView.Data;
    using MapView.Data.Repository.InternalDataModels;
    using MapView.Data.Repository.Models;
    using MapView.Utils;

    using Mapbox.MapboxSdk.Api;
    using Mapbox.MapboxSdk.Geometry;
    using Mapbox.MapboxSdk.Overlay;
    using Mapbox.MapboxSdk.TileProvider.Tilesource;
    using Mapbox.MapboxSdk.Views;

    using Microsoft.AppCenter.Crashes;

    using Newtonsoft.Json;
    using RuntimePermissions;

    using AndroidA = Android.App.Application;
    using Debug = System.Diagnostics.Debug;
    using Exception = System.Exception;
    using Location = Android.Locations.Location;
    using Math = System.Math;
    using Resource = WelriRia.Resource;
    #endregion

    [Activity(
        Label = "@string/app_name",
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class MapActivity : Activity, ILocationListener
    {
        #region Members

        /// <summary>
        /// Created by the first CreateMap call and kept for the life of the activity. OnStop, the
        /// back handler and OnDestroy read its zoom and center, so CreateMap has to have run in
        /// OnStart before those are reached.
        /// </summary>
        internal JaMapView _mapView;

        /// <summary>
        /// Set while an offline-coverage prompt or the first-use offline welcome is showing, or
        /// after the out-of-coverage prompt has been shown for the current trip outside the bounds.
        /// It keeps the location callback from stacking the same prompt on every fix. It is cleared
        /// when a fix lands back inside the offline bounds and whenever the map mode is toggled.
        /// </summary>
        private bool _outSideTileMbShown = false;

        /// <summary>
        /// Progress dialog shown while the ad guide is fetched for the buy flow.
        /// GetGuideFromParseAsync hides it, and the exit action in OnBackPressed dismisses it.
        /// </summary>
        private ProgressDialog _progress;

        /// <summary>
        /// Created anew for each ad guide fetch, so it always refers to the latest attempt.
        /// Cancelling it from the back handler ends that attempt as a user cancellation when the
        /// fetch surfaces TaskCanceledException, and no retry prompt follows.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Shows the remaining trial stories or the extended-trial label. OnStart makes it visible
        /// only when the guide is neither paid for nor free.
        /// </summary>
        public TextView _counterLabel;

        // [INFO: To fix Parse Issue]
        private readonly System.Timers.Timer _keyExpiredTimer = new System.Timers.Timer();

        /// <summary>
        /// One hour: 60 × 60 × 1000 = 3,600,000 ms between license rechecks.
        /// </summary>
        private const int KEY_EXPIRED_INTERVAL = 60 * 60 * 1000;

        /// <summary>
        /// Static, so it is shared by every instance and survives activity recreation. The polling
        /// loop started in OnCreate writes it on the UI thread. The location callback reads it to
        /// decide whether to offer offline maps.
        /// </summary>
        private static bool _mapboxServerStatus = false;

        /// <summary>
        /// Static, and set once the "cannot reach the map server" prompt has been shown, so that
        /// prompt appears at most once per process.
        /// </summary>
        private static bool _userWarnedNoMapBox = false;

        /// <summary>
        /// Markers for the locations of the selected tours. CreateMap rebuilds this list on every
        /// call because the tour selection can change. The three lists below are built only while
        /// they are empty.
        /// </summary>
        List<Mapbox.MapboxSdk.Overlay.Marker> _tourLocationMarkers = new List<Mapbox.MapboxSdk.Overlay.Marker>();

        /// <summary>
        /// Markers for the guide's own Locations. The icon is chosen from the angle range of each
        /// location's first direction unless a marker name overrides it.
        /// </summary>
        List<Mapbox.MapboxSdk.Overlay.Marker> _ordinaryLocationMarkers = new List<Mapbox.MapboxSdk.Overlay.Marker>();

        /// <summary>
        /// Markers for neighbouring guides' locations, colored by the location's GuideId modulo 6.
        /// </summary>
        List<Mapbox.MapboxSdk.Overlay.Marker> _otherLocationMarkers = new List<Mapbox.MapboxSdk.Overlay.Marker>();

        /// <summary>
        /// Markers for bonus locations that are not hidden.
        /// </summary>
        List<Mapbox.MapboxSdk.Overlay.Marker> _bonusLocationMarkers = new List<Mapbox.MapboxSdk.Overlay.Marker>();

        /// <summary>
        /// One-shot 60-second timer. When it elapses it closes the bonus story offer.
        /// RestartBonusTimer starts it, or starts its countdown again.
        /// </summary>
        private System.Timers.Timer _bonusTimer;

        /// <summary>
        /// Latest fix delivered by the location service. The bonus menu passes its coordinates to
        /// the bonus stories screen; they stay null until a first fix arrives.
        /// </summary>
        private Location _lastLocation;

        private int[] _simulLocations;

        private const string TOUR_LOCATION_MARKER = "2b23eeafe18d423f92e0d0f78622bf21";

        // [INFO: Hack to mmanage activity OnStart and OnPause]
        private bool _commingFromAndotherActivity = false;

        /// <summary>
        /// Set on the first fix that comes with a closest location. Because of it, the "tour will
        /// begin" hint appears once per activity instance.
        /// </summary>
        private bool _firstGps;

        /// <summary>
        /// Visible extent of the map while the online tile source is set, taken by GetBoundingBox.
        /// </summary>
        private BoundingBoxCoords _onlineMapBounds;

        /// <summary>
        /// Extent of the downloaded offline tile file, or the whole globe when no such file exists.
        /// The location callback tests each fix against it to decide on map-switch prompts.
        /// </summary>
        private BoundingBoxCoords _offlineMapBounds;

        #region Properties

        private bool LogToConsole => false;

        /// <summary>
        /// Passed to intro playback. OnCreate sets it to true.
        /// </summary>
        private bool CheckForRelated { get; set; }

        /// <summary>
        /// Looked up in OnStart only when the guide's offline map state allows switching.
        /// DownloadChanged looks it up on its own if it is still null.
        /// </summary>
        private ImageButton OnOffLineMap { get; set; }

        /// <summary>
        /// Its Tag holds 0 or 1. A value of 1 is follow mode, in which every fix recenters the map.
        /// The click handler flips the value.
        /// </summary>
        private ImageButton ButtonGps { get; set; }

        /// <summary>
        /// Visible only in edit mode. Its Tag holds the simulation state that SimulateGps toggles.
        /// </summary>
        private Button ButtonSimulateGps { get; set; }

        /// <summary>
        /// Created once in OnStart. OnResume hands its ActivityPlayRequestUI to the location
        /// service, which relies on the lifecycle running OnStart before OnResume.
        /// </summary>
        public AudioScreen TheAudioUI { get; private set; }

        private ProgressBar OfflineMapProgress { get; set; }

        /// <summary>
        /// Holds at most one bonus offer. Each new offer dismisses the one before it, and the bonus
        /// timer dismisses the current one.
        /// </summary>
        private AlertDialog BonusStoriesDialog { get; set; }

        /// <summary>
        /// Its Tag holds 0 when no preview is playing and 1 while a preview session runs.
        /// </summary>
        private ImageButton PreviewStories { get; set; }

        #endregion

        #region Static Properties

        /// <summary>
        /// Static reference to the most recently created instance, set in OnCreate.
        /// </summary>
        public static MapActivity MapActivityInstance { get; private set; }

        /// <summary>
        /// True until the first CreateMap call finishes. The default zoom and center are applied
        /// only on that call, so later rebuilds keep the user's view.
        /// </summary>
        private bool _firstTimeActivityAppear = true;

        #endregion

        #endregion

        /// <summary>
        /// Back does not leave at once. The screen closes only after the user confirms in the exit
        /// dialog. Cancelling leaves the screen and the service link untouched.
        /// </summary>
        public override void OnBackPressed()
        {

            MessageService.ShowMessage(
                this,
                "Exit Guide",
                "Are you sure you want to exit your WelriRia guide? WelriRia will no longer play stories when you exit the guide.",
                MessageBoxButton.ExitGuideCancel,
                () =>
                {
                    // Stores the guide id in the shared parameter slot while TheGuide is still
                    // set, before the teardown below runs.
                    WelriRia.Utils.Parameters.Parameter1 = WelriRiaLocationService.TheGuide.Id;

                    // Cancels any ad guide fetch still running, so that it ends without the retry
                    // prompt after the screen is gone.
                    _cts?.Cancel();

                    _progress?.Dismiss();

                    // Hands the service the map center and the follow state (0 or 1) while the map
                    // view still exists. OnDestroy repeats this teardown only when back was not
                    // pressed.
                    WelriRiaLocationService.ActivityDisconnect(
                        -1,
                        _mapView.Center,
                        (int)ButtonGps.Tag);

                    //Stop Location Service updates like Distance traveled etc.
                    WelriRiaLocationService.StopLocationServiceUpdates();

                    WelriRiaLocationService.Unbind(this);

                    Navigations.NavigateTo(this, typeof(GuideScreenActivity), null, null, true);

                    StopAudio();

                    // Unsubscribes so that download progress no longer touches this screen's
                    // views.
                    WelriRiaDownloadService.DownloadChanged -= this.DownloadChanged;

                    // Stops the tile-server polling loop started in OnCreate.
                    this.mapBoxCheckTokenSource?.Cancel();

                    // Tells OnDestroy that the teardown is already done and that it must not end
                    // the process.
                    this.hasBackBeenPressed = true;

                    // Resets the static preview cursor, so the next preview session, in this guide
                    // or another, starts at the first story.
                    AudioScreen.CurrentPreviewIndex = 0;

                    AudioScreen.CurrentPreviewStory = 0;

                    AudioScreen.FirstTimePreview = 0;

                    // Runs only inside the confirm action, so the base class closes the activity
                    // only after the user agrees.
                    base.OnBackPressed();
                });
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Created before the polling starts. The back handler and OnDestroy cancel it to end
            // the loop.
            this.mapBoxCheckTokenSource = new CancellationTokenSource();

            // Polls whether the tile server is reachable, using the two given time spans. A run
            // happens only while the app is not in the background. Each callback posts to the UI
            // thread to set the static status flag that the location callback reads.
            JaApp.AppInstance.AsyncTimer.ExecPeriodically(
                   ct =>
                   {
                       JaApp.AppInstance.DataService.CheckUrlAsync(
                           "http://a.tiles.mapbox.com",
                           () =>
                           {
                               this.RunOnUiThread(
                                   () => { _mapboxServerStatus = true; });
                           },
                           (error) =>
                           {
                               this.RunOnUiThread(
                                   () => { _mapboxServerStatus = false; });
                           });
                   },
                   TimeSpan.FromSeconds(1),
                   TimeSpan.FromSeconds(0.5),
                   () => !JaApp.AppLifeCycleIndicator.IsBackGround(),
                   this.mapBoxCheckTokenSource.Token);

            if (AppWideCode.InternalMode)
            {
                WelriRia.Utils.Android.LogCat.LogPoint("MapActivity.OnCreate");
            }

            // Publishes this instance statically for code that needs the live map screen.
            MapActivity.MapActivityInstance = this;

            // Android requires window features to be requested before SetContentView, so this has
            // to stay ahead of the next line.
            this.RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.MapScreen);

            batteryConnectionReceiver = new BatteryConnectionReceiver();

            var rl = this.FindViewById<RelativeLayout>(Resource.Id.rl);
            // Every layout change resizes the tour and planner buttons. OnDestroy removes this
            // handler.
            rl.LayoutChange += this.Rl_LayoutChange;

            this.CheckForRelated = true;

            _counterLabel = FindViewById<TextView>(Resource.Id.counterLabel);

            try
            {
                // Save version in log
                var versionOnly = MiscUtils.GetVersionOnly();

                Logging.LogText(
                    "<<<<<<<<<<<<<<<<<<<<<< MapScreen Debug session start " + versionOnly + " >>>>>>>>>>>>>>>>>>>>",
                    LogToConsole,
                    true);

                // When the service holds no guide, this rebuilds it from the stored current guide
                // id, together with its neighbours and the combined location list.
                if (WelriRiaLocationService.TheGuide == null)
                {
                    // Get guide from database
                    // NB: Ideally this guide should be a pre-loaded guide because we will have retrieved it when we clicked the "ViewGuideActivity" link
                    var guideId = StateData.GetCurrentGuideId();

                    // Records that the guide was missing at creation, with a UTC time stamp and
                    // the id that was about to be loaded.
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("MapActivity.OnCreate", new Dictionary<string, string>()
                                                                                         {
                                                                                             { "TheGuide_check", $"NULL_{DateTime.UtcNow:dd/MM/yy HH:mm:ss}" },
                                                                                             { "guideId", $"_{guideId}_" }
                                                                                         });

                    StateData.SetGuide(guideId);

                    // A guide that cannot be found becomes an empty guide with an empty location
                    // list, so the steps below still run on a non-null guide.
                    var localGuide = Guide.GetGuide(guideId) ?? new Guide { Locations = new List<JaLocation>() };

                    WelriRiaLocationService.TheGuide = localGuide;

                    // Since the database query returns only the Location List from Guide, the neighbours are returned by a second query
                    WelriRiaLocationService.TheGuide.OtherLocations =
                        AllGuides.GetNeighbourLocations(WelriRiaLocationService.TheGuide.Id);

                    // Save collection to a single place for easy use in other features
                    WelriRiaLocationService.AllLocations.AddRange(WelriRiaLocationService.TheGuide.Locations);
                    // AllLocations gets the guide's own locations first and then the neighbours.
                    // Since AddRange appends, this runs only inside the branch that loads a
                    // missing guide.
                    WelriRiaLocationService.AllLocations.AddRange(WelriRiaLocationService.TheGuide.OtherLocations);

                    // Set guide to currently in use
                    WelriRiaLocationService.TheGuide.SetUsingNow();

                    // Read in trial counter and check trial length and other limits.
                    WelriRiaLocationService.TheGuide.ReadTrialInfo();

                    // A CurrentTourId of 0 means no tour has been chosen, so the guide's
                    // DefaultTour is used.
                    if (WelriRiaLocationService.TheGuide.GuideData.CurrentTourId == 0)
                    {
                        WelriRiaLocationService.TheGuide.GuideData.CurrentTourId = WelriRiaLocationService.TheGuide.DefaultTour;
                    }
                }

                // Incremented on every OnCreate, including when the guide was already loaded. A
                // value of 1 therefore marks the first opening, which the first-fix preview hint
                // checks.
                WelriRiaLocationService.TheGuide.UsageCounter++;
                WelriRiaLocationService.TheGuide.LastOpened = DateTime.UtcNow;

                // OnDestroy removes this handler.
                WelriRiaLocationService.TheGuide.CounterChanged += GuideCounterChanged;
            }
            catch (Exception e)
            {
                string theGuide = "The guide is NOT null";
                if (WelriRiaLocationService.TheGuide == null)
                {
                    theGuide = "The guide is null";
                }

                // Records whether the guide was null when the failure happened. The rethrow then
                // lets activity creation fail as before.
                AnalyticsUtils.LogToInsight(e, new Dictionary<string, string> { { "guide", theGuide } });

                throw;
            }

            // When a notice is due, the permission request waits until the user dismisses the
            // notice. hasDisplayedNotice limits the notice to once per activity instance.
            if (this.ShouldDisplayNotice())
            {
                MessageService.ShowMessage(
                    this,
                    "Notice",
                    WelriRiaLocationService.TheGuide.Notice,
                    MessageBoxButton.OK,
                    () =>
                    {
                        this.hasDisplayedNotice = true;
                        this.CheckLocationPermission();
                    });
            }
            else
            {
                this.CheckLocationPermission();
            }

            // The bonus timer is created disabled. RestartBonusTimer enables it when an offer is
            // shown.
            this._bonusTimer = new System.Timers.Timer();
            this._bonusTimer.Enabled = false;
            this._bonusTimer.Interval = 60 * 1000;
            // With AutoReset false it fires once per start, 60,000 ms after the latest offer.
            this._bonusTimer.AutoReset = false;
            this._bonusTimer.Elapsed += this.BonusTimerElapsed;

            #region Init GpsSimulationButton

            this.ButtonSimulateGps = FindViewById<Button>(Resource.Id.ButtonSimulateGps);

            // In edit mode the simulation button starts green, which means off. Removing the
            // handler before adding it keeps a single subscription.
            if (AppWideCode.EditMode)
            {
                ButtonSimulateGps.Visibility = ViewStates.Visible;
                ButtonSimulateGps.Click -= SimulateGps;
                ButtonSimulateGps.Click += SimulateGps;
                ButtonSimulateGps.Tag = new JavaObjectHolder<GpsSimulData>(new GpsSimulData(false, false));
                ButtonSimulateGps.SetBackgroundColor(Color.Green);
            }
            else
            {
                ButtonSimulateGps.Visibility = ViewStates.Gone;
            }

            this._simulLocations = JaSettings.ReadGpsSimulationLocations();

            #endregion

            #region Init Toolbox

            // A second static reference to this screen, and the preview starts from the first
            // entry.
            JaApp.MapScreenActivity = this;
            AudioScreen.CurrentPreviewIndex = 0;

            // Repeats the default-tour fallback for the case where the guide was already loaded
            // and the branch above was skipped.
            if (WelriRiaLocationService.TheGuide.GuideData.CurrentTourId == 0)
            {
                WelriRiaLocationService.TheGuide.GuideData.CurrentTourId = WelriRiaLocationService.TheGuide.DefaultTour;
            }

            // Help button
            var buttonI = this.FindViewById<ImageButton>(Resource.Id.ButtonHelp);
            buttonI.Click += this.HelpClick;

            this.ButtonGps = this.FindViewById<ImageButton>(Resource.Id.ButtonGps);
            this.ButtonGps.Visibility = ViewStates.Visible;
            this.ButtonGps.BringToFront();
            ButtonGps.Click -= ButtonGpsOnClick;
            ButtonGps.Click += ButtonGpsOnClick;
            // Follow mode starts off (0). OnResume flips it on through the click handler.
            ButtonGps.Tag = 0;

            // This button displays preview stories, and is on display when this is the case
            this.PreviewStories = this.FindViewById<ImageButton>(Resource.Id.ButtonPreviewStories);
            var previewBitmap = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.play_preview);
            double ratio = (double)previewBitmap.Width / previewBitmap.Height;
            // Gives the button the drawable's aspect ratio at the layout height. For a 200×100
            // bitmap the ratio is 2, so a height of 48 gives a width of 96.
            PreviewStories.LayoutParameters.Width = (int)(ratio * PreviewStories.LayoutParameters.Height);
            this.PreviewStories.Tag = 0;
            this.PreviewStories.SetImageResource(Resource.Drawable.play_preview);
            this.PreviewStories.Click += this.PreviewStories_Click;
            // The preview button appears only when the guide has preview directions.
            if (WelriRiaLocationService.TheGuide.PreviewDirections.Count > 0)
            {
                this.PreviewStories.Visibility = ViewStates.Visible;
            }
            else
            {
                this.PreviewStories.Visibility = ViewStates.Gone;
            }

            // This is the Rate this App button
            var rateThisApp = this.FindViewById<ImageButton>(Resource.Id.ILoveButton);
            rateThisApp.Click += this.ILoveButton_Click;
            // The rate button appears only for a paid or a free guide.
            if (
                GuideUtils.IsPaidFor(
                    WelriRiaLocationService.TheGuide.AppleProductID)
                || WelriRiaLocationService.TheGuide.IsFree)
            {
                rateThisApp.Visibility = ViewStates.Visible;
            }
            else
            {
                rateThisApp.Visibility = ViewStates.Gone;
            }

            // This button display when there are bonus stories and is used to displays a menu from which one can choose to play a bonus story
            var bonusMenu = this.FindViewById<ImageButton>(Resource.Id.BonusMenu);
            // The bonus menu appears only when the guide has at least one bonus location. The null
            // check covers guides loaded without bonus data.
            if (WelriRiaLocationService.TheGuide.BonusLocations != null
                && WelriRiaLocationService.TheGuide.BonusLocations.Count > 0)
            {
                bonusMenu.Visibility = ViewStates.Visible;

                bonusMenu.Click -= this.bonusMenu_Click;
                bonusMenu.Click += this.bonusMenu_Click;
            }
            else
            {
                bonusMenu.Visibility = ViewStates.Gone;
            }

            // This button display when there are multiple tours the user might wish to choose
            var tourButton = FindViewById<ImageButton>(Resource.Id.TourButton);
            // The tour chooser appears only when there is more than one tour to pick from.
            if (WelriRiaLocationService.TheGuide.Tours.Count > 1)
            {
                tourButton.Visibility = ViewStates.Visible;
                tourButton.Click += this.TourButton_Click;
            }
            else
            {
                tourButton.Visibility = ViewStates.Gone;
            }

            // This displays when there is a planner for this guide
            var plannerButton =
                FindViewById<ImageButton>(Resource.Id.PlannerButton);
            // The planner button appears for any planner link that is not blank.
            if (!string.IsNullOrEmpty(WelriRiaLocationService.TheGuide.Planner)
                && ! string.IsNullOrWhiteSpace(WelriRiaLocationService.TheGuide.Planner))
            {
                plannerButton.Visibility = ViewStates.Visible;
                plannerButton.Click += PlannerButton_Click;
            }
            else
            {
                plannerButton.Visibility = ViewStates.Gone;
            }

            this.buttonSettings = this.FindViewById<ImageButton>(Resource.Id.ButtonSettings);
            // When no tours are selected yet, the selection is seeded from the guide's
            // DefaultTours JSON array. For example, "[3,5]" selects tours 3 and 5.
            if (!WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Any()
                && !string.IsNullOrEmpty(WelriRiaLocationService.TheGuide.DefaultTours))
            {
                try
                {
                    var list = JsonConvert.DeserializeObject<List<int>>(WelriRiaLocationService.TheGuide.DefaultTours);
                    WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.AddRange(list);
                }
                catch (Exception exc)
                {
                    // Bad JSON is logged and reported but not thrown. The selection then stays
                    // empty, and no tour markers are drawn.
                    Debug.WriteLine(exc);

                    Crashes.TrackError(exc, new Dictionary<string, string> { { "MapActivity", "Error trying to deserialize Guide.DefaultTours." } });
                }
            }

            #endregion
        }

        /// <summary>
        /// OnStart subscribes this handler and OnStop removes it, so it is live only while the
        /// screen is started.
        /// </summary>
        private void ButtonSettings_Click(object sender, EventArgs e)
        {
            Navigations.NavigateTo(this, typeof(GuideSettingsScreen));
        }

        /// <summary>
        /// Fired when the user turns off a location provider. It only tells the user that location
        /// access is needed; nothing is stopped here.
        /// </summary>
        public void OnProviderDisabled(string provider)
        {
            MessageService.ShowMessage(
                this,
                "GPS Required",
                "WelriRia requires GPS access. Go to Settings: Privacy: Location Services and give WelriRia \"Always\" GPS access.");
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }

        public void OnLocationChanged(Location location)
        {
        }

        // This is the Rate this App button onClick handler
        private void ILoveButton_Click(object sender, EventArgs e)
        {
            // Opens the feedback flow with fromButton true, which leaves out the "remind me"
            // choice.
            this.ShowRateDialogProper(true);
        }

        /// <summary>
        /// Runs on every layout change. It sets each button's width from its drawable's aspect
        /// ratio and recycles the decoded bitmap right away, so repeated layouts do not keep
        /// bitmaps alive.
        /// </summary>
        private void Rl_LayoutChange(object sender, View.LayoutChangeEventArgs e)
        {
            var tourButton = this.FindViewById<ImageButton>(Resource.Id.TourButton);
            var tourBitmap = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.tourButton);
            float tourRatio = (float)tourBitmap.Width / tourBitmap.Height;
            var tourLayoutParams = tourButton.LayoutParameters;
            // For a 300×100 drawable the ratio is 3, so a 40-pixel-high button gets 120 pixels of
            // width.
            tourLayoutParams.Width = (int)(tourButton.LayoutParameters.Height * tourRatio);
            tourButton.LayoutParameters = tourLayoutParams;
            tourBitmap.Recycle();

            var plannerButton = this.FindViewById<ImageButton>(Resource.Id.PlannerButton);
            var plannerBitmap = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.PlannerCheckOut01);
            var plannerRatio = (float)plannerBitmap.Width / plannerBitmap.Height;
            var plannerLayoutParams = plannerButton.LayoutParameters;
            plannerLayoutParams.Width = (int)(plannerButton.LayoutParameters.Height * plannerRatio);
            plannerButton.LayoutParameters = plannerLayoutParams;
            plannerBitmap.Recycle();
        }

        private void PlannerButton_Click(object sender, EventArgs e)
        {
            if (! string.IsNullOrEmpty(WelriRiaLocationService.TheGuide.Planner)
                && ! string.IsNullOrWhiteSpace(WelriRiaLocationService.TheGuide.Planner))
            {
                // The planner link is opened with a view intent.
                var uri = Android.Net.Uri.Parse(WelriRiaLocationService.TheGuide.Planner);

                var intent = new Intent(Intent.ActionView, uri);

                // The intent is started only when some installed app can handle it, which avoids
                // the exception Android throws when no activity matches.
                if (intent.ResolveActivity(this.PackageManager) != null)
                {
                    this.StartActivity(intent);
                }
            }
        }

        /// <summary>
        /// Opens the bonus stories list and passes the last known coordinates. Both values are null
        /// when no fix has arrived yet.
        /// </summary>
        private void bonusMenu_Click(object sender, EventArgs e)
        {
            // Tells OnResume not to reconnect the location service when the user returns from the
            // bonus screen.
            _commingFromAndotherActivity = true; 

            string lat = null;
            string lon = null;

            if (_lastLocation != null)
            {
                lat = _lastLocation.Latitude.ToString();
                lon = _lastLocation.Longitude.ToString();
            }

            var parameters = new[] { "LATITUDE", lat, "LONGITUDE", lon };

            Navigations.NavigateTo(
                this,
                typeof(BonusStoriesActivity),
                "params",
                parameters);
        }

        protected override void OnStart()
        {
            base.OnStart();

            // The audio UI is built once and survives stop and start cycles.
            if (this.TheAudioUI == null)
            {
                this.TheAudioUI = new AudioScreen(this);
            }

            WelriRia.Screens.MapScreen.BuyImageButton buyButton = this.FindViewById<WelriRia.Screens.MapScreen.BuyImageButton>(
                Resource.Id.BuyButton);
            buyButton.SetParentView(this);

            buyButton.ClearColorFilter();
            // Trial data is reread on each start, so a purchase made elsewhere changes what is
            // shown here.
            WelriRiaLocationService.TheGuide.ReadTrialInfo();
            // An unpaid, non-free guide shows the buy button and the counter.
            if (GuideUtils.IsPaidFor(WelriRiaLocationService.TheGuide.AppleProductID) == false
                && WelriRiaLocationService.TheGuide.IsFree == false)
            {
                buyButton.Visibility = ViewStates.Visible;
                this._counterLabel.Visibility = ViewStates.Visible;

                buyButton.BringToFront();
            }
            else
            {
                // Invisible, unlike Gone, keeps the views' space in the layout.
                buyButton.Visibility = ViewStates.Invisible;
                this._counterLabel.Visibility = ViewStates.Invisible;

                // [INFO: To fix Parse Issue" Start the key timer
                this._keyExpiredTimer.AutoReset = true;
                this._keyExpiredTimer.Interval = KEY_EXPIRED_INTERVAL;
                this._keyExpiredTimer.Elapsed += this.KeyExpiredTimer_Elapsed;
                this._keyExpiredTimer.Start();
            }

            // The intro plays only while the service's stored zoom is negative. OnStop overwrites
            // that value with the map's zoom level.
            if (WelriRiaLocationService.Zoom < 0)
            {
                PlayIntro();
            }

            // The bounds have to be taken before CreateMap, because GetBoundingBox leaves its own
            // tile source on the map view and CreateMap then sets the right one.
            GetBoundingBox(0, this.GetString(Resource.String.accessToken), this, out this._onlineMapBounds, out this._offlineMapBounds);
            this.CreateMap(0);

            if (this._firstTimeActivityAppear)
            {
                this._mapView.SetCenter(WelriRiaLocationService.Zoom > 0 ? WelriRiaLocationService.Center : new LatLng(41.77131167976406, -102.3046875));
            }

            // The download bar stays hidden until DownloadChanged reports a running download.
            this.OfflineMapProgress = FindViewById<ProgressBar>(Resource.Id.offlineMapProgress);
            this.OfflineMapProgress.Visibility = ViewStates.Gone;
            this.OfflineMapProgress.PostInvalidate();

            // See if we have downloaded a tile map
            if (AppWideCode.InternalMode)
            {
                WelriRia.Utils.Android.LogCat.LogPoint("MapActivity.OnStart IsOfflineMap " + WelriRiaLocationService.TheGuide.GuideData.IsOfflineMap + " guideId " + WelriRiaLocationService.TheGuide.Id);
            }

            // The online/offline switch is shown only when the offline map state is NotDownloaded
            // or Downloaded.
            if (
                WelriRiaLocationService.TheGuide.GuideData.IsOfflineMap == IsOfflineMap.NotDownloaded
                || WelriRiaLocationService.TheGuide.GuideData.IsOfflineMap == IsOfflineMap.Downloaded)
            {
                var mapSwitchLayout = FindViewById<RelativeLayout>(Resource.Id.ButtonOnOffLineRl);
                mapSwitchLayout.Visibility = ViewStates.Visible;

                this.OnOffLineMap = this.FindViewById<ImageButton>(Resource.Id.ButtonOnOffLine);
                this.OnOffLineMap.Visibility = ViewStates.Visible;
                this.OnOffLineMap.BringToFront();
                this.OnOffLineMap.Click -= this.OnOfflineButtonMapClick;
                this.OnOffLineMap.Click += this.OnOfflineButtonMapClick;

                // Hooks onto a map download that is already running and brings the bar up to date
                // right away.
                this.CheckMapDownloading();
            }

            if (AppWideCode.InternalMode)
            {
                WelriRia.Utils.Android.LogCat.LogPoint("MapActivity.OnStart done");
            }

            // Paired with the removal in OnStop, so each start adds exactly one handler.
            this.buttonSettings.Click += ButtonSettings_Click;
        }

        protected override void OnStop()
        {
            // Saves the zoom so the next CreateMap restores it and so the intro check in OnStart
            // sees a stored value.
            WelriRiaLocationService.Zoom = this._mapView.ZoomLevel;

            InstantLog.Log("AudioLog.txt", $"MapActivity.OnStop(). Flushing", true);

            // CreateMap adds this handler back on the next start, using the same remove-then-add
            // pattern.
            this._mapView.TapMarker -= this.TapMarker;

            this.buttonSettings.Click -= ButtonSettings_Click;

            base.OnStop();
        }


        #region Button handlers

        private void TourButton_Click(object sender, EventArgs e)
        {
            // Tells OnResume to skip reconnecting when the user comes back from the tour list.
            this._commingFromAndotherActivity = true;
            Navigations.NavigateTo(this, typeof(ToursListActivity));
        }

        public void PreviewStories_Click(object sender, EventArgs e)
        {
            if (this.PreviewStories != null)
            {
                // We need to reset CurrentPreviewStory for Repeat every time the user starts a preview play session.
                AudioScreen.CurrentPreviewStory = 0;

                // Flips the Tag between 0 and 1. A result of 1 starts a preview session and 0
                // stops it.
                this.PreviewStories.Tag = 1 - (int)this.PreviewStories.Tag;

                if ((int)this.PreviewStories.Tag > 0)
                {
                    this.PreviewStories.SetImageResource(Resource.Drawable.stop_preview);
                    // PlayerFinished is subscribed so that each finished item moves the preview
                    // forward.
                    AudioUtils.PlayerFinishedPlaying += this.PlayerFinished;

                    // Centering also turns off GPS follow mode, so the map stays on the preview
                    // location.
                    CenterAndZoom(
                        AppWideCode.PreviewZoom,
                        WelriRiaLocationService.TheGuide.PreviewDirections[AudioScreen.CurrentPreviewIndex].Parent);

                    JaMedia.PlayPreviewStories(
                        WelriRiaLocationService.TheGuide.PreviewDirections,
                        AudioScreen.CurrentPreviewIndex,
                        AudioScreen.CurrentPreviewStory,
                        AudioScreen.FirstTimePreview,
                        PlayPreviewFrom.PreviewButton);
                }
                else
                {
                    // The stop path unsubscribes first, so the stopped audio does not advance the
                    // preview.
                    AudioUtils.PlayerFinishedPlaying -= this.PlayerFinished;
                    this.PreviewStories.SetImageResource(Resource.Drawable.play_preview);
                    StopAudio();
                }

                // Counts every press, whether it starts or stops a session. The value is passed to
                // the player, and the back handler resets it.
                AudioScreen.FirstTimePreview++;
            }
        }

        /// <summary>
        /// Turns off follow mode before moving the map; otherwise the next fix would pull the view
        /// back to the user. With a null location only the zoom changes.
        /// </summary>
        private void CenterAndZoom(float zoom, JaLocation centerLocation)
        {
            // NB: Navigation and GPS should be paused
            this.StopLocation(this, EventArgs.Empty);
            this._mapView.SetZoom(zoom);

            if (centerLocation != null)
            {
                this._mapView.SetCenter(new LatLng(centerLocation.Latitude, centerLocation.Longitude));
            }
        }

        /// <summary>
        /// When stopAudio is false, only the button and the finish handler are reset, so audio the
        /// location service has just started keeps playing.
        /// </summary>
        public void StopPreviewStories(bool stopAudio)
        {
            AudioUtils.PlayerFinishedPlaying -= this.PlayerFinished;
            this.PreviewStories.Tag = 0;

            if (this.PreviewStories != null)
            {
                this.PreviewStories.SetImageResource(Resource.Drawable.play_preview);

                if(stopAudio)
                    StopAudio();
            }
        }

        public void ForwardPressed()
        {
            // Builds the same arguments a finished item would produce from the player's current
            // state. PlayPreview treats a Forward press as reaching the end of the list.
            var pea = new PlayerEventArgs(
                AudioUtils.AudioUtilsObj.CurrentAudioIndex,
                AudioUtils.CurrentPlaylist);

            this.PlayPreview(pea, PlayPreviewFrom.ForwardButton);
        }

        private void PlayerFinished(object sender, EventArgs ea)
        {
            // Only PlayerEventArgs advance the preview; other event arguments are ignored.
            PlayerEventArgs pea = ea as PlayerEventArgs;
            if (pea != null)
            {
                this.PlayPreview(pea, PlayPreviewFrom.PreviousFinished);
            }
        }

        /// <summary>
        /// Moves the preview to the next preview direction or ends it. With three preview
        /// directions and the cursor at 1, finishing the last item raises the cursor to 2 and plays
        /// that direction. Finishing again raises it to 3, which ends the session and resets the
        /// cursor to 0.
        /// </summary>
        private void PlayPreview(PlayerEventArgs pea, PlayPreviewFrom playFrom)
        {
            // An item whose Id is 0 never advances the preview. It can only end the session when
            // it is the last item in the list.
            if (pea.CurrentPlayedList[pea.CurrentAudioIndex].Id != 0)
            {
                // The preview advances when the last item of the current list has finished, or at
                // once on a Forward press.
                if (pea.CurrentPlayedList.Count - 1 == pea.CurrentAudioIndex || playFrom == PlayPreviewFrom.ForwardButton)
                {
                    AudioScreen.CurrentPreviewIndex++;
                    AudioScreen.CurrentPreviewStory++;

                    if (AudioScreen.CurrentPreviewIndex < WelriRiaLocationService.TheGuide.PreviewDirections.Count)
                    {
                        // The current audio is stopped and marked as queued before the next
                        // preview direction starts.
                        AudioUtils.Stop();
                        AudioUtils.JustQueued = true;

                        CenterAndZoom(
                            AppWideCode.PreviewZoom,
                            WelriRiaLocationService.TheGuide.PreviewDirections[AudioScreen.CurrentPreviewIndex].Parent);

                        JaMedia.PlayPreviewStories(
                            WelriRiaLocationService.TheGuide.PreviewDirections,
                            AudioScreen.CurrentPreviewIndex,
                            AudioScreen.CurrentPreviewStory,
                            AudioScreen.FirstTimePreview,
                            playFrom);
                    }
                    else
                    {
                        // Past the last preview direction, a natural finish ends the session: the
                        // button is flipped back to idle, which also stops the audio, and the
                        // cursor is reset.
                        if (pea.CurrentPlayedList.Count - 1 == pea.CurrentAudioIndex)
                        {
                            this.PreviewStories_Click(this, EventArgs.Empty);

                            AudioUtils.PlayerFinishedPlaying -= this.PlayerFinished;

                            AudioScreen.CurrentPreviewIndex = 0;
                        }
                        else
                        {
                            // forward on the last preview story: it plays on to its end
                            AudioScreen.CurrentPreviewIndex--;
                            AudioScreen.CurrentPreviewStory--;
                        }
                    }
                }
            }
            else
            {
                // An Id 0 item ends the session only when it is the last in the list; otherwise
                // nothing changes.
                if (pea.CurrentPlayedList.Count - 1 == pea.CurrentAudioIndex)
                {
                    this.PreviewStories_Click(this, EventArgs.Empty);

                    AudioUtils.PlayerFinishedPlaying -= this.PlayerFinished;

                    AudioScreen.CurrentPreviewIndex = 0;
                }
            }
        }

        #endregion

        #region Helpers

        private void HelpClick(object sender, EventArgs ea)
        {
            // The help screen reads the file path from the HELP_FILE parameter pair.
            var parameters = new[] { "HELP_FILE", "Content/Help.html" };
            Navigations.NavigateTo(this, typeof(HelpScreenActivity), "params", parameters);
        }

        private void SimulateGps(object sender, EventArgs a)
        {
            var simul = (JavaObjectHolder<GpsSimulData>)this.ButtonSimulateGps.Tag;

            // Flips the simulation state. Red means a simulation is running and green means it is
            // stopped.
            simul.Value.EnableSimulation = !simul.Value.EnableSimulation;

            if (simul.Value.EnableSimulation)
            {
                ButtonSimulateGps.SetBackgroundColor(Color.Red);
                // Removing the handler before adding it keeps a single subscription across
                // repeated toggles.
                global::MapView.Simulation.MovementSimulator.LocationChanged -= this.SimulatedLocationChanged;
                global::MapView.Simulation.MovementSimulator.LocationChanged += this.SimulatedLocationChanged;
                global::MapView.Simulation.MovementSimulator.StartSimulation(null, 0, 1000, false, null, null, false);
            }
            else
            {
                ButtonSimulateGps.SetBackgroundColor(Color.Green);
                global::MapView.Simulation.MovementSimulator.LocationChanged -= this.SimulatedLocationChanged;
                global::MapView.Simulation.MovementSimulator.StopSimulation();
            }
        }

        // A TestTrack point of the simulation, handed to the location service as a fix of its simulation provider.
        private void SimulatedLocationChanged(global::MapView.Data.Location location, bool manualGps)
        {
            // When the service has no instance yet, the simulated point is dropped. The speed and
            // course are cast to the float fields of the Android location.
            WelriRiaLocationService.Instance?.OnLocationChanged(new Location("GPS simulation povider")
            {
                Latitude = location.Coordinate.Latitude, Longitude = location.Coordinate.Longitude, Speed = (float)location.Speed, Bearing = (float)location.Course
            });
        }

        /// <summary>
        /// Picks the counter text by trial state. A pending extended trial shows the remaining
        /// stories, and an active, unexpired extended trial shows its own label. Otherwise an
        /// unpaid, non-free guide shows the remaining stories. For paid or free guides the text is
        /// left as it is.
        /// </summary>
        private void ShowCounter()
        {
            if (AppWideCode.IsExtendedTrialPending)
            {
                this.ShowRemainingStories(WelriRiaLocationService.TheGuide.TrialDirCounter);
            }
            else if (AppWideCode.IsExtendedTrial && !AppWideCode.IsExtendedTrialExpired)
            {
                this._counterLabel.Text = Activation.GetExtendedTrialLabel(WelriRiaLocationService.TheGuide);
            }
            else if (GuideUtils.IsPaidFor(WelriRiaLocationService.TheGuide.AppleProductID) == false
                     && WelriRiaLocationService.TheGuide.IsFree == false)
            {
                this.ShowRemainingStories(WelriRiaLocationService.TheGuide.TrialDirCounter);
            }

            this._counterLabel.BringToFront();
        }

        public void BuyButtonOnClick(WelriRia.Screens.MapScreen.BuyImageButton buyButton)
        {
            // Audio stops and the played lists are cleared before the purchase flow starts.
            AudioUtils.Stop();
            AudioUtils.ClearPlayedlists();

            if (this._counterLabel != null)
            {
                this._counterLabel.SetTextColor(Color.White);
            }

            // The user just clicked on the BUY button
            if (NetworkMonitoring.GetNetworkStatus() == NetworkState.Disconnected)
            {
                MessageService.ShowMessage(
                    this,
                    "Network Problem",
                    "Please check your Internet connection and try the last operation again.");
                return;
            }

            // NB: If adGuide is null OR adGuide guideId different thatn current guideId we show progress
            if (GuideFromParse.AdGuide == null
                || (GuideFromParse.AdGuide != null && GuideFromParse.AdGuide.GuideId != WelriRiaLocationService.TheGuide.Id))
            {
                AndroidSpecificUtils.ShowProgress(
                    this,
                    out this._progress,
                    "Loading guide...");
                this.GetGuideFromParseAsync();
            }
            else
            {
                // Hands this activity to the download screen through the shared parameter slot.
                WelriRia.Utils.Parameters.Parameter2 = this;
                Navigations.NavigateTo(this, typeof(FindGuideDownloadActivity));
            }
        }

        /// <summary>
        /// Fetches the ad guide behind a progress dialog. On success it opens the download screen,
        /// and on a failure that is not a cancellation it offers a retry.
        /// </summary>
        private async void GetGuideFromParseAsync()
        {
            bool userCancelled = false;

            this._cts = new CancellationTokenSource();
            try
            {
                // The token passed here is the one the back handler can cancel.
                var result = await GuideFromParse.GetGuideFromParseByIdAsync(WelriRiaLocationService.TheGuide.Id, this._cts);
                GuideFromParse.AdGuide = result;
            }
            catch (TaskCanceledException)
            {
                userCancelled = true;
            }

            // The progress dialog is hidden on every outcome that reaches this point, before any
            // navigation or message.
            AndroidSpecificUtils.HideProgress(this._progress);

            if (GuideFromParse.AdGuide != null)
            {
                WelriRia.Utils.Parameters.Parameter2 = this;
                Navigations.NavigateTo(this, typeof(FindGuideDownloadActivity));
                return;
            }

            // A cancelled fetch ends silently. Otherwise "try again" runs this whole method again
            // with a fresh token source.
            if (!userCancelled)
            {
                MessageService.ShowMessage(
                    this,
                    "Network Error",
                    "Please check your Internet connection.",
                    MessageBoxButton.TryAgainCancel,
                    this.GetGuideFromParseAsync);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            Logger.Log(
                Lg.GPS,
                "OnResume: _commingFromAndotherActivity=" + this._commingFromAndotherActivity,
                false);

            // The reconnect is skipped when the user returns from one of this screen's own child
            // screens, which set the flag before navigating.
            if (this._commingFromAndotherActivity == false)
            {
                WelriRiaLocationService.ActivityConnect(
                    JaLocationServiceLocationChanged,
                    TheAudioUI.ActivityPlayRequestUI);

                // [INFO: For managind Notification widget play buttons' event]
                AudioUtils.PlayerChangedNotify();

                if (AppWideCode.InternalMode)
                {
                    WelriRia.Utils.Android.LogCat.LogPoint(
                        "MapActivity.OnResume done Ls.ButtonGps" + WelriRiaLocationService.ButtonGps);
                }


                // Resetting the Tag to 0 and then calling the click handler always leaves follow
                // mode on (1) and asks the service for the last location.
                ButtonGps.Tag = 0;
                ButtonGpsOnClick(null, null);
                this.ShowCounter();
            }

            // Cleared on every resume, so only the next return from a child screen is skipped.
            _commingFromAndotherActivity = false;

            var filter = new IntentFilter(Intent.ActionPowerConnected);
            filter.AddAction(Intent.ActionPowerDisconnected);
            filter.AddAction(Intent.ActionBatteryChanged);

            // The battery-changed broadcast is sticky, so registering returns the current battery
            // state, and the screen wake setting is right from the start.
            this.batteryStatusIntent = this.RegisterReceiver(
                this.batteryConnectionReceiver,
                filter);

            this.AdjustScreenSleep(this.batteryStatusIntent);

            // OnPause removes this handler and unregisters the receiver, which keeps the pair
            // balanced with each resume.
            this.batteryConnectionReceiver.PowerDidChange += this.BatteryConnectionReceiver_PowerDidChange;
        }

        private void BatteryConnectionReceiver_PowerDidChange(
            Intent intent)
        {
            this.AdjustScreenSleep(intent);
        }

        /// <summary>
        /// Keeps the screen on only when the battery level is at least 25 and the status is
        /// charging or full. For example, level 30 while charging keeps the screen on, but level 20
        /// while charging, or level 80 on battery, clears the flag.
        /// </summary>
        private void AdjustScreenSleep(Intent withIntent)
        {
            int level = withIntent.GetIntExtra("level", -1);

            int charging = withIntent.GetIntExtra("plugged", -1);

            int status = withIntent.GetIntExtra("status", -1);

            if (level >= 25)
            {
                if ((status == (int)BatteryStatus.Charging) || (status == (int)BatteryStatus.Full))
                {
                    Window.AddFlags(WindowManagerFlags.KeepScreenOn);

                    return;
                }
            }

            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }

        protected override void OnPause()
        {
            base.OnPause();

            // The screen is always allowed to sleep while the activity is paused.
            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);

            this.UnregisterReceiver(this.batteryConnectionReceiver);
            this.batteryConnectionReceiver.PowerDidChange -= this.BatteryConnectionReceiver_PowerDidChange;
            // Tells the audio screen to refresh the media session on its next update.
            AudioScreen.ForceMediaSessionUpdate = true;
        }

        private bool ShouldDisplayNotice()
        {
            // True only for a guide with a non-empty notice that has not been shown in this
            // activity instance.
            return !string.IsNullOrEmpty(WelriRiaLocationService.TheGuide?.Notice) && !this.hasDisplayedNotice;
        }

        /// <summary>
        /// Any touch on the map turns off follow mode. Handled stays false so the map still pans
        /// and zooms.
        /// </summary>
        internal void OnLongClickListener(object sender, View.TouchEventArgs longClickEventArgs)
        {
            this.StopLocation(sender, longClickEventArgs);
            longClickEventArgs.Handled = false;
        }

        /// <summary>
        /// Acts only in follow mode (Tag 1), where a click turns it off.
        /// </summary>
        private void StopLocation(object sender, EventArgs e)
        {
            if ((int)this.ButtonGps.Tag > 0)
            {
                this.ButtonGpsOnClick(sender, e);
            }
        }

        private void ButtonGpsOnClick(object sender, EventArgs e)
        {
            // Flips between 0 and 1; the icon shows the new state.
            ButtonGps.Tag = 1 - (int)ButtonGps.Tag;

            ButtonGps.SetImageResource(((int)ButtonGps.Tag) > 0 ? Resource.Drawable.switchOnMark : Resource.Drawable.switchOffMark);

            // From Android 6 on, the last location is requested only after fine location
            // permission is granted. Older versions grant it at install.
            if (PermissionUtil.IsMarshmallowOrBigger())
            {
                if (PermissionUtil.HasSelfPermission(this, Manifest.Permission.AccessFineLocation))
                {
                    WelriRiaLocationService.GetLastLocation();
                }
            }
            else
            {
                WelriRiaLocationService.GetLastLocation();
            }
        }

        /// <summary>
        /// Tapping the map also turns off follow mode.
        /// </summary>
        internal void OnTapListener(object sender, TapMapEventArgs e)
        {
            this.StopLocation(sender, e);
        }

        private void OnOfflineButtonMapClick(object sender, EventArgs e)
        {
            // Without a usable offline tile file, the button offers a download unless one is
            // already running, and then returns without switching.
            if (!WelriRia.Utils.MapboxToolsAndroid.IsMapMbtilesReal(WelriRiaLocationService.TheGuide.Id))
            {
                if (!DownloadAmazonFile.IsDownloading(WelriRiaLocationService.TheGuide.Id, GuideFileType.Map))
                {
                    MessageService.ShowMessage(
                        this,
                        "Offline Maps",
                        "Would you like to download offline maps for this guide? These offline maps will allow you to view maps of your destination without an Internet connection.",
                        MessageBoxButton.YesNo,
                        () =>
                            {
                                DownloadAmazonFile.DownloadFile(
                                    WelriRiaLocationService.TheGuide.Id,
                                    GuideFileType.Map);
                                // The progress bar is hooked up right after the download starts.
                                CheckMapDownloading();
                                if (AppWideCode.InternalMode)
                                {
                                    Logger.Log(
                                        Lg.Diagnostic,
                                        "map download started for guideId " + WelriRiaLocationService.TheGuide.Id,
                                        false);
                                }
                            });
                }

                return;
            }

            // The download bar is hidden before switching the map.
            if (this.OfflineMapProgress.Visibility != ViewStates.Gone)
            {
                this.OfflineMapProgress.Visibility = ViewStates.Gone;
                this.OfflineMapProgress.PostInvalidate();
                this._mapView.PostInvalidate();
            }

            // Each switch allows the coverage prompt to appear again.
            this._outSideTileMbShown = false;

            // Going from online to offline sets the icon to the online image, so the button always
            // shows the mode it switches to.
            if (WelriRiaLocationService.LastActiveMapIsOnline)
            {
                WelriRiaLocationService.LastActiveMapIsOnline = false;

                this.OnOffLineMap.SetImageResource(Resource.Drawable.mapOnline);

                // The first use of offline maps shows a welcome. The flag suppresses the coverage
                // prompt while that message is open.
                if (!StateData.OfflineMapUsed())
                {
                    StateData.SetOfflineMapUsed();

                    this._outSideTileMbShown = true;
                    MessageService.ShowMessage(
                        this,
                        "Offline Maps",
                        "Welcome to WelriRia offline maps. To switch back to online maps" +
                        " press the map button in the lower left corner.",
                        MessageBoxButton.OK,
                        () =>
                        {
                            this._outSideTileMbShown = false;
                        });
                }

                if (AppWideCode.InternalMode)
                {
                    Logger.Log(
                        Lg.Diagnostic,
                        "went to offline map guideId " + WelriRiaLocationService.TheGuide.Id,
                        false);
                }
            }
            else
            {
                WelriRiaLocationService.LastActiveMapIsOnline = true;
                this.OnOffLineMap.SetImageResource(Resource.Drawable.mapOffline);

                if (AppWideCode.InternalMode)
                {
                    Logger.Log(
                        Lg.Diagnostic,
                        "went to online map guideId " + WelriRiaLocationService.TheGuide.Id,
                        false);
                }
            }

            // The bounds are recomputed and the map rebuilt with the new tile source, in the same
            // order as in OnStart.
            GetBoundingBox(0, this.GetString(Resource.String.accessToken), this, out this._onlineMapBounds, out this._offlineMapBounds);
            this.CreateMap(0);
        }

        /// <summary>
        /// Reacts to download service updates for this guide's map download. It shows, fills or
        /// hides the progress bar and unsubscribes once no download remains.
        /// </summary>
        private void DownloadChanged(
            object sender,
            List<DownloadEventArgs> e)
        {
            string log = string.Empty;

            // Check if this is the current guide on display
            DownloadAmazonFile downloadingMap = DownloadAmazonFile.GetDownload(
                WelriRiaLocationService.TheGuide.Id,
                GuideFileType.Map);

            // All view work is posted to the UI thread, whichever thread raised the event.
            this.RunOnUiThread(
                () =>
                {
                    // With no download, or one that is being cancelled, the bar is hidden and this
                    // handler unsubscribes itself.
                    if (downloadingMap == null || downloadingMap.Cancelling)
                    {
                        if (this.OfflineMapProgress.Visibility != ViewStates.Gone)
                        {
                            this.OfflineMapProgress.Visibility = ViewStates.Gone;
                            log += "hide mapProgress ";
                        }

                        WelriRiaDownloadService.DownloadChanged -= this.DownloadChanged;
                    }
                    else
                    {
                        if (this.OnOffLineMap == null)
                        {
                            this.OnOffLineMap = FindViewById<ImageButton>(Resource.Id.ButtonOnOffLine);
                        }

                        this.OnOffLineMap.Visibility = ViewStates.Visible;

                        // Only events whose URL matches this guide's map download link count.
                        List<DownloadEventArgs> matchingDownloads = e.Where(downloadArg => downloadArg.DownloadUrl == downloadingMap.DownloadLink).ToList();
                        if (matchingDownloads.Count > 0)
                        {
                            DownloadEventArgs downloadArg = matchingDownloads[0];

                            switch (downloadArg.DownloadEventType)
                            {
                                case DownloadStatus.Running:

                                    if (this.OfflineMapProgress.Visibility != ViewStates.Visible)
                                    {
                                        this.OfflineMapProgress.Visibility = ViewStates.Visible;
                                        log += "\nshow mapProgress " + downloadArg.DownloadUrl;
                                    }

                                    if (this.OfflineMapProgress.Indeterminate)
                                    {
                                        this.OfflineMapProgress.Indeterminate = false;
                                    }

                                    // The bar is left unchanged while the expected size is unknown
                                    // (0), which avoids dividing by zero.
                                    if (downloadingMap.TotalBytesExpectedToWrite > 0)
                                    {
                                        // The bar reaches only 70 percent while bytes are written.
                                        // For example, 50 MB written of 100 MB gives 100 × 50 /
                                        // 100 × 0.7 = 35.
                                        this.OfflineMapProgress.Progress = Convert.ToInt32(
                                            100d * downloadingMap.TotalBytesWritten / downloadingMap.TotalBytesExpectedToWrite * 0.7f);
                                    }

                                    break;
                                case DownloadStatus.Successful:

                                    if (this.OfflineMapProgress.Visibility == ViewStates.Visible)
                                    {
                                        this.OfflineMapProgress.Visibility = ViewStates.Gone;
                                        log += "\nhide mapProgress(2) " + downloadArg.DownloadUrl;
                                    }

                                    log += "\nOnComplete listener removed " + downloadArg.DownloadUrl;

                                    break;
                            }
                        }
                    }

                    this.OfflineMapProgress.BringToFront();
                    this.OfflineMapProgress.PostInvalidate();
                    this._mapView.PostInvalidate();

                    // The collected log text is written only in internal mode.
                    if (log.Length > 0 && AppWideCode.InternalMode)
                    {
                        Logger.Log(Lg.Downloading, log, false);
                    }
                });
        }

        /// <summary>
        /// Subscribes DownloadChanged while this guide has a map download and unsubscribes
        /// otherwise. Removing the handler before adding it keeps a single subscription.
        /// </summary>
        private void CheckMapDownloading()
        {
            DownloadAmazonFile download = DownloadAmazonFile.GetDownload(WelriRiaLocationService.TheGuide.Id, GuideFileType.Map);

            if (download != null)
            {
                WelriRiaDownloadService.DownloadChanged -= this.DownloadChanged;
                WelriRiaDownloadService.DownloadChanged += this.DownloadChanged;
                if (AppWideCode.InternalMode)
                {
                    Logger.Log(Lg.Downloading, "initiallizing progress bar", false);
                }
            }
            else
            {
                WelriRiaDownloadService.DownloadChanged -= this.DownloadChanged;

                if (AppWideCode.InternalMode)
                {
                    Logger.Log(
                        Lg.Downloading,
                        "DownloadChanged listener removed " + WelriRiaLocationService.TheGuide.Id + "\n" + Logging.GetStack(),
                        false);
                }
            }

            // A call with an empty list matches no event, so it only hides the bar and
            // unsubscribes when no download exists.
            this.DownloadChanged(null, new List<DownloadEventArgs>());
        }

        private static void StopAudio()
        {
            AudioUtils.Stop();
        }

        private void PlayIntro()
        {
            // Plays the guide's intro audio through the intro play method, with a logger bound to
            // the current guide.
            var controller = new PlayerLogger(null, null, false, WelriRiaLocationService.TheGuide);

            var checkForRelated = this.CheckForRelated;
            List<JaMedia> storyList = new List<JaMedia>();

            JaMedia.PlayAudioFiles(
                checkForRelated,
                null,
                null,
                WelriRiaLocationService.TheGuide,
                WelriRiaLocationService.TheGuide.AudioMedia,
                null,
                controller,
                false,
                WelriRiaLocationService.TheGuide.Title,
                PlayMethod.Intro,
                out storyList);

            this.CheckForRelated = checkForRelated;
            if (AppWideCode.InternalMode)
            {
                WelriRia.Utils.Android.LogCat.LogPoint("MapActivity.PlayIntro guideId " + WelriRiaLocationService.TheGuide.Id);
            }
        }

        private void GuideCounterChanged(
            object sender,
            CounterEventArgs e)
        {
            // Raised by the guide whenever its trial counter changes.
            this.ShowRemainingStories(e.Counter);
        }

        private void ShowRemainingStories(int counter)
        {
            // Posted to the UI thread because the counter event may be raised on another thread.
            this.RunOnUiThread(()=>{ this._counterLabel.Text = Activation.GetStoriesRemaningLabel(counter); });
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so the view work below is posted
        /// to the UI thread.
        /// </summary>
        private void KeyExpiredTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Check if app is expired
            WelriRiaLocationService.TheGuide.ReadTrialInfo();
            // When the license no longer covers the guide, the timer stops and unsubscribes, so
            // the message appears only once.
            if (GuideUtils.IsPaidFor(WelriRiaLocationService.TheGuide.AppleProductID) == false
                && WelriRiaLocationService.TheGuide.IsFree == false)
            {
                this._keyExpiredTimer.AutoReset = false;
                this._keyExpiredTimer.Elapsed -= this.KeyExpiredTimer_Elapsed;
                this._keyExpiredTimer.Stop();

                // Show Buy icon
                this.RunOnUiThread(
                    () =>
                    {
                        var buyButton = this.FindViewById<WelriRia.Screens.MapScreen.BuyImageButton>(Resource.Id.BuyButton);
                        buyButton.Visibility = ViewStates.Visible;
                        MessageService.ShowMessage(AndroidA.Context, "License Key", "Your key has expired. Please purchase a new one.");
                    });
            }
        }

        /// <summary>
        /// Plays a tapped location's story within trial limits. For an unpaid, non-free guide, free
        /// directions always qualify and the others qualify only while the parent guide's trial
        /// counter is below 20.
        /// </summary>
        public void MarkerTapHandler(JaLocation location)
        {
            Logging.LogText("Marker tapped");
            if (location == null)
                return;

            // Any running preview stops, audio included, before the tapped story plays.
            this.StopPreviewStories(true);

            if (location.Directions != null && location.Directions.Count > 0)
            {
                var logParams = new Dictionary<string, string> { { "location.Id", location.Id.ToString() }, { "location.Title", location.Id + " " + location.Title } };
                RemoteLogger.LogEvent("Location callout", logParams);

                var bingo = false;
                JaDirection lastD = null;
                var directionsPending = new List<JaDirection>();

                Logging.LogText("Start Direction filtering, checking trial limits etc.");
                // Only directions that have audio media are considered.
                foreach (var direction in location.Directions.Where(direction => direction.AudioMedia != null && direction.AudioMedia.Count > 0))
                {
                    bingo = false;

                    // The paid check uses the location's parent guide, while the free check uses
                    // the current guide.
                    if (GuideUtils.IsPaidFor(location.ParentGuide.AppleProductID) == false
                         && !WelriRiaLocationService.TheGuide.IsFree)
                    {
                        if (direction.FreeOfCharge)
                        {
                            bingo = true;
                        }
                        else
                        {
                            if (AppWideCode.InternalMode)
                            {
                                Logging.LogText("check trial counter");
                            }
                            // With a counter of 20, three directions of which one is free of
                            // charge leave only the free one pending, and that one plays.
                            if (location.ParentGuide.TrialDirCounter < 20)
                            {
                                bingo = true;
                            }
                            else
                            {
                                lastD = direction;
                            }
                        }
                    }
                    else
                    {
                        bingo = true;
                    }

                    if (bingo)
                    {
                        directionsPending.Add(direction);
                    }
                }

                Logging.LogText("Dir count=" + directionsPending.Count);
                var storiesFired = 0;
                // When no direction qualifies, the last one held back by the trial limit is handed
                // to the player instead.
                if (directionsPending.Count == 0)
                {
                    var checkForRelated = false;
                    JaMedia.PlayDirection(lastD, ref checkForRelated, true, this.ShowRateDialog);
                }
                else if (directionsPending.Count == 1)
                {
                    var checkForRelated = false;
                    JaMedia.PlayDirection(directionsPending[0], ref checkForRelated, true, this.ShowRateDialog);
                }
                else if (directionsPending.Count > 1)
                {
                    // Play the first direction that has media
                    var checkForRelated = false;
                    // Only the first pending direction plays; return stops the loop after it.
                    foreach (var direction in directionsPending.Where(direction => direction.AudioMedia != null && direction.AudioMedia.Count > 0))
                    {
                        JaMedia.PlayDirection(direction, ref checkForRelated, true, this.ShowRateDialog);
                        return;
                    }
                }
            }
            else
            {
                Logging.LogText("Directions is null or no Directions");
            }
        }

        /// <summary>
        /// Handles each fix from the location service. It recenters the map in follow mode, prompts
        /// about switching maps, shows the first-fix hint, stops previews when the service played
        /// audio, and offers bonus stories.
        /// </summary>
        private void JaLocationServiceLocationChanged(
            object sender,
            LocationChanged e)
        {
            // The service supplies the screen title with every fix.
            base.Title = e.ScreenTitle;

            Logger.Log(
                Lg.GPS,
                "IN JaLocationServiceLocationChanged",
                false);

            // The map follows the user only in follow mode (Tag 1).
            if ((int)this.ButtonGps.Tag > 0 && this._mapView != null)
            {
                Logger.Log(
                    Lg.GPS,
                    "IN JaLocationServiceLocationChanged: Centering the map",
                    false);
                this._mapView.SetCenter(new LatLng(e.Location), true);
            }
            else
            {
                Logging.LogText("IN JaLocationServiceLocationChanged: Map not centered. MapView is null=" + (this._mapView == null) +
                                " ButtonGpsTag=" + (int)this.ButtonGps.Tag);
            }

            if (AppWideCode.InternalMode)
            {
                WelriRia.Utils.Android.LogCat.L(
                    "LastActiveMapIsOnline " + WelriRiaLocationService.LastActiveMapIsOnline + " _mapboxServer " + _mapboxServerStatus + " IsMapMbtilesReal " +
                    GuideData.IsMapMbtilesReal() + " _userWarnedNoMapBox " + _userWarnedNoMapBox);
            }

            if (WelriRiaLocationService.LastActiveMapIsOnline)
            {
                // On the online map, offline maps are offered once per process: only when the tile
                // server is unreachable, real offline tiles exist, and the fix lies inside the
                // offline bounds.
                if (
                    ! _mapboxServerStatus
                    && GuideData.IsMapMbtilesReal()
                    && e.Location != null && Geoutils.IsWithinLimits(this._offlineMapBounds.SouthWest, this._offlineMapBounds.NorthEast, Coordinate.FromAndroidCoord(e.Location)) &&
                     ! _userWarnedNoMapBox)
                {
                    _userWarnedNoMapBox = true;
                    MessageService.ShowMessage(
                        this,
                        "Offline Maps",
                        "We cannot reach the map server. Would you like to use offline maps?",
                        MessageBoxButton.CancelGoOffline,
                        () => { this.OnOfflineButtonMapClick(null, null); },
                        () => { });
                }
            }
            else
            {
                // On the offline map, a fix outside the offline bounds prompts a switch to online
                // maps, and a fix inside clears the prompt flag.
                if (e.Location != null
                    && ! Geoutils.IsWithinLimits(
                        this._offlineMapBounds.SouthWest,
                        this._offlineMapBounds.NorthEast,
                        Coordinate.FromAndroidCoord(e.Location)))
                {
                    bool isMapExtended = false;

                    // Only coordinates within the valid ranges, latitudes −90 to 90 and longitudes
                    // −180 to 180, count as leaving coverage; for example, latitude 95 leaves the
                    // prompt off.
                    if (e.Location != null &&
                        e.Location.Latitude <= 90 && e.Location.Latitude >= -90 &&
                        e.Location.Longitude <= 180 && e.Location.Longitude >= -180)
                        isMapExtended = !Geoutils.IsWithinLimits(this._offlineMapBounds.SouthWest, this._offlineMapBounds.NorthEast, Coordinate.FromAndroidCoord(e.Location));
                    
                    if (isMapExtended && ! this._outSideTileMbShown)
                    {
                        MessageService.ShowMessage(
                            this,
                            "Offline Maps",
                            "You have reached the end of our offline map coverage. Would you like to view maps from our maps server?",
                            MessageBoxButton.CancelGoOnline,
                            () => { this.OnOfflineButtonMapClick(null, null); },
                            () => { });

                        this._outSideTileMbShown = true;
                    }
                }
                else
                {
                    this._outSideTileMbShown = false;
                }
            }

            // Skipped while the feedback dialog is open.
            if (!this._inCheck)
            {
                ShowRateDialog(e.DirectionsFired.Count);
            }

            // NB: First time GPS rang.
            if (!this._firstGps && e.ClosestLocation != null)
            {
                double distance = global::MapView.Data.Location.FromAndroidCoordinate(e.Location).DistanceFrom(e.ClosestLocation.Coordinate);

                this._firstGps = true;

                // When the guide has preview stories, the hint is shown only on the first opening
                // (UsageCounter 1). Without preview stories it is shown on every first fix.
                if (WelriRiaLocationService.TheGuide.PreviewStories != null)
                {

                    if (WelriRiaLocationService.TheGuide.UsageCounter == 1)
                    {
                        MessageService.ShowMessage(this,
                            "Preview",
                            "Your tour will automatically begin as soon as you drive past the colored markers on the map. If you would like to listen to a preview of the tour, press the Preview button at the top of the screen.",
                            MessageBoxButton.OK);
                    }
                }
                else
                {
                    MessageService.ShowMessage(this,
                        "Preview",
                        "Your tour will automatically begin as soon as you drive past the colored markers on the map.");
                }
            }

            if (e.AudioPlayed)
            {
                // Audio from the location service ends a preview session without stopping that
                // audio.
                this.StopPreviewStories(false);
            }

            this._lastLocation = e.Location;

            var trialCounter = WelriRiaLocationService.TheGuide.TrialDirCounter;

            // Bonus offers need a paid or free guide, or a trial counter below 20. A counter of 19
            // still gets offers and 20 does not.
            if (GuideUtils.IsPaidFor(WelriRiaLocationService.TheGuide.AppleProductID)
                || WelriRiaLocationService.TheGuide.TrialDirCounter < 20
                || WelriRiaLocationService.TheGuide.IsFree)
            {
                this.ShowBonusDialog(
                    e.DirectionsFired,
                    e.MediaFired);
            }
        }

        public void ShowRateDialog(int directionsFired)
        {
        }

        /// <summary>
        /// Promts user to rate this app, make a suggestion, or do nothing
        /// </summary>
        private void ShowRateDialogProper(bool fromButton)
        {
            // Without a network connection nothing is shown.
            if (NetworkMonitoring.GetNetworkStatus() != NetworkState.Disconnected)
            {
                // Blocks the location callback's rate check until one of the dialog's choices
                // clears it.
                this._inCheck = true;

                string deviceAppVersion = MiscUtils.GetVersionOnly();

                Action remindMeLater = null;
                MessageBoxButton mb = MessageBoxButton.WriteReviewNoThanks;
                // The "remind me" choice is offered only when the prompt does not come from the
                // button. That choice saves the review data with its flag set to true.
                if(fromButton == false)
                {
                    remindMeLater = () =>
                    {
                        StateData.SaveReviewDataForNow(
                            deviceAppVersion,
                            true);

                        this._inCheck = false;
                    };

                    mb = MessageBoxButton.WriteReviewRemindMeNoThanks;
                }

                // The first action leads to a review prompt, the second opens the main help page,
                // and the third opens a feedback web page. Each path saves the review data for
                // this app version and clears _inCheck.
                MessageService.ShowMessage(
                    this,
                    "Feedback",
                    "How do you feel about WelriRia?",
                    MessageBoxButton.HappyConfusedUnhappy,
                    () =>
                    {
                        MessageService.ShowMessage(
                            this,
                            "Feedback",
                            "If you are happy with WelriRia can you take a second to leave us a great review? It's the best thing you can do to help us produce more great audio tours. Thank you!",
                            mb,
                            () =>
                            {
                                StateData.SaveReviewDataForNow(
                                    deviceAppVersion,
                                    false);

                                // The store page address is built from this app's package name.
                                AndroidSpecificUtils.OpenWebPage(
                                    this,
                                    "http://play.google.com/store/apps/details?id=" + this.PackageName);
                                this._inCheck = false;
                            },
                            remindMeLater,
                            () =>
                            {
                                StateData.SaveReviewDataForNow(
                                    deviceAppVersion,
                                    false);
                                this._inCheck = false;
                            });
                    },
                    () =>
                       {
                           StateData.SaveReviewDataForNow(deviceAppVersion, false);
                           var parameters = new[] { "HELP_FILE", "Content/Help_Main.html" };
                           Navigations.NavigateTo(this, typeof(HelpScreenActivity), "params", parameters);
                           this._inCheck = false;
                       },
                    () =>
                       {
                           StateData.SaveReviewDataForNow(deviceAppVersion, false);
                           AndroidSpecificUtils.OpenWebPage(this, "https://www.welriria.com/app-feedback/");
                           this._inCheck = false;
                       });
            }
        }

        /// <summary>
        /// Offers a bonus story linked to what just played. Media is searched first and fired
        /// directions second, and each match replaces the offer before it, so the last one posted
        /// stays on screen.
        /// </summary>
        private void ShowBonusDialog(List<JaDirection> directionsFired, List<JaMedia> mediaFired)
        {
            var mediaHasBonusStory = false;

            if ((mediaFired != null) && (mediaFired.Count > 0))
            {
                // start with innermost
                mediaFired.Reverse();

                foreach (JaMedia jaMedia in mediaFired)
                {
                    if ((jaMedia.Parent != null && jaMedia.Parent.Parent != null) && (jaMedia.Parent.Parent.ParentGuide != null))
                    {
                        short bonusId;
                        // BonusId must parse as a short. For example, "12" looks up bonus 12,
                        // while an empty or non-numeric id is skipped.
                        bool success = short.TryParse(jaMedia.BonusId, out bonusId);
                        JaBonusLocation bonusFired = null;
                        if (success)
                        {
                            bonusFired = jaMedia.Parent.Parent.ParentGuide.GetBonusLocation(bonusId);
                        }

                        // A bonus is offered only when its first direction has audio media.
                        if (bonusFired != null && bonusFired.Directions.FirstOrDefault()?.AudioMedia != null)
                        {
                            this.RunOnUiThread(
                                () =>
                                {
                                    mediaHasBonusStory = true;

                                    if (this.BonusStoriesDialog != null)
                                    {
                                        this.BonusStoriesDialog.Dismiss();
                                    }

                                    this.BonusStoriesDialog = MessageService.ShowMessage(
                                        this,
                                        "Bonus Story",
                                        "Would you like to hear a story about " + bonusFired.Description + "?",
                                        MessageBoxButton.PlayCancel,
                                        () => { JaMedia.PlayBonusStory(bonusFired, PlayMethod.BonusDialog); },
                                        null);

                                    // Each offer starts the 60-second countdown again, so the
                                    // dialog closes a minute after the latest offer.
                                    this.RestartBonusTimer();
                                });
                        }
                    }
                }
            }

            // Directions are searched only when no media offer has been marked.
            if (!mediaHasBonusStory && directionsFired != null && directionsFired.Count > 0)
            {
                foreach (JaDirection lastD in directionsFired)
                {
                    short bonusId = 0;
                    bool success = short.TryParse(lastD.BonusId, out bonusId);
                    JaBonusLocation loc = null;
                    if (success)
                    {
                        loc = lastD.Parent.ParentGuide.GetBonusLocation(bonusId);
                    }

                    if (loc != null && loc.Directions.FirstOrDefault()?.AudioMedia != null)
                    {
                        this.RunOnUiThread(
                            () =>
                            {
                                if (this.BonusStoriesDialog != null)
                                {
                                    this.BonusStoriesDialog.Dismiss();
                                }

                                this.BonusStoriesDialog = MessageService.ShowMessage(
                                    this,
                                    "Bonus Story",
                                    "Would you like to hear a story about " + loc.Description + "?",
                                    MessageBoxButton.PlayCancel,
                                    () => { JaMedia.PlayBonusStory(loc, PlayMethod.BonusDialog); },
                                    null);

                                this.RestartBonusTimer();
                            });
                    }
                }
            }
        }

        private void RestartBonusTimer()
        {
            // On an enabled System.Timers.Timer, setting Interval starts the count again, so the
            // countdown runs a full 60,000 ms from now.
            if (this._bonusTimer.Enabled)
            {
                this._bonusTimer.Interval = 60 * 1000;
            }
            else
            {
                this._bonusTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Closes the bonus offer on the UI thread when the one-shot timer fires.
        /// </summary>
        private void BonusTimerElapsed(object sender, ElapsedEventArgs ea)
        {
            this.RunOnUiThread(
                () =>
                {
                    if (this.BonusStoriesDialog != null)
                    {
                        this.BonusStoriesDialog.Dismiss();
                    }
                });
        }

        #endregion

        /// <summary>
        /// Removes the handlers this screen added. When back was not pressed, it also disconnects
        /// the service, stops audio and ends the process.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            { 
                var rl = this.FindViewById<RelativeLayout>(Resource.Id.rl);
                rl.LayoutChange -= this.Rl_LayoutChange;

                this._mapView.TapMap -= this.OnTapListener;
                this._mapView.Touch -= this.OnLongClickListener;

                if (WelriRiaLocationService.TheGuide != null)
                {
                    WelriRiaLocationService.TheGuide.CounterChanged -= this.GuideCounterChanged;
                }


                if (this._bonusTimer != null)
                {
                    this._bonusTimer.Enabled = false;
                    this._bonusTimer.Elapsed -= this.BonusTimerElapsed;
                }

                // Stops the polling loop and frees its token source.
                this.mapBoxCheckTokenSource?.Cancel();
                this.mapBoxCheckTokenSource?.Dispose();

                // The back handler has already done this teardown when the user left through the
                // exit dialog.
                if (!this.hasBackBeenPressed)
                {
                    WelriRiaLocationService.ActivityDisconnect(
                        -1,
                        this._mapView.Center,
                        (int)this.ButtonGps.Tag);

                    //Stop Location Service updates like Distance traveled etc.
                    WelriRiaLocationService.StopLocationServiceUpdates();

                    StopAudio();

                    WelriRiaLocationService.Instance?.StopForegroundService();
                    WelriRiaLocationService.Unbind(this);
                }
            }
            catch (Exception ex)
            {
                // Failures in the teardown are reported and do not stop base.OnDestroy from
                // running.
                Crashes.TrackError(ex);
            }
            finally
            {
                base.OnDestroy();

                if (!this.hasBackBeenPressed)
                {
                    // Ends the whole app process when the activity is destroyed other than through
                    // the exit dialog.
                    Java.Lang.JavaSystem.Exit(0);
                }
            }
        }

        /// <summary>
        /// Writes the extended-trial label, but only for an unpaid, non-free guide in an extended
        /// trial, and only while the counter label exists.
        /// </summary>
        public void SetTrialTitle()
        {
            if (this._counterLabel == null)
            {
                return;
            }

            WelriRiaLocationService.TheGuide.ReadTrialInfo();

            if (GuideUtils.IsPaidFor(WelriRiaLocationService.TheGuide.AppleProductID)
                || ! AppWideCode.IsExtendedTrial
                || WelriRiaLocationService.TheGuide.IsFree)
            {
                return;
            }

            this.RunOnUiThread(
                () =>
                {
                    this._counterLabel.Text = Activation.GetExtendedTrialLabel(WelriRiaLocationService.TheGuide);
                });
        }

        /// <summary>
        /// True while the feedback dialog is open.
        /// </summary>
        private bool _inCheck = false;

        /// <summary>
        /// Set when the user dismisses the guide notice.
        /// </summary>
        private bool hasDisplayedNotice;

        private ImageButton buttonSettings;

        /// <summary>
        /// Created in OnCreate, registered in OnResume and unregistered in OnPause.
        /// </summary>
        private BatteryConnectionReceiver batteryConnectionReceiver;

        /// <summary>
        /// The sticky battery state returned when the receiver is registered.
        /// </summary>
        private Intent batteryStatusIntent;

        /// <summary>
        /// Set by the exit dialog; OnDestroy reads it to skip its own teardown and the process
        /// exit.
        /// </summary>
        private bool hasBackBeenPressed;

        private LocationManager _locationManager;

        /// <summary>
        /// Cancels the tile-server polling loop.
        /// </summary>
        private CancellationTokenSource mapBoxCheckTokenSource;

        /// <summary>
        /// Initializes the location service at once when permission is already granted, or on
        /// Android before version 6. Otherwise it asks for permission, and
        /// OnRequestPermissionsResult does the initialization.
        /// </summary>
        public void CheckLocationPermission()
        {
            if (PermissionUtil.IsMarshmallowOrBigger())
            {
                if (!PermissionUtil.HasSelfPermission(this, Manifest.Permission.AccessFineLocation))
                {

                    // When Android says a rationale is due, a short explanation toast is shown
                    // before the request.
                    if (this.ShouldShowRequestPermissionRationale(Manifest.Permission.AccessFineLocation))
                    {
                        Toast.MakeText(this, Resource.String.permission_info, ToastLength.Short).Show();
                    }

                    this.RequestPermissions(new[] { Manifest.Permission.AccessFineLocation }, PermissionUtil.REQUEST_LOCATION_PERMISSION);
                }
                else
                {
                    WelriRiaLocationService.Init(this);
                }
            }
            else
            {
                WelriRiaLocationService.Init(this);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            if (requestCode == PermissionUtil.REQUEST_LOCATION_PERMISSION)
            {
                var okGo = true;

                // Any grant result other than Granted makes the request count as refused.
                foreach (var result in grantResults)
                {
                    if (result != Permission.Granted)
                    {
                        okGo = false;
                        break;
                    }
                }
                if (okGo)
                {
                    Toast.MakeText(this, Resource.String.permission_granted, ToastLength.Short).Show();
                    WelriRiaLocationService.Init(this);
                    // If the result arrives before the map exists, CreateMap turns on the user
                    // location later by itself.
                    if (this._mapView != null)
                    {
                        this._mapView.SetUserLocationEnabled(true);
                    }
                }
                else
                {

                    // A refusal shows a message. "Learn more" opens a help article in a view
                    // intent, and the other choice shows a toast.
                    MessageService.ShowMessage(
                        this,
                        "Issue",
                        "WelriRia requires GPS access to guide you on your audio tour. You have not given WelriRia the appropriate GPS permissions.",
                        MessageBoxButton.OKLearnMore,                        
                        () =>
                        {
                            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://welriria.freshdesk.com/support/solutions/articles/16000095435-how-do-i-fix-my-android-location-permissions-"));
                            this.StartActivity(intent);
                        },
                        () => { 
                                Toast.MakeText(this, Resource.String.permission_not_granted, ToastLength.Short).Show();
                    });
                
                }

            }
            else
            {
                // Other request codes go to the base class.
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }

        }

        #region Map Methods

        /// <summary>
        /// Builds the map view once, then on every call fills it with markers and sets the tile
        /// source. The online mode uses the Mapbox layer with the disk cache on, and the offline
        /// mode uses the guide's tile file with the cache off.
        /// </summary>
        public void CreateMap(double offset)
        {
            bool centerMap = false;

            // The first call finds the view and wires its token and tap, touch and user-location
            // settings; later calls reuse them.
            if (this._mapView == null)
            {
                this._mapView = FindViewById<JaMapView>(Resource.Id.map);
                this._mapView.SetParentView(this);

                this._mapView.SetAccessToken(this.GetString(Resource.String.accessToken));

                //      Tap on Map event handler
                this._mapView.TapMap += this.OnTapListener;

                this._mapView.Touch += this.OnLongClickListener;

                this._mapView.SetUserLocationTrackingMode(UserLocationOverlay.TrackingMode.None);

                this._mapView.SetUserLocationEnabled(true);

                this._mapView.Visibility = ViewStates.Visible;

                if (AppWideCode.InternalMode)
                {
                    Logger.Log(Lg.Diagnostic, "starting guide " + WelriRiaLocationService.TheGuide.Id, false);
                }

                centerMap = true;
            }

            if (WelriRiaLocationService.TheGuide != null)
            {
                // Tour markers are rebuilt on every call; the other three lists are built once,
                // when empty.
                this._tourLocationMarkers = this.CreateTourLocationMarkers();

                if (this._ordinaryLocationMarkers.Count == 0)
                {
                    this._ordinaryLocationMarkers = this.CreateOrdinaryLocationMarkers();
                }

                if (this._otherLocationMarkers.Count == 0)
                {
                    this._otherLocationMarkers = this.CreateOtherLocationMarkers();
                }

                if (this._bonusLocationMarkers.Count == 0)
                {
                    this._bonusLocationMarkers = this.CreateBonusLocationMarkers();
                }

                // Clear removes the previous markers before all four lists are added, so markers
                // are not stacked on rebuilds.
                this._mapView.Clear();

                this._mapView.AddMarkers(this._tourLocationMarkers);
                this._mapView.AddMarkers(this._ordinaryLocationMarkers);
                this._mapView.AddMarkers(this._otherLocationMarkers);
                this._mapView.AddMarkers(this._bonusLocationMarkers);
            }

            if (WelriRiaLocationService.LastActiveMapIsOnline)
            {
                this._mapView.SetTileSource(new MapboxTileLayer(this.GetString(Resource.String.tileSourceId)));

                if (this._firstTimeActivityAppear)
                {
                    // The first online view uses zoom 4 when no zoom is stored (negative), and the
                    // stored zoom otherwise.
                    this._mapView.SetZoom(WelriRiaLocationService.Zoom < 0 ? 4 : WelriRiaLocationService.Zoom);

                    // !!! done so we don't have to wait for trying to partially download online map !!!
                    this._mapView.SetCenter(new LatLng(38.339358, -99.360352));
                }

                this._mapView.SetDiskCacheEnabled(true);
            }
            else
            {
                // Create MBTile  offline map
                var mbTileSource = new MBTilesLayer(System.IO.Path.Combine(StateData.GetGuidePath(), "map.mbtiles"));
                // Offline zoom is capped at 15.5, and the first offline view defaults to zoom
                // 10.5.
                mbTileSource.SetMaximumZoomLevel(15.5f);
                this._mapView.SetTileSource(mbTileSource);

                if (this._firstTimeActivityAppear)
                {
                    this._mapView.SetZoom(WelriRiaLocationService.Zoom < 0 ? 10.5f : WelriRiaLocationService.Zoom);
                }

                this._mapView.SetDiskCacheEnabled(false);
            }

            BoundingBox bb1 = this._mapView.BoundingBox;

            MiscUtils.LogMemUsage(this);

            // Removing the handler before adding it keeps one TapMarker handler per rebuild.
            this._mapView.TapMarker -= this.TapMarker;
            this._mapView.TapMarker += this.TapMarker;

            if (!centerMap)
            {
                this._mapView.PostInvalidate();
            }

            // From here on, rebuilds keep the user's zoom and center.
            this._firstTimeActivityAppear = false;
        }

        /// <summary>
        /// Measures the map's visible extent with the online tile source and, when the guide's tile
        /// file exists, with the offline source. It leaves the map view on whichever source it set
        /// last, so CreateMap has to run afterwards.
        /// </summary>
        public static void GetBoundingBox(double offset, string accessToken, MapActivity mapActivity, out BoundingBoxCoords onlineBoundingBox, out BoundingBoxCoords offlineBoundingBox)
        {
            bool centerMap = false;
            JaMapView mapView = mapActivity.FindViewById<JaMapView>(Resource.Id.map);

            mapView.SetParentView(mapActivity);

            mapView.SetAccessToken(accessToken);
            mapView.SetTileSource(new MapboxTileLayer(mapActivity.GetString(Resource.String.tileSourceId)));

            onlineBoundingBox = BoundingBoxCoords.GetBoundingBoxCoordinatesFromBoundingBox(mapView.BoundingBox);
            mapView.SetDiskCacheEnabled(true);

            string offlinePathName = System.IO.Path.Combine(StateData.GetGuidePath(), "map.mbtiles");
            if (File.Exists(offlinePathName))
            {
                mapView = mapActivity.FindViewById<JaMapView>(Resource.Id.map);

                // Create MBTile  offline map
                mapView.SetAccessToken(accessToken);
                var mbTileSource = new MBTilesLayer(offlinePathName);
                mapView.SetTileSource(mbTileSource);

                mapView.SetDiskCacheEnabled(false);
                offlineBoundingBox = BoundingBoxCoords.GetBoundingBoxCoordinatesFromBoundingBox(mapView.BoundingBox);
            }
            else
            {
                // Without a tile file, the offline bounds span all latitudes and longitudes.
                offlineBoundingBox = new BoundingBoxCoords(new Coordinate(90,180),new Coordinate(-90,-180));
            }
        }

        /// <summary>
        /// Only markers carrying a tour location in RelatedObject open the details screen. The
        /// other marker creators here set no RelatedObject, so taps on those markers return early.
        /// </summary>
        private void TapMarker(object sender, TapMarkerEventArgs e)
        {
            Marker myMarker = e.P1;

            if (myMarker.RelatedObject == null)
            {
                return;
            }

            var marker = myMarker.RelatedObject as JavaObjectHolder<JaTourLocation>;

            if (marker == null)
            {
                return;
            }

            var tourLocation = marker.Value;

            myMarker.CloseToolTip();

            // The details screen reads the tour id and the tour location id from these parameter
            // pairs.
            var parameters = new[]
                             {
                                 "TOUR_ID", tourLocation.ParentTour.Id.ToString(),
                                 "TOUR_LOCATION_ID", tourLocation.Id.ToString()
                             };
            // Tells OnResume to skip reconnecting when the user returns from the details screen.
            this._commingFromAndotherActivity = true;
            Navigations.NavigateTo(this, typeof(TourLocationDetailsActivity), "params", parameters);
        }

        /// <summary>
        /// Makes one marker per tour location in each selected tour, skipping ids that match no
        /// tour. The icon comes from the location's own marker name, then from its tour's marker
        /// name, then from the "my" marker when the user tour is selected and contains the
        /// location, and otherwise from the turquoise drawable.
        /// </summary>
        private List<Marker> CreateTourLocationMarkers()
        {
            var mapMarkers = new List<Marker>();

            if (WelriRiaLocationService.TheGuide.Tours != null && WelriRiaLocationService.TheGuide.Tours.Count > 0)
            {
                // NB: We "Add" the markers for several Tours.
                foreach (var tourId in WelriRiaLocationService.TheGuide.GuideData.SelectedToursList)
                {
                    JaTour tour = WelriRiaLocationService.TheGuide.GetTourById(tourId);

                    if (tour != null)
                    {

                        this._tourLocationMarkers.Clear();

                        foreach (var tourLocation in tour.TourLocations)
                        {
                            Marker marker = new Marker(this._mapView, tourLocation.Title, "", new LatLng(tourLocation.Latitude, tourLocation.Longitude));

                            // Strategizer marker definition overrides all
                            Android.Graphics.Drawables.Drawable markerDrawable;

                            if (!string.IsNullOrEmpty(tourLocation?.Marker))
                            {
                                markerDrawable = AndroidSpecificUtils.GetMarkerFromName(
                                    this.Resources,
                                    tourLocation.Marker);

                                marker.SetIcon(new Icon(markerDrawable));
                            }
                            else if (!string.IsNullOrEmpty(tourLocation?.ParentTour?.Marker))
                            {
                                markerDrawable = AndroidSpecificUtils.GetMarkerFromName(
                                    this.Resources,
                                    tourLocation.ParentTour.Marker);

                                marker.SetIcon(new Icon(markerDrawable));
                            }
                            else
                            {
                                // NB: This is a new feature: indicate that the TourLocation is within the User Selected Tour
                                if (WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Any(s => s == JaTour.UserTourId)
                                    && (WelriRiaLocationService.TheGuide.MyTour.TourLocations.Any(s => s.Id == tourLocation?.Id)))
                                {
                                    markerDrawable = AndroidSpecificUtils.GetMarkerFromName(
                                        this.Resources,
                                        "my");

                                    marker.SetIcon(new Icon(markerDrawable));
                                }
                                else
                                {
                                    markerDrawable = AndroidSpecificUtils.GetDrawableFromResourceId(
                                        this.Resources,
                                        Resource.Drawable.turquoise01);

                                    marker.SetIcon(new Icon(markerDrawable));
                                }
                            }

                            // Stores the tour location on the marker so TapMarker can open its
                            // details.
                            marker.RelatedObject = new JavaObjectHolder<JaTourLocation>(tourLocation);
                            marker.SetToolTip(new TourLocationInfoWindow(this, tourLocation));
                            mapMarkers.Add(marker);
                        }
                    }
                }
            }

            return mapMarkers;
        }

        private List<Marker> CreateOrdinaryLocationMarkers()
        {
            var ordinaryLocationMarkers = new List<Marker>();

            foreach (var location in WelriRiaLocationService.TheGuide.Locations)
            {
                Marker ordinaryLocationMarker = new Marker(this._mapView, location.Title, "", new LatLng(location.Latitude, location.Longitude));

                var firstDirection = location.Directions.FirstOrDefault();
                // Without a first direction, the icon covers the full 0 to 360 degree range.
                IconForAngle iconChosen = IconForAngle.GetIconForAngle(firstDirection?.StartAngle ?? 0, firstDirection?.EndAngle ?? 360);

                // Strategizer marker definition overrides all
                Android.Graphics.Drawables.Drawable locationMarkerFromJaLocation = AndroidSpecificUtils.GetDrawableFromResourceId(
                    this.Resources,
                    iconChosen.AndroidResourceId);

                // Only tour locations carry marker names, so the overrides below apply to them
                // alone; other locations keep the angle icon.
                var tourLocation = location as JaTourLocation;
                if (!string.IsNullOrEmpty(tourLocation?.Marker))
                {
                    locationMarkerFromJaLocation = AndroidSpecificUtils.GetMarkerFromName(
                        this.Resources,
                        tourLocation.Marker);
                }
                else if (!string.IsNullOrEmpty(tourLocation?.ParentTour?.Marker))
                {
                    locationMarkerFromJaLocation = AndroidSpecificUtils.GetMarkerFromName(
                        this.Resources,
                        tourLocation.ParentTour.Marker);
                }
                // NB: This is a new feature: indicate that the TourLocation is within the User Selected Tour
                else if (WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Any(s => s == JaTour.UserTourId)
                    && (WelriRiaLocationService.TheGuide.MyTour.TourLocations.Any(s => s.Id == tourLocation?.Id)))
                {
                    locationMarkerFromJaLocation = AndroidSpecificUtils.GetMarkerFromName(
                        this.Resources,
                        "my");
                }

                ordinaryLocationMarker.SetIcon(new Icon(locationMarkerFromJaLocation));
                ordinaryLocationMarker.SetToolTip(new CustomInfoWindow(this, location));

                ordinaryLocationMarkers.Add(ordinaryLocationMarker);
            }

            return ordinaryLocationMarkers;
        }

        private List<Marker> CreateOtherLocationMarkers()
        {
            var otherLocationMarkers = new List<Marker>();

            foreach (var location in WelriRiaLocationService.TheGuide.OtherLocations)
            {
                // [INFO ========= Due to limited number of NEUTRAL markers such as colored dots() ========= ]
                // Marker for a neighbor location's guide id is to be determined by the remainder of  MOD(6)
                int mod = location.GuideId % 6;

                // The case when a remainder is 0
                if (mod == 0)
                {
                    mod = 6;
                }

                Marker marker = new Marker(this._mapView, location.Title, string.Empty, new LatLng(location.Latitude, location.Longitude));

                // The drawable id is looked up by field name through reflection on the generated
                // Resource.Drawable class.
                var markerDrawableId = (int)typeof(Resource.Drawable).GetField("all" + mod).GetValue(null);
                Android.Graphics.Drawables.Drawable locationMarkerFromJaLocation = AndroidSpecificUtils.GetDrawableFromResourceId(
                    this.Resources,
                    markerDrawableId);

                var tourLocation = location as JaTourLocation;

                if (!string.IsNullOrEmpty(tourLocation?.Marker))
                {
                    locationMarkerFromJaLocation = AndroidSpecificUtils.GetMarkerFromName(
                        this.Resources,
                        tourLocation.Marker);
                }
                else if (!string.IsNullOrEmpty(tourLocation?.ParentTour?.Marker))
                {
                    locationMarkerFromJaLocation = AndroidSpecificUtils.GetMarkerFromName(
                        this.Resources,
                        tourLocation.ParentTour.Marker);
                }
                // NB: This is a new feature: indicate that the TourLocation is within the User Selected Tour
                else if (WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Any(s => s == JaTour.UserTourId)
                    && (WelriRiaLocationService.TheGuide.MyTour.TourLocations.Any(s => s.Id == tourLocation?.Id)))
                {
                    locationMarkerFromJaLocation = AndroidSpecificUtils.GetMarkerFromName(
                        this.Resources,
                        "my");
                }

                marker.SetIcon(new Icon(locationMarkerFromJaLocation));
                marker.SetToolTip(new CustomInfoWindow(this, location));

                otherLocationMarkers.Add(marker);
            }

            return otherLocationMarkers;
        }

        private List<Marker> CreateBonusLocationMarkers()
        {
            var bonusLocationMarkers = new List<Marker>();

            foreach (var location in WelriRiaLocationService.TheGuide.BonusLocations)
            {
                // Locations whose Hidden value equals "X" are left off the map; a null Hidden
                // counts as visible.
                if (location.Hidden == null
                    || location.Hidden.CompareTo("X") != 0)
                {
                    Marker marker = new Marker(this._mapView, location.Title, string.Empty, new LatLng(location.Latitude, location.Longitude));
                    Android.Graphics.Drawables.Drawable locationMarkerFromJaLocation = AndroidSpecificUtils.GetDrawableFromResourceId(
                       this.Resources,
                       Resource.Drawable.pinkround01);
                    marker.SetIcon(new Icon(locationMarkerFromJaLocation));
                    marker.SetToolTip(new CustomInfoWindow(this, location));

                    bonusLocationMarkers.Add(marker);
                }
            }

            return bonusLocationMarkers;
        }

        private void AddMarkersToMap()
        {
            this.AddMarkerFromCollection(this._tourLocationMarkers);
            this.AddMarkerFromCollection(this._ordinaryLocationMarkers);
            this.AddMarkerFromCollection(this._otherLocationMarkers);
            this.AddMarkerFromCollection(this._bonusLocationMarkers);
        }

        /// <summary>
        /// Adds the markers one at a time and does nothing while the map view does not exist yet.
        /// </summary>
        private void AddMarkerFromCollection(List<Marker> markers)
        {
            if (this._mapView != null)
            {
                foreach (Marker marker in markers)
                {
                    this._mapView.AddMarker(marker);
                }
            }
        }

        #endregion
    }
}
