using System;

namespace AlreTra
{
    /// <summary>
    /// Downloads and installs a new package of the app, reporting its progress.
    /// </summary>
    public interface IApkInstaller
    {
        event EventHandler<InstallationEventArgs> OnInstallationProgress;

        void InstallApk(string url);
    }
}
