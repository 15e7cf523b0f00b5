using Azure;
using Azure.Data.Tables;
using System;

namespace AlreTra
{
  public class Madame : ITableEntity
  {
    //Image URL
    public string MadameURL { get; set; }
    //Exact time when saving
    public string MadameExactTime { get; set; }
    //Date
    public DateTime MadameDateTime { get; set; }
    public string Title { get; set; }
    public string Website { get; set; }

    public string PartitionKey { get; set; }
    public string RowKey { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }

    public Madame() { }

    /// <summary>
    /// One partition holds every entry, keyed by day.
    /// </summary>
    public Madame(DateTime date, string madameUrl, string title, string website):this()
    {
      //Date
      PartitionKey = "Madames";
      var year = date.Year.ToString();
      var month = date.Month.ToString();
      var day = date.Day.ToString();
      // RowKey is the day, so saving the same date again targets the same row.
      // year, month and day are strings here, so the :00 formats do not pad; 7 March 2021 gives
      // "2021-3-7".
      RowKey = string.Format("{0}-{1:00}-{2:00}", year, month, day);

      //When no connection, we won't know which day didn't load,
      //so this is useful to keep track of the right image
      MadameDateTime = date;
      // Uses the current culture's date format.
      MadameExactTime = date.ToString();
      MadameURL = madameUrl;
      Title = title;
      Website = website;

    }
  }
}
