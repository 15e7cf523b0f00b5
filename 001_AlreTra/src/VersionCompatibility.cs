/*
 * Table storage row holding a Version string next to the partition key, row key, timestamp and
 * ETag it requires.
 */
using Azure;
using Azure.Data.Tables;
using System;

namespace AlreTra
{
  public class VersionCompatibility : ITableEntity
  {
    public string PartitionKey { get; set; }
    public string RowKey { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }
    public string Version { get; set; }
  }
}
