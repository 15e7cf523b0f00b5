/*
 * Logs messages, alone or with an exception, records exceptions and sets a user identifier.
 */
using System;

namespace AlreTra
{
    public interface ILogger
    {
        void Log(string message);

        void Log(string message, Exception exception);

        void RecordException(Exception exception);

        void SetUserId(string identifier);
    }
}
