/*
 * Shared stopwatch for timing startup; it starts stopped, so callers must start it.
 */
using System.Diagnostics;

namespace AlreTra
{
  public static class PerformancesMonitor
  {
    public static Stopwatch StartupTicTac { get; set; } = new Stopwatch();
  }
}
