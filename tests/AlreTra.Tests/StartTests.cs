/*
 * Drives the running app through the start program's text commands (tap, pan, pinch, resize,
 * swipe, toggle) and checks the pages, the shared settings and what the app prints. It covers the
 * splash, zoom and gestures on a card, video playback, sharing, the website button, the
 * required-update panel, the hidden menu and the options. Each test starts after a Restart. Tests
 * that change settings, stored tables, addresses or the window size restore them in finally
 * blocks, since the app and its data last for the whole run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Azure.Data.Tables;
using AlreTra.Desktop;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static AlreTra.Tests.AppFixture;

namespace AlreTra.Tests
{
    public class StartTests
    {
        static Settings.GlobalSettings Settings => ServicesContainer.Instance.GlobalSettings;

        public StartTests()
        {
            Restart();
        }

        /// <summary>
        /// Looks up a named element of the main page on the app loop.
        /// </summary>
        static VisualElement OnPage(string name) => OnMain(() => Main.FindByName<VisualElement>(name));

        /// <summary>
        /// Looks up a named element of the current card on the app loop.
        /// </summary>
        static T InCard<T>(string name) where T : Element => OnMain(() => Card.FindByName<T>(name));

        [Fact]
        public void TheSplash_WaitsForTheNotificationRegistration()
        {
            // With registration marked unfinished, the restarted splash must stay up. The sleep
            // gives it time to hide if it wrongly would, and RefreshToken then completes the
            // registration so the splash can close.
            ServicesContainer.Instance.NotificationsSettings.NotificationRegistrationCompleted = false;
            var printed = Printed();
            Restart();
            Thread.Sleep(1500);
            Assert.True(OnPage("SplashGrid").IsVisible);

            DependencyService.Get<BichonFX.INotificationService>().RefreshToken();

            WaitUntil(() => !OnPage("SplashGrid").IsVisible, "splash hidden");
            Assert.Contains("Event Startup TimeInSeconds=", printed());
            Assert.Contains("with tags default:", printed());
            Assert.Equal(VersionTracking.CurrentVersion, OnMain(() => Main.FindByName<Label>("version").Text));
        }

        [Fact]
        public void ACardZoomsOnTap_PinchesAndPans_AndAWeekendTapOpensTheDaysPage()
        {
            Start.Execute("tap Image");
            // Zooming on the picture also turns off carousel swiping, so later pans move the
            // picture rather than the carousel.
            Assert.True(OnMain(() => Card.ZoomedOnImage));
            Assert.False(Carousel.IsSwipeEnabled);

            // The window is set to a known size first. A pan of 10 0 then gives a TranslationX of
            // exactly 10, while the pinch only has to change the scale.
            Start.Execute("resize 400 800");
            Start.Execute("pan BigImage 10 0");
            Assert.Equal(10, OnMain(() => InCard<VisualElement>("BigImage").TranslationX));
            var scale = OnMain(() => InCard<VisualElement>("BigImage").Scale);
            Start.Execute("pinch Scroller 3");
            Assert.NotEqual(scale, OnMain(() => InCard<VisualElement>("BigImage").Scale));
            Start.Execute("pan BigImage 10 10");

            Start.Execute("tap BigImage");
            Assert.False(OnMain(() => Card.ZoomedOnImage));
            Assert.True(Carousel.IsSwipeEnabled);

            // Range(2, 7) gives offsets 2 to 8, a full week, so one of them is always a Saturday
            // at least two days back. On that day a tap on the picture opens the day's page
            // instead of zooming.
            var saturday = Enumerable.Range(2, 7).First(d => DateTime.UtcNow.AddDays(-d).DayOfWeek == DayOfWeek.Saturday);
            var printed = Printed();
            ShowDay(saturday);
            Start.Execute("tap Image");
            var page = ServicesContainer.Instance.MadameGrabber.GetMadameUrl(DateTime.UtcNow.AddDays(-saturday));
            Assert.Contains("Launcher.OpenAsync " + page, printed());
            Assert.False(OnMain(() => Card.ZoomedOnImage));
        }

        [Fact]
        public void AVideoCard_PlaysAndPausesOnTap()
        {
            ShowDay(3);
            var video = InCard<FormsVideoLibrary.VideoPlayer>("Video");
            // The video starts playing once its card is shown, and a tap is expected to pause it.
            WaitUntil(() => video.Status == FormsVideoLibrary.VideoStatus.Playing, "video playing");

            Start.Execute("tap Video");

            WaitUntil(() => video.Status == FormsVideoLibrary.VideoStatus.Paused, "video paused");
        }

        [Fact]
        public void Share_SendsTheTitleAndTheDaysPageAsText()
        {
            var printed = Printed();
            Start.Execute("tap Share");

            var page = ServicesContainer.Instance.MadameGrabber.GetMadameUrl(DateTime.UtcNow);
            WaitUntil(() => printed().Contains("Event share"), "shared");
            // The shared text is the title, a newline and the day's page address. A
            // NewSharedMadame event naming that address follows.
            Assert.Contains("Share.RequestAsync Partage de Madame: Madame du jour" + Environment.NewLine + page, printed());
            Assert.Contains("Event NewSharedMadame URL=" + page, printed());

            // A card whose day is not loaded has nothing to share.
            Show(new MadameViewModel(DateTime.UtcNow.Date.AddDays(-40)));
            // The new view model is shown without waiting for it to load, so the tap finds nothing
            // to share and must neither crash nor log any event.
            printed = Printed();
            Start.Execute("tap Share");
            Assert.DoesNotContain("Crash", printed());
            Assert.DoesNotContain("Event", printed());
        }

        [Theory]
        [InlineData(0, "jfif")]
        [InlineData(2, "gif")]
        [InlineData(3, "bmp")]
        [InlineData(5, "png")]
        public void ShareImageDirectly_SharesTheSparePictureAsATypedFile(int daysAgo, string type)
        {
            // With the setting on, the spare picture is written into the cache's Share folder as
            // the key plus an extension matching its content. For example, two days ago is
            // expected as gif and five days ago as png.
            Settings.ShareImageDirectly = true;
            try
            {
                var key = ((MadameViewModel)ShowDay(daysAgo).BindingContext).MadameKey;
                var printed = Printed();
                Start.Execute("tap Share");

                var file = Path.Combine(FileSystem.CacheDirectory, "Share", key + "." + type);
                WaitUntil(() => printed().Contains("Event share"), "shared");
                Assert.Contains($"Share.RequestAsync Partage de Madame: file {file}", printed());
                Assert.True(File.Exists(file));
            }
            finally
            {
                Settings.ShareImageDirectly = false;
            }
        }

        [Fact]
        public void TheWebsiteButton_OpensTheCardsWebsite()
        {
            var printed = Printed();
            Start.Execute("tap Website");

            Assert.Contains("Launcher.OpenAsync https://www.example.org/madame-du-jour", printed());
        }

        [Fact]
        public void ARequiredUpdate_ShowsThePanelAndDownloadsTheAlphaPackage()
        {
            var versions = new TableClient(Constants.StorageConnectionString, "VersionCompatibility");
            // Raising the required Android version in the stored table makes the running version
            // too old, so the restart should show the update panel instead of the carousel.
            versions.UpsertEntity(new TableEntity("VersionCompatibility", "Android") { ["Version"] = "9.0.0" });
            Settings.AlphaProgram = true;
            try
            {
                Restart();
                WaitUntil(() => OnPage("VersionUpdate").IsVisible && !OnPage("MadameToday").IsVisible, "update panel");

                var printed = Printed();
                // The extra missing folder makes the first download fail with a WebException.
                // PointAtThisMachine then restores the addresses so the retry can succeed.
                Constants.ReleasesAddress += "missing/";
                Start.Execute("tap Mettre à jour");
                WaitUntil(() => printed().Contains("Exception System.Net.WebException"), "download failed");
                DesktopStart.PointAtThisMachine();

                // A failed download can be tried again.
                Start.Execute("tap Mettre à jour");
                WaitUntil(() => Main.DownloadApkProgress == 1, "download done");
                WaitUntil(() => printed().Contains("Install "), "installed");
                // With AlphaProgram on, the package is expected from the alpha folder of the
                // releases address.
                Assert.Contains("from " + Constants.ReleasesAddress + "alpha/app.apk", printed());

                Start.Execute("tap téléchargez l'apk ici");
                Assert.Contains("Launcher.OpenAsync https://www.downloads.example/", printed());
            }
            finally
            {
                Settings.AlphaProgram = false;
                DesktopStart.PointAtThisMachine();
                // Seed.Run rewrites the stored data, so later restarts see the normal required
                // version again.
                Seed.Run();
            }
        }

        [Fact]
        public void TheMenu_OpensFromTheEleventhTapOnTheFirstCard_AndClosesOnAPageChange()
        {
            var menu = (FlyoutPage)Start.App.MainPage;
            var printed = Printed();
            // The first ten taps on the first card leave the menu locked. The eleventh opens it
            // with its gesture enabled, and swiping to another page closes it and disables the
            // gesture again.
            for (var tap = 1; tap <= 10; tap++)
            {
                Start.Execute("tap MadameToday");
            }
            Start.Execute("menu");
            Assert.Contains("Menu locked", printed());

            Start.Execute("tap MadameToday");
            Assert.True(menu.IsPresented);
            Assert.True(menu.IsGestureEnabled);

            Start.Execute("swipe left");
            Assert.False(menu.IsPresented);
            Assert.False(menu.IsGestureEnabled);
        }

        [Fact]
        public void TheOptions_ArePersisted_RefreshTheToken_UnlockAlphaAfterSevenTaps_AndCrash()
        {
            // Opens the menu so the option controls can be reached by their labels.
            OnMain(() => ((FlyoutPage)Start.App.MainPage).IsPresented = true);
            try
            {
                var token = ServicesContainer.Instance.NotificationsSettings.NotificationToken;
                var printed = Printed();
                Start.Execute("toggle Debug Notifications");
                // Turning on debug notifications re-registers with the debug tag added and is
                // expected to change the token.
                WaitUntil(() => printed().Contains("with tags default,debug:"), "registered with debug tags");
                Assert.NotEqual(token, ServicesContainer.Instance.NotificationsSettings.NotificationToken);
                Assert.Equal(string.Empty, List.BootInformation);

                Start.Execute("toggle Share image directly");
                // Options are persisted in preferences.txt inside the data folder that the fixture
                // put in ALRETRA_DATA.
                Assert.Contains("ShareImageDirectly=True", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("ALRETRA_DATA"), "preferences.txt")));

                // Six taps on the separator leave alpha off, the seventh turns it on, and the
                // toggle then turns it off again.
                for (var tap = 1; tap <= 6; tap++)
                {
                    Start.Execute("tap Separator");
                }
                Assert.False(Settings.AlphaProgram);
                Start.Execute("tap Separator");
                Assert.True(Settings.AlphaProgram);
                Start.Execute("toggle α version");
                Assert.False(Settings.AlphaProgram);

                // The crash option is expected to surface as an ArgumentNullException thrown
                // through Execute.
                Assert.Throws<ArgumentNullException>(() => Start.Execute("tap Crash this motherf***"));
            }
            finally
            {
                // Every option touched above goes back to off, so later restarts see the defaults.
                Settings.DebugNotifications = false;
                Settings.ShareImageDirectly = false;
                Settings.AlphaProgram = false;
            }
        }

        [Fact]
        public void Resizing_RefreshesTheCarouselAtTheNewSize()
        {
            var before = List.Mesdames;
            Start.Execute("resize 500 900");
            try
            {
                // Resizing rebuilds the list, and the card is expected to take the new width. The
                // finally block restores the 400 by 800 size that the gesture test relies on.
                WaitUntil(() => List.Mesdames != before, "list rebuilt");
                WaitUntil(() => Card.Width == 500, "card at the new size");
            }
            finally
            {
                Start.Execute("resize 400 800");
            }
        }
    }
}
