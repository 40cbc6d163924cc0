/*
 * Sets up remote management in stages. InitializeAsync first loads the configuration. It then
 * creates an ApiClient, plus a DeviceService that shares it, but only when a primary endpoint is
 * configured. Next it optionally runs an update check, and finally marks the service initialized
 * and raises Initialized. A missing config or any thrown exception comes back as a failed
 * ServiceInitResult instead of propagating. Callers read the clients through properties or
 * GetApiClient, and IsAvailable tells them whether an API client actually exists.
 */
using System;
using System.Threading.Tasks;
using BRIVOVIO.Http.Models;

namespace BRIVOVIO.Http.Services
{
    /// <summary>
    /// 远程服务 - DLL可用的远程管理功能
    /// </summary>
    public class RemoteService
    {
        private readonly RemoteConfigManager _configManager;
        private readonly UpdateManager _updateManager;
        /// <summary>
        /// Assigned only inside InitializeAsync when the endpoint is non-empty, so these stay null
        /// even after a successful initialization without an endpoint.
        /// </summary>
        private ApiClient _apiClient;
        /// <summary>
        /// Becomes true only after every initialization step completes; it stays false on each
        /// failure path.
        /// </summary>
        private bool _initialized = false;
        private DeviceService _deviceService;

        /// <summary>
        /// Raised after the initialized flag is set, so handlers that call GetApiClient will not
        /// throw.
        /// </summary>
        public event Action Initialized;
        public RemoteService()
        {
            _configManager = new RemoteConfigManager();
            _updateManager = new UpdateManager();
        }
        public UpdateManager UpdateManager => _updateManager;
        /// <summary>
        /// Unlike GetApiClient, this returns the field unchecked, which may be null before
        /// initialization.
        /// </summary>
        public ApiClient ApiClient => _apiClient;
        public DeviceService DeviceService => _deviceService;

        public RemoteConfigManager ConfigManager => _configManager;

        /// <summary>
        /// 初始化远程服务
        /// </summary>
        public async Task<ServiceInitResult> InitializeAsync()
        {
            try
            {
                Console.WriteLine("🚀 初始化远程服务...");

                // 1. 先获取配置
                var config = await _configManager.GetConfigAsync(false);
                // On this path the flag stays false and Initialized is not raised.
                if (config == null)
                {
                    return ServiceInitResult.CreateFailed("配置获取失败");
                }

                // 2. 检查是否配置了API端点
                if (string.IsNullOrEmpty(config.PrimaryApiEndpoint))
                {
                    Console.WriteLine("⚠️ 未配置API端点，API功能禁用");
                }
                else
                {
                    // 3. 初始化API客户端（使用配置）
                    _apiClient = new ApiClient(config);
                    _deviceService = new DeviceService(_apiClient);
                    Console.WriteLine("✅ API客户端初始化完成: " + config.PrimaryApiEndpoint);
                }

                // 4. 检查更新（启动时检查）
                UpdateCheckResult updateStatus = null;
                if (config.AutoUpdateEnabled)
                {
                    // updateStatus remains null when auto-update is disabled, and that null is
                    // passed on into the success result.
                    updateStatus = await _updateManager.CheckUpdateAsync(config);
                    Console.WriteLine($"🔍 更新检查完成: {(updateStatus?.UpdateAvailable == true ? "有更新" : "无更新")}");
                }
                else
                {
                    Console.WriteLine("⚠️ 自动更新已禁用");
                }

                _initialized = true;
                Initialized?.Invoke();
                return ServiceInitResult.CreateSuccess(config, updateStatus);
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ 远程服务初始化失败: " + ex.Message);
                // Clients created before an exception stay assigned here, even though the
                // initialized flag remains false.
                return ServiceInitResult.CreateFailed(ex.Message);
            }
        }

        /// <summary>
        /// 获取API客户端（要求服务已初始化）
        /// </summary>
        public ApiClient GetApiClient()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("远程服务未初始化");
            }

            // This can still return null when initialization succeeded with no endpoint
            // configured.
            return _apiClient;
        }

        /// <summary>
        /// 获取当前配置
        /// </summary>
        public async Task<RemoteConfig> GetCurrentConfigAsync()
        {
            // Fetches the configuration again with the same non-forced flag as InitializeAsync,
            // rather than returning the object captured at startup.
            return await _configManager.GetConfigAsync(false);
        }

        /// <summary>
        /// 强制刷新配置
        /// </summary>
        public async Task RefreshConfigAsync()
        {
            // This does not rerun initialization, so the ApiClient and DeviceService are not
            // recreated here.
            await _configManager.RefreshConfigAsync();
        }

        /// <summary>
        /// 检查服务是否可用
        /// </summary>
        public bool IsAvailable()
        {
            // Returns true only after initialization succeeded with a configured endpoint.
            return _initialized && _apiClient != null;
        }
    }

    /// <summary>
    /// 服务初始化结果
    /// </summary>
    public class ServiceInitResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public RemoteConfig Config { get; set; }
        public UpdateCheckResult UpdateStatus { get; set; }

        public static ServiceInitResult CreateSuccess(RemoteConfig config, UpdateCheckResult updateStatus)
        {
            return new ServiceInitResult
            {
                Success = true,
                Message = "初始化成功",
                Config = config,
                UpdateStatus = updateStatus
            };
        }

        /// <summary>
        /// A failed result leaves Config and UpdateStatus null.
        /// </summary>
        public static ServiceInitResult CreateFailed(string error)
        {
            return new ServiceInitResult
            {
                Success = false,
                Message = error
            };
        }
    }
}
