/*
 * Handles Firebase Cloud Messaging callbacks. Each incoming push is tracked and re-shown as a
 * local notification that opens MainActivity. Each new token is stored in settings and registered
 * as a template with an Azure Notification Hub. Registration needs the hub connection string and
 * channel name from MadameGrabber, so it runs at once only when its cloud side is initialized;
 * otherwise it waits for the Initialized event. NotificationRegistrationCompleted becomes false
 * when a token arrives and true only after a registration succeeds. The channel name stored at
 * that point is the channel id that later local notifications are posted on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AndroidX.Core.App;
using Android.App;
using Android.Content;
using Android.OS;
using Firebase.Messaging;
using Android.Media;
using Android.Provider;
using System.Threading.Tasks;
using Firebase.Crashlytics;

namespace AlreTra.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseService : FirebaseMessagingService
    {
        // Title and body come from the notification payload when there is one, otherwise from the
        // data keys title and message; with a null message both stay empty strings.
        public override void OnMessageReceived(RemoteMessage message)
        {
            // Tracked before anything else, with the reception time written in invariant culture.
            EventTrackerDroid.Instance.SendEvent("NotificationReceived", new Dictionary<string, object>
            {
                {"UTC_Reception", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture)}
            });
            base.OnMessageReceived(message);

            var body = string.Empty;
            var title = string.Empty;

            if (message != null)
            {
                RemoteMessage.Notification notif = message.GetNotification();
                if (notif != null)
                {
                    title = notif.Title;
                    body = notif.Body;
                }
                else
                {
                    message.Data.TryGetValue("title", out title);
                    message.Data.TryGetValue("message", out body);
                }
            }

            // Passed in body, title order to match SendLocalNotification's parameters, so the body
            // arrives as url.
            SendLocalNotification(body, title);
        }

        public override void OnNewToken(string token)
        {
            // Cleared first so the flag reads false until this new token has been registered.
            ServicesContainer.Instance.NotificationsSettings.NotificationRegistrationCompleted = false;
            ServicesContainer.Instance.NotificationsSettings.NotificationToken = token;
            if (ServicesContainer.Instance.MadameGrabber.CloudInitialized)
            {
                SendRegistrationToServer(token);
            }
            else
            {
                // The registration runs on a pool thread when MadameGrabber raises Initialized.
                ServicesContainer.Instance.MadameGrabber.Initialized += (s, e) =>
                {
                    Task.Factory.StartNew(() =>
                    {
                        SendRegistrationToServer(token);
                    });
                };
            }
        }

        // The body travels only as the message extra of the launch intent; the visible
        // notification shows the title alone. UTCReception records when the push arrived, in the
        // invariant format that MainActivity parses back.
        private void SendLocalNotification(string url, string madameTitle)
        {
            Intent intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("message", url);
            intent.PutExtra("title", madameTitle);
            intent.PutExtra("UTCReception", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);
            var title = madameTitle ?? "";
            var smallIcon = Resource.Drawable.ic_stat_ic_notification;

            var notificationBuilder = default(NotificationCompat.Builder);
            
            // From API 26 (O) a notification must name a channel. The id used is the channel name
            // saved by SendRegistrationToServer, which MainActivity also creates as a notification
            // channel.
            if(Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channelId = ServicesContainer.Instance.NotificationsSettings.EveryDayMadameChannelName;
                notificationBuilder = new NotificationCompat.Builder(this, channelId);
                notificationBuilder = notificationBuilder.SetContentTitle(title).SetSmallIcon(smallIcon).SetAutoCancel(true).SetContentIntent(pendingIntent);
            }
            else
            {
                notificationBuilder = new NotificationCompat.Builder(this);
                notificationBuilder = notificationBuilder.SetContentTitle(title).SetSmallIcon(smallIcon).SetAutoCancel(true).SetContentIntent(pendingIntent);
            }
            var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
            // The id is fixed at 0, so each new push replaces the previous notification instead of
            // stacking.
            notificationManager.Notify(0, notificationBuilder.Build());
        }

        // Registers the token with the hub under a template, using the debug tags when the
        // DebugNotifications setting is on. The connection string, channel name and completed flag
        // are saved only after RegisterTemplate returns. On any exception they keep their old
        // values and the failure is only logged.
        private async void SendRegistrationToServer(string token)
        {
            try
            {
                string notificationHubConnectionString = await ServicesContainer.Instance.MadameGrabber.GetNotificationHubConnectionString();
                string channelName = await ServicesContainer.Instance.MadameGrabber.GetNotificationChannelName();
                var notificationHub = new global::WindowsAzure.Messaging.NotificationHub(channelName, notificationHubConnectionString, this);
                var subscriptionTags = Constants.SubscriptionTags;
                if (ServicesContainer.Instance.GlobalSettings.DebugNotifications)
                {
                    subscriptionTags = Constants.DebugSubscriptionTags;
                }
                notificationHub.RegisterTemplate(token, "defaultTemplate", Constants.FCMTemplateBodyNotification, subscriptionTags);
                ServicesContainer.Instance.NotificationsSettings.NotificationHubConnectionString = notificationHubConnectionString;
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
