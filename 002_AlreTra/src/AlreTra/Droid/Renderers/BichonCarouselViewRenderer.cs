/*
 * Forwards touch positions from the Android carousel view to the BichonCarouselView element, then
 * lets the base renderer handle each event as usual. OnInterceptTouchEvent reports only Down,
 * while OnTouchEvent reports Down, Move and Up. A Down may therefore reach OnDown twice when
 * Android delivers the same press to both methods. Every override returns the base result, so the
 * forwarding never changes how the carousel scrolls.
 */
using System.Drawing;
using Android.Content;
using Android.Views;
using BichonFX;
using AlreTra.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(BichonCarouselView), typeof(BichonCarouselViewRenderer))]
namespace AlreTra.Droid.Renderers
{
    internal class BichonCarouselViewRenderer : CarouselViewRenderer
    {
        public BichonCarouselViewRenderer(Context context) : base(context)
        { }

        public override bool OnGenericMotionEvent(MotionEvent e)
        {
            return base.OnGenericMotionEvent(e);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Element is null, or not a BichonCarouselView, when the renderer is detached or bound
            // to a plain CarouselView. In that case nothing is forwarded.
            var bichonCarouselView = Element as BichonCarouselView;

            if (bichonCarouselView != null)
            {
                // Only pointer index 0 is read, so under multi-touch the first finger's position
                // is reported. Coordinates are in the view's own pixels.
                var coords = new MotionEvent.PointerCoords();
                e.GetPointerCoords(0, coords);

                // Actions for secondary pointers carry index bits in e.Action, so they fall to
                // default and are ignored.
                switch (e.Action)
                {
                    case MotionEventActions.Down:
                        bichonCarouselView.OnDown(new PointF(coords.X, coords.Y));
                        break;

                    case MotionEventActions.Up:
                        bichonCarouselView.OnUp(new PointF(coords.X, coords.Y));
                        break;

                    case MotionEventActions.Move:
                        bichonCarouselView.OnMove(new PointF(coords.X, coords.Y));
                        break;

                    case MotionEventActions.HoverMove:
                        break;

                    case MotionEventActions.ButtonPress:
                        break;

                    case MotionEventActions.Cancel:
                        break;

                    case MotionEventActions.ButtonRelease:
                        break;

                    default:
                        break;
                }
            }
            // The base result is returned unchanged, so forwarding above never consumes the event
            // or stops scrolling.
            return base.OnTouchEvent(e);
        }

        public override bool OnDragEvent(DragEvent e)
        {
            return base.OnDragEvent(e);
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            var bichonCarouselView = Element as BichonCarouselView;
            if (bichonCarouselView != null)
            {
                var coords = new MotionEvent.PointerCoords();
                ev.GetPointerCoords(0, coords);
                switch (ev.Action)
                {
                    // Interception runs before child views see the touch, so the element also
                    // learns of presses that start on a child.
                    case MotionEventActions.Down:
                        bichonCarouselView.OnDown(new PointF(coords.X, coords.Y));
                        break;

                    case MotionEventActions.Up:
                        break;

                    case MotionEventActions.Move:
                        break;

                    case MotionEventActions.HoverMove:
                        break;

                    case MotionEventActions.ButtonPress:
                        break;

                    case MotionEventActions.Cancel:
                        break;

                    case MotionEventActions.ButtonRelease:
                        break;

                    default:
                        break;
                }
            }
            // The base decision on whether to take over the gesture is kept.
            return base.OnInterceptTouchEvent(ev);
        }
    }
}
