/*
 * Loads the RemoteConfig and caches it for ten minutes. The config is fetched from the config
 * service named in the local RemoteConfig.json or, when remote config is disabled there, taken
 * from that file itself. GetConfigAsync is the one path, and RefreshConfigAsync only forces it
 * past the cache. A failed load returns null and leaves any earlier cached config in place.
 */
using BRIVOVIO.Http.Models;
using BRIVOVIO.Http.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BRIVOVIO.Http.Services
{
    /// <summary>
    /// 远程配置管理 - 从配置服务（主/备）获取配置并缓存
    /// </summary>
    public class RemoteConfigManager
    {
        private const string SettingsFile = "RemoteConfig.json";

        // 短于 UpdateManager.CheckInterval 的默认值，每次自动检查都能拿到当前配置
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(10);

        private readonly HttpService _httpService = new HttpService();
        private RemoteConfig _config;
        private DateTime _loadedTime;

        public async Task<RemoteConfig> GetConfigAsync(bool forceRefresh)
        {
            if (!forceRefresh && _config != null && DateTime.Now - _loadedTime < CacheLifetime)
            {
                return _config;
            }

            var settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFile);
            if (!File.Exists(settingsPath))
            {
                Console.WriteLine($"❌ 未找到配置文件: {settingsPath}");
                return null;
            }

            var settings = JsonConvert.DeserializeObject<RemoteConfig>(File.ReadAllText(settingsPath));
            // The backup service is queried only when the primary yields null: a thrown request,
            // an empty URL, or a body that deserializes to null.
            var config = settings.RemoteConfigEnabled
                ? await FetchConfigAsync(settings.ConfigServicePrimary) ?? await FetchConfigAsync(settings.ConfigServiceBackup)
                : settings;

            if (config != null)
            {
                _config = config;
                _loadedTime = DateTime.Now;
            }
            return config;
        }

        /// <summary>
        /// The result is discarded; callers read the refreshed value through a later
        /// GetConfigAsync(false).
        /// </summary>
        public async Task RefreshConfigAsync()
        {
            await GetConfigAsync(true);
        }

        private async Task<RemoteConfig> FetchConfigAsync(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            try
            {
                return await _httpService.GetAsync<RemoteConfig>(url);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 配置服务请求失败: {url} - {ex.Message}");
                return null;
            }
        }
    }
}
