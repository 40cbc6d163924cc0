/*
 * Sends GET or JSON POST requests through one HttpClient shared by every instance. The reply body
 * is deserialized into the requested type with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BRIVOVIO.Http.Utilities
{
    /// <summary>
    /// HTTP 请求与 JSON 序列化
    /// </summary>
    public class HttpService
    {
        /// <summary>
        /// Static, so ApiClient and RemoteConfigManager, which each create their own HttpService,
        /// reuse the same client. A request exceeding 30 seconds throws, which ApiClient treats as
        /// a failed endpoint.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public async Task<T> GetAsync<T>(string url)
        {
            using (var response = await Client.GetAsync(url))
            {
                return await ReadJsonAsync<T>(response);
            }
        }

        public async Task<T> PostAsync<T>(string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await Client.PostAsync(url, content))
            {
                return await ReadJsonAsync<T>(response);
            }
        }

        // 服务器拒绝请求时也返回 JSON 结果，因此不检查状态码
        private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response)
        {
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
