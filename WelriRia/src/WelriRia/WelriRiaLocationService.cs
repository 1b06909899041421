/*
 * Runs a bound Android service that requests location fixes and turns each fix into the app's own
 * location model. Each fix goes through Toys.GpsUpdated, then the results are raised in a
 * LocationChanged event. Init binds the service, and once it is connected
 * JaLocationServiceConnection picks a provider, starts updates and replays the last known fix.
 * Most state is static and shared with activities: the current guide and its combined location
 * list from SetupCurrentGuide, the single subscriber attached by ActivityConnect, and the map view
 * saved by ActivityDisconnect. The service also owns a media session whose playback state and
 * metadata drive a media-style foreground notification. Unbind tears down the location manager,
 * the binding and the session.
 */
using System;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Java.Lang;
using Java.Util.Zip;
using WelriRia.Screens;
using WelriRia.Utils.Android;
using Mapbox.MapboxSdk.Geometry;
using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using MapView.Utils;
using System.Text;
using System.Collections.Generic;
using Android.Util;
using System.Linq;
using Android.Graphics;
using MediaMetadata = Android.Support.V4.Media.MediaMetadataCompat;
using MediaNotificationCompat = Android.Support.V4.Media.App.NotificationCompat;

namespace WelriRia
{
    /// <summary>
    /// Payload raised for each processed fix; every field except Location comes from the out values
    /// of Toys.GpsUpdated.
    /// </summary>
    public class LocationChanged : System.EventArgs
    {
        public Android.Locations.Location Location { get; set; }
        public string ScreenTitle { get; set; }
        public List<JaDirection> DirectionsFired { get; set; }
        public List<JaMedia> MediaFired { get; set; }
        public bool AudioPlayed { get; set; }
        public JaLocation ClosestLocation { get; set; }
    }

    public class JaLocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public JaLocationServiceConnection() { }

        /// <summary>
        /// Constructor the Android runtime uses to wrap an existing Java peer.
        /// </summary>
        public JaLocationServiceConnection(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>
        /// Runs after Init's binding connects; the binder passed in is not used.
        /// </summary>
        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // Must come first: it sets LocationProvider, and GetLastLocation does nothing while
            // that is null.
            WelriRiaLocationService.SetupAndStartLocationUpdates();
            WelriRiaLocationService.GetLastLocation();
        }

        /// <summary>
        /// Nothing is released here; teardown happens in Unbind.
        /// </summary>
        public void OnServiceDisconnected(ComponentName name)
        {
        }
    }

    /// <summary>
    /// Registered under a fixed Java class name and filtered for a custom action and for media
    /// button intents, which are passed on in OnStartCommand.
    /// </summary>
    [Service(Name = "com.welriria.welririaandroid.WelriRiaLocationService")]
    [IntentFilter(new[] { "com.welriria.JaLocationService", Intent.ActionMediaButton })]
    public class WelriRiaLocationService : Service, ILocationListener
    {
        // Backing field for LocationManager; the getter creates it lazily from the application
        // context, so it is rebuilt on the next access after Unbind sets it to null.
        private static LocationManager _locationManager;
        // Time of the previous fix while gap logging is on; it starts at DateTime.MinValue, so the
        // first fix always logs as late.
        private static DateTime _lastLog;

        private static LocationManager LocationManager { get { return _locationManager ?? (_locationManager = Android.App.Application.Context.GetSystemService(Context.LocationService) as LocationManager); } set { _locationManager = value; } }
        // Provider chosen by SetupAndStartLocationUpdates; stays null until then, or when no
        // enabled provider matches the criteria.
        private static string LocationProvider { get; set; }
        // Subscribers for processed fixes; ActivityConnect adds a handler only while this is null,
        // and ActivityDisconnect clears it.
        private static EventHandler<LocationChanged> LocationChanged { get; set; }
        public static Guide TheGuide { get; set; }
        // Set in the constructor and cleared by Unbind; the static methods use it as the location
        // listener.
        public static WelriRiaLocationService Instance { get; private set; }
        // Map view saved by ActivityDisconnect; SetupCurrentGuide puts it back to a null Center
        // and Zoom -1.
        public static LatLng Center { get; set; }
        public static float Zoom { get; set; } = -1;
        public static int ButtonGps { get; set; }
        public static bool LastActiveMapIsOnline { get; set; }
        public static JaLocationServiceConnection ServiceConnection { get; private set; }
        // The guide's own locations followed by its neighbour locations, rebuilt by
        // SetupCurrentGuide and passed to every GpsUpdated call.
        public static List<JaLocation> AllLocations { get; private set; }

        public WelriRiaLocationService()
        {
            Instance = this;
        }

        public MediaSessionCompat MediaSession { get; private set; }
        public MediaControllerCompat MediaController { get; private set; }
        public PlaybackStateCompat.Builder PlaybackStateBuilder { get; set; }
        public MediaMetadata.Builder MetadataBuilder { get; set; }

        public bool IsStarted { get; set; }

        // Shared by StartForeground and Notify, so UpdateNotification replaces the foreground
        // notification instead of adding a second one.
        private const int SERVICE_ID = 100;
        public const string NOTIFICATION_CHANNEL = "channel_01";

        // Kept so Unbind can unregister the same callback instance.
        private MediaControllerCallback _mediaControllerCallback;

        // Hands media button intents to the session callback, then asks Android to restart the
        // service if it is killed; the base result is not used.
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            MediaButtonReceiver.HandleIntent(MediaSession, intent);
            var result = base.OnStartCommand(intent, flags, startId);
            return StartCommandResult.Sticky;
        }

        // Returns a plain Binder with no interface of its own.
        public override IBinder OnBind(Intent intent)
        {
            return new Binder();
        }

        // Order matters: the session must exist before the playback state, controller and session
        // activity are set on it, and CreateNotification later reads all of them through the
        // controller.
        public override void OnCreate()
        {
            base.OnCreate();
            // The constructor has already set Instance; this fills it only if it was cleared after
            // construction.
            if (Instance == null) { Instance = this; }
            CreateMediaSession();
            CreatePlaybackState();
            CreateMediaController();
            CreateIntent();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        // Bound to the looper of the thread that creates the service, so posted work runs there.
        private Handler handler = new Handler();

        // Called by LocationManager and by GetLastLocation. Fixes are dropped while no map
        // activity is set; otherwise the work moves to that activity's UI thread.
        public void OnLocationChanged(Android.Locations.Location location)
        {
            Logger.Log(Lg.GPS, "OnLocationChanged start");

            if (JaApp.MapScreenActivity != null)
            {
                Logger.Log(Lg.GPS, "MapScreenActivity != null");
                JaApp.MapScreenActivity.RunOnUiThread(() =>
                {
                    Logger.Log(Lg.GPS, "JaApp.MapScreenActivity.RunOnUiThread");

                    // Gap check: with GapLogInterval at 1000 ms, a fix arriving 2.5 s after the
                    // previous one logs that it is 2.5 late. The timestamp is refreshed on every
                    // fix.
                    if (AppWideCode.GapLogInterval > 0)
                    {
                        var timeunder = DateTime.Now - _lastLog;
                        if (timeunder.TotalMilliseconds > AppWideCode.GapLogInterval)
                        {
                            Logging.LogText(string.Format("********** GPS update more than " + timeunder.TotalSeconds.ToString() + " late"));
                        }
                        _lastLog = DateTime.Now;
                    }


                    if (AppWideCode.InternalMode)
                    {
                        Logger.Log(Lg.Diagnostic, "Lat=" + location.Latitude + "---Lon=" + location.Longitude);
                    }

                    // Copies the raw fix into the app model; optional fields are copied only when
                    // the fix has them.
                    var jaLocation = new MapView.Data.Location(location.Latitude, location.Longitude) { Coordinate = new MapView.Data.Coordinate(location.Latitude, location.Longitude) };

                    if (location.HasAltitude)
                    {
                        jaLocation.Altitude = location.Altitude;
                    }
                    if (location.HasAccuracy)
                    {
                        // The single accuracy radius fills both the horizontal and the vertical
                        // accuracy.
                        jaLocation.HAccuracy = location.Accuracy;
                        jaLocation.VAccuracy = location.Accuracy;
                    }
                    if (location.HasSpeed)
                    {
                        jaLocation.Speed = location.Speed;
                    }
                    if (location.HasBearing)
                    {
                        jaLocation.Course = location.Bearing;
                    }
                    else
                    {
                        // A missing bearing is stored as -1 rather than left at its default.
                        jaLocation.Course = -1;
                    }

                    // Defaults that the out arguments of GpsUpdated overwrite before the event
                    // uses them.
                    var screenTitle = string.Empty;
                    var directionsFired = new List<JaDirection>();
                    var mediaFired = new List<JaMedia>();
                    var mediaPlayed = false;
                    JaLocation closestLocation = null;

                    Logger.Log(Lg.GPS, "Try to get provider and call Toys.GpsUpdate");

                    var manualGps = false;
                    // Only a provider name equal to this exact string marks the fix as manual for
                    // GpsUpdated.
                    if (location.Provider == "GPS simulation povider")
                        manualGps = true;

                    // Posted work runs after this UI-thread block returns, so the log below is
                    // written before GpsUpdated runs.
                    handler.Post(() =>
                    {
                        // Exceptions from GpsUpdated or from a handler are logged and swallowed,
                        // so later fixes are still processed.
                        try
                        {
                            Toys.GpsUpdated(jaLocation, out screenTitle, true, TheGuide, AllLocations, manualGps, false, out directionsFired, out mediaFired, out mediaPlayed, out closestLocation);

                            if (LocationChanged != null)
                            {
                                Logger.Log(Lg.GPS, "Fire LocationChanged");
                                // Handlers get the raw Android fix, not the converted model passed
                                // to GpsUpdated.
                                LocationChanged(this, new LocationChanged
                                {
                                    Location = location,
                                    ScreenTitle = screenTitle,
                                    DirectionsFired = directionsFired,
                                    MediaFired = mediaFired,
                                    AudioPlayed = mediaPlayed,
                                    ClosestLocation = closestLocation
                                });
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Log(Lg.GPS, "Exception=" + ex.Message);
                            if (AppWideCode.InternalMode)
                            {
                                Logger.LogExceptions(Lg.Diagnostic, ex);
                            }
                        }
                    });

                    Logger.Log(Lg.GPS, "Before LocationChanged");
                });
            }
        }

        // Before Oreo the service is not promoted and no notification is shown, but IsStarted is
        // still set.
        public void StartForegroundService()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Oreo)
            {
                StartForeground(SERVICE_ID, CreateNotification());
            }
            IsStarted = true;
        }

        public void StopForegroundService()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Oreo)
            {
                // Passing true also removes the foreground notification.
                StopForeground(true);
            }
            IsStarted = false;
        }

        // Rebuilds the notification from the controller's current playback state and metadata and
        // posts it under SERVICE_ID; does nothing before Oreo.
        public void UpdateNotification()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Oreo)
            {
                var notification = CreateNotification();

                var notificationManager =
                    (NotificationManager)GetSystemService(Context.NotificationService);

                notificationManager.Notify(SERVICE_ID, notification);
            }
        }

        // The album text uses the guide title if a guide is already set when the session is
        // created, otherwise a fixed name.
        private void CreateMediaSession()
        {
            MediaSession = new MediaSessionCompat(this, "TourAudioMediaSession");
            MediaSession.SetCallback(new MediaSessionCallbackReceiver());

            MetadataBuilder = new MediaMetadata.Builder()
                .PutBitmap(MediaMetadata.MetadataKeyAlbumArt, BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_launcher))
                .PutString(MediaMetadata.MetadataKeyAlbumArtist, GetString(Resource.String.AppName))
                .PutString(MediaMetadata.MetadataKeyAlbum, TheGuide?.Title ?? "WelriRia Guide")
                .PutString(MediaMetadata.MetadataKeyDisplayTitle, "Tour Location")
                .PutString(MediaMetadata.MetadataKeyTitle, "Tour Location");

            MediaSession.SetMetadata(MetadataBuilder.Build());

            // The session has to be active to receive media button events.
            MediaSession.Active = true;


        }

        // Advertises play, pause, previous and next at state None, position 0 and speed 1;
        // CreateNotification picks its buttons from these action bits.
        private void CreatePlaybackState()
        {
            PlaybackStateBuilder = new PlaybackStateCompat.Builder()
                .SetActions(
              PlaybackStateCompat.ActionPlay | PlaybackStateCompat.ActionPause |
              PlaybackStateCompat.ActionSkipToPrevious | PlaybackStateCompat.ActionSkipToNext)
                .SetState(PlaybackStateCompat.StateNone, 0, 1.0f);

            MediaSession.SetPlaybackState(PlaybackStateBuilder.Build());
        }

        private void CreateMediaController()
        {
            // The controller reads back this service's own session; CreateNotification takes its
            // state and metadata from it.
            MediaController = MediaSession.Controller;
            MediaController.RegisterCallback(_mediaControllerCallback = new MediaControllerCallback());
        }

        private void CreateIntent()
        {
            var ctx = ApplicationContext;
            var intent = new Intent(this, typeof(MapActivity));
            intent.SetFlags(ActivityFlags.SingleTop);
            // With request code 99 and CancelCurrent, any earlier pending intent for the same
            // request is replaced; SingleTop reuses the map activity when it is already on top.
            var pendingIntent = PendingIntent.GetActivity(this, 99, intent, PendingIntentFlags.CancelCurrent);
            MediaSession.SetSessionActivity(pendingIntent);
            MediaSession.SetExtras(new Bundle());
        }

        // Only reached on Oreo or later, because NotificationChannel needs that API level; calling
        // CreateNotificationChannel with an existing id keeps that channel.
        private Android.App.Notification CreateNotification()
        {
            var notificationManager = (NotificationManager)GetSystemService(Class.FromType(typeof(NotificationManager)));
            var mChannel = new NotificationChannel(NOTIFICATION_CHANNEL, "Active Tour", NotificationImportance.Low);
            notificationManager.CreateNotificationChannel(mChannel);
            var builder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL);

            var playBackState = MediaController.PlaybackState;
            // Holds the indexes of the buttons shown in the compact view, in the order the buttons
            // are added. With all four bits from CreatePlaybackState the buttons are Previous,
            // Play or Pause, and Next, and the list becomes 0, 1, 2. Without Previous it becomes
            // 0, 1.
            var actions = new List<int>();
            if ((playBackState.Actions & PlaybackStateCompat.ActionSkipToPrevious) != 0)
            {
                builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_previous, "Previous",
                    MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionSkipToPrevious)));
                actions.Add(0);
            }

            if ((playBackState.Actions & PlaybackStateCompat.ActionPlay) != 0 ||
                (playBackState.Actions & PlaybackStateCompat.ActionPause) != 0)
            {
                // The play/pause slot shows Pause while playing and Play in any other state.
                if (MediaController.PlaybackState.State == PlaybackStateCompat.StatePlaying)
                {
                    builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_pause, "Pause",
                        MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionPause)));
                }
                else
                {
                    builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_play_dark, "Play",
                        MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionPlay)));
                }

                // The index equals the number of buttons added so far.
                if (!actions.Any())
                {
                    actions.Add(0);
                }
                else
                {
                    actions.Add(1);
                }
            }

            if ((playBackState.Actions & PlaybackStateCompat.ActionSkipToNext) != 0)
            {
                builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_next, "Next",
                    MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionSkipToNext)));
                if (!actions.Any())
                {
                    actions.Add(0);
                }
                else if (actions.Count == 1)
                {
                    actions.Add(1);
                }
                else
                {
                    actions.Add(2);
                }
            }

            var intent = new Intent(this, typeof(MapActivity));
            intent.SetFlags(ActivityFlags.SingleTop);

            builder
                .SetStyle(new MediaNotificationCompat.MediaStyle()
                    .SetShowActionsInCompactView(actions.ToArray())
                    .SetMediaSession(MediaSession.SessionToken)
                    .SetShowCancelButton(true))
                .SetColor((int)Color.White)
                .SetSmallIcon(Resource.Drawable.ic_notification)
                .SetLargeIcon(MediaController.Metadata.GetBitmap(MediaMetadata.MetadataKeyAlbumArt))
                .SetVisibility(1)
                .SetContentTitle(MediaController.Metadata.GetString(MediaMetadata.MetadataKeyDisplayTitle))
                .SetContentText(MediaController.Metadata.GetString(MediaMetadata.MetadataKeyAlbum))
                .SetContentIntent(MediaController.SessionActivity);

            SetNotificationPlaybackState(builder);

            return builder.Build();
        }

        private void SetNotificationPlaybackState(NotificationCompat.Builder builder)
        {
            var playbackState = MediaController.PlaybackState;
            // While playing, the shown time is moved back by the playback position: at 30000 ms it
            // reads 30 s before now. Otherwise no time is shown.
            if (playbackState.State == PlaybackStateCompat.StatePlaying && playbackState.Position >= 0)
            {
                builder.SetWhen(JavaSystem.CurrentTimeMillis() - playbackState.Position).SetShowWhen(true);
            }
            else
            {
                builder.SetWhen(0).SetShowWhen(false);
            }
            // The notification can be swiped away only when playback is not running.
            builder.SetOngoing(playbackState.State == PlaybackStateCompat.StatePlaying);
        }

        public void OnProviderEnabled(string provider) { }

        public void OnProviderDisabled(string provider) { }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras) { }

        // Replays the provider's cached fix through OnLocationChanged. It does nothing before a
        // provider is chosen, when no instance exists, or when no fix is cached.
        public static void GetLastLocation()
        {
            Logger.Log(Lg.GPS, "IN GetLastLocation");
            if (LocationProvider != null && Instance != null)
            {
                Logger.Log(Lg.GPS, "IN GetLastLocation, Location provider and JaLocServiceInstance are valid");
                var location = LocationManager.GetLastKnownLocation(LocationProvider);
                if (location != null)
                {
                    Logger.Log(Lg.GPS, "IN GetLastLocation calling OnLocation");
                    Instance.OnLocationChanged(location);
                }
            }
        }

        // Asks for the best enabled provider with fine accuracy, bearing and speed. When none is
        // found, no updates are requested.
        public static void SetupAndStartLocationUpdates()
        {
            var locationCriteria = new Criteria()
            {
                Accuracy = Accuracy.Fine,
                PowerRequirement = Power.High
            };

            locationCriteria.Accuracy = Accuracy.Fine;
            locationCriteria.BearingRequired = true;
            locationCriteria.BearingAccuracy = Accuracy.Fine;
            locationCriteria.HorizontalAccuracy = Accuracy.Fine;
            locationCriteria.SpeedRequired = true;
            locationCriteria.SpeedAccuracy = Accuracy.Fine;

            LocationProvider = LocationManager.GetBestProvider(locationCriteria, true);

            // Fixes are requested every 1000 ms with no minimum distance, delivered to Instance.
            if (LocationProvider != null)
                LocationManager.RequestLocationUpdates(LocationProvider, 1000, 0, Instance);

            if (AppWideCode.InternalMode)
            {
                Logger.Log(Lg.Diagnostic, "Location Service started");
            }
        }

        // Checks the GPS provider specifically, whichever provider SetupAndStartLocationUpdates
        // chose.
        public static bool IsGpsEnabled()
        {
            return LocationManager.IsProviderEnabled(LocationManager.GpsProvider);
        }

        // Detaches Instance from location updates; LocationProvider is left as it is.
        public static void StopLocationServiceUpdates()
        {
            if (LocationManager != null && Instance != null)
            {
                LocationManager.RemoveUpdates(Instance);
            }

            if (AppWideCode.InternalMode)
            {
                Logger.Log(Lg.Diagnostic, "Location Service stoped");
            }
        }

        // Bind.AutoCreate creates the service if needed; the connection callback then starts
        // location updates.
        public static void Init(Context serviceContext)
        {
            var serviceIntent = new Intent(serviceContext, typeof(WelriRiaLocationService));
            ServiceConnection = new JaLocationServiceConnection();
            serviceContext.BindService(serviceIntent, ServiceConnection, Bind.AutoCreate);
        }

        // Releases the location manager, the binding, and then the current instance's controller
        // and session; it returns early if no instance is set.
        public static void Unbind(Context serviceContext)
        {
            LocationManager?.Dispose();
            LocationManager = null;

            if (ServiceConnection != null)
            {
                serviceContext.UnbindService(ServiceConnection);
            }

            ServiceConnection?.Dispose();
            ServiceConnection = null;

            if (Instance == null) return;

            // Unregisters the callback object stored by CreateMediaController before the
            // controller is disposed.
            Instance.MediaController?.UnregisterCallback(Instance._mediaControllerCallback);
            Instance.MediaController?.Dispose();
            Instance.MediaController = null;

            Instance.MediaSession?.Release();
            Instance.MediaSession = null;

            Instance = null;
        }

        // Attaches both handlers only while no LocationChanged handler is set, so a second call
        // without ActivityDisconnect leaves both unchanged.
        public static void ActivityConnect(
            EventHandler<LocationChanged> jaLocationServiceLocationChanged,
            EventHandler activityPlayerRequestUI
            )
        {
            Logger.Log(Lg.GPS, "Subscribe for LocationChanged");
            if (LocationChanged == null)
            {
                LocationChanged += jaLocationServiceLocationChanged;
                AudioUtils.UpdateRequestUI += activityPlayerRequestUI;
            }
        }

        public static void ActivityDisconnect(float zoom, LatLng center, int buttonGps)
        {
            // Drops every subscriber, not just the one that ActivityConnect added.
            LocationChanged = null;
            AudioUtils.UpdateRequestUI = null;
            Zoom = zoom;
            Center = center;
            // When the last active map was offline the value is stored flipped, so 0 becomes 1 and
            // 1 becomes 0.
            ButtonGps = LastActiveMapIsOnline ? buttonGps : 1 - buttonGps;

            if (AppWideCode.InternalMode)
            {
                Android.Util.Log.Debug("logger", "ButtonGps " + ButtonGps);
            }
        }

        // Loads the guide by id, using an empty guide if none is found, then rebuilds AllLocations
        // and resets the saved map view.
        public static void SetupCurrentGuide(int guideId)
        {
            // The id is saved before the guide is loaded, even when no guide with that id exists.
            StateData.SetGuide(guideId);

            var guide = Guide.GetGuide(guideId);
            if (guide == null)
            {
                guide = new Guide { Locations = new List<JaLocation>() };
            }

            TheGuide = guide;
            // Neighbours are looked up by the guide's own Id, which for the empty fallback guide
            // is its default value.
            TheGuide.OtherLocations = AllGuides.GetNeighbourLocations(TheGuide.Id);
            AllLocations = new List<JaLocation>();
            AllLocations.AddRange(TheGuide.Locations);
            AllLocations.AddRange(TheGuide.OtherLocations);
            TheGuide.SetUsingNow();
            TheGuide.ReadTrialInfo();

            // A CurrentTourId of 0 is replaced by the guide's DefaultTour.
            if (TheGuide.GuideData.CurrentTourId == 0)
            {
                TheGuide.GuideData.CurrentTourId = TheGuide.DefaultTour;
            }

            Zoom = -1;
            Center = null;
            LastActiveMapIsOnline = true;
            AudioUtils.ClearPlayedlists();

        }

        // Requests transient focus on the notification audio stream.
        public static void RequestAudioFocus() 
        {
            WelriRia.Utils.Android.AndroidAudio.RequestAudioFocus(global::Android.Media.Stream.Notification, global::Android.Media.AudioFocus.GainTransient);
        }

        public static void AbandonAudioFocus() 
        {
            WelriRia.Utils.Android.AndroidAudio.AbandonAudioFocus();
        }

    }
}
