using System;
using System.IO;
using System.Linq;
using System.Threading;
using AlreTra.Desktop;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTra.Tests
{
    /// <summary>
    /// One app for the whole run, as the start program runs it: preferences in a fresh folder,
    /// addresses on this machine, seeded data, and what it prints kept.
    /// </summary>
    public static class AppFixture
    {
        static readonly StringWriter _Output = new StringWriter();
        static readonly Lazy<DesktopStart> _Start = new Lazy<DesktopStart>(() =>
        {
            var data = Path.Combine(Path.GetTempPath(), "alretra-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ALRETRA_DATA", data);
            Console.SetOut(TextWriter.Synchronized(_Output));
            DesktopStart.PointAtThisMachine();
            Seed.Run();
            var start = new DesktopStart();
            start.Start();
            return start;
        });

        public static DesktopStart Start => _Start.Value;

        public static MainPage Main => (MainPage)((NavigationPage)((FlyoutPage)Start.App.MainPage).Detail).CurrentPage;

        public static T OnMain<T>(Func<T> function) => Start.Loop.Invoke(function);

        /// <summary>
        /// Everything printed from now on, as a function to read it later.
        /// </summary>
        public static Func<string> Printed()
        {
            var from = _Output.ToString().Length;
            return () => _Output.ToString().Substring(from);
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            for (var i = 0; i < 200; i++)
            {
                if (OnMain(condition))
                {
                    return;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException(what);
        }

        public static MadameListViewModel List => OnMain(() => (MadameListViewModel)Main.BindingContext);

        public static BichonFX.BichonCarouselView Carousel => OnMain(() => Main.FindByName<BichonFX.BichonCarouselView>("MadameToday"));

        /// <summary>
        /// The card the start renders for the carousel's current item.
        /// </summary>
        public static MadameView Card => OnMain(() => ((IElementController)Carousel).LogicalChildren.OfType<MadameView>().Single());

        /// <summary>
        /// A new start on the seeded data, once its list is loaded.
        /// </summary>
        public static void Restart()
        {
            Start.Start();
            WaitUntil(() => List.Mesdames.First().MadameTitle != MadameViewModel.FAKE_VM, "list loaded");
            WaitUntil(() => ((MadameViewModel)Card.BindingContext).MadameDate.HasValue, "first card loaded");
        }

        /// <summary>
        /// Shows the card of that day, as if the carousel had been moved to it, once it is loaded.
        /// </summary>
        public static MadameView ShowDay(int daysAgo)
        {
            var day = Show(new MadameViewModel(DateTime.UtcNow.Date.AddDays(-daysAgo).AddHours(6)));
            WaitUntil(() => day.MadameDate.HasValue, "day loaded");
            return Card;
        }

        /// <summary>
        /// Moves the carousel to that item at once, loaded or not.
        /// </summary>
        public static MadameViewModel Show(MadameViewModel day)
        {
            OnMain(() => { ((IElementController)Carousel).SetValueFromRenderer(CarouselView.CurrentItemProperty, day); return true; });
            return day;
        }
    }
}
