namespace FormsVideoLibrary
{
    /// <summary>
    /// What a VideoPlayer plays: a web address, a file on the device or a packaged resource.
    /// </summary>
    public abstract class VideoSource : Xamarin.Forms.Element
    {
        public static VideoSource FromUri(string uri)
        {
            return new UriVideoSource { Uri = uri };
        }
    }

    public class UriVideoSource : VideoSource
    {
        public string Uri { get; set; }
    }

    public class FileVideoSource : VideoSource
    {
        public string File { get; set; }
    }

    public class ResourceVideoSource : VideoSource
    {
        public string Path { get; set; }
    }
}
