/*
 * Builds a newest-first list of per-day items from the shared grabber service and global settings.
 * The constructor seeds one placeholder item, then fills the real list either at once or, if the
 * grabber is not ready, when it raises Initialized, on the main thread. PopulateMesdames walks
 * back one day at a time from the newest available item to a start date chosen by NoMadameLimit.
 * It then selects the first item and raises change events for each derived property. A
 * NoMadameLimit change rebuilds the list, and any notification settings change refreshes the boot
 * message.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlreTra
{
    public class MadameListViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// PopulateMesdames replaces this list rather than changing it in place, so bound views see
        /// a new list only through the Mesdames change event.
        /// </summary>
        List<MadameViewModel> _Mesdames;
        public System.Windows.Input.ICommand TapCommand
        {
            get
            {
                // Each read builds a new Command, which hands its string parameter to the platform
                // launcher to open.
                return new Command<string>(async (url) => await Xamarin.Essentials.Launcher.OpenAsync(url));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<MadameViewModel> Mesdames
        {
            get
            {
                return _Mesdames;
            }
        }

        public int MesdamesCount
        {
            get
            {
                // More than one item gives the count minus one, so 5 items give 4; one or zero
                // items give 1.
                if(_Mesdames.Count > 1)
                {
                    return _Mesdames.Count - 1;
                }

                return 1;
            }
        }

        MadameViewModel _CurrentMadameViewModel;
        public MadameViewModel CurrentMadame
        {
            get
            {
                return _CurrentMadameViewModel;
            }

            // A non-null item is told to fetch its content. The setter raises no change event, so
            // PopulateMesdames raises CurrentMadame itself.
            set
            {
                _CurrentMadameViewModel = value;
                if(value != null)
                {
                    _CurrentMadameViewModel.GrabMadame();
                }
            }
        }

        /// <summary>
        /// These auto-properties raise nothing when set; the code that sets them raises the change
        /// event by name afterwards.
        /// </summary>
        public bool AlwaysSnapToAnItem
        {
            get;set;
        }

        public int IndicatorViewSize
        {
            get;set;
        }

        public string BootInformation
        {
            get;set;
        }

        public IndicatorShape IndicatorShape
        {
            get;set;
        }

        public Version AppVersion
        {
            get;set;
        }        

        public MadameListViewModel()
        {
            _Mesdames = new List<MadameViewModel>();
            // AppVersion stays null when the tracked version string does not parse.
            if(Version.TryParse(VersionTracking.CurrentVersion, out Version v))
            {
                AppVersion = v;
                OnPropertyChanged(nameof(AppVersion));
            }

            ServicesContainer.Instance.GlobalSettings.PropertyChanged += Settings_PropertyChanged;
            ServicesContainer.Instance.NotificationsSettings.PropertyChanged += NotificationsSettings_PropertyChanged;
            // A placeholder item keeps the list non-empty until real data is loaded.
            _Mesdames.Add(new MadameViewModel(System.DateTime.UtcNow) { MadameTitle = MadameViewModel.FAKE_VM });
            if (ServicesContainer.Instance.MadameGrabber.CloudInitialized == false)
            {
                // Population waits until the grabber reports it is initialized, and runs on the
                // main thread so the list and its change events reach bound views there.
                ServicesContainer.Instance.MadameGrabber.Initialized += (o, e) =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        PopulateMesdames();
                    });
                };
            }
            else
            {
                PopulateMesdames();
            }

            InitializeNotificationRegistration();
        }

        private void NotificationsSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InitializeNotificationRegistration();
        }

        private void InitializeNotificationRegistration()
        {
            // BootInformation changes only when DebugNotifications is on; otherwise it keeps its
            // previous value.
            if (ServicesContainer.Instance.GlobalSettings.DebugNotifications)
            {
                if (ServicesContainer.Instance.NotificationsSettings.NotificationRegistrationCompleted)
                {
                    BootInformation = string.Empty;
                }
                else
                {
                    BootInformation = "Waiting for notifications server...";
                }    

                OnPropertyChanged(nameof(BootInformation));
            }            
        }

        public async void Refresh()
        {
            PopulateMesdames();
        }

        void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only NoMadameLimit changes rebuild the list; other global setting changes are
            // ignored.
            if(e.PropertyName == nameof(ServicesContainer.Instance.GlobalSettings.NoMadameLimit))
            {
                Refresh();
            }
        }

        async void PopulateMesdames()
        {
            // Covers Refresh calls made before the grabber is initialized.
            if (ServicesContainer.Instance.MadameGrabber.CloudInitialized == false)
            {
                return;
            }

            try
            {
                DateTime firstDay = await ServicesContainer.Instance.MadameGrabber.GetFirstMadameDate();

                AlwaysSnapToAnItem = ServicesContainer.Instance.GlobalSettings.NoMadameLimit;
                // With a limit, the range starts at the first day of the current week, taken from
                // today's UTC date at midnight; without one, it reaches back to the grabber's
                // first date.
                if (ServicesContainer.Instance.GlobalSettings.NoMadameLimit == false) firstDay = ServicesContainer.Instance.MadameGrabber.GetFirstDayOfWeek(new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day));

                DateTime startDateTime = DateTime.UtcNow;
                Madame m = await ServicesContainer.Instance.MadameGrabber.GetMadame(DateTime.UtcNow);
                // Falls back to yesterday when today has no item; if both are null, the walk
                // starts at the current time.
                if (m == null) m = await ServicesContainer.Instance.MadameGrabber.GetMadame(DateTime.UtcNow - TimeSpan.FromDays(1));

                if (m != null)
                {
                    startDateTime = m.MadameDateTime;
                }

                if (ServicesContainer.Instance.GlobalSettings.NoMadameLimit == false)
                {
                    // When the newest item falls on a Sunday, the range start is recomputed from
                    // that item's date instead of today's.
                    if(startDateTime.DayOfWeek == DayOfWeek.Sunday)
                    {
                        firstDay = ServicesContainer.Instance.MadameGrabber.GetFirstDayOfWeek(startDateTime);
                    }
                }

                _Mesdames = new List<MadameViewModel>();

                // Full date-times are compared, so the start's time of day matters. Starting
                // Monday 10:00 with firstDay Thursday 00:00 and weekends skipped adds Monday,
                // Friday and Thursday, then stops at Wednesday 10:00.
                while (startDateTime >= firstDay)
                {
                    if (ServicesContainer.Instance.GlobalSettings.NoMadameLimit && (startDateTime.DayOfWeek == DayOfWeek.Saturday || startDateTime.DayOfWeek == DayOfWeek.Sunday))
                    {
                        // Weekends are skipped when there is no limit.
                    }
                    else
                    {
                        _Mesdames.Add(new MadameViewModel(startDateTime));

                    }
                    startDateTime -= TimeSpan.FromDays(1);
                }

                IndicatorShape = IndicatorShape.Circle;
                IndicatorViewSize = 10;

                if(ServicesContainer.Instance.GlobalSettings.NoMadameLimit)
                {
                    IndicatorShape = IndicatorShape.Square;
                }

                // Index 0 holds the newest day, because the loop walks backwards.
                CurrentMadame = _Mesdames[0];

                // Change events come after every assignment, so bound views read a consistent
                // state.
                OnPropertyChanged(nameof(IndicatorShape));
                OnPropertyChanged(nameof(IndicatorViewSize));
                OnPropertyChanged(nameof(MesdamesCount));
                OnPropertyChanged(nameof(Mesdames));
                OnPropertyChanged(nameof(CurrentMadame));
                OnPropertyChanged(nameof(AlwaysSnapToAnItem));                
            }
            catch(Exception e)
            {
                // Any failure in the run is logged here and not rethrown from this async void
                // method.
                ServicesContainer.Instance.Logger.RecordException(e);
            }                        
        }

        // Create the OnPropertyChanged method to raise the event
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
