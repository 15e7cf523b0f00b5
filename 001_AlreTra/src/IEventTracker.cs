/*
 * Sends analytics events by id: bare, with one named value, or with several parameters.
 */
using System.Collections.Generic;

namespace AlreTra
{
    public interface IEventTracker
    {
        void SendEvent(string eventId);

        void SendEvent(string eventId, string paramName, string value);

        void SendEvent(string eventId, IDictionary<string, object> parameters);
    }
}
