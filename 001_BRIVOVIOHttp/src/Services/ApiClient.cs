using BRIVOVIO.Http.Models;
using BRIVOVIO.Http.Utilities;
using System;
using System.Threading.Tasks;

namespace BRIVOVIO.Http.Services
{
    /// <summary>
    /// API 客户端 - 主API地址不可达时改用备用地址
    /// </summary>
    public class ApiClient
    {
        private readonly RemoteConfig _config;
        private readonly HttpService _httpService = new HttpService();

        public ApiClient(RemoteConfig config)
        {
            _config = config;
        }

        public Task<T> GetAsync<T>(string path)
        {
            return SendWithFallbackAsync(endpoint => _httpService.GetAsync<T>(endpoint + path));
        }

        public Task<T> PostAsync<T>(string path, object body)
        {
            return SendWithFallbackAsync(endpoint => _httpService.PostAsync<T>(endpoint + path, body));
        }

        /// <summary>
        /// Only a thrown exception (refused connection, timeout, unparsable body) switches
        /// endpoint. With no backup set, the filter fails and the original exception propagates. A
        /// failure on the backup propagates as well.
        /// </summary>
        private async Task<T> SendWithFallbackAsync<T>(Func<string, Task<T>> send)
        {
            try
            {
                return await send(_config.PrimaryApiEndpoint);
            }
            catch (Exception ex) when (!string.IsNullOrEmpty(_config.BackupApiEndpoint))
            {
                Console.WriteLine($"❌ 主API地址失败: {ex.Message}，尝试备用地址: {_config.BackupApiEndpoint}");
                return await send(_config.BackupApiEndpoint);
            }
        }
    }
}
