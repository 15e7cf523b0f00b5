/*
 * App-wide settings as static properties with public setters, so any code can replace a default at
 * runtime: subscription tag sets, push payload templates and service addresses.
 */
namespace AlreTra
{
    public static class Constants
    {
        public static string[] SubscriptionTags { get; set; } = new string[] { "default" };
        public static string[] DebugSubscriptionTags { get; set; } = new string[] { "default", "debug" };
        /// <summary>
        /// Data-only push payload; $(NewMadame) and $(NewMadameTitle) are template placeholders for
        /// the message and its title.
        /// </summary>
        public static string FCMTemplateBody { get; set; } = "{\"data\":{\"message\":\"$(NewMadame)\",\"title\":\"$(NewMadameTitle)\"}}";
        /// <summary>
        /// Unlike the data-only template, this one has a visible notification block with a click
        /// action, a data block with a purpose and a $(UTCReception) placeholder, and high
        /// priority.
        /// </summary>
        public static string FCMTemplateBodyNotification { get; set; } = "{\"notification\":{\"body\":\"$(NewMadame)\"," +
                                                           "\"title\":\"$(NewMadameTitle)\",\"click_action\":\"OPEN_ACTIVITY_FROM_NOTIFICATION\"},\"data\":" +
                                                           "{\"purpose\":\"OneDayOneMadame\",\"UTCReception\":\"$(UTCReception)\"}, \"priority\":\"high\"}";
        /// <summary>
        /// Where the app reads its days, spare pictures, new packages and day pages; the start
        /// and the tests point them at this machine.
        /// </summary>
        public static string StorageConnectionString { get; set; } = "UseDevelopmentStorage=true";
        public static string PictureStoreAddress { get; set; } = "https://picturestore.example/pictures/";
        public static string ReleasesAddress { get; set; } = "https://releases.storage.example/apps/";
        /// <summary>
        /// GrabMadame appends year/month/day/ straight onto this address, so it must end with a
        /// slash.
        /// </summary>
        public static string SiteAddress { get; set; } = "http://www.bonjourmadame.fr/";
        public static string APNTemplateBody { get; set; } = "{\"aps\":{\"alert\":\"$(messageParam)\"}}";
    }
}
