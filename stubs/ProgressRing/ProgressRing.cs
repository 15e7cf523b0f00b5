// Stand-in for the ProgressRing.Forms.Plugin package, which no registry serves: a ProgressBar
// with the ring's thickness and colours.
using Xamarin.Forms;

namespace ProgressRingControl.Forms.Plugin
{
    public class ProgressRing : ProgressBar
    {
        public static readonly BindableProperty RingThicknessProperty = BindableProperty.Create(nameof(RingThickness), typeof(double), typeof(ProgressRing), 5.0);

        public double RingThickness
        {
            get { return (double)GetValue(RingThicknessProperty); }
            set { SetValue(RingThicknessProperty, value); }
        }

        public Color RingProgressColor { get; set; }

        public Color RingBaseColor { get; set; }
    }
}
