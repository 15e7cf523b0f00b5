// Stand-in for the Android device under Xamarin.Forms: the platform services, the main thread with
// its dispatcher and timers, and a screen size. Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AlreTra.Desktop
{
    /// <summary>
    /// The UI thread: posted work runs there one item at a time, with this as its synchronization
    /// context, so awaits made on it come back to it.
    /// </summary>
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
        readonly Thread _Thread;

        public MainLoop()
        {
            _Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in _Queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        // As on the device, an exception on the UI thread is a crash; it is logged.
                        Console.WriteLine("Crash: " + e);
                        ServicesContainer.Instance.Logger?.RecordException(e);
                    }
                }
            }) { IsBackground = true, Name = "Main" };
            _Thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == _Thread;

        public override void Post(SendOrPostCallback d, object state) => _Queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        /// <summary>
        /// Runs the function on the UI thread and waits for it; its exception is rethrown here.
        /// </summary>
        public T Invoke<T>(Func<T> function)
        {
            if (IsMainThread)
            {
                return function();
            }
            var done = new TaskCompletionSource<T>();
            _Queue.Add(() =>
            {
                try
                {
                    done.SetResult(function());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });
    }

    class DesktopTicker : Ticker
    {
        readonly MainLoop _Loop;
        Timer _Timer;

        public DesktopTicker(MainLoop loop)
        {
            _Loop = loop;
        }

        /// <summary>
        /// Whether an animation is under way.
        /// </summary>
        public bool IsRunning => _Timer != null;

        protected override void EnableTimer()
        {
            // Signals fire every 16 ms from a thread-pool timer and are posted to the main loop,
            // instead of following the display's frame callbacks as on Android. A signal that
            // waits in a busy queue is therefore late, not skipped.
            _Timer = new Timer(_ => _Loop.Post(__ => SendSignals(), null), null, 0, 16);
        }

        protected override void DisableTimer()
        {
            _Timer?.Dispose();
            _Timer = null;
        }
    }

    class DesktopDeviceInfo : DeviceInfo
    {
        public static Size ScreenSize { get; set; } = new Size(400, 800);

        public override Size PixelScreenSize => ScreenSize;

        public override Size ScaledScreenSize => ScreenSize;

        /// <summary>
        /// With a factor of 1, pixel and scaled sizes are the same, whereas a real device divides
        /// pixels by its density.
        /// </summary>
        public override double ScalingFactor => 1;
    }

    class DesktopSystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary, so none of the device styles that Android supplies can be found.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// The application's store, in the cache folder.
    /// </summary>
    class DesktopStorage : IIsolatedStorageFile
    {
        static string FullPath(string path) => Path.Combine(Xamarin.Essentials.FileSystem.CacheDirectory, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(FullPath(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(FullPath(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(FullPath(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(FullPath(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access, share));
    }

    class DesktopPlatformServices : IPlatformServices
    {
        static readonly System.Net.Http.HttpClient _Client = new System.Net.Http.HttpClient();
        readonly MainLoop _Loop;

        public DesktopPlatformServices(MainLoop loop)
        {
            _Loop = loop;
        }

        public bool IsInvokeRequired => !_Loop.IsMainThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _Loop.Post(_ => action(), null);

        public Ticker CreateTicker() => new DesktopTicker(_Loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => input.GetHashCode().ToString("X8");

        /// <summary>
        /// Gives the input's string hash code as eight hex digits, not an MD5 digest.
        /// </summary>
        public string GetMD5Hash(string input) => GetHash(input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size == NamedSize.Large ? 22 : size == NamedSize.Small ? 12 : 14;

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// The cancellation token is not passed on, so cancelling does not stop the download.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => _Client.GetStreamAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() => new DesktopStorage();

        public void OpenUriAction(Uri uri) => Xamarin.Essentials.Launcher.OpenAsync(uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _Loop.Post(__ =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }, null), null, interval, interval);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// A leaf's size without a renderer: a text line per 40 characters, a square otherwise.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = (view as Label)?.Text ?? (view as Button)?.Text;
            // This is an estimate without a renderer: 8 units per character up to 40 characters
            // wide, and 20 units per started line of 40. For example, 90 characters gives 320 by
            // 60, and anything that is neither a Label nor a Button gives 40 by 40.
            var size = text != null ? new Size(Math.Min(text.Length, 40) * 8, 20 * (1 + text.Length / 40)) : new Size(40, 40);
            return new SizeRequest(size);
        }
    }
}
