/*
 * Event data carrying a success flag and a download percentage for installation progress.
 */
using System;

namespace AlreTra
{
  public class InstallationEventArgs:EventArgs
  {
    public bool AreYouOk;
    public int DownloadedPercent;

    public InstallationEventArgs(bool areYouOk, int downloadedPercent)
    {
      DownloadedPercent = downloadedPercent;
      AreYouOk = areYouOk;
    }
  }
}
