/*
 * Sends analytics events two ways: a request carrying the event name goes to a remote function,
 * then the event and its parameters go to Firebase Analytics. Both shorter overloads funnel into
 * the dictionary overload. The static Instance lets code outside dependency injection, such as the
 * notification paths, use the same tracker.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using BichonFX;
using Firebase.Analytics;
using Xamarin.Forms;

[assembly: Dependency(typeof(AlreTra.Droid.EventTrackerDroid))]

namespace AlreTra.Droid
{
    public class EventTrackerDroid : IEventTracker
    {
        public static EventTrackerDroid Instance { get; } = new EventTrackerDroid();
        public void SendEvent(string eventId) => SendEvent(eventId, null);

        public void SendEvent(string eventId, string paramName, string value)
        {
            SendEvent(eventId, new Dictionary<string, object> { { paramName, value } });
        }

        /// <summary>
        /// async void, so callers never wait for either send. Parameters reach only Firebase, and
        /// only string and int values are copied into the bundle; a long or double value, for
        /// example, is left out.
        /// </summary>
        public async void SendEvent(string eventId, IDictionary<string, object> parameters)
        {
            await Utilities.SendRequest("https://functions.example/api/SendEvent", $"{{\"name\":\"{eventId}\"}}");
            // Only the Firebase part sits inside the try; any exception raised there is swallowed
            // so it never reaches the caller.
            try
            {
                FirebaseAnalytics firebaseAnalytics = FirebaseAnalytics.GetInstance(Forms.Context);

                if (parameters == null)
                {
                    firebaseAnalytics.LogEvent(eventId, null);
                }
                else
                {
                    Bundle bundle = new Bundle();
                    foreach (var parameter in parameters)
                    {
                        switch (parameter.Value)
                        {
                            case string stringValue:
                                bundle.PutString(parameter.Key, stringValue);
                                break;
                            case int intValue:
                                bundle.PutInt(parameter.Key, intValue);
                                break;
                        }
                    }
                    firebaseAnalytics.LogEvent(eventId, bundle);
                }
            }
            catch { }
        }
    }
}
