using Xamarin.Forms;

namespace AlreTra.Views
{
    /// <summary>
    /// Action button of a card: shows its Icon, its taps come through its gesture recognizers.
    /// </summary>
    public class MadameButton : ContentView
    {
        public static readonly BindableProperty IconProperty = BindableProperty.Create(
        propertyName: "Icon",
        returnType: typeof(ImageSource),
        declaringType: typeof(MadameButton),
        defaultValue: default(ImageSource),
        propertyChanged: (bindable, oldValue, newValue) => ((Image)((MadameButton)bindable).Content).Source = (ImageSource)newValue);

        public MadameButton()
        {
            Content = new Image();
        }

        public string DebugName { get; set; }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
