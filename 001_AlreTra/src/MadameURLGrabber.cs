using System;
using System.IO;
using System.Threading.Tasks;
using Azure.Data.Tables;

namespace AlreTra
{
  /// <summary>
  /// The cloud side of the grabber: the days, the required version and the notification hub
  /// settings are read from Azure Table storage, the spare pictures from the picture store.
  /// </summary>
  public class MadameURLGrabber : MadameGrabber
  {
    public event EventHandler Initialized;

    public bool CloudInitialized { get; private set; }

    TableClient _Madames;
    TableClient _VersionCompatibility;
    TableClient _Configuration;

    public Task Initialize()
    {
      var tables = new TableServiceClient(Constants.StorageConnectionString);
      _Madames = tables.GetTableClient("Madames");
      _VersionCompatibility = tables.GetTableClient("VersionCompatibility");
      _Configuration = tables.GetTableClient("Configuration");

      CloudInitialized = true;
      Initialized?.Invoke(this, EventArgs.Empty);
      return Task.CompletedTask;
    }

    /// <summary>
    /// Null when no row is stored for that day.
    /// </summary>
    public async Task<Madame> GetMadame(DateTime date)
    {
      var key = new Madame(date, null, null, null);
      var row = await _Madames.GetEntityIfExistsAsync<Madame>(key.PartitionKey, key.RowKey);
      return row.HasValue ? row.Value : null;
    }

    public async Task<DateTime> GetFirstMadameDate()
    {
      var first = DateTime.MaxValue;
      await foreach (var madame in _Madames.QueryAsync<Madame>(select: new[] { nameof(Madame.MadameDateTime) }))
      {
        if (madame.MadameDateTime < first)
        {
          first = madame.MadameDateTime;
        }
      }
      return first;
    }

    /// <summary>
    /// Weeks start on Monday, at midnight.
    /// </summary>
    public DateTime GetFirstDayOfWeek(DateTime date)
    {
      return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    }

    /// <summary>
    /// Null when no version is required.
    /// </summary>
    public async Task<Version> GetCompatibleVersion()
    {
      await foreach (var compatibility in _VersionCompatibility.QueryAsync<VersionCompatibility>())
      {
        return Version.Parse(compatibility.Version);
      }
      return null;
    }

    public string GetMadameUrl(DateTime date)
    {
      return Constants.SiteAddress + $"{date.Year}/{date.Month}/{date.Day}/";
    }

    public Task<MemoryStream> GetMadameSpareUrl(string madameKey)
    {
      return Task.Run(() => GetMetadataFromUrl(Constants.PictureStoreAddress + madameKey).Item1);
    }

    public Task<string> GetNotificationHubConnectionString()
    {
      return GetConfiguration("NotificationHubConnectionString");
    }

    public Task<string> GetNotificationChannelName()
    {
      return GetConfiguration("NotificationChannelName");
    }

    async Task<string> GetConfiguration(string name)
    {
      var row = await _Configuration.GetEntityAsync<TableEntity>("Configuration", name);
      return row.Value.GetString("Value");
    }
  }
}
