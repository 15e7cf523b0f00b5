/*
 * Downloads an APK from a URL into the app's documents folder and hands it to the system package
 * installer through a view intent. InstallApk awaits DownloadFile. DownloadFile reports progress
 * to OnInstallationProgress subscribers through WebClient events and returns the saved path. If
 * anything throws, it logs the error, raises a failure event and returns null. On API 24 and later
 * the saved path becomes a content URI, and before that a file URI; the installer activity is then
 * started in a new task. AddApkToInstallSession streams an APK URI into a PackageInstaller session
 * entry but does not commit the session.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Widget;
using AndroidX.Core.Content;

[assembly: Xamarin.Forms.Dependency(typeof(AlreTra.Droid.AndroidInstaller))]

namespace AlreTra.Droid
{
    class AndroidInstaller : IApkInstaller
    {
        /// <summary>
        /// Raised with areYouOk and downloadedPercent: true with 0 to 100 while downloading, true
        /// with 100 when the transfer completes, and false with 0 on a failure.
        /// </summary>
        public event EventHandler<InstallationEventArgs> OnInstallationProgress;

        /// <summary>
        /// async void, so callers cannot await the install; they learn about download progress and
        /// failure only through OnInstallationProgress.
        /// </summary>
        public async void InstallApk(string url)
        {
            string downloadedFilePath = await DownloadFile(url);
            // DownloadFile has already logged the error and raised the failure event, so there is
            // nothing left to report here.
            if (downloadedFilePath == null)
            {
                return;
            }
            Context context = Application.Context;
            var externalFilesDir = context.GetExternalFilesDir(null);
            Java.IO.File file = new Java.IO.File(downloadedFilePath);
            Android.Net.Uri apkUri = Android.Net.Uri.FromFile(file);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                apkUri = FileProvider.GetUriForFile(context, context.PackageName, file);
            }
            Intent intent = new Intent(Intent.ActionView, apkUri);
            intent.PutExtra(Intent.ExtraNotUnknownSource, true);
            intent.SetDataAndType(apkUri, "application/vnd.android.package-archive");
            // NewTask is required because the activity is started from the application context
            // rather than from an activity; ClearTask empties that task first.
            intent.SetFlags(ActivityFlags.ForwardResult | ActivityFlags.ClearTask | ActivityFlags.NewTask);
            // Lets the installer read the content URI; without this grant the FileProvider URI
            // cannot be opened by the other app.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            context.StartActivity(intent);
        }

        /// <summary>
        /// Writes the whole APK into the session entry named package with length -1, meaning
        /// unknown size. Throws when the resolver returns no stream. After the copy both streams
        /// are closed, then a full collection with pending finalizers is run.
        /// </summary>
        private void AddApkToInstallSession(Context context, Android.Net.Uri apkUri, PackageInstaller.Session session)
        {
            // It's recommended to pass the file size to openWrite(). Otherwise
            // installation may fail if the disk is almost full.
            Stream packageInSession = session.OpenWrite("package", 0, -1);
            Stream input = context.ContentResolver.OpenInputStream(apkUri);
            if (input != null)
            {
                input.CopyTo(packageInSession);
            }
            else
            {
                throw new Exception("Inputstream is null");
            }

            packageInSession.Close();
            input.Close();

            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }

        /// <summary>
        /// Resolved once, when the class is first used, and shared by every download.
        /// </summary>
        private static readonly string TEMPORARY_FOLDER = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Saves the download under the last segment of the URL, replacing any earlier file of that
        /// name; for example, a URL ending in /builds/app-2.apk is saved as app-2.apk in
        /// TEMPORARY_FOLDER. Returns the saved path, or null on any exception.
        /// </summary>
        async Task<string> DownloadFile(string url)
        {
            string downloadedFilePath;
            string folder = TEMPORARY_FOLDER;
            try
            {
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }

                string pathToNewFile = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(url));
                if (System.IO.File.Exists(pathToNewFile))
                {
                    System.IO.File.Delete(pathToNewFile);
                }
                var webClient = new WebClient();
                // Completed reports success or failure once the transfer ends, and the progress
                // handler forwards each percentage as it arrives.
                webClient.DownloadFileCompleted += Completed;
                webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                await webClient.DownloadFileTaskAsync(new System.Uri(url), pathToNewFile);
                ServicesContainer.Instance.Logger.Log("New Update Complete");
                ServicesContainer.Instance.EventTracker.SendEvent("NewUpdateComplete");

                downloadedFilePath = pathToNewFile;
            }
            catch (Exception e)
            {
                // Any failure (bad URL, I/O or network) is recorded, reported as areYouOk false
                // and returned as null, which InstallApk treats as a reason to stop.
                ServicesContainer.Instance.Logger.RecordException(e);
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                OnInstallationProgress?.Invoke(this, new InstallationEventArgs(areYouOk: false, downloadedPercent: 0));
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                return null;
            }

            return downloadedFilePath;
        }

        void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            OnInstallationProgress?.Invoke(this, new InstallationEventArgs(areYouOk: true, downloadedPercent: e.ProgressPercentage));
        }

        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                OnInstallationProgress?.Invoke(this, new InstallationEventArgs(areYouOk: false, downloadedPercent: 0));
            }
            else
            {
                OnInstallationProgress?.Invoke(this, new InstallationEventArgs(areYouOk: true, downloadedPercent: 100));
            }
        }
    }
}
