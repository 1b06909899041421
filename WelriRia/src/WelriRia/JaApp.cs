/*
 * This Android application class builds the app-wide services once in its constructor, records the
 * start time and starts App Center analytics and crash reporting. It also hooks three
 * unhandled-exception paths: the managed AppDomain, the Android runtime raiser and the Java
 * default thread handler. Each path reports to Crashes, tagged with its source and the current
 * activity's type name. OnCreate sets up audio, the display points and the activity lifecycle
 * tracker, then starts the local server check using services the constructor already built.
 * OnTerminate and OnLowMemory flush delayed saves and, in internal mode, the logs.
 */
using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using Java.Lang;
using WelriRia.Core.Providers;
using WelriRia.Core.Services;
using WelriRia.Services;
using WelriRia.Utils;
using WelriRia.Utils.Android;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Logger = MapView.Utils.Logger;
using Thread = Java.Lang.Thread;

namespace WelriRia
{
    [Application(Debuggable = false, Icon = "@mipmap/ic_launcher")]
    public class JaApp : Application, Thread.IUncaughtExceptionHandler
    {
        #region properties
		public static JaApp AppInstance { get; private set; }

        /// <summary>
        /// This stays null until OnCreate assigns it, so the crash handlers use ?. and tag a crash
        /// raised before then as "NULL".
        /// </summary>
        public static AppLifeCycle AppLifeCycleIndicator;

        public static Point DisplaySize { get; set; }
        public static Point DipDisplaySize { get; set; }
        public static int GridColumnCount { get; set; }
        public static int GridColumnWidth { get; set; }
        public static int GridItemHeight { get; set; }

        public IHttpClientProvider HttpClientProvider { get; private set; }
        public IDataService DataService { get; private set; }
        public INetworkUtilDroid NetworkUtil { get; private set; }
        public ILocalServerCheckServiceDroid LocalServerCheckService { get; private set; }
        public IAsyncTimer AsyncTimer { get; private set; }
        public IJsonSerializationService JsonService { get; private set; }
        public IApiCredentialsProvider ApiCredentialsProvider { get; private set; }
        public IUserRegistrationService UserRegistrationService { get; private set; }

        #endregion

        public static Activity MapScreenActivity;

        /// <summary>
        /// This keeps the Java default handler that was installed before this one, so
        /// UncaughtException can pass each crash on after reporting it.
        /// </summary>
        private readonly Thread.IUncaughtExceptionHandler _defaultUncaughtExceptionHandler;

        public JaApp(System.IntPtr handle, Android.Runtime.JniHandleOwnership transer) : base(handle, transer)
        {
            // Dependencies are built here, before OnCreate runs, so LocalServerCheckService is
            // already non-null when OnCreate calls StartChecking.
            InitializeDependencies();

            AppInstance = this;
            AppWideCode.AppStartTime = System.DateTime.Now;

            AppCenter.Start("APP_CENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));

            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;
            // The previous handler must be read before this instance replaces it. If the order
            // were swapped, the saved handler would be this object, and UncaughtException would
            // call itself.
            _defaultUncaughtExceptionHandler = Thread.DefaultUncaughtExceptionHandler;
            Thread.DefaultUncaughtExceptionHandler = this;
        }

        private const string UnhandledError = "UnhandledError";

        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            var ex = (System.Exception)e.ExceptionObject;
            Dictionary<string, string> props = new Dictionary<string, string>
            {
                { UnhandledError, $"AppDomain_{AppLifeCycleIndicator?.CurrentActivity?.GetType().Name ?? "NULL"}" }
            };
            Crashes.TrackError(ex, props);
        }

        private void AndroidEnvironment_UnhandledExceptionRaiser(object sender, Android.Runtime.RaiseThrowableEventArgs e)
        {
            var ex = e.Exception;
            Dictionary<string, string> props = new Dictionary<string, string>
            {
                { UnhandledError, $"AndroidEnvironment_{AppLifeCycleIndicator?.CurrentActivity?.GetType().Name ?? "NULL"}" }
            };
            Crashes.TrackError(ex, props);
        }

        public void UncaughtException(Thread t, Throwable e)
        {
			// When the Throwable wraps another exception, the inner one is reported. The outer e
			// still supplies the "JavaMessage" value and is what gets passed to the saved default
			// handler.
			var ex = e.InnerException ?? e;
            Dictionary<string, string> props = new Dictionary<string, string>
            {
                { UnhandledError, $"Java.Thread.UncaughtException_{AppLifeCycleIndicator?.CurrentActivity?.GetType().Name ?? "NULL"}" },
                { "JavaMessage", e.Message }
            };
			Crashes.TrackError(ex, props);
            // Forwarding lets the platform's default crash handling run after the report. It is
            // skipped when no handler was installed before this one.
            _defaultUncaughtExceptionHandler?.UncaughtException(t, e);
        }

        public void Exit()
        {
            // JavaSystem.Exit(0) terminates the running process with status 0, whoever calls it.
            Java.Lang.JavaSystem.Exit(0);
        }

        public override void OnCreate()
        {
            base.OnCreate();

            // Audio and the media button listener are set up first, before the display points and
            // the lifecycle tracker are created.
            AndroidAudio.SetupMediaButtonListener(this);
            AndroidAudio.GetVolume();

            DisplaySize = new Point();
            DipDisplaySize = new Point();

            AppLifeCycleIndicator = new AppLifeCycle();
            // Registering the tracker lets it see each activity's lifecycle, which is where the
            // crash handlers get CurrentActivity.
            RegisterActivityLifecycleCallbacks(AppLifeCycleIndicator);

            LocalServerCheckService.StartChecking(null);
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
			// StateData.AppStop runs only on termination; OnLowMemory flushes but does not stop
			// the app state.
			StateData.AppStop();
            SaveDelayed.Flush();
            if (AppWideCode.InternalMode)
            {
                Logger.FlushAll();
                Logging.Flush();
                LogCat.Close();
            }
        }

        public override void OnLowMemory()
        {
            base.OnLowMemory();
            // Low memory flushes pending saves and, in internal mode, flushes the logs and closes
            // LogCat while the app keeps running.
            SaveDelayed.Flush();
            if (AppWideCode.InternalMode)
            {
                Logger.FlushAll();
                Logging.Flush();
                LogCat.Close();
            }
        }

		
        private void InitializeDependencies()
        {
            // HttpClientProvider comes first because DataService, LocalServerCheckService and
            // UserRegistrationService all take it. NetworkUtil and DataService must exist before
            // LocalServerCheckService is built.
            HttpClientProvider = new HttpClientProvider();
            DataService = new DataService(HttpClientProvider);
            AsyncTimer = new AsyncTimer();
            NetworkUtil = new NetworkUtilDroid();
            LocalServerCheckService = new LocalServerCheckServiceDroid(HttpClientProvider, NetworkUtil, DataService);
            JsonService = new JsonSerializationService();
            ApiCredentialsProvider = new ApiCredentialsProviderDroid();
            UserRegistrationService = new UserRegistrationService(HttpClientProvider,
                                                                  new EndpointProvider(),
                                                                  JsonService,
                                                                  new LoggingServiceDroid());
        }
    }
}
