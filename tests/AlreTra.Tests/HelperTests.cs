/*
 * Checks small helpers on their own: opening an address, loading embedded icons, the custom
 * absolute layout and the value converters. Work that creates or changes Forms objects runs on the
 * app loop through OnMain, and opening an address is observed only through what the app prints.
 */
using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;
using Xunit;
using static AlreTra.Tests.AppFixture;

namespace AlreTra.Tests
{
    public class HelperTests
    {
        [Fact]
        public void OpenUri_OpensTheAddress()
        {
            var printed = Printed();
            OnMain(() => { CommonCommands.OpenUri.Execute("https://www.example.org/madame"); return true; });

            // The desktop start prints each launcher call, so the printed text is the only trace
            // of the open.
            Assert.Contains("Launcher.OpenAsync https://www.example.org/madame", printed());
        }

        [Theory]
        [InlineData("AlreTra.Resources.website.png")]
        [InlineData("AlreTra.Resources.share.png")]
        [InlineData("AlreTra.Resources.icon.png")]
        public void ImageResource_LoadsTheEmbeddedIcon(string name)
        {
            var source = (StreamImageSource)new ImageResourceExtension { Source = name }.ProvideValue(null);
            // Passing default supplies no cancellation token, and the result is waited for
            // synchronously.
            using (var stream = source.Stream(default).GetAwaiter().GetResult())
            {
                Assert.Equal(0x89, stream.ReadByte());
            }
        }

        /// <summary>
        /// The subclass exposes the protected LayoutChildren so the test can run one layout pass
        /// with its origin at x 5, y 0.
        /// </summary>
        class Layout : MyAbsoluteLayout
        {
            public void Run() => LayoutChildren(5, 0, 200, 200);
        }

        [Fact]
        public void MyAbsoluteLayout_PlacesItsChildrenOneUnitLower()
        {
            var child = OnMain(() =>
            {
                var box = new BoxView();
                var layout = new Layout();
                AbsoluteLayout.SetLayoutBounds(box, new Rectangle(10, 20, 30, 40));
                layout.Children.Add(box);
                layout.Run();
                return box;
            });

            // The child's (10, 20) shifted by the origin's x of 5 would give (15, 20). The
            // expected (15, 21) is that position plus one unit down.
            Assert.Equal(new Rectangle(15, 21, 30, 40), child.Bounds);
        }

        [Fact]
        public void Converters_InvertBooleansAndSendVideosAndPicturesToTheirViews()
        {
            var culture = CultureInfo.InvariantCulture;
            Assert.Equal(false, new InverseBooleanConverter().Convert(true, typeof(bool), null, culture));

            // The query string is expected to be stripped from a video address, and a picture
            // address gives no video source.
            var video = (FormsVideoLibrary.UriVideoSource)new VideoURIStringConverter().Convert("http://site/clip.mp4?x=1", null, null, culture);
            Assert.Equal("http://site/clip.mp4", video.Uri);
            Assert.Null(new VideoURIStringConverter().Convert("http://site/1.jpg", null, null, culture));

            Assert.Null(new ImageSourceValueConverter().Convert("http://site/clip.mp4", null, null, culture));
            // A video address gives null. A picture address gives a Uri source, built on the app
            // loop.
            var picture = (UriImageSource)OnMain(() => new ImageSourceValueConverter().Convert("http://site/1.jpg", null, null, culture));
            Assert.Equal(new Uri("http://site/1.jpg"), picture.Uri);
        }
    }
}
