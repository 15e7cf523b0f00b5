/*
 * Shows a splash animation once notification registration has finished and reports how long
 * startup took. It also checks the installed app version against a required one, and swaps the
 * carousel for an update view when the app is older. Tapping the update view starts an APK
 * download; its progress events drive a bindable property and decide when another tap is accepted.
 * Carousel touch-down and touch-up handlers count releases on the first real item shown. More than
 * ten of them raise DebugMenuUnblocked with true, and moving to another item raises it with false.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();

            // The version check needs the grabber's cloud state, so it runs now if that is ready,
            // or later from the Initialized event.
            if (ServicesContainer.Instance.MadameGrabber.CloudInitialized)
            {
                CheckVersion();
            }
            else
            {
                ServicesContainer.Instance.MadameGrabber.Initialized += (o, e) =>
                {
                    CheckVersion();
                };
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            AnimateSplashScreen();
            PerformancesMonitor.StartupTicTac.Stop();

            // Milliseconds are integer-divided by 1000, so a 2,750 ms startup is reported as "2".
            ServicesContainer.Instance.EventTracker.SendEvent("Startup", "TimeInSeconds", (PerformancesMonitor.StartupTicTac.ElapsedMilliseconds / 1000).ToString());
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        /// <summary>
        /// The pause and the polling loop run on thread-pool threads so the UI thread stays free.
        /// The splash stays up until NotificationRegistrationCompleted turns true, checked every 10
        /// ms with no timeout.
        /// </summary>
        async void AnimateSplashScreen()
        {
            await Task.Run(() =>
            {
                System.Threading.Thread.Sleep(100);

            });

            await Task.Run(() =>
            {
                while (!ServicesContainer.Instance.NotificationsSettings.NotificationRegistrationCompleted)
                {
                    Task.Delay(10).Wait();
                }
            });


            await SplashIcon.ScaleTo(1.1, 350, Easing.SpringIn);
            await SplashIcon.ScaleTo(1, 350, Easing.SinInOut);
            await SplashGrid.FadeTo(0, 200);

            await Task.Run(() =>
            {
                // Opacity 0 alone leaves the grid in the layout over the page; IsVisible false
                // removes it, set on the main thread.
                this.Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    SplashGrid.IsVisible = false;
                });
            });
        }

        async void CheckVersion()
        {
            var mandatoryVersion = await ServicesContainer.Instance.MadameGrabber.GetCompatibleVersion();

            if (mandatoryVersion != null)
            {
                Version installed;
                // If CurrentVersion does not parse, installed stays null and the event is sent
                // with a null value.
                Version.TryParse(VersionTracking.CurrentVersion, out installed);

                ServicesContainer.Instance.EventTracker.SendEvent("Application", "Version", installed?.ToString());

                // Version compares component by component: installed 1.2.10 against required 1.3
                // is older at the minor part, so the update view is shown.
                if (installed < mandatoryVersion)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        MadameToday.IsVisible = false;
                        VersionUpdate.IsVisible = true;
                    });
                    // Progress events are only listened to once an update is known to be required.
                    ServicesContainer.Instance.ApkInstaller.OnInstallationProgress += ApkInstaller_OnInstallationProgress;
                }
            }
        }

        public double DownloadApkProgress { get; private set; }

        void ApkInstaller_OnInstallationProgress(object sender, InstallationEventArgs e)
        {
            // The installer reports percent from 0 to 100; the progress property wants 0 to 1, so
            // 45 becomes 0.45.
            DownloadApkProgress = e.DownloadedPercent / 100d;
            OnPropertyChanged("DownloadApkProgress");

            // Further taps are ignored until the download reports 100 or fails.
            _DownloadInProgress = e.AreYouOk && e.DownloadedPercent < 100;

            // Only a report of exactly 100 fades the bar out; a failed download leaves it visible.
            if (e.DownloadedPercent == 100)
            {
                Progress.FadeTo(0, 250);
            }
        }

        bool _DownloadInProgress;
        async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // This flag blocks a second download while one is running; the progress handler clears
            // it.
            if (_DownloadInProgress == true)
            {
                return;
            }

            _DownloadInProgress = true;
            DownloadApkProgress = 0.0;
            OnPropertyChanged("DownloadApkProgress");

            Progress.FadeTo(1, 250);
            var url = Constants.ReleasesAddress + "app.apk";

            // Alpha program members get the package from the alpha folder under the same releases
            // address.
            if(ServicesContainer.Instance.GlobalSettings.AlphaProgram)
            {
                url = Constants.ReleasesAddress + "alpha/app.apk";
            }

            ServicesContainer.Instance.ApkInstaller.InstallApk(url);
        }

        private void MadameToday_MadameZoomChanged(object sender, EventArgs e)
        {
            var view = sender as MadameView;

            if (view != null)
            {
                // While zoomed into the image, swiping is turned off so panning does not change
                // the carousel item.
                MadameToday.IsSwipeEnabled = !view.ZoomedOnImage;
            }
        }

        DateTime _FirstShownDate;
        int _DebugMenuAttempts;
        public event EventHandler<bool> DebugMenuUnblocked;

        void MadameToday_CurrentItemChanged(object sender, CurrentItemChangedEventArgs e)
        {
            // MinValue means no date is recorded yet; fake items are skipped, so the first real
            // item's day is kept once.
            if(_FirstShownDate == DateTime.MinValue)
            {
                var currentItem = e.CurrentItem as MadameViewModel;
                if (currentItem != null && !currentItem.IsFake())
                {
                    _FirstShownDate = currentItem.Date.Date;
                }
            }

            // Any item change restarts the count of releases toward the debug menu.
            _DebugMenuAttempts = 0;
        }

        object _MadameDragged;
        void MadameToday_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "CurrentItem")
            {
                // Compared with the item captured at touch-down, a different current item means a
                // swipe, which locks the debug menu again.
                if(_MadameDragged != MadameToday.CurrentItem)
                {
                    DebugMenuUnblocked?.Invoke(this, false);
                }
            }
        }

        internal void RefreshCarousel()
        {
            var vm = this.MadameToday.BindingContext as MadameListViewModel;
            vm.Refresh();
        }

        void Slider_DragStarted(object sender, EventArgs e)
        {
            // Scroll animation is off while the slider is dragged, so the carousel jumps straight
            // to each value, and it is turned back on afterwards.
            MadameToday.IsScrollAnimated = false;
        }

        void Slider_DragCompleted(object sender, EventArgs e)
        {
            MadameToday.IsScrollAnimated = true;
        }

        void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
        }

        void MadameToday_Scrolled(object sender, ItemsViewScrolledEventArgs e)
        {
           
        }

        void MadameToday_ScrollToRequested(object sender, ScrollToRequestEventArgs e)
        {
        }

        void MadameToday_OnDowned(object sender, EventArgs e)
        {
            _MadameDragged = MadameToday.CurrentItem;
        }

        void MadameToday_OnUpped(object sender, EventArgs e)
        {
            // Only a release on the same item as the touch-down counts. With the first shown date
            // matching, the eleventh such release raises true, and each one after raises it again.
            // The tracking event is sent whatever the date.
            if (_MadameDragged == MadameToday.CurrentItem)
            {
                var currentItem = MadameToday.CurrentItem as MadameViewModel;
                if (currentItem != null)
                {
                    if (currentItem.Date.Date == _FirstShownDate.Date)
                    {
                        _DebugMenuAttempts++;
                        if (_DebugMenuAttempts > 10)
                        {
                            DebugMenuUnblocked?.Invoke(this, true);
                        }
                    }
                }

                ServicesContainer.Instance.EventTracker.SendEvent("DraggingMadames");
            }
        }
    }
}
