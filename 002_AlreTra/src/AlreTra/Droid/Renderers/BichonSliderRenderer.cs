/*
 * Recolours the Android SeekBar behind every Xamarin.Forms Slider, because the renderer is
 * registered for Slider itself rather than a subclass. It also recentres the thumb vertically on
 * each layout. Colours are set once per attached element in OnElementChanged, and OnLayout only
 * moves the thumb bounds afterwards.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Slider = Xamarin.Forms.Slider;

[assembly: ExportRenderer(typeof(Slider), typeof(AlreTra.Droid.Renderers.BichonSliderRenderer))]

namespace AlreTra.Droid.Renderers
{
    public class BichonSliderRenderer : SliderRenderer
    {
        Xamarin.Forms.Slider view;
        public BichonSliderRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            base.OnElementChanged(e);

            // A null NewElement means the renderer is being detached, and there is nothing to
            // colour.
            if (e.NewElement == null)
            {
                return;
            }

            var maximumTrackColor = e.NewElement.MaximumTrackColor;
            var minimumTrackColor = e.NewElement.MinimumTrackColor;

            // MaximumTrackColor is read but never applied: SrcIn gives every layer of the track
            // MinimumTrackColor, which the Dst tint modes below leave as it is.
            Control.ProgressDrawable.SetColorFilter(minimumTrackColor.ToAndroid(), PorterDuff.Mode.SrcIn);
            // Dst draws each layer as it already is, so these tints do not overwrite the colour
            // filter set above.
            Control.ProgressBackgroundTintMode = PorterDuff.Mode.Dst;
            Control.SecondaryProgressTintMode = PorterDuff.Mode.Dst;

            // SrcIn keeps the thumb's shape and replaces its pixels with ThumbColor.
            Control.Thumb.SetColorFilter(e.NewElement.ThumbColor.ToAndroid(), PorterDuff.Mode.SrcIn);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            // On API levels below this, the thumb position is left to the base layout.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.JellyBean)
            {
                if (Control == null)
                {
                    return;
                }

                var seekBar = Control;
                Drawable thumb = seekBar.Thumb;

                //You may want to tweak these coordinates
                var top = (seekBar.Height / 2) - (thumb.IntrinsicHeight / 2);
                // The left edge from the base layout is kept, so horizontal position still follows
                // progress. Example: a height of 96 and a thumb height of 48 give top 48 − 24 =
                // 24, so the thumb spans 24..72. Odd sizes truncate in integer division.
                thumb.SetBounds(thumb.Bounds.Left, top,
                                thumb.Bounds.Left + thumb.IntrinsicWidth,
                                top + thumb.IntrinsicHeight);
            }
        }
    }
}
