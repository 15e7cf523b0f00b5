/*
 * Holds one dated picture entry for a Xamarin.Forms view. GrabMadame asks the grabber service for
 * the entry of Date, falls back to the previous day, and copies its URL, title, date, key and
 * website into bindable properties. Most setters raise PropertyChanged only when the value
 * changes. Setting Url also raises VideoMode, which is worked out from the URL's extension.
 * ImageCommand is the image control's success callback: it clears IsLoading, sets IsLoaded and
 * forwards the arguments to ImageLoaded. SwitchToBlobMode repoints Url at the picture store using
 * the MadameKey that a successful grab sets.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows.Input;
using Xamarin.Forms;
using static FFImageLoading.Forms.CachedImageEvents;

namespace AlreTra
{
    [DebuggerDisplay("{Date} - {MadameTitle}")]
    public class MadameViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Marker title: an instance whose MadameTitle equals this is a placeholder, which IsFake
        /// reports and GrabMadame skips.
        /// </summary>
        public static readonly string FAKE_VM = "...";

        private string _MadameTitle;
        /// <summary>
        /// Typed as object so bindings can take non-string image sources; VideoMode only inspects
        /// it when it holds a string.
        /// </summary>
        private object _Url;
        private bool _IsLoading;
        private bool _IsLoaded;
        private bool _BlobMode;
        private DateTime _Date;
        private DateTime? _MadameDate;

        public string MadameKey { get; private set; }

        public event EventHandler<SuccessEventArgs> ImageLoaded;

        public bool IsWebsiteAvailable { get; set; }

        public string Website { get; private set; }

        public ICommand ImageCommand { get; set; }
        public ICommand ErrorCommand { get; set; }

        public MadameViewModel()
        {
            ImageCommand = new Command<SuccessEventArgs>(ffFinishLoading);
        }

        public bool IsFake()
        {
            return _MadameTitle == FAKE_VM;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Unlike the other setters, this one raises no PropertyChanged, so bindings on Date do not
        /// refresh when it changes after construction.
        /// </summary>
        public DateTime Date
        {
            get { return _Date; }
            set
            {
                if (_Date != value)
                {
                    _Date = value;
                }
            }
        }

        public DateTime? MadameDate
        {
            get { return _MadameDate; }
            set
            {
                if (_MadameDate != value)
                {
                    _MadameDate = value;
                    OnPropertyChanged(nameof(MadameDate));
                }
            }
        }

        public MadameViewModel(DateTime date) : this()
        {
            Date = date;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, and failures are logged here rather
        /// than thrown. It does nothing once an image has loaded or for placeholders.
        /// </summary>
        public async void GrabMadame()
        {
            if (_IsLoaded || IsFake())
                return;

            try
            {
                var madame = await ServicesContainer.Instance.MadameGrabber.GetMadame(Date);
                if (madame == null)
                {
                    // If the requested day has no entry, try the day before, e.g. 10 March then 9
                    // March. If that is also null, every property keeps its current value.
                    madame = await ServicesContainer.Instance.MadameGrabber.GetMadame(Date - TimeSpan.FromDays(1));
                }
                if (madame != null)
                {
                    Url = madame.MadameURL;
                    MadameTitle = madame.Title;
                    MadameDate = madame.MadameDateTime;
                    MadameKey = madame.RowKey;
                    Website = madame.Website;
                    // IsWebsiteAvailable is an auto-property with no notification of its own, so
                    // the change is raised explicitly on the next line.
                    IsWebsiteAvailable = !string.IsNullOrEmpty(madame.Website);
                    OnPropertyChanged(nameof(IsWebsiteAvailable));
                }

            }
            catch (Exception e)
            {
                ServicesContainer.Instance.Logger.RecordException(e);
            }
        }

        public async void SwitchToBlobMode()
        {
            try
            {
                if (!string.IsNullOrEmpty(MadameKey))
                {
                    // The key is appended directly to the store address. This runs only when a
                    // grab has already set MadameKey.
                    Url = Constants.PictureStoreAddress + MadameKey;
                    ServicesContainer.Instance.EventTracker.SendEvent("SwitchToBlobMode", "URL", MadameKey);
                }
            }
            catch (Exception ex)
            {
                _BlobMode = false;
                ServicesContainer.Instance.Logger.Log("Impossible to switch to Blob mode.", ex);
            }
        }

        /// <summary>
        /// Runs through ImageCommand. The flags are set before ImageLoaded fires, so handlers
        /// already see IsLoaded true and IsLoading false.
        /// </summary>
        private void ffFinishLoading(SuccessEventArgs ea)
        {
            IsLoading = false;
            IsLoaded = true;
            ImageLoaded?.Invoke(this, ea);
        }

        public string MadameTitle
        {
            get { return _MadameTitle; }
            set { if (_MadameTitle != value) { _MadameTitle = value; OnPropertyChanged(nameof(MadameTitle)); } }
        }

        public object Url
        {
            get { return _Url; }
            set
            {
                // Since the field is object, this compares references, so an equal but separate
                // string instance still counts as a change.
                if (_Url != value)
                {
                    _Url = value;
                    // VideoMode has no field of its own and is derived from Url, so its bindings
                    // must be told whenever Url changes.
                    OnPropertyChanged(nameof(VideoMode));
                    OnPropertyChanged(nameof(Url));
                }
            }
        }

        public bool IsLoading
        {
            get { return _IsLoading; }
            set
            {
                if (_IsLoading != value)
                {
                    _IsLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        public bool IsLoaded
        {
            get { return _IsLoaded; }
            set
            {
                if (_IsLoaded != value)
                {
                    _IsLoaded = value;
                    OnPropertyChanged(nameof(IsLoaded));
                }
            }
        }

        public bool VideoMode
        {
            get { return IsVideoMode(Url as string); }
        }

        /// <summary>
        /// The check is case-sensitive and only tests the extension's start. For example,
        /// "clip.mp4" gives ".mp4" and returns true, "clip.MP4" returns false, and null or empty
        /// returns false.
        /// </summary>
        public static bool IsVideoMode(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            string ext = Path.GetExtension(url);
            return !string.IsNullOrEmpty(ext) && ext.StartsWith(".mp4");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
