/*
 * Two settings groups, app-wide flags and notification registration data, sit on a common base,
 * with one Preferences key per property. Getters read Preferences on every call, with false or
 * null as the default. Nothing is cached in the objects, so two instances see the same stored
 * values. A change is announced only by the instance whose setter made it.
 */
using System.ComponentModel;
using Xamarin.Essentials;

namespace AlreTra.Settings
{
    /// <summary>
    /// Each value is read from and written to Preferences under its property name, so it is kept
    /// across starts; a write that changes it raises PropertyChanged.
    /// </summary>
    public abstract class PreferencesSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set(string key, bool value)
        {
            // Compared with the same false default the getters use. Setting false on a key that
            // was never written therefore stores nothing and raises no event.
            if (Preferences.Get(key, false) != value)
            {
                Preferences.Set(key, value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
            }
        }

        protected void Set(string key, string value)
        {
            // For strings, != compares contents, so writing the same text again, or null to a key
            // that was never written, is a no-op.
            if (Preferences.Get(key, null) != value)
            {
                Preferences.Set(key, value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
            }
        }
    }

    public class GlobalSettings : PreferencesSettings
    {
        public bool NoMadameLimit { get => Preferences.Get(nameof(NoMadameLimit), false); set => Set(nameof(NoMadameLimit), value); }
        public bool DebugNotifications { get => Preferences.Get(nameof(DebugNotifications), false); set => Set(nameof(DebugNotifications), value); }
        public bool ShareImageDirectly { get => Preferences.Get(nameof(ShareImageDirectly), false); set => Set(nameof(ShareImageDirectly), value); }
        public bool AlphaProgram { get => Preferences.Get(nameof(AlphaProgram), false); set => Set(nameof(AlphaProgram), value); }
    }

    public class NotificationsSettings : PreferencesSettings
    {
        public string NotificationToken { get => Preferences.Get(nameof(NotificationToken), null); set => Set(nameof(NotificationToken), value); }
        public bool NotificationRegistrationCompleted { get => Preferences.Get(nameof(NotificationRegistrationCompleted), false); set => Set(nameof(NotificationRegistrationCompleted), value); }
        public string NotificationHubConnectionString { get => Preferences.Get(nameof(NotificationHubConnectionString), null); set => Set(nameof(NotificationHubConnectionString), value); }
        public string EveryDayMadameChannelName { get => Preferences.Get(nameof(EveryDayMadameChannelName), null); set => Set(nameof(EveryDayMadameChannelName), value); }
    }
}
