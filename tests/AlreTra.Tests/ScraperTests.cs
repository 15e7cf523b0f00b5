/*
 * Tests the page scraper on small HTML pages written to temporary files and on the seeded local
 * site. Each result pairs the picture source with the decoded title, and any part whose markers
 * are missing comes back as an empty string.
 */
using System;
using System.IO;
using AlreTra.Desktop;
using Xunit;

namespace AlreTra.Tests
{
    public class ScraperTests
    {
        static string Page(string html)
        {
            // Writes the HTML to a temporary file and returns its file URI, so the grabber reads
            // it through a URI like any web page.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, html);
            return new Uri(path).AbsoluteUri;
        }

        [Fact]
        public void GetMadameImage_TakesThePictureAfterThePostContentAndTheDecodedTitle()
        {
            var page = Page("<img src=\"/logo.png\"><h1 class=\"post-title\"><a href=\"/2021/3/7/\">Madame &amp; Co</a></h1>"
                + "<div class=\"post-content\"><p><img class=\"wp\" src=\"/pictures/1.jpg\" alt=\"x\"></p></div>");

            // The logo image before the post-content block is skipped, and the &amp; entity in the
            // title is decoded.
            Assert.Equal(("/pictures/1.jpg", "Madame & Co"), MadameGrabber.GetMadameImage(page, null));
        }

        [Fact]
        public void GetMadameImage_LeavesEachPartEmptyWhenItsMarkersAreMissing()
        {
            Assert.Equal((string.Empty, string.Empty), MadameGrabber.GetMadameImage(Page("<h1>Madame</h1><div><img src=\"/a.jpg\"></div>"), null));
            Assert.Equal((string.Empty, "Madame"), MadameGrabber.GetMadameImage(Page("<h1 class=\"post-title\"><a>Madame</a></h1><div class=\"post-content\">rien</div>"), null));
            Assert.Equal(("/a.jpg", string.Empty), MadameGrabber.GetMadameImage(Page("<div class=\"post-content\"><img src=\"/a.jpg\"></div>"), null));
        }

        [Fact]
        public void GrabMadame_ReadsTheDaysPageOfTheSite()
        {
            // Points the site addresses at this machine, where the first day has a page and the
            // next day has none.
            DesktopStart.PointAtThisMachine();

            Assert.Equal(("/images/1.jpg", "Madame & le printemps"), new MadameGrabber().GrabMadame(new DateTime(2021, 3, 7)));
            Assert.Equal((string.Empty, string.Empty), new MadameGrabber().GrabMadame(new DateTime(2021, 3, 8)));
        }
    }
}
