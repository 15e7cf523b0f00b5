// Stand-in for Xamarin.Essentials' device calls on this desktop (the Android head uses the real
// package): what would be opened or shared is printed, the cache and the preferences live in the
// folder named by ALRETRA_DATA (else the user's local application data), the version is the app's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("Launcher.OpenAsync " + uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri)
        {
            return OpenAsync(uri.ToString());
        }
    }

    public class ShareTextRequest
    {
        public string Uri { get; set; }

        public string Title { get; set; }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public ShareFile File { get; set; }

        public string Title { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            Console.WriteLine($"Share.RequestAsync {request.Title}: {request.Uri}");
            return Task.CompletedTask;
        }

        public static Task RequestAsync(ShareFileRequest request)
        {
            var file = new FileInfo(request.File.FullPath);
            Console.WriteLine($"Share.RequestAsync {request.Title}: file {file.FullName} ({file.Length} bytes)");
            return Task.CompletedTask;
        }
    }

    public static class FileSystem
    {
        /// <summary>
        /// This is internal here, where the package makes AppDataDirectory public.
        /// </summary>
        internal static string AppDataDirectory => Directory.CreateDirectory(Environment.GetEnvironmentVariable("ALRETRA_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlreTra")).FullName;

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;
    }

    public static class MainThread
    {
        public static Task InvokeOnMainThreadAsync(Action action)
        {
            // On the main thread already, the action runs at once, as in the package.
            if (!Device.IsInvokeRequired)
            {
                action();
                return Task.CompletedTask;
            }
            var done = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }
    }

    public static class VersionTracking
    {
        /// <summary>
        /// This is the three-part assembly version of the running Application's type, and null
        /// before an Application exists. The package gives the installed app's version name
        /// instead.
        /// </summary>
        public static string CurrentVersion => Application.Current?.GetType().Assembly.GetName().Version.ToString(3);
    }

    /// <summary>
    /// One "key=value" line a preference, in preferences.txt; read once, written on each change.
    /// </summary>
    public static class Preferences
    {
        static readonly object _Lock = new object();
        static Dictionary<string, string> _Values;

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.txt");

        static Dictionary<string, string> Values => _Values ?? (_Values = File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1])
            : new Dictionary<string, string>());

        public static string Get(string key, string defaultValue)
        {
            lock (_Lock)
            {
                return Values.TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public static bool Get(string key, bool defaultValue)
        {
            return bool.Parse(Get(key, defaultValue.ToString()));
        }

        public static void Set(string key, string value)
        {
            lock (_Lock)
            {
                Values[key] = value;
                File.WriteAllLines(FilePath, Values.Select(pair => pair.Key + "=" + pair.Value));
            }
        }

        public static void Set(string key, bool value)
        {
            Set(key, value.ToString());
        }
    }
}
