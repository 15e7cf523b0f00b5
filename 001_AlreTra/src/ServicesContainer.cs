/*
 * Keeps one shared instance, built by the static field initializer, that owns the app's services.
 * The URL grabber and both settings objects are constructed directly, while the event tracker, APK
 * installer and logger are looked up through Xamarin.Forms DependencyService.
 */
using Xamarin.Forms;

namespace AlreTra
{
    public class ServicesContainer
    {
        #region Instance
        static readonly ServicesContainer _Instance = new ServicesContainer();

        public static ServicesContainer Instance
        {
            get
            {
                return _Instance;
            }
        }
        #endregion

        public MadameURLGrabber MadameGrabber { get; }
        public Settings.GlobalSettings GlobalSettings { get; }
        public Settings.NotificationsSettings NotificationsSettings { get; }

        public IApkInstaller ApkInstaller { get; }
        public IEventTracker EventTracker { get; }
        public ILogger Logger { get; }

        /// <summary>
        /// Each DependencyService lookup has its own try block, so a failing lookup leaves only
        /// that property null and the rest still get set. Callers should check EventTracker,
        /// ApkInstaller and Logger for null.
        /// </summary>
        ServicesContainer()
        {
            try
            {
                EventTracker = DependencyService.Get<IEventTracker>();
            }
            catch
            {

            }

            MadameGrabber = new MadameURLGrabber();
            NotificationsSettings = new Settings.NotificationsSettings();
            GlobalSettings = new Settings.GlobalSettings();

            try
            {
                ApkInstaller = DependencyService.Get<IApkInstaller>();
            }
            catch
            {

            }

            try
            {
                Logger = DependencyService.Get<ILogger>();
            }
            catch
            {

            }
    
        }
    }
}
