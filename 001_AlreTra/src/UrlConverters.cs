/*
 * Binding converters that route a URL string to either video or image display. A URL that
 * MadameViewModel.IsVideoMode accepts becomes a video source, and any other non-empty URL becomes
 * an image source. Each converter returns null for null or empty input and for URLs the other
 * converter handles. Both converters are one-way, and ConvertBack throws.
 */
using Xamarin.Forms;

namespace AlreTra
{
    public class VideoURIStringConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string uri = value as string;
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }

            if (MadameViewModel.IsVideoMode(uri))
            {
                string uriExtension = System.IO.Path.GetExtension(uri);
                string uriDotExtension = uriExtension;

                // Trims anything after .mp4, for example "a/b.mp4?x=1" has extension ".mp4?x=1"
                // and becomes "a/b" plus ".mp4", giving "a/b.mp4".
                if (uriExtension.StartsWith(".mp4"))
                {
                    uriDotExtension = uriExtension.Substring(0, ".mp4".Length);
                }

                return FormsVideoLibrary.VideoSource.FromUri(uri.Substring(0, uri.Length - uriExtension.Length) + uriDotExtension);
            }

            return null;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    public class ImageSourceValueConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string uri = value as string;
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }

            if (MadameViewModel.IsVideoMode(uri))
            {
                return null;
            }

            // new Uri throws for a string that is not an absolute URI.
            return Xamarin.Forms.ImageSource.FromUri(new System.Uri(uri));
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
