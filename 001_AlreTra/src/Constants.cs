namespace AlreTra
{
    public static class Constants
    {
        /// <summary>
        /// Devices register under these tags; a push sent to "default" reaches every release
        /// install.
        /// </summary>
        public static string[] SubscriptionTags { get; set; } = new string[] { "default" };
        public static string[] DebugSubscriptionTags { get; set; } = new string[] { "default", "debug" };
        /// <summary>
        /// The $(...) placeholders are filled per send from template properties; data-only payloads
        /// leave display to the app.
        /// </summary>
        public static string FCMTemplateBody { get; set; } = "{\"data\":{\"message\":\"$(NewMadame)\",\"title\":\"$(NewMadameTitle)\"}}";
        /// <summary>
        /// Carries both a visible notification and data; click_action must match the activity's
        /// intent filter name.
        /// </summary>
        public static string FCMTemplateBodyNotification { get; set; } = "{\"notification\":{\"body\":\"$(NewMadame)\"," +
                                                           "\"title\":\"$(NewMadameTitle)\",\"click_action\":\"OPEN_ACTIVITY_FROM_NOTIFICATION\"},\"data\":" +
                                                           "{\"purpose\":\"OneDayOneMadame\",\"UTCReception\":\"$(UTCReception)\"}, \"priority\":\"high\"}";
        public static string APNTemplateBody { get; set; } = "{\"aps\":{\"alert\":\"$(messageParam)\"}}";
    }
}
