/*
 * Shows one item from a MadameViewModel, either as a thumbnail that opens into a zoomable
 * full-size image or as a video, and offers sharing and a website link. When the binding context
 * changes, the view follows the new view model and waits for it to switch into video mode. Image
 * load, progress and error callbacks set the model's IsLoading and IsLoaded flags and fade in the
 * container and action buttons. Taps toggle the zoomed view through DisplayBigImage, which takes
 * MinScale from ComputeFinalScale. Pinch and pan gestures then scale and move BigImage, and
 * KeepImageInBounds pulls the translation back inside the Scroller after each change.
 */
using System;
using System.ComponentModel;
using System.IO;
using FFImageLoading.Cache;
using FFImageLoading.Work;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MadameView : ContentView
    {
        /// <summary>
        /// Raised from DisplayBigImage after ZoomedOnImage changes; never raised when a weekend
        /// date sends the tap to the launcher instead.
        /// </summary>
        public event EventHandler MadameZoomChanged;

        /// <summary>
        /// Length in milliseconds of the fade, scale and translate animations used for loading and
        /// for zooming in or out.
        /// </summary>
        private const int DELAY_MS = 100;
        /// <summary>
        /// Fraction by which a running pinch may pass MinScale or MAX_SCALE before the Completed
        /// status springs it back.
        /// </summary>
        private const double OVERSHOOT = 0.15;
        private const double MAX_SCALE = 5.0;
        /// <summary>
        /// Scale of BigImage when the current pinch started; it weights each incremental pinch
        /// update.
        /// </summary>
        private double StartScale;
        /// <summary>
        /// Translation of BigImage when the current pan started, because the pan totals are
        /// relative to that start.
        /// </summary>
        private double StartTranslationX;
        private double StartTranslationY;
        /// <summary>
        /// View model currently bound, kept so its PropertyChanged handler can be detached when the
        /// context changes.
        /// </summary>
        private MadameViewModel _MadameViewModel;

        public static readonly BindableProperty UrlProperty = BindableProperty.Create(
        propertyName: "Url",
        returnType: typeof(string),
        declaringType: typeof(MadameView),
        defaultValue: default(string));

        public static readonly BindableProperty TitleProperty = BindableProperty.Create(
        propertyName: "Title",
        returnType: typeof(string),
        declaringType: typeof(MadameView),
        defaultValue: default(string));

        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one so a
        /// replaced model no longer drives this view. A context that is not a MadameViewModel
        /// leaves the field null, and every handler below then does nothing or returns early.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (_MadameViewModel != null)
            {
                _MadameViewModel.PropertyChanged -= MadameViewModel_PropertyChanged;
            }
            _MadameViewModel = this.BindingContext as MadameViewModel;
            if (_MadameViewModel != null)
            {
                // Set before the handler is attached; the handler only reacts to VideoMode, so
                // this change is not handled here.
                _MadameViewModel.IsLoading = true;
                _MadameViewModel.PropertyChanged += MadameViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Fades the action buttons in once the model turns VideoMode on, since a video raises no
        /// image-loaded callback.
        /// </summary>
        private void MadameViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_MadameViewModel == null)
                return;

            if (e.PropertyName == nameof(MadameViewModel.VideoMode))
            {
                if (_MadameViewModel.VideoMode)
                {
                    // Detaches itself, so the fade runs once per bound model; a new binding
                    // context subscribes again.
                    _MadameViewModel.PropertyChanged -= MadameViewModel_PropertyChanged;

                    var buttonsAnimation = new Xamarin.Forms.Animation(v => ActionButtonContainer.Opacity = v, 0.0, 1);

                    // Ticks every 16 ms for DELAY_MS, taking the buttons' opacity from 0 to 1; the
                    // name lets a later commit on the same element replace this one.
                    buttonsAnimation.Commit(ActionButtonContainer, "button Animation fade In", 16, DELAY_MS, null, null);
                }
            }
        }


        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public bool ZoomedOnImage { get; private set; }

        /// <summary>
        /// Lowest resting scale for the zoomed image, reset to the fill scale whenever zoom opens
        /// or the Scroller resizes.
        /// </summary>
        double MinScale = 1.0;

        /// <summary>
        /// Both the thumbnail container and the big image get their own single-tap recognizer
        /// routed to OnTapped, so a tap on either toggles zoom.
        /// </summary>
        public MadameView()
        {
            InitializeComponent();
            var tgr = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tgr.Tapped += OnTapped;
            MadameContainer.GestureRecognizers.Add(tgr);
            var tgr2 = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tgr2.Tapped += OnTapped;
            BigImage.GestureRecognizers.Add(tgr2);
        }

        /// <summary>
        /// Fired when we just download the content of the image.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void MadameViewModel_ImageLoaded(object sender, FFImageLoading.Forms.CachedImageEvents.SuccessEventArgs e)
        {
            //We have to make sure that the UI reacts within the UI thread
            MainThread.InvokeOnMainThreadAsync(() =>
            {
                //Only on the final view
                if (_MadameViewModel != null)
                {
                    //Only if the viewmodel is loaded
                    if (!_MadameViewModel.IsLoaded)
                    {
                        // Runs only on the first load of this model; later reloads just reset the
                        // flags below without animating again.
                        var animation = new Xamarin.Forms.Animation(v => MadameContainer.Opacity = v, 0.0, 1);

                        animation.Commit(MadameContainer, "Image fade In", 16, DELAY_MS, null, null);

                        //Now display completly the buttons
                        var buttonsAnimation = new Xamarin.Forms.Animation(v => ActionButtonContainer.Opacity = v, 0.0, 1);

                        buttonsAnimation.Commit(ActionButtonContainer, "button Animation fade In", 16,
                                                                               DELAY_MS, null, null);
                    }

                    _MadameViewModel.IsLoading = false;
                    _MadameViewModel.IsLoaded = true;
                }
            });
        }

        /// <summary>
        /// Limits each translation to half the difference between the scaled image and the
        /// Scroller, less one pixel. Example: width 400 at scale 2 is 800 wide; in a 360-wide
        /// Scroller the limit is 400 - 180 - 1 = 219, so a TranslationX of -300 becomes -219. An
        /// image no larger than the Scroller gets a limit of 0 and is recentred.
        /// </summary>
        private void KeepImageInBounds()
        {
            double actualWidth = BigImage.Width * BigImage.Scale;
            double actualHeight = BigImage.Height * BigImage.Scale;
            double translationX = BigImage.TranslationX;
            double translationY = BigImage.TranslationY;

            double maxWidthTranslation = Math.Max(0, (actualWidth / 2) - (Scroller.Width / 2) - 1);
            if (Math.Abs(translationX) > maxWidthTranslation)
            {
                // Math.Sign keeps the side the image was pushed to while cutting the distance down
                // to the limit.
                translationX = maxWidthTranslation * Math.Sign(translationX);
            }

            double maxHeightTranslation = Math.Max(0, (actualHeight / 2) - (Scroller.Height / 2) - 1);
            if (Math.Abs(translationY) > maxHeightTranslation)
            {
                translationY = maxHeightTranslation * Math.Sign(translationY);
            }

            BigImage.TranslationX = translationX;
            BigImage.TranslationY = translationY;
        }

        void MadameTitle_SizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// OnTapped, we either display the image in fullscreen.
        /// Or the video is playing/displaying the controls, If the video is not finished.
        /// Or if the video is finished already, we play it from the beginning.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        void OnTapped(object sender, EventArgs e)
        {
            // Only the URL decides between image and video handling. For a video, a tap restarts
            // it when finished or pauses it while playing; any other status ignores the tap.
            if (!MadameViewModel.IsVideoMode(_MadameViewModel.Url as string))
            {
                DisplayBigImage(!ZoomedOnImage);
            }
            else
            {
                if (Video.Status == FormsVideoLibrary.VideoStatus.Finsihed)
                {
                    Video.Play();
                }
                else if (Video.Status == FormsVideoLibrary.VideoStatus.Playing)
                {
                    Video.Pause();
                }
            }
        }

        /// <summary>
        /// On a Saturday or Sunday date the call opens a web page in the external launcher and
        /// leaves the zoom state untouched. On other dates it fades the Scroller in or out, scales
        /// BigImage and raises MadameZoomChanged.
        /// </summary>
        void DisplayBigImage(bool visible)
        {
            if (visible)
            {
                // Counted only when zoom is requested, before the weekend check, so weekend taps
                // are tracked too.
                ServicesContainer.Instance.EventTracker.SendEvent("Zoom on madame", "URL", _MadameViewModel.MadameKey);
            }

            if (_MadameViewModel != null && _MadameViewModel.MadameDate.HasValue
                         && (_MadameViewModel.MadameDate.Value.DayOfWeek == DayOfWeek.Saturday
                         || _MadameViewModel.MadameDate.Value.DayOfWeek == DayOfWeek.Sunday))
            {
                // Sunday keeps this fixed address; only Saturday asks the grabber for the page of
                // that date.
                string specificMadameUrl = "https://www.bonjourmadame.fr/";
                if (_MadameViewModel.MadameDate.Value.DayOfWeek == DayOfWeek.Saturday)
                {
                    specificMadameUrl = ServicesContainer.Instance.MadameGrabber.GetMadameUrl(_MadameViewModel.MadameDate.Value);
                }

                // A null URL from the grabber becomes an empty string before the Uri is built.
                Xamarin.Essentials.Launcher.OpenAsync(new Uri(specificMadameUrl ?? ""));
            }
            else
            {
                this.ZoomedOnImage = visible;
                if (!visible)
                {
                    //Make no input on the scroller
                    this.Scroller.InputTransparent = true;

                    var animation = new Xamarin.Forms.Animation(v => this.Scroller.Opacity = v, 1, 0);

                    animation.Commit(this.Scroller, "big Image fade In", 16, DELAY_MS, null, null);
                    // Resets scale and translation so the next zoom starts centred from scale 1.
                    BigImage.ScaleTo(1, DELAY_MS);
                    BigImage.TranslateTo(0, 0, DELAY_MS);
                }
                else
                {
                    //Make input on the scroller
                    this.Scroller.InputTransparent = false;

                    //Let's calculate the scale
                    double calculatedScale = ComputeFinalScale();

                    BigImage.ScaleTo(calculatedScale, DELAY_MS);
                    // The fill scale becomes the pinch floor, so the user cannot shrink the image
                    // below filling the screen once a pinch completes.
                    MinScale = calculatedScale;

                    var animation = new Xamarin.Forms.Animation(v => this.Scroller.Opacity = v, 0, 1);

                    animation.Commit(this.Scroller, "big Image fade In", 16, DELAY_MS, null, null);
                }
                MadameZoomChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns 1 before layout, when BigImage has no size yet. Otherwise it fits the longer
        /// side of MainGridContainer: for an 800 by 600 container and a 400-wide image, 800 / 400 =
        /// 2, returned as 2.02.
        /// </summary>
        private double ComputeFinalScale()
        {
            double temporaryScale = 1;

            if (BigImage.Height <= 0 || BigImage.Width <= 0)
            {
                return 1;
            }

            if (MainGridContainer.Width > MainGridContainer.Height)
            {
                temporaryScale = MainGridContainer.Width / BigImage.Width ;
            }
            else
            {
                temporaryScale = MainGridContainer.Height / BigImage.Height;
            }

            //Add 1% to the scale, displaying the image at the exact scale renders a black border around the image.
            return temporaryScale * 1.01;
        }

        /// <summary>
        /// Each Running update carries an incremental factor, so the change is weighted by
        /// StartScale and added to the current scale. Example: StartScale 2, current scale 2.2,
        /// e.Scale 1.05 gives 2.2 + 0.05 * 2 = 2.3 before clamping to between MinScale * 0.85 and
        /// 5.75.
        /// </summary>
        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            switch (e.Status)
            {
                case GestureStatus.Started:
                    // Store the current scale factor applied to the wrapped user interface element.
                    StartScale = BigImage.Scale;
                    break;
                case GestureStatus.Running:
                    // Calculate the scale factor to be applied.
                    double currentScale = BigImage.Scale + (e.Scale - 1) * StartScale;
                    // While pinching, the scale may go 15% past either limit, up to MAX_SCALE *
                    // 1.15 = 5.75. Completed springs it back into [MinScale, MAX_SCALE].
                    BigImage.Scale = Clamp(currentScale, MinScale * (1f - OVERSHOOT), MAX_SCALE * (1f + OVERSHOOT));
                    break;

                case GestureStatus.Completed:
                    // A scale left inside [MinScale, MAX_SCALE] stays as it is; only one past
                    // either limit is animated back over 250 ms.
                    if (BigImage.Scale > MAX_SCALE)
                    {
                        //Play a bounce animaion to MAX_SCALE
                        BigImage.ScaleTo(MAX_SCALE, 250, Easing.SpringOut);
                    }
                    else if (BigImage.Scale < MinScale)
                    {
                        //Play a bounce animaion to MinScale
                        BigImage.ScaleTo(MinScale, 250, Easing.SpringOut);
                    }
                    break;
            }

            // Runs for every status, so the translation is re-limited against the new scale; the
            // bounce animations are not awaited, so the check uses the scale from before they
            // finish.
            KeepImageInBounds();
        }

        /// <summary>
        /// Only Started and Running are handled; on Completed the image stays where the last
        /// Running update left it.
        /// </summary>
        void PanGestureRecognizer_PanUpdated(System.Object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // TotalX and TotalY run from the start of the gesture, so they are added to
                    // the translation it started from.
                    StartTranslationX = BigImage.TranslationX;
                    StartTranslationY = BigImage.TranslationY;
                    break;
                case GestureStatus.Running:
                    BigImage.TranslationX = StartTranslationX + e.TotalX;
                    BigImage.TranslationY = StartTranslationY + e.TotalY;
                    KeepImageInBounds();
                    break;
            }
        }

        /// <summary>
        /// Returns the minimum when the value is below it and the maximum when it is above it; a
        /// value equal to either bound comes back unchanged.
        /// </summary>
        T Clamp<T>(T value, T minimum, T maximum) where T : IComparable
        {
            if (value.CompareTo(minimum) < 0)
            {
                return minimum;
            }
            if (value.CompareTo(maximum) > 0)
            {
                return maximum;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Recomputes the fill scale when the Scroller resizes, for example on rotation, and
        /// animates BigImage to it over 250 ms.
        /// </summary>
        void Scroller_SizeChanged(object sender, EventArgs e)
        {
            //Let's calculate the scale
            double calculatedScale = ComputeFinalScale();

            BigImage.ScaleTo(calculatedScale, 250);
            MinScale = calculatedScale;
        }

        /// <summary>
        /// Every pinch update on the thumbnail, whatever its status, calls DisplayBigImage(true),
        /// so a pinch opens the zoomed view.
        /// </summary>
        void Thumbnail_PinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            DisplayBigImage(true);
        }

        void Image_DownloadProgress(object sender, FFImageLoading.Forms.CachedImageEvents.DownloadProgressEventArgs e)
        {
            // Converts bytes received into a percentage: Current 50 of Total 200 gives 25, so
            // IsLoading stays true until the value is exactly 100.
            double progress = ((double)e.DownloadProgress.Current / e.DownloadProgress.Total) * 100;

            if (progress == 100)
            {
                this._MadameViewModel.IsLoading = false;
            }
            else
            {
                this._MadameViewModel.IsLoading = true;
            }
        }

        /// <summary>
        /// Shares only when a date is known. The setting chooses between sending the image file and
        /// sending the title with the dated page URL, and both paths then log two tracking events
        /// with that URL.
        /// </summary>
        private async void ShareButton_Clicked(object sender, EventArgs e)
        {
            string madameTitle = String.Empty;
            string specificMadameUrl = String.Empty;
            if (_MadameViewModel != null && _MadameViewModel.MadameDate.HasValue)
            {
                madameTitle = _MadameViewModel.MadameTitle;
                specificMadameUrl = ServicesContainer.Instance.MadameGrabber.GetMadameUrl(_MadameViewModel.MadameDate.Value);
                if (ServicesContainer.Instance.GlobalSettings.ShareImageDirectly)
                {
                    FFImageLoading.Work.ImageInformation.ImageType imageType = FFImageLoading.Work.ImageInformation.ImageType.Unknown;

                    // The first byte of the stream, written as two hex digits, picks the image
                    // type in the switch below; any other byte leaves Unknown, so the file gets
                    // that name as its extension.
                    using (var stream = await ServicesContainer.Instance.MadameGrabber.GetMadameSpareUrl(_MadameViewModel.MadameKey))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        switch (stream.ReadByte().ToString("X2"))
                        {
                            case "FF":
                                imageType = ImageInformation.ImageType.JFIF;
                                break;
                            case "42":
                                imageType = ImageInformation.ImageType.BMP;
                                break;
                            case "47":
                                imageType = ImageInformation.ImageType.GIF;
                                break;
                            case "89":
                                imageType = ImageInformation.ImageType.PNG;
                                break;
                        }

                        string fileName = Path.Combine(FileSystem.CacheDirectory, "Share");

                        // The Share folder in the cache is cleared and recreated each time, so
                        // only the latest shared file is left on disk.
                        if (Directory.Exists(fileName))
                        {
                            Directory.Delete(fileName, true);
                        }
                        Directory.CreateDirectory(fileName);

                        fileName = Path.Combine(fileName, _MadameViewModel.MadameKey + "." + imageType.ToString().ToLowerInvariant());

                        using (var streamTemp = new FileStream(fileName, FileMode.Create))
                        {
                            // Rewinds first because ReadByte moved the position one byte ahead;
                            // without it the copy would lose the first byte.
                            stream.Seek(0, SeekOrigin.Begin);
                            stream.CopyTo(streamTemp);
                        }

                        ShareFileRequest request = new ShareFileRequest
                        {
                            File = new ShareFile(fileName),
                            Title = "Partage de Madame"
                        };

                        await Share.RequestAsync(request);
                    }
                }
                else
                {
                    await Share.RequestAsync(new ShareTextRequest
                    {
                        Uri = madameTitle + Environment.NewLine + specificMadameUrl,
                        Title = "Partage de Madame",
                    });
                }
                ServicesContainer.Instance.EventTracker.SendEvent("NewSharedMadame", "URL", specificMadameUrl);

                ServicesContainer.Instance.EventTracker.SendEvent(
                    "share",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "content_type", "Madame_URL" },
                        { "item_id", specificMadameUrl }
                    }
                );
            }
        }

        /// <summary>
        /// Falls back to SwitchToBlobMode only when the model has a non-empty key; otherwise the
        /// error is ignored.
        /// </summary>
        void Image_Error(object sender, FFImageLoading.Forms.CachedImageEvents.ErrorEventArgs e)
        {
            // If the image could not be loaded, let's fallback to blob
            if (_MadameViewModel != null && !String.IsNullOrEmpty(_MadameViewModel.MadameKey))
            {
                _MadameViewModel.SwitchToBlobMode();
            }
        }

        /// <summary>
        /// Opens the website of the madame.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void MadameWebSiteButton_Tapped(object sender, EventArgs e)
        {
            // An empty or null Website leaves the tap with no effect.
            if (!String.IsNullOrEmpty(_MadameViewModel.Website))
            {
                await Launcher.OpenAsync(_MadameViewModel.Website);
            }
        }
    }
}
