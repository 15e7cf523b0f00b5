// Stand-in for the Android host: does MainActivity's part on the desktop platform of Platform.cs,
// renders the carousel's current card and answers the video player as the Android renderers do,
// and drives the screen from text commands. Nothing is drawn; "screen" prints the visible tree.
using System;
using System.Collections.Generic;
using PointF = System.Drawing.PointF;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BichonFX;
using FormsVideoLibrary;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Point = Xamarin.Forms.Point;
using Rectangle = Xamarin.Forms.Rectangle;
using Size = Xamarin.Forms.Size;

namespace AlreTra.Desktop
{
    public class DesktopStart
    {
        public MainLoop Loop { get; } = new MainLoop();

        public App App { get; private set; }

        BichonCarouselView _Carousel;
        View _Card;

        /// <summary>
        /// Points the app's addresses at this machine: Azurite's development storage and the
        /// picture site of stubs/site, unless the environment names others.
        /// </summary>
        public static void PointAtThisMachine()
        {
            var blobs = Environment.GetEnvironmentVariable("ALRETRA_BLOBS") ?? "http://127.0.0.1:10000/devstoreaccount1/";
            Constants.StorageConnectionString = Environment.GetEnvironmentVariable("ALRETRA_STORAGE") ?? Constants.StorageConnectionString;
            Constants.PictureStoreAddress = blobs + "pictures/";
            Constants.ReleasesAddress = blobs + "apps/";
            Constants.SiteAddress = Environment.GetEnvironmentVariable("ALRETRA_SITE") ?? "http://127.0.0.1:8000/";
        }

        /// <summary>
        /// Forms on the stand-in platform, with the flags MainActivity sets, and the Droid-only
        /// services registered as their desktop stand-ins.
        /// </summary>
        public DesktopStart()
        {
            Loop.Invoke(() =>
            {
                Device.PlatformServices = new DesktopPlatformServices(Loop);
                Device.Info = new DesktopDeviceInfo();
                Device.SetFlags(new[] { "CollectionView_Experimental", "CarouselView_Experimental", "IndicatorView_Experimental" });
                DependencyService.Register<ISystemResourcesProvider, DesktopSystemResources>();
                DependencyService.Register<IApkInstaller, DesktopApkInstaller>();
                DependencyService.Register<IEventTracker, DesktopEventTracker>();
                DependencyService.Register<ILogger, DesktopLogger>();
                DependencyService.Register<INotificationService, DesktopNotificationService>();
            });
        }

        /// <summary>
        /// MainActivity.OnCreate's part, then OnPostCreate's notification hub check.
        /// </summary>
        public void Start()
        {
            Loop.Invoke(() =>
            {
                PerformancesMonitor.StartupTicTac.Start();
                ServicesContainer.Instance.Logger.Log("MainActivity.OnCreate");

                Task.Run(async () =>
                {
                    ServicesContainer.Instance.Logger.Log("Initializing MadameGrabber");
                    await ServicesContainer.Instance.MadameGrabber.Initialize();
                    ServicesContainer.Instance.Logger.Log("MadameGrabber initialized");
                });

                App = new App();
                App.DescendantAdded += (s, e) => Attach(e.Element);
                Attach(App.MainPage);
                _Carousel = Tree(App.MainPage).OfType<BichonCarouselView>().First();
                _Carousel.PropertyChanged += (s, e) => CarouselChanged(e.PropertyName);
                _Carousel.SizeChanged += (s, e) => _Card?.Layout(new Rectangle(Point.Zero, _Carousel.Bounds.Size));
                RenderCard();
                LayoutScreen();
                foreach (var page in Tree(App.MainPage).OfType<Page>())
                {
                    ((IPageController)page).SendAppearing();
                }
            });

            var notifications = (DesktopNotificationService)DependencyService.Get<INotificationService>();
            if (ServicesContainer.Instance.MadameGrabber.CloudInitialized)
            {
                _ = notifications.UpdateNotificationHub();
            }
            else
            {
                ServicesContainer.Instance.MadameGrabber.Initialized += (s, e) => _ = notifications.UpdateNotificationHub();
            }
        }

        static readonly PropertyInfo _IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// What a renderer does to the element it draws: layouts only run once their children
        /// have one.
        /// </summary>
        static void Attach(Element element)
        {
            if (element is VisualElement visual)
            {
                _IsPlatformEnabled.SetValue(visual, true);
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Attach(child);
            }
        }

        void LayoutScreen()
        {
            var screen = new Rectangle(Point.Zero, DesktopDeviceInfo.ScreenSize);
            if (App.MainPage is IFlyoutPageController flyout)
            {
                flyout.FlyoutBounds = new Rectangle(0, 0, screen.Width * 0.8, screen.Height);
                flyout.DetailBounds = screen;
            }
            App.MainPage.Layout(screen);
        }

        /// <summary>
        /// As the carousel renderer: position and current item follow each other, and the current
        /// item gets its card.
        /// </summary>
        void CarouselChanged(string propertyName)
        {
            var items = _Carousel.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var controller = (IElementController)_Carousel;
            if (propertyName == CarouselView.PositionProperty.PropertyName && _Carousel.Position < items.Count && items[_Carousel.Position] != _Carousel.CurrentItem)
            {
                controller.SetValueFromRenderer(CarouselView.CurrentItemProperty, items[_Carousel.Position]);
            }
            else if (propertyName == CarouselView.CurrentItemProperty.PropertyName)
            {
                var position = items.IndexOf(_Carousel.CurrentItem);
                if (position >= 0 && position != _Carousel.Position)
                {
                    controller.SetValueFromRenderer(CarouselView.PositionProperty, position);
                }
                RenderCard();
            }
        }

        void RenderCard()
        {
            if (_Card != null)
            {
                _Carousel.RemoveLogicalChild(_Card);
                _Card = null;
            }
            if (_Carousel.CurrentItem != null)
            {
                // Only the current item gets a card, rebuilt from the template on each change. The
                // Android carousel renderer also keeps views for the items around it and recycles
                // them.
                _Card = (View)_Carousel.ItemTemplate.CreateContent();
                _Card.BindingContext = _Carousel.CurrentItem;
                _Carousel.AddLogicalChild(_Card);
                foreach (var player in Tree(_Card).OfType<VideoPlayer>())
                {
                    new DesktopVideoRenderer(player);
                }
                _Card.Layout(new Rectangle(Point.Zero, _Carousel.Bounds.Size));
            }
        }

        static IEnumerable<Element> Children(Element element)
        {
            switch (element)
            {
                case FlyoutPage flyout:
                    return flyout.IsPresented ? new Element[] { flyout.Flyout, flyout.Detail } : new Element[] { flyout.Detail };
                case TableView table:
                    return table.Root.SelectMany(section => section);
                case ViewCell cell:
                    return new[] { cell.View };
                default:
                    return ((IElementController)element).LogicalChildren;
            }
        }

        /// <summary>
        /// The element and what it shows, depth first; hidden elements are not entered.
        /// </summary>
        static IEnumerable<Element> Tree(Element element)
        {
            yield return element;
            if (!(element is VisualElement visual) || visual.IsVisible)
            {
                foreach (var child in Children(element).SelectMany(Tree))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Elements are named by their x:Name (the fields of the page or view that holds them) or
        /// by their DebugName.
        /// </summary>
        Dictionary<Element, string> Names()
        {
            var names = new Dictionary<Element, string>();
            foreach (var holder in Tree(App.MainPage).Where(e => e.GetType().Assembly == typeof(App).Assembly))
            {
                foreach (var field in holder.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(f => typeof(Element).IsAssignableFrom(f.FieldType)))
                {
                    if (field.GetValue(holder) is Element named && !names.ContainsKey(named))
                    {
                        names[named] = field.Name;
                    }
                }
                if (holder is Views.MadameButton button)
                {
                    names[button] = button.DebugName;
                }
            }
            return names;
        }

        static string Text(Element element)
        {
            switch (element)
            {
                case Label label:
                    return label.Text ?? label.FormattedText?.ToString();
                case Button button:
                    return button.Text;
                case TextCell cell:
                    return cell.Text;
                case SwitchCell cell:
                    return cell.Text;
                default:
                    return null;
            }
        }

        Element Find(string target)
        {
            var names = Names();
            var tree = Tree(App.MainPage).ToList();
            return tree.FirstOrDefault(e => names.TryGetValue(e, out var name) && name == target)
                ?? tree.FirstOrDefault(e => Text(e) == target)
                ?? tree.FirstOrDefault(e => Text(e)?.Contains(target) == true)
                ?? throw new CommandException("Nothing named or showing " + target);
        }

        /// <summary>
        /// Runs one command line on the UI thread; an exception thrown by the app comes back here.
        /// </summary>
        public void Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            string Argument(int fromEnd) => words[words.Length - fromEnd];
            string Target(int numbers) => string.Join(" ", words.Skip(1).Take(words.Length - 1 - numbers));
            Loop.Invoke(() =>
            {
                switch (words[0])
                {
                    case "screen":
                        PrintScreen();
                        break;
                    case "tap":
                        Tap(Shown(Find(Target(0))), 1);
                        break;
                    case "doubletap":
                        Tap(Shown(Find(Target(0))), 2);
                        break;
                    case "pinch":
                        Pinch(Shown(Find(Target(1))), double.Parse(Argument(1)));
                        break;
                    case "pan":
                        Pan(Shown(Find(Target(2))), double.Parse(Argument(2)), double.Parse(Argument(1)));
                        break;
                    case "swipe":
                        Swipe(words[1] == "left" ? 1 : -1);
                        break;
                    case "slide":
                        Slide(double.Parse(words[1]));
                        break;
                    case "toggle":
                        Toggle(Find(Target(0)));
                        break;
                    case "menu":
                        OpenMenu();
                        break;
                    case "resize":
                        DesktopDeviceInfo.ScreenSize = new Size(double.Parse(words[1]), double.Parse(words[2]));
                        LayoutScreen();
                        break;
                    default:
                        Console.WriteLine("Commands: screen, tap X, doubletap X, pinch X SCALE, pan X DX DY, swipe left|right, slide VALUE, toggle X, menu, resize W H, quit");
                        break;
                }
            });
            // A person's next command comes once what this one set moving has stopped.
            while (Loop.Invoke(() => ((DesktopTicker)Ticker.Default).IsRunning))
            {
                System.Threading.Thread.Sleep(16);
            }
        }

        void PrintScreen()
        {
            var names = Names();
            void Print(Element element, int depth)
            {
                var line = new System.Text.StringBuilder(new string(' ', depth * 2) + element.GetType().Name);
                void Add(string label, object value)
                {
                    if (value != null)
                    {
                        line.Append($" {label}=\"{value}\"");
                    }
                }
                Add("Name", names.TryGetValue(element, out var name) ? name : null);
                Add("Text", Text(element));
                Add("Title", (element as Page)?.Title);
                var source = (object)(element as Image)?.Source ?? (element as VideoPlayer)?.Source;
                Add("Source", (source as UriImageSource)?.Uri ?? (object)(source as FileImageSource)?.File ?? (source as UriVideoSource)?.Uri ?? source?.GetType().Name);
                Add("IsToggled", (element as SwitchCell)?.On ?? (element as Switch)?.IsToggled);
                Add("Value", (element as Slider)?.Value ?? (element as ProgressBar)?.Progress ?? (element as CarouselView)?.Position);
                Add("Status", (element as VideoPlayer)?.Status);
                if (element is VisualElement visual)
                {
                    Add("IsVisible", visual.IsVisible ? null : (object)false);
                    Add("Opacity", visual.Opacity != 1 ? Math.Round(visual.Opacity, 2) : (object)null);
                    Add("Scale", visual.Scale != 1 ? Math.Round(visual.Scale, 2) : (object)null);
                    Add("TranslationX", visual.TranslationX != 0 ? Math.Round(visual.TranslationX, 1) : (object)null);
                    Add("TranslationY", visual.TranslationY != 0 ? Math.Round(visual.TranslationY, 1) : (object)null);
                }
                Console.WriteLine(line);
                if (!(element is VisualElement hidden) || hidden.IsVisible)
                {
                    foreach (var child in Children(element))
                    {
                        Print(child, depth + 1);
                    }
                }
            }
            Print(App.MainPage, 0);
        }

        static IEnumerable<Element> SelfAndAncestors(Element element)
        {
            for (; element != null; element = element.Parent)
            {
                yield return element;
            }
        }

        /// <summary>
        /// A touch reaches only what is on screen: nothing in or under a hidden element.
        /// </summary>
        static Element Shown(Element element)
        {
            if (SelfAndAncestors(element).OfType<VisualElement>().Any(v => !v.IsVisible))
            {
                throw new CommandException("Not shown");
            }
            return element;
        }

        /// <summary>
        /// The touch goes to the innermost element that takes it: tap recognizers, a button, the
        /// carousel (finger down and up); nothing under an input-transparent view takes it.
        /// </summary>
        void Tap(Element element, int taps)
        {
            if (SelfAndAncestors(element).OfType<VisualElement>().Any(v => v.InputTransparent))
            {
                Console.WriteLine("Not touchable");
                return;
            }
            foreach (var target in SelfAndAncestors(element))
            {
                var recognizers = (target as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() ?? new List<TapGestureRecognizer>();
                if (recognizers.Any())
                {
                    foreach (var recognizer in recognizers.Where(r => r.NumberOfTapsRequired == taps))
                    {
                        recognizer.SendTapped((View)target);
                    }
                    if (taps == 2 && recognizers.All(r => r.NumberOfTapsRequired == 1))
                    {
                        // No double tap recognizer: the device reports two taps.
                        Tap(element, 1);
                        Tap(element, 1);
                    }
                    return;
                }
                if (target is Button button)
                {
                    ((IButtonController)button).SendClicked();
                    return;
                }
                if (target is BichonCarouselView carousel)
                {
                    carousel.OnDown(PointF.Empty);
                    carousel.OnUp(PointF.Empty);
                    return;
                }
            }
        }

        static T Recognizer<T>(Element element, out View view) where T : class, IGestureRecognizer
        {
            view = SelfAndAncestors(element).OfType<View>().Where(v => !v.InputTransparent).FirstOrDefault(v => v.GestureRecognizers.OfType<T>().Any())
                ?? throw new CommandException("Nothing there takes a " + typeof(T).Name);
            return view.GestureRecognizers.OfType<T>().First();
        }

        void Pinch(Element element, double scale)
        {
            IPinchGestureController pinch = Recognizer<PinchGestureRecognizer>(element, out var view);
            var origin = new Point(0.5, 0.5);
            pinch.SendPinchStarted(view, origin);
            // One pinch event carries the whole scale. On Android the recognizer gets a series of
            // events, each with the scale change since the previous one.
            pinch.SendPinch(view, scale, origin);
            pinch.SendPinchEnded(view);
        }

        void Pan(Element element, double x, double y)
        {
            IPanGestureController pan = Recognizer<PanGestureRecognizer>(element, out var view);
            pan.SendPanStarted(view, 1);
            // As a finger does, the move comes in steps, each with the total since the start.
            pan.SendPan(view, x / 2, y / 2, 1);
            pan.SendPan(view, x, y, 1);
            pan.SendPanCompleted(view, 1);
        }

        /// <summary>
        /// A drag on the carousel: finger down, one card further (left) or back (right), finger up.
        /// </summary>
        void Swipe(int step)
        {
            if (!_Carousel.IsSwipeEnabled)
            {
                Console.WriteLine("Swipe disabled");
                return;
            }
            _Carousel.OnDown(PointF.Empty);
            var count = _Carousel.ItemsSource?.Cast<object>().Count() ?? 0;
            ((IElementController)_Carousel).SetValueFromRenderer(CarouselView.PositionProperty, Math.Max(0, Math.Min(count - 1, _Carousel.Position + step)));
            _Carousel.OnUp(PointF.Empty);
        }

        void Slide(double value)
        {
            // The value jumps in a single step between drag start and end. A dragged Android
            // slider passes through the values in between, and each one raises ValueChanged.
            var slider = Tree(App.MainPage).OfType<Slider>().FirstOrDefault() ?? throw new CommandException("No slider shown");
            ((ISliderController)slider).SendDragStarted();
            ((IElementController)slider).SetValueFromRenderer(Slider.ValueProperty, value);
            ((ISliderController)slider).SendDragCompleted();
        }

        static void Toggle(Element element)
        {
            if (element is SwitchCell cell)
            {
                cell.On = !cell.On;
            }
            else
            {
                ((Switch)element).IsToggled = !((Switch)element).IsToggled;
            }
        }

        /// <summary>
        /// The edge swipe that opens the menu, when the page lets it.
        /// </summary>
        void OpenMenu()
        {
            var flyout = (FlyoutPage)App.MainPage;
            if (!flyout.IsGestureEnabled)
            {
                Console.WriteLine("Menu locked");
                return;
            }
            flyout.IsPresented = true;
        }
    }

    /// <summary>
    /// A command that names nothing on the screen.
    /// </summary>
    public class CommandException : Exception
    {
        public CommandException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Answers the player as VideoPlayerRenderer does, with no picture: a visible player with a
    /// source is prepared and autoplays; play and pause requests change what UpdateStatus reports.
    /// </summary>
    class DesktopVideoRenderer
    {
        readonly VideoPlayer _Player;
        bool _IsPrepared;
        bool _IsPlaying;

        public DesktopVideoRenderer(VideoPlayer player)
        {
            _Player = player;
            player.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == VideoPlayer.SourceProperty.PropertyName || e.PropertyName == VisualElement.IsVisibleProperty.PropertyName)
                {
                    SetSource();
                }
            };
            // Only Status is reported here: Duration stays zero and Position never moves. This
            // library's Android renderer also sets both from its VideoView.
            player.UpdateStatus += (s, e) =>
                ((IVideoPlayerController)player).Status = !_IsPrepared ? VideoStatus.NotReady : _IsPlaying ? VideoStatus.Playing : VideoStatus.Paused;
            player.PlayRequested += (s, e) => Play(true);
            player.PauseRequested += (s, e) => Play(false);
            player.StopRequested += (s, e) => Play(false);
            SetSource();
        }

        void SetSource()
        {
            var uri = (_Player.Source as UriVideoSource)?.Uri;
            // Prepared at once from any visible player with a non-blank address, without loading
            // anything. An Android VideoView reports prepared only after the video has loaded, and
            // never for one that fails to load, so here a bad address still reports Playing.
            _IsPrepared = _Player.IsVisible && !string.IsNullOrWhiteSpace(uri);
            if (_IsPrepared && _Player.AutoPlay)
            {
                Play(true);
            }
        }

        void Play(bool playing)
        {
            _IsPlaying = playing && _IsPrepared;
            Console.WriteLine($"Video {(_IsPlaying ? "playing" : "paused")} {(_Player.Source as UriVideoSource)?.Uri}");
        }
    }
}
