/*
 * Renders the Forms VideoPlayer on Android with a VideoView inside a white RelativeLayout that
 * serves as the native control. The element drives the renderer through property changes (source,
 * visibility, transport controls, position and speed) and through play, pause, stop and
 * status-update events. The renderer reports status, position and duration back. The view is built
 * lazily once the element is visible and has a source, and stays invisible until the media is
 * prepared. The MediaPlayer becomes known only at that point, so speed changes take effect only
 * after preparation.
 */
using System;
using System.ComponentModel;
using System.IO;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.Views;
using Android.Widget;
using FormsVideoLibrary;
using FormsVideoLibrary.Droid;
using Java.Lang;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Android.App.Application;
using Math = System.Math;
using Path = System.IO.Path;
using Uri = Android.Net.Uri;

[assembly: ExportRenderer(typeof(VideoPlayer), typeof(VideoPlayerRenderer))]
namespace FormsVideoLibrary.Droid
{
    public class VideoPlayerRenderer : ViewRenderer<VideoPlayer, RelativeLayout>
    {
        VideoView _VideoView;
        /// <summary>
        /// Null until the first Prepared event and cleared on dispose; speed changes are ignored
        /// while it is null.
        /// </summary>
        MediaPlayer _MediaPlayer;
        MediaController _MediaController;
        /// <summary>
        /// True between Prepared and the next SetSource; OnUpdateStatus reports NotReady while it
        /// is false.
        /// </summary>
        bool _IsPrepared;
        RelativeLayout _RelativeLayout;

        public VideoPlayerRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// Builds the container and the video view, then installs the container as Control; once
        /// Control is set, CreateAndStartVideoViewIfPossible builds no other view.
        /// </summary>
        VideoView CreateVideoView()
        {
            var videoView = new VideoView(Context);

            _RelativeLayout = new RelativeLayout(Context);
            _RelativeLayout.SetBackgroundColor(Android.Graphics.Color.White);
            _RelativeLayout.AddView(videoView);
            // Stays hidden until OnVideoViewPrepared makes it visible, so until then nothing of
            // the video is shown.
            _RelativeLayout.Visibility = ViewStates.Invisible;

            var layoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                                                               ViewGroup.LayoutParams.MatchParent);
            layoutParams.AddRule(LayoutRules.CenterInParent);
            videoView.LayoutParameters = layoutParams;

            videoView.Prepared += OnVideoViewPrepared;

            SetNativeControl(_RelativeLayout);

            return videoView;
        }

        /// <summary>
        /// The view is created before the handlers are attached. Handlers move from the old element
        /// to the new one, so events from a replaced element stop reaching this renderer.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<VideoPlayer> args)
        {
            base.OnElementChanged(args);

            if (args.NewElement != null)
            {
                CreateAndStartVideoViewIfPossible();
                args.NewElement.UpdateStatus += OnUpdateStatus;
                args.NewElement.PlayRequested += OnPlayRequested;
                args.NewElement.PauseRequested += OnPauseRequested;
                args.NewElement.StopRequested += OnStopRequested;
            }
            if (args.OldElement != null)
            {
                args.OldElement.UpdateStatus -= OnUpdateStatus;
                args.OldElement.PlayRequested -= OnPlayRequested;
                args.OldElement.PauseRequested -= OnPauseRequested;
                args.OldElement.StopRequested -= OnStopRequested;
            }
        }

        /// <summary>
        /// Releases the native view and player and detaches the status handler before base
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_VideoView != null)
            {
                _VideoView.Prepared -= OnVideoViewPrepared;
                _VideoView.Dispose();
            }
            if (_MediaPlayer != null)
            {
                _MediaPlayer.Dispose();
            }
            _MediaPlayer = null;

            if (Element != null)
            {
                Element.UpdateStatus -= OnUpdateStatus;
            }

            base.Dispose(disposing);
        }

        void OnVideoViewPrepared(object sender, EventArgs args)
        {
            _IsPrepared = true;
            // The Prepared event's sender is the underlying MediaPlayer, kept here for later speed
            // changes.
            _MediaPlayer = sender as MediaPlayer;
            // Duration is taken from the view once the media is known; VideoView reports
            // milliseconds, so 90500 becomes 00:01:30.5.
            _RelativeLayout.Visibility = ViewStates.Visible;

            ((IVideoPlayerController)Element).Duration = TimeSpan.FromMilliseconds(_VideoView.Duration);
        }

        /// <summary>
        /// A view is created only when there is no control yet, the element is visible and it has a
        /// source; after that Control stays set, so later calls reuse the same view. Whenever a
        /// view exists, each call reapplies the source, so a visibility change also reloads the
        /// media and, with AutoPlay, starts it again.
        /// </summary>
        void CreateAndStartVideoViewIfPossible()
        {
            if (Control == null && Element.IsVisible && Element.Source != null)
            {
                if (_VideoView != null)
                {
                    _VideoView.Prepared -= OnVideoViewPrepared;
                    _VideoView.Dispose();
                }
                _VideoView = CreateVideoView();
            }

            if (_VideoView != null)
            {
                // Transport controls are attached only while the element is visible.
                if (Element.IsVisible)
                {
                    SetAreTransportControlsEnabled();
                }

                SetSource();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(sender, args);

            if (args.PropertyName == VideoPlayer.AreTransportControlsEnabledProperty.PropertyName && _VideoView != null)
            {
                SetAreTransportControlsEnabled();
            }
            else if (args.PropertyName == VideoPlayer.SourceProperty.PropertyName)
            {
                CreateAndStartVideoViewIfPossible();
            }
            else if (args.PropertyName == VideoPlayer.PositionProperty.PropertyName && _VideoView != null)
            {
                // Seeks only when the element's position is more than 1 s away from playback,
                // because OnUpdateStatus writes the playing position back into this same property.
                // With the view at 5000 ms, setting the element to 5400 does nothing, while
                // setting it to 7000 seeks to 7000.
                if (Math.Abs(_VideoView.CurrentPosition - Element.Position.TotalMilliseconds) > 1000)
                {
                    _VideoView.SeekTo((int)Element.Position.TotalMilliseconds);
                }
            }
            else if (args.PropertyName == VideoPlayer.IsVisibleProperty.PropertyName)
            {
                CreateAndStartVideoViewIfPossible();
            }
            else if (args.PropertyName == VideoPlayer.VideoSpeedProperty.PropertyName && _MediaPlayer != null)
            {
                // https://developer.android.com/reference/android/media/PlaybackParams		
                _MediaPlayer.PlaybackParams = _MediaPlayer.PlaybackParams.SetSpeed(Element.VideoSpeed);
            }
        }

        /// <summary>
        /// Any existing controller is detached and disposed first. A fresh controller bound to the
        /// view is attached when the element asks for controls; otherwise the view is left with
        /// none.
        /// </summary>
        void SetAreTransportControlsEnabled()
        {
            if (_MediaController != null)
            {
                if (_VideoView != null)
                {
                    _VideoView.SetMediaController(null);
                }
                _MediaController.Dispose();
                _MediaController = null;
            }

            if (Element.AreTransportControlsEnabled)
            {
                _MediaController = new MediaController(Context);
                _MediaController.SetMediaPlayer(_VideoView);
                _VideoView.SetMediaController(_MediaController);
            }
            else
            {
                _VideoView.SetMediaController(null);
                if (_MediaController != null)
                {
                    _MediaController.SetMediaPlayer(null);
                    _MediaController = null;
                }
            }
        }

        void SetSource()
        {
            // Cleared before loading so status reads NotReady until the new media raises Prepared.
            _IsPrepared = false;
            bool hasSetSource = false;

            if (Element.Source is UriVideoSource)
            {
                string uri = (Element.Source as UriVideoSource).Uri;
                if (!string.IsNullOrWhiteSpace(uri))
                {
                    _VideoView.SetVideoURI(Uri.Parse(uri));
                    hasSetSource = true;
                }
            }
            else if (Element.Source is FileVideoSource)
            {
                string file = (Element.Source as FileVideoSource).File;
                if (!string.IsNullOrWhiteSpace(file))
                {
                    _VideoView.SetVideoPath(file);
                    hasSetSource = true;
                }
            }
            else if (Element.Source is ResourceVideoSource)
            {
                string package = Context.PackageName;
                string path = (Element.Source as ResourceVideoSource).Path;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    string filename = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                    string uriPath = "android.resource://" + package + "/raw/" + filename;
                    _VideoView.SetVideoURI(Uri.Parse(uriPath));
                    hasSetSource = true;
                }
            }

            if (hasSetSource && Element.AutoPlay)
            {
                _VideoView.Start();
            }
        }

        /// <summary>
        /// Answers each UpdateStatus event. Status is NotReady before preparation, and left
        /// unchanged when there is no view; otherwise it is Playing or Paused, as read from the
        /// view. Only while playing is the position pushed back through SetValueFromRenderer, and
        /// the 1 s check in OnElementPropertyChanged keeps that write from turning into a seek.
        /// </summary>
        void OnUpdateStatus(object sender, EventArgs args)
        {
            var status = VideoStatus.NotReady;

            if (_VideoView != null)
            {
                if (_IsPrepared)
                {
                    status = _VideoView.IsPlaying ? VideoStatus.Playing : VideoStatus.Paused;
                }

                ((IVideoPlayerController)Element).Status = status;

                if (status == VideoStatus.Playing)
                {
                    TimeSpan timeSpan = TimeSpan.FromMilliseconds(_VideoView.CurrentPosition);
                    ((IElementController)Element).SetValueFromRenderer(VideoPlayer.PositionProperty, timeSpan);
                }
            }
        }

        /// <summary>
        /// Play, pause and stop requests do nothing until a view exists.
        /// </summary>
        void OnPlayRequested(object sender, EventArgs args)
        {
            if (_VideoView != null)
            {
                _VideoView.Start();
            }
        }

        void OnPauseRequested(object sender, EventArgs args)
        {
            if (_VideoView != null)
            {
                _VideoView.Pause();
            }
        }

        void OnStopRequested(object sender, EventArgs args)
        {
            if (_VideoView != null)
            {
                _VideoView.StopPlayback();
            }
        }
    }
}
