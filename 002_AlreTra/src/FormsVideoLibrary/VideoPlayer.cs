/*
 * A Xamarin.Forms view that keeps a video's settings as bindable properties and talks to a
 * platform renderer only through events. Status and Duration are read-only to bindings: their
 * public properties have getters only. Their values are written through private property keys by
 * code holding the view as an IVideoPlayerController. Play, Pause and Stop only raise events, so
 * with no handler subscribed they do nothing.
 */
using System;
using Xamarin.Forms;

namespace FormsVideoLibrary
{
    /// <summary>
    /// NotReady is Status's default until a controller writes another value.
    /// </summary>
    public enum VideoStatus
    {
        NotReady,
        Playing,
        Paused,
        Finsihed
    }

    /// <summary>
    /// What the platform renderer reports back to the player.
    /// </summary>
    public interface IVideoPlayerController
    {
        VideoStatus Status { get; set; }

        TimeSpan Duration { get; set; }
    }

    /// <summary>
    /// The platform renderer plays the Source; UpdateStatus asks it every 100 ms for the status and
    /// position, and Play, Pause and Stop are passed to it as requests.
    /// </summary>
    public class VideoPlayer : View, IVideoPlayerController
    {
        public event EventHandler UpdateStatus;
        public event EventHandler PlayRequested;
        public event EventHandler PauseRequested;
        public event EventHandler StopRequested;

        public static readonly BindableProperty AreTransportControlsEnabledProperty =
            BindableProperty.Create(nameof(AreTransportControlsEnabled), typeof(bool), typeof(VideoPlayer), true);

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(VideoSource), typeof(VideoPlayer), null);

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(VideoPlayer), true);

        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(nameof(Position), typeof(TimeSpan), typeof(VideoPlayer), new TimeSpan());

        public static readonly BindableProperty VideoSpeedProperty =
            BindableProperty.Create(nameof(VideoSpeed), typeof(float), typeof(VideoPlayer), 1f);

        /// <summary>
        /// The key stays private, because Xamarin.Forms throws when SetValue is called with a
        /// read-only property rather than its key.
        /// </summary>
        static readonly BindablePropertyKey StatusPropertyKey =
            BindableProperty.CreateReadOnly(nameof(Status), typeof(VideoStatus), typeof(VideoPlayer), VideoStatus.NotReady);

        public static readonly BindableProperty StatusProperty = StatusPropertyKey.BindableProperty;

        static readonly BindablePropertyKey DurationPropertyKey =
            BindableProperty.CreateReadOnly(nameof(Duration), typeof(TimeSpan), typeof(VideoPlayer), new TimeSpan());

        public static readonly BindableProperty DurationProperty = DurationPropertyKey.BindableProperty;

        public VideoPlayer()
        {
            // Returning true keeps the timer repeating with no stop condition. It fires every 100
            // ms for the rest of the app's life, whether or not anything handles UpdateStatus.
            Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                UpdateStatus?.Invoke(this, EventArgs.Empty);
                return true;
            });
        }

        public bool AreTransportControlsEnabled
        {
            get { return (bool)GetValue(AreTransportControlsEnabledProperty); }
            set { SetValue(AreTransportControlsEnabledProperty, value); }
        }

        public VideoSource Source
        {
            get { return (VideoSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public bool AutoPlay
        {
            get { return (bool)GetValue(AutoPlayProperty); }
            set { SetValue(AutoPlayProperty, value); }
        }

        public TimeSpan Position
        {
            get { return (TimeSpan)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public float VideoSpeed
        {
            get { return (float)GetValue(VideoSpeedProperty); }
            set { SetValue(VideoSpeedProperty, value); }
        }

        public VideoStatus Status
        {
            get { return (VideoStatus)GetValue(StatusProperty); }
        }

        /// <summary>
        /// Explicit, so only code that holds the view as IVideoPlayerController can set Status. The
        /// write raises PropertyChanged for Status like any bindable property.
        /// </summary>
        VideoStatus IVideoPlayerController.Status
        {
            get { return Status; }
            set { SetValue(StatusPropertyKey, value); }
        }

        public TimeSpan Duration
        {
            get { return (TimeSpan)GetValue(DurationProperty); }
        }

        TimeSpan IVideoPlayerController.Duration
        {
            get { return Duration; }
            set { SetValue(DurationPropertyKey, value); }
        }

        /// <summary>
        /// Status is not touched here; it changes only when a controller writes it, such as on an
        /// UpdateStatus tick.
        /// </summary>
        public void Play()
        {
            PlayRequested?.Invoke(this, EventArgs.Empty);
        }

        public void Pause()
        {
            PauseRequested?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            StopRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
