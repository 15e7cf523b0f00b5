/*
 * Lets shared code force a new push token. The Firebase instance id is deleted on a pool thread
 * because the call blocks, and any failure is recorded in Crashlytics instead of thrown.
 * FirebaseService then receives the new token.
 */
using System;
using Firebase.Iid;

[assembly: Xamarin.Forms.Dependency(typeof(AlreTra.Droid.NotificationService))]

namespace AlreTra.Droid
{
    internal class NotificationService : BichonFX.INotificationService
    {
        public NotificationService()
        {

        }
        public void RefreshToken()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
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
            });
        }

    }
}
