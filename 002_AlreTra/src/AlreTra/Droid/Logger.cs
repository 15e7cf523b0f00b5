/*
 * Implements ILogger on Firebase Crashlytics: messages become log lines attached to reports,
 * exceptions are converted to Java throwables and recorded as non-fatal reports, and the user id
 * tags later reports.
 */
using System;
using Firebase.Crashlytics;

[assembly: Xamarin.Forms.Dependency(typeof(AlreTra.Droid.Logger))]

namespace AlreTra.Droid
{
    public class Logger : ILogger
    {
        public void Log(string message)
        {
            FirebaseCrashlytics.Instance.Log(message);
        }

        public void Log(string message, Exception exception)
        {
            this.Log(message);
            this.RecordException(exception);
        }
        public void RecordException(Exception exception)
        {
            FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(exception));
        }
        public void SetUserId(string identifier)
        {
            FirebaseCrashlytics.Instance.SetUserId(identifier);
        }
    }
}
