/*
 * Tests the app against its seeded cloud data. It checks which days the list holds in week and
 * unlimited mode, how a card loads its day or falls back to the day before or to the picture
 * store, and the grabber's date and version helpers. Tests that change a global setting put it
 * back in a finally block, because the app is shared by the whole run.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xunit;
using static AlreTra.Tests.AppFixture;

namespace AlreTra.Tests
{
    public class CloudTests
    {
        static MadameURLGrabber Grabber => ServicesContainer.Instance.MadameGrabber;

        static DateTime DaysAgo(int days) => DateTime.UtcNow.Date.AddDays(-days);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts after a restart with the
        /// list and the first card already loaded.
        /// </summary>
        public CloudTests()
        {
            Restart();
        }

        [Fact]
        public void WeekMode_ShowsOneCardPerDayFromMondayToToday()
        {
            var monday = Grabber.GetFirstDayOfWeek(DateTime.UtcNow);
            // The count runs from Monday to today inclusive. On a Wednesday, Monday is two days
            // back, so Range(0, 3) gives offsets 0, 1 and 2, and the list is expected newest
            // first.
            var days = Enumerable.Range(0, (DateTime.UtcNow.Date - monday).Days + 1).Select(DaysAgo);

            Assert.Equal(days, List.Mesdames.Select(m => m.Date.Date));
            Assert.Equal(IndicatorShape.Circle, List.IndicatorShape);
            Assert.False(List.AlwaysSnapToAnItem);
        }

        [Fact]
        public async System.Threading.Tasks.Task UnlimitedMode_GoesBackToTheFirstStoredDaySkippingWeekends()
        {
            var first = await Grabber.GetFirstMadameDate();
            try
            {
                var before = List.Mesdames;
                ServicesContainer.Instance.GlobalSettings.NoMadameLimit = true;
                // Turning on the flag replaces the list with a new collection, so a changed
                // reference shows the rebuild is done.
                WaitUntil(() => List.Mesdames != before, "list rebuilt");

                // Saturdays and Sundays are dropped from every day back to the first stored date,
                // including today when today falls on a weekend.
                var weekdays = Enumerable.Range(0, (DateTime.UtcNow.Date - first.Date).Days + 1).Select(DaysAgo)
                    .Where(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday);
                Assert.Equal(weekdays, List.Mesdames.Select(m => m.Date.Date));
                Assert.Equal(IndicatorShape.Square, List.IndicatorShape);
                Assert.True(OnMain(() => Main.FindByName<Slider>("SliderUnlimited").IsVisible));

                Start.Execute("slide 3");
                Assert.Equal(3, Carousel.Position);
                Assert.Same(List.Mesdames.ElementAt(3), List.CurrentMadame);
            }
            finally
            {
                ServicesContainer.Instance.GlobalSettings.NoMadameLimit = false;
            }
        }

        [Fact]
        public void ACard_LoadsItsDay_AndAnEmptyDayFallsBackToTheDayBefore()
        {
            var today = new MadameViewModel(DaysAgo(0).AddHours(6));
            var imageLoaded = false;
            // Hooked before Show, so the event cannot fire before the handler is in place.
            today.ImageLoaded += (s, e) => imageLoaded = true;
            Show(today);
            WaitUntil(() => imageLoaded && Card.FindByName<VisualElement>("ActionButtonContainer").Opacity == 1, "picture and buttons shown");
            Assert.Equal("Madame du jour", today.MadameTitle);
            Assert.Equal(Constants.SiteAddress + "images/1.jpg", today.Url);
            Assert.True(today.IsWebsiteAvailable);

            var empty = ShowDay(1).BindingContext as MadameViewModel;
            // Yesterday has nothing stored, so its card is expected to carry the date of two days
            // ago.
            Assert.Equal(DaysAgo(2), empty.MadameDate.Value.Date);

            var video = ShowDay(3).BindingContext as MadameViewModel;
            Assert.True(video.VideoMode);
            Assert.False(video.IsWebsiteAvailable);
        }

        [Fact]
        public void APictureMissingFromTheSite_IsTakenFromThePictureStore()
        {
            var printed = Printed();
            var day = (MadameViewModel)ShowDay(2).BindingContext;

            // The site lacks the picture for two days ago, so the Url is expected to switch to the
            // picture store address plus the day's key, and the switch is logged.
            WaitUntil(() => day.Url as string == Constants.PictureStoreAddress + day.MadameKey, "spare picture used");
            Assert.Contains("Event SwitchToBlobMode URL=" + day.MadameKey, printed());
        }

        [Fact]
        public async System.Threading.Tasks.Task GetMadameSpareUrl_ReturnsThePictureStoreCopy()
        {
            // The key is taken from a Madame's RowKey so it has the stored format. An unknown key
            // is expected to give null rather than a stream.
            var key = new Madame(DaysAgo(5), null, null, null).RowKey;
            using (var picture = await Grabber.GetMadameSpareUrl(key))
            {
                Assert.Equal(0x89, picture.ReadByte());
            }
            Assert.Null(await Grabber.GetMadameSpareUrl("1999-1-1"));
        }

        [Fact]
        public async System.Threading.Tasks.Task GetCompatibleVersion_ReadsTheRequiredVersion()
        {
            Assert.Equal(new Version(1, 0, 0), await Grabber.GetCompatibleVersion());
        }

        [Fact]
        public void GetFirstDayOfWeek_IsTheMondayBeforeAtMidnight()
        {
            // A midweek afternoon, a Monday morning and a late Sunday of the same week all map to
            // that Monday at midnight.
            Assert.Equal(new DateTime(2026, 12, 21), Grabber.GetFirstDayOfWeek(new DateTime(2026, 12, 24, 15, 30, 0)));
            Assert.Equal(new DateTime(2026, 12, 21), Grabber.GetFirstDayOfWeek(new DateTime(2026, 12, 21, 6, 0, 0)));
            Assert.Equal(new DateTime(2026, 12, 21), Grabber.GetFirstDayOfWeek(new DateTime(2026, 12, 27, 23, 0, 0)));
        }
    }
}
