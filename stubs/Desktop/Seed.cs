// Fills the local cloud (Azurite) from the plain data files of stubs/data and the pictures of
// stubs/site: the Madames rows counted back from today, the version and configuration rows, and
// the public pictures and apps containers. Run again, it leaves the same content.
using System;
using System.IO;
using System.Linq;
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace AlreTra.Desktop
{
    public static class Seed
    {
        /// <summary>
        /// The stubs folder, found from the working directory or the program's own.
        /// </summary>
        public static string StubsDirectory
        {
            get
            {
                foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                {
                    for (var directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
                    {
                        if (File.Exists(Path.Combine(directory.FullName, "stubs", "data", "madames.tsv")))
                        {
                            return Path.Combine(directory.FullName, "stubs");
                        }
                    }
                }
                throw new DirectoryNotFoundException("stubs/data/madames.tsv");
            }
        }

        static string[][] Rows(string file)
        {
            return File.ReadAllLines(Path.Combine(StubsDirectory, "data", file)).Skip(1).Where(line => line.Length > 0).Select(line => line.Split('\t')).ToArray();
        }

        public static void Run()
        {
            var tables = new TableServiceClient(Constants.StorageConnectionString);
            var blobs = new BlobServiceClient(Constants.StorageConnectionString);
            var pictures = blobs.GetBlobContainerClient("pictures");
            var apps = blobs.GetBlobContainerClient("apps");
            foreach (var container in new[] { pictures, apps })
            {
                container.CreateIfNotExists();
                container.SetAccessPolicy(PublicAccessType.Blob);
            }

            // daysAgo, spare picture (in stubs/site), page address of the picture, title, website
            var madames = tables.GetTableClient("Madames");
            madames.CreateIfNotExists();
            foreach (var old in madames.Query<TableEntity>(select: new[] { "PartitionKey", "RowKey" }).ToList())
            {
                madames.DeleteEntity(old.PartitionKey, old.RowKey);
            }
            foreach (var row in Rows("madames.tsv"))
            {
                var date = DateTime.UtcNow.Date.AddDays(-int.Parse(row[0])).AddHours(6);
                var madame = new Madame(date, Constants.SiteAddress + row[2], row[3], row[4].Length > 0 ? row[4] : null);
                madames.UpsertEntity(madame, TableUpdateMode.Replace);
                pictures.GetBlobClient(madame.RowKey).Upload(Path.Combine(StubsDirectory, "site", row[1]), overwrite: true);
            }

            // table, partition, row, property, value
            foreach (var row in Rows("cloud.tsv"))
            {
                var table = tables.GetTableClient(row[0]);
                table.CreateIfNotExists();
                table.UpsertEntity(new TableEntity(row[1], row[2]) { [row[3]] = row[4] }, TableUpdateMode.Replace);
            }

            var packages = Path.Combine(StubsDirectory, "data", "apps");
            foreach (var file in Directory.GetFiles(packages, "*", SearchOption.AllDirectories))
            {
                apps.GetBlobClient(Path.GetRelativePath(packages, file).Replace('\\', '/')).Upload(file, overwrite: true);
            }
        }
    }
}
