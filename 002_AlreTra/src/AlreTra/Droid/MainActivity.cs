/*
 * Hosts the Xamarin.Forms app on Android and wires up process-wide services: crash reporting
 * hooks, Forms and Essentials start-up, a background MadameGrabber initialization and push
 * notification setup. After creation it checks Google Play Services on a background thread. Once
 * MadameGrabber's cloud side is ready, it recreates the notification channel. It also deletes the
 * Firebase instance id whenever the stored token, channel name or hub connection string no longer
 * match, so that a new token is issued and registered by FirebaseService. Intents arriving through
 * OnResume and OnNewIntent become NotificationOpened analytics events. The activity is single-top,
 * so a notification tap on a running app reaches OnNewIntent instead of creating another instance.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using System.Globalization;
using Android;
using Android.Content;
using Android.Util;
using Firebase.Iid;
using System.Drawing;
using Plugin.CurrentActivity;
using Firebase.Crashlytics;
using Firebase.Analytics;
using AndroidX.Core.App;

namespace AlreTra.Droid
{
    [Activity(Label = "AlreTra", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { "OPEN_ACTIVITY_FROM_NOTIFICATION" },
    Categories = new[] { "android.intent.category.DEFAULT" })]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Any exception during start-up is logged to Crashlytics and not rethrown.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            try
            {
                PerformancesMonitor.StartupTicTac.Start();
                // Hooked before the rest of start-up so that crashes and unobserved task faults
                // from this point on are recorded.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
                FFImageLoading.Forms.Platform.CachedImageRenderer.Init(true);
                FirebaseAnalytics.GetInstance(this);

                base.OnCreate(savedInstanceState);
                // Forms flags must be set before Forms.Init for the experimental views to be
                // enabled.
                global::Xamarin.Forms.Forms.SetFlags("CollectionView_Experimental", "CarouselView_Experimental", "IndicatorView_Experimental");
                Xamarin.Forms.Forms.Init(this, savedInstanceState);
                Xamarin.Essentials.Platform.Init(this, savedInstanceState);

                CrossCurrentActivity.Current.Init(this, savedInstanceState);
                ServicesContainer.Instance.Logger.Log("MainActivity.OnCreate");

                // Not awaited, so the UI loads in parallel. Code that needs MadameGrabber checks
                // its CloudInitialized flag or waits for its Initialized event, as OnPostCreate
                // and FirebaseService do.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    ServicesContainer.Instance.Logger.Log("Initializing MadameGrabber");
                    await ServicesContainer.Instance.MadameGrabber.Initialize();
                    ServicesContainer.Instance.Logger.Log("MadameGrabber initialized");
                });

                LoadApplication(new App());
            }
            catch (Exception e)
            {
                ServicesContainer.Instance.Logger.Log("Crash during OnCreate", e);
            }
        }

        // Reports a notification open for the activity's current intent; when that intent has no
        // extras, this sends the bundle null event.
        protected override void OnResume()
        {
            ServicesContainer.Instance.Logger.Log("MainActivity.OnResume");
            SendNotificationOpenedMessage(this.Intent?.Extras);
            // Sent once: later resumes of the same intent find no purpose.
            this.Intent?.RemoveExtra("purpose");
            base.OnResume();
        }


        // Runs after OnCreate; the Play Services check and the hub update go to a pool thread so
        // the UI thread is not held.
        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            base.OnPostCreate(savedInstanceState);
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (!IsPlayServiceAvailable())
                {
                    // Nothing awaits this task, so the exception only ends it and can surface
                    // later through the unobserved task handler registered in OnCreate.
                    throw new Exception("This device does not have Google Play Services and cannot receive push notifications.");
                }
                if (ServicesContainer.Instance.MadameGrabber.CloudInitialized)
                {
                    UpdateNotificationHub();
                }
                else
                {
                    // The hub update is deferred until MadameGrabber raises Initialized, then runs
                    // on a pool thread.
                    ServicesContainer.Instance.MadameGrabber.Initialized += (s, e) =>
                    {
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            UpdateNotificationHub();
                        });
                    };
                }
            });
        }

        // async void, so errors are recorded here and never passed to the caller.
        async void UpdateNotificationHub()
        {
            try
            {
                string notificationHubConnectionString = await ServicesContainer.Instance.MadameGrabber.GetNotificationHubConnectionString();
                string channelName = await ServicesContainer.Instance.MadameGrabber.GetNotificationChannelName();
                // Create notification channel
                CreateNotificationChannel(channelName, "One day, one Madame!", "Recevoir une notification dès que la Madame du jour a changé!");

                string notificationToken = ServicesContainer.Instance.NotificationsSettings.NotificationToken;
                string currentConnectedNotificationHub = ServicesContainer.Instance.NotificationsSettings.EveryDayMadameChannelName;
                string currentNotificationHubConnectionString = ServicesContainer.Instance.NotificationsSettings.NotificationHubConnectionString;

                // A mismatch means no token was ever obtained or the token was registered for a
                // different hub. For example, if the stored channel name differs from the one
                // MadameGrabber now returns, the instance id is deleted. The new token then goes
                // through FirebaseService.OnNewToken, which registers it and stores the new name
                // and connection string.
                if (string.IsNullOrEmpty(notificationToken) ||
                    currentConnectedNotificationHub != channelName ||
                    currentNotificationHubConnectionString != notificationHubConnectionString)
                {
                    try
                    {
#pragma warning disable CS0618 // Le type ou le membre est obsolète
                        FirebaseInstanceId.Instance.DeleteInstanceId();
#pragma warning restore CS0618 // Le type ou le membre est obsolète
                    }
                    catch (Exception e)
                    {
                        ServicesContainer.Instance.Logger.RecordException(e);
                    }
                }
            }
            catch (Exception e)
            {
                ServicesContainer.Instance.Logger.RecordException(e);
            }
        }
        protected override void OnNewIntent(Intent intent)
        {
            if (intent != null && intent.Extras != null)
            {
                SendNotificationOpenedMessage(intent.Extras);
            }
            base.OnNewIntent(intent);
        }

        // Counts a notification open only when the extras carry purpose OneDayOneMadame; any other
        // non-null bundle sends nothing. With a UTCReception stamp, the delay is sent in whole
        // seconds: received at 10:00:00 UTC and opened at 10:02:30.7 gives 150. An unparsable
        // stamp is recorded as an exception and no event is sent.
        public static void SendNotificationOpenedMessage(Bundle bundle)
        {
            if (bundle == null)
            {
                EventTrackerDroid.Instance.SendEvent("bundle null");
            }
            else
            {
                if (bundle.ContainsKey("purpose") && bundle.GetString("purpose") == "OneDayOneMadame")
                {
                    string notificationUTCReception = bundle.GetString("UTCReception");
                    if (!string.IsNullOrEmpty(notificationUTCReception))
                    {
                        try
                        {
                            var utcReception = DateTime.Parse(notificationUTCReception, CultureInfo.InvariantCulture);
                            var elapsedTime = DateTime.UtcNow - utcReception;
                            EventTrackerDroid.Instance.SendEvent("NotificationOpened", new System.Collections.Generic.Dictionary<string, object>
                            {
                                {"ElapsedTimeInSecond", (int)elapsedTime.TotalSeconds }
                            });
                        }
                        catch (Exception e)
                        {
                            ServicesContainer.Instance.Logger.RecordException(e);
                        }
                    }
                    else
                    {
                        EventTrackerDroid.Instance.SendEvent("NotificationOpened");
                    }
                }
            }
        }

        // Logs why Play Services cannot be used, telling user-resolvable errors apart from an
        // unsupported device, and returns false in either case.
        bool IsPlayServiceAvailable()
        {
            int resultCode = Android.Gms.Common.GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != Android.Gms.Common.ConnectionResult.Success)
            {
                if (Android.Gms.Common.GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Log.Debug("XamarinNotify", Android.Gms.Common.GoogleApiAvailability.Instance.GetErrorString(resultCode));
                else
                {
                    Log.Debug("XamarinNotify", "This device is not supported");
                }
                return false;
            }
            else
                return true;
        }

        // Acts only from API 26 (O), where channels exist. Any existing channel with this id is
        // deleted before the new one is created. The three-argument FromArgb takes red, green and
        // blue at full alpha and is converted to an Android ARGB int.
        void CreateNotificationChannel(string channelId, string channelName, string channelDescription)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var nc = new NotificationChannel(channelId, channelName, NotificationImportance.Default)
                {
                    Description = channelDescription,
                    LightColor = Color.FromArgb(255, 31, 35).ToArgb()
                };
                nc.EnableLights(true);
                var nm = (NotificationManager)GetSystemService(NotificationService);
                nm.DeleteNotificationChannel(channelId);
                nm.CreateNotificationChannel(nc);
            }
        }

        // Records faulted tasks that nobody observed, such as the Play Services check in
        // OnPostCreate, once the runtime raises the event.
        private static void TaskSchedulerOnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            ServicesContainer.Instance.Logger.RecordException(unobservedTaskExceptionEventArgs.Exception);
        }

        // Records unhandled exceptions from any thread before the process goes down.
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            ServicesContainer.Instance.Logger.RecordException(unhandledExceptionEventArgs.ExceptionObject as Exception);
        }
    }
}
