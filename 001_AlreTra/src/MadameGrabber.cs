/*
 * Fetches a day's page from the site and pulls the picture address and title out of the HTML by
 * plain string searches. GrabMadame builds the dated page address and passes it to the static
 * GetMadameImage, which downloads synchronously. Each instance also owns a WebClient that raises
 * MadameGrabbed with the stored _CurrentMadame date when an asynchronous data download on it
 * completes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace AlreTra
{
  public class MadameGrabber
  {
    public event EventHandler<DateTime> MadameGrabbed;
    readonly WebClient _Client;
    Image _Madame;
    DateTime _CurrentMadame;

    public MadameGrabber()
    {
      _Client = new WebClient();
      _Client.Encoding = Encoding.UTF8;
      _Client.DownloadDataCompleted += Client_DownloadDataCompleted;
      _Client.DownloadProgressChanged += Client_DownloadProgressChanged;
    }

    void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {

    }

    void Client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
    {
      MadameGrabbed?.Invoke(sender, _CurrentMadame);
    }

    public static (string Image, string Title) GetMadameImage(string urlSource, ILogger log)
    {
      var madameImage = string.Empty;
      var titleToReturn = string.Empty;

      // Either result stays empty when its markers are missing; a failed download throws out of
      // this method.
      string data;
      using (var webclient = new WebClient())
      {
        data = webclient.DownloadString(urlSource);
      }

      var html = data ?? "";

      // Image: after the post-content div, find the first src= and take the text between the next
      // two double quotes, so <img src="a.jpg"> gives a.jpg.
      string start = "<div class=\"post-content\">";
      int startMadame = data.IndexOf(start);
      if (startMadame != -1)
      {
        data = data.Substring(startMadame);
        start = " src=";
        startMadame = data.IndexOf(start);
        if (startMadame != -1)
        {
          data = data.Substring(startMadame);
          start = "\"";
          startMadame = data.IndexOf(start);
          if (startMadame != -1)
          {
            data = data.Substring(startMadame + 1);
            startMadame = data.IndexOf(start);
            if (startMadame != -1)
            {
              madameImage = data.Substring(0, startMadame);
            }
          }
        }
      }

      // The title is searched in the full page (html) because data was cut down above; it runs
      // from the first > after the heading opener to the next </a>, so a link inside the heading
      // is expected.
      start = "<h1 class=\"post-title\">";

      var startTitle = html.IndexOf(start);

      if (startTitle != -1)
      {
        data = html.Substring(startTitle + start.Length);

        startTitle = data.IndexOf(">");

        if (startTitle != -1)
        {
          data = data.Substring(startTitle + 1);
          var endTitle = data.IndexOf("</a>");
          if (endTitle != -1)
          {
            titleToReturn = data.Substring(0, endTitle);
            // Titles come HTML-encoded, so entities such as &amp; become plain characters.
            titleToReturn = WebUtility.HtmlDecode(titleToReturn);
          }
        }

      }

      return (madameImage, titleToReturn);
    }

    public (string Image, string Title) GrabMadame(DateTime dateTime)
    {
      // Month and day are not zero-padded, so 7 March 2021 gives 2021/3/7/.
      var madamePageUrl = $"{dateTime.Year}/{dateTime.Month}/{dateTime.Day}/";
      return MadameGrabber.GetMadameImage(Constants.SiteAddress + madamePageUrl, null);
    }

    /// <summary>
    /// Any error during the download returns a null stream with an empty content type instead of
    /// throwing.
    /// </summary>
    protected static (MemoryStream, string) GetMetadataFromUrl(string url)
    {
      byte[] bImageFromUrl = null;
      MemoryStream ms = null;
      string contentType = string.Empty;
      try
      {
        using (var client = new WebClient())
        {
          bImageFromUrl = client.DownloadData(url);
          contentType = client.ResponseHeaders["content-type"];
        }
        ms = new MemoryStream(bImageFromUrl);
      }
      catch (Exception)
      {
      }
      return (ms, contentType);
    }
  }
}
