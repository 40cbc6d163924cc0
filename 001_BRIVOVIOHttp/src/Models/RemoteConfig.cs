/*
 * Carries the settings RemoteConfigManager returns: API and config-service endpoints, feature
 * switches, and the update fields UpdateManager reads to decide whether to download and from
 * where.
 */
namespace BRIVOVIO.Http.Models
{
    public class RemoteConfig
    {
        // API 地址
        public string PrimaryApiEndpoint { get; set; }
        public string BackupApiEndpoint { get; set; }

        // 配置服务
        public string ConfigServicePrimary { get; set; }
        public string ConfigServiceBackup { get; set; }

        // 功能开关
        public bool OnlineLicenseCheckEnabled { get; set; }
        public bool PaidFeaturesEnabled { get; set; }

        // 更新配置
        public string LatestVersion { get; set; }
        public string MinRequiredVersion { get; set; }
        public bool ForceUpdate { get; set; }
        public string ReleaseNotes { get; set; }
        public string PrimaryDownloadUrl { get; set; }
        public string MirrorDownloadUrl { get; set; }
        /// <summary>
        /// Defaults to true, so an instance that never sets it still allows updates; when false,
        /// CheckUpdateAsync reports no update.
        /// </summary>
        public bool AutoUpdateEnabled { get; set; } = true;

        // 新增：远程配置开关
        public bool RemoteConfigEnabled { get; set; } = true;
    }
}
