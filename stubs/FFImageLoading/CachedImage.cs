// Stand-in for the FFImageLoading.Forms package, which no registry serves: CachedImage downloads
// its URI source over HTTP, reports the progress, then raises Success (and runs SuccessCommand) or
// Error. Nothing is cached.
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        static readonly HttpClient _Client = new HttpClient();

        public static readonly BindableProperty SuccessCommandProperty = BindableProperty.Create(nameof(SuccessCommand), typeof(ICommand), typeof(CachedImage));

        public event EventHandler<CachedImageEvents.SuccessEventArgs> Success;
        public event EventHandler<CachedImageEvents.ErrorEventArgs> Error;
        public event EventHandler<CachedImageEvents.DownloadProgressEventArgs> DownloadProgress;

        /// <summary>
        /// CacheDuration and RetryCount are stored only. Unlike in the package, nothing here reads
        /// them, so nothing is cached and a failed load is not retried.
        /// </summary>
        public int CacheDuration { get; set; }

        public int RetryCount { get; set; }

        public ICommand SuccessCommand
        {
            get { return (ICommand)GetValue(SuccessCommandProperty); }
            set { SetValue(SuccessCommandProperty, value); }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == SourceProperty.PropertyName && Source is UriImageSource source)
            {
                // Only a UriImageSource starts a load. File and stream sources, which the package
                // also loads, raise neither Success nor Error here.
                Load(source.Uri);
            }
        }

        async void Load(Uri uri)
        {
            try
            {
                using (var response = await _Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header the total is 0, so each progress report
                    // gives a total of 0.
                    int total = (int)(response.Content.Headers.ContentLength ?? 0);
                    var data = new MemoryStream();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        var buffer = new byte[16384];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            data.Write(buffer, 0, read);
                            var progress = new CachedImageEvents.DownloadProgressEventArgs(new DownloadProgress((int)data.Length, total));
                            Device.BeginInvokeOnMainThread(() => DownloadProgress?.Invoke(this, progress));
                        }
                    }
                    var success = new CachedImageEvents.SuccessEventArgs();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Success?.Invoke(this, success);
                        SuccessCommand?.Execute(success);
                    });
                }
            }
            catch (Exception e)
            {
                Device.BeginInvokeOnMainThread(() => Error?.Invoke(this, new CachedImageEvents.ErrorEventArgs(e)));
            }
        }
    }

    public static class CachedImageEvents
    {
        public class SuccessEventArgs : EventArgs
        {
        }

        public class ErrorEventArgs : EventArgs
        {
            public ErrorEventArgs(Exception exception)
            {
                Exception = exception;
            }

            public Exception Exception { get; }
        }

        public class DownloadProgressEventArgs : EventArgs
        {
            public DownloadProgressEventArgs(DownloadProgress downloadProgress)
            {
                DownloadProgress = downloadProgress;
            }

            public DownloadProgress DownloadProgress { get; }
        }
    }
}

namespace FFImageLoading.Work
{
    public class ImageInformation
    {
        public enum ImageType
        {
            Unknown,
            JFIF,
            BMP,
            GIF,
            PNG,
        }
    }

    public class DownloadProgress
    {
        public DownloadProgress(int current, int total)
        {
            Current = current;
            Total = total;
        }

        public int Current { get; }

        public int Total { get; }
    }
}

namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        Memory,
        Disk,
        All,
        None,
    }
}
