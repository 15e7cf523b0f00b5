// Stand-ins on this desktop for the services that only the Android head has: the apk installer,
// the event tracker, the logger and the push notification registration (Firebase and the Azure
// notification hub are not reached; what they would be sent is printed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace AlreTra.Desktop
{
    class DesktopApkInstaller : IApkInstaller
    {
        public event EventHandler<InstallationEventArgs> OnInstallationProgress;

        /// <summary>
        /// Downloads the package for real into the cache, reporting the progress as
        /// AndroidInstaller does; the install itself is only printed.
        /// </summary>
        public async void InstallApk(string url)
        {
            string path = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(url));
            var webClient = new WebClient();
            webClient.DownloadProgressChanged += (s, e) => OnInstallationProgress?.Invoke(this, new InstallationEventArgs(true, e.ProgressPercentage));
            webClient.DownloadFileCompleted += (s, e) => OnInstallationProgress?.Invoke(this, new InstallationEventArgs(e.Error == null, e.Error == null ? 100 : 0));
            try
            {
                await webClient.DownloadFileTaskAsync(new Uri(url), path);
                ServicesContainer.Instance.EventTracker.SendEvent("NewUpdateComplete");
                Console.WriteLine($"Install {path} ({new FileInfo(path).Length} bytes) from {url}");
            }
            catch (Exception e)
            {
                ServicesContainer.Instance.Logger.RecordException(e);
            }
        }
    }

    class DesktopEventTracker : IEventTracker
    {
        public void SendEvent(string eventId) => SendEvent(eventId, null);

        public void SendEvent(string eventId, string paramName, string value)
        {
            SendEvent(eventId, new Dictionary<string, object> { { paramName, value } });
        }

        public void SendEvent(string eventId, IDictionary<string, object> parameters)
        {
            Console.WriteLine($"Event {eventId} {string.Join(" ", (parameters ?? new Dictionary<string, object>()).Select(p => p.Key + "=" + p.Value))}");
        }
    }

    class DesktopLogger : ILogger
    {
        public void Log(string message) => Console.WriteLine("Log " + message);

        public void Log(string message, Exception exception)
        {
            Log(message);
            RecordException(exception);
        }

        public void RecordException(Exception exception) => Console.WriteLine("Exception " + exception);

        public void SetUserId(string identifier) => Console.WriteLine("User " + identifier);
    }

    /// <summary>
    /// RefreshToken gives a new token, which is then registered as FirebaseService does on
    /// Android.
    /// </summary>
    class DesktopNotificationService : BichonFX.INotificationService
    {
        public void RefreshToken()
        {
            // The token is a random GUID made on this machine, where Firebase would issue one from
            // its own servers.
            Task.Run(() => OnNewToken(Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// MainActivity.UpdateNotificationHub's part: a new token when there is none yet or the
        /// cloud names another hub.
        /// </summary>
        public async Task UpdateNotificationHub()
        {
            var settings = ServicesContainer.Instance.NotificationsSettings;
            if (string.IsNullOrEmpty(settings.NotificationToken)
                || settings.EveryDayMadameChannelName != await ServicesContainer.Instance.MadameGrabber.GetNotificationChannelName()
                || settings.NotificationHubConnectionString != await ServicesContainer.Instance.MadameGrabber.GetNotificationHubConnectionString())
            {
                RefreshToken();
            }
        }

        void OnNewToken(string token)
        {
            ServicesContainer.Instance.NotificationsSettings.NotificationRegistrationCompleted = false;
            ServicesContainer.Instance.NotificationsSettings.NotificationToken = token;
            if (ServicesContainer.Instance.MadameGrabber.CloudInitialized)
            {
                SendRegistrationToServer(token);
            }
            else
            {
                ServicesContainer.Instance.MadameGrabber.Initialized += (s, e) => SendRegistrationToServer(token);
            }
        }

        async void SendRegistrationToServer(string token)
        {
            try
            {
                string connectionString = await ServicesContainer.Instance.MadameGrabber.GetNotificationHubConnectionString();
                string channelName = await ServicesContainer.Instance.MadameGrabber.GetNotificationChannelName();
                var subscriptionTags = ServicesContainer.Instance.GlobalSettings.DebugNotifications ? Constants.DebugSubscriptionTags : Constants.SubscriptionTags;
                Console.WriteLine($"Register {token} on hub {channelName} with tags {string.Join(",", subscriptionTags)}: {Constants.FCMTemplateBodyNotification}");
                ServicesContainer.Instance.NotificationsSettings.NotificationHubConnectionString = connectionString;
                ServicesContainer.Instance.NotificationsSettings.EveryDayMadameChannelName = channelName;
                ServicesContainer.Instance.NotificationsSettings.NotificationRegistrationCompleted = true;
            }
            catch (Exception e)
            {
                ServicesContainer.Instance.Logger.Log("Exception while sending registration to the server!", e);
            }
        }
    }
}
