/*
 * Describes the result of an update check. The two factories build either a plain no-update result
 * that carries the current version or an available update with its download URL and notes.
 * UpdateStatus holds the stage values that UpdateManager.StatusChanged carries.
 */
namespace BRIVOVIO.Http.Models
{
    public class UpdateCheckResult
    {
        public bool UpdateAvailable { get; set; }
        public bool ForceUpdate { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
        public long FileSize { get; set; }

        /// <summary>
        /// LatestVersion is set to the current version, so the two always match on a no-update
        /// result, and DownloadUrl stays null.
        /// </summary>
        public static UpdateCheckResult NoUpdate(string currentVersion)
        {
            return new UpdateCheckResult
            {
                UpdateAvailable = false,
                CurrentVersion = currentVersion,
                LatestVersion = currentVersion
            };
        }

        public static UpdateCheckResult Available(string currentVersion, string latestVersion,
            string downloadUrl, string releaseNotes, bool forceUpdate = false)
        {
            return new UpdateCheckResult
            {
                UpdateAvailable = true,
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion,
                DownloadUrl = downloadUrl,
                ReleaseNotes = releaseNotes,
                ForceUpdate = forceUpdate
            };
        }
    }

    public enum UpdateStatus
    {
        Checking,
        Downloading,
        ReadyToInstall,
        Installing,
        Completed,
        Failed,
        NoUpdateAvailable
    }
}
