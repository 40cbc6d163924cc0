/*
 * Checks a remote config for a newer application version and, when one is found and forced,
 * downloads and extracts the package and leaves an install marker through UpdateService. Start
 * runs one check at once and then more on a repeating timer. Timer ticks and ManualCheckAsync pass
 * through a guard flag that drops a call while an earlier guarded check is running, but the other
 * public methods can be called directly without it. Progress is raised through StatusChanged.
 */
using BRIVOVIO.Http.Models;
using BRIVOVIO.Http.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

namespace BRIVOVIO.Http.Services
{
    public class UpdateManager
    {
        private readonly HttpService _httpService;
        private readonly RemoteConfigManager _configManager;
        private Timer _autoCheckTimer;
        /// <summary>
        /// True while a guarded check runs; it is cleared in a finally block so a failed check does
        /// not block later ones.
        /// </summary>
        private bool _isChecking;

        public event Action<UpdateStatus> StatusChanged;

        /// <summary>
        /// Read only when Start creates the timer: the default 30 minutes becomes 1,800,000 ms, and
        /// a later change takes effect at the next Start.
        /// </summary>
        public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(30);

        // 默认构造函数
        public UpdateManager()
        {
            _httpService = new HttpService();
            _configManager = new RemoteConfigManager();
        }

        public void Start()
        {
            // Stopping first disposes any earlier timer, so repeated Start calls leave just one
            // timer ticking.
            Stop();

            _autoCheckTimer = new Timer(CheckInterval.TotalMilliseconds);
            _autoCheckTimer.Elapsed += async (s, e) => await AutoCheckInternalAsync();
            // AutoReset defaults to true, so the timer repeats every interval; the call below runs
            // one check without waiting for the first tick, and its task is discarded.
            _autoCheckTimer.Start();

            // 立即执行一次检查
            _ = AutoCheckInternalAsync();
        }

        public void Stop()
        {
            _autoCheckTimer?.Stop();
            _autoCheckTimer?.Dispose();
            _autoCheckTimer = null;
        }

        /// <summary>
        /// Uses the same guard as the timer, so it completes without checking if a guarded check is
        /// already running.
        /// </summary>
        public async Task ManualCheckAsync()
        {
            await AutoCheckInternalAsync();
        }

        private async Task AutoCheckInternalAsync()
        {
            if (_isChecking) return;

            _isChecking = true;
            try
            {
                await AutoCheckAndDownloadAsync();
            }
            finally
            {
                _isChecking = false;
            }
        }

        /// <summary>
        /// Raises Checking and then Failed, NoUpdateAvailable, or the statuses DownloadUpdateAsync
        /// raises; exceptions, including the one DownloadUpdateAsync rethrows, are logged and
        /// reported as Failed instead of propagating.
        /// </summary>
        public async Task AutoCheckAndDownloadAsync()
        {
            try
            {
                OnStatusChanged(UpdateStatus.Checking);

                var config = await _configManager.GetConfigAsync(false);
                if (config == null)
                {
                    OnStatusChanged(UpdateStatus.Failed);
                    return;
                }

                var result = await CheckUpdateAsync(config);
                if (!result.UpdateAvailable)
                {
                    OnStatusChanged(UpdateStatus.NoUpdateAvailable);
                    return;
                }

                await DownloadUpdateAsync(result, config);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"自动更新检查失败: {ex.Message}");
                OnStatusChanged(UpdateStatus.Failed);
            }
        }

        public async Task<UpdateCheckResult> CheckUpdateAsync(RemoteConfig config = null)
        {
            if (config == null)
            {
                config = await _configManager.GetConfigAsync(false);
            }

            if (config == null)
            {
                return UpdateCheckResult.NoUpdate(GetCurrentVersion());
            }

            if (!config.AutoUpdateEnabled)
            {
                return UpdateCheckResult.NoUpdate(GetCurrentVersion());
            }

            string current = GetCurrentVersion();
            string latest = config.LatestVersion;

            if (string.IsNullOrEmpty(current))
            {
                return UpdateCheckResult.NoUpdate("未知版本");
            }

            if (string.IsNullOrEmpty(latest))
            {
                return UpdateCheckResult.NoUpdate(current);
            }

            // 版本比较（两位数版本）
            if (!IsNewVersionAvailable(current, latest))
            {
                return UpdateCheckResult.NoUpdate(current);
            }

            // 检查是否强制更新
            if (!config.ForceUpdate)
            {
                // A newer version that is not forced is only logged and reported as no update, so
                // nothing is downloaded.
                Console.WriteLine($"🔍 有新版本但不强制更新: {current} -> {latest}");
                return UpdateCheckResult.NoUpdate(current);
            }

            return UpdateCheckResult.Available(
                current,
                latest,
                config.PrimaryDownloadUrl,
                config.ReleaseNotes,
                config.ForceUpdate
            );
        }

        /// <summary>
        /// Downloads the package to temp/update-{version}.zip under the base directory, replaces
        /// temp/update with its contents, writes the marker and raises ReadyToInstall; on any
        /// failure it raises Failed and rethrows.
        /// </summary>
        public async Task DownloadUpdateAsync(UpdateCheckResult updateResult, RemoteConfig config = null)
        {
            try
            {
                OnStatusChanged(UpdateStatus.Downloading);
                // The config is needed only for the mirror URL; if it is still null, just the
                // primary URL is tried.
                config = config ?? await _configManager.GetConfigAsync(false);

                // 创建临时目录
                var tempDir = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "temp"
                );

                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }

                var zipPath = Path.Combine(tempDir, $"update-{updateResult.LatestVersion}.zip");
                // This absolute folder is what the marker records; UpdateService.HasPendingUpdate
                // checks the relative temp/update, which matches it only when the working
                // directory is the base directory.
                var extractPath = Path.Combine(tempDir, "update");

                // 下载更新包（主备尝试）
                var downloadSuccess = await DownloadWithFallbackAsync(
                    updateResult.DownloadUrl,
                    config,
                    zipPath
                );

                if (!downloadSuccess)
                {
                    throw new Exception("主备下载地址均失败");
                }

                // 解压更新包
                if (Directory.Exists(extractPath))
                {
                    // Old contents are removed first because ExtractToDirectory throws when a
                    // target file already exists.
                    Directory.Delete(extractPath, true);
                }

                ZipFile.ExtractToDirectory(zipPath, extractPath);

                // 创建更新标记文件
                UpdateService.CreateUpdateMarker(updateResult.LatestVersion, extractPath);

                OnStatusChanged(UpdateStatus.ReadyToInstall);
                Console.WriteLine($"✅ 更新下载完成: {updateResult.LatestVersion}");

            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 更新下载失败: {ex.Message}");
                OnStatusChanged(UpdateStatus.Failed);
                throw;
            }
        }

        /// <summary>
        /// Tries the primary URL and, if that throws for any reason such as a bad status or an
        /// invalid URL, the mirror, writing both to the same path; the outcome comes back as a
        /// bool, not an exception.
        /// </summary>
        private async Task<bool> DownloadWithFallbackAsync(
            string primaryUrl,
            RemoteConfig config,
            string zipPath)
        {
            // 尝试主下载地址
            try
            {
                Console.WriteLine($"⬇️ 尝试主下载地址: {primaryUrl}");
                await DownloadFileAsync(primaryUrl, zipPath);
                Console.WriteLine("✅ 主下载地址成功");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 主下载失败: {ex.Message}");

                // 如果没有备用地址，直接返回失败
                if (string.IsNullOrEmpty(config?.MirrorDownloadUrl))
                {
                    return false;
                }

                // 尝试备用下载地址
                try
                {
                    Console.WriteLine($"⬇️ 尝试备用下载地址: {config.MirrorDownloadUrl}");
                    // FileMode.Create truncates whatever the failed primary attempt left in the
                    // file.
                    await DownloadFileAsync(config.MirrorDownloadUrl, zipPath);
                    Console.WriteLine("✅ 备用下载地址成功");
                    return true;
                }
                catch (Exception ex2)
                {
                    Console.WriteLine($"❌ 备用下载失败: {ex2.Message}");
                    return false;
                }
            }
        }


        /// <summary>
        /// Prefers the file version of the entry assembly, falls back to the executing assembly
        /// when there is no entry assembly, and falls back to the assembly version when the file
        /// version is empty; any error yields 1.0.0.
        /// </summary>
        public static string GetCurrentVersion()
        {
            try
            {
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var info = FileVersionInfo.GetVersionInfo(assembly.Location);
                return string.IsNullOrEmpty(info.FileVersion)
                    ? assembly.GetName().Version.ToString()
                    : info.FileVersion;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"版本读取失败: {ex.Message}, 使用默认版本 1.0.0");
                return "1.0.0";
            }
        }

        private bool IsNewVersionAvailable(string currentVersionStr, string latestVersionStr)
        {
            try
            {
                var current = ParseVersionTwoParts(currentVersionStr);
                var latest = ParseVersionTwoParts(latestVersionStr);
                return latest > current;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"版本比较失败: {ex.Message}");
                return false;
            }
        }

        private Version ParseVersionTwoParts(string versionStr)
        {
            var version = new Version(versionStr);
            return new Version(version.Major, version.Minor, 0, 0);
        }

        private async Task DownloadFileAsync(string url, string filePath)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(10);
                // ResponseHeadersRead lets the body stream to disk instead of being buffered whole
                // in memory.
                using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws here, and DownloadWithFallbackAsync treats that
                    // as a failed attempt.
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }
            }
        }

        private void OnStatusChanged(UpdateStatus status)
        {
            StatusChanged?.Invoke(status);
        }
    }
}
