// 替身服务器（stand-in）：产品的配置服务、设备 API 和下载主机无法获得，
// 由这个小程序在 127.0.0.1 上代替，供示例和测试使用。
// 用法: mono StubServer.exe http://127.0.0.1:<端口>/ <目录>
// 目录中的文件按路径提供（配置 JSON、更新包 zip），另有设备 API：
// POST /Devices/Login、GET /Devices/Logout/{指纹}、POST /auth/refresh-token。
using BRIVOVIO.Share.Dtos;
using BRIVOVIO.Shared.Dtos.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVOVIO.StubServer
{
    public class StubServer : IDisposable
    {
        private const string LogoutPath = "/Devices/Logout/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly HashSet<string> _devices = new HashSet<string>();
        // 刷新令牌 -> 设备指纹
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();

        public StubServer(string prefix, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(ListenAsync);
        }

        static void Main(string[] args)
        {
            using (new StubServer(args[0], args[1]))
            {
                Console.WriteLine($"🚀 替身服务器已启动: {args[0]} -> {Path.GetFullPath(args[1])}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var response = context.Response;
            try
            {
                if (path == "/Devices/Login")
                {
                    WriteJson(response, Login(ReadJson<DeviceRequest>(context.Request)));
                }
                else if (path.StartsWith(LogoutPath))
                {
                    WriteJson(response, Logout(path.Substring(LogoutPath.Length)));
                }
                else if (path == "/auth/refresh-token")
                {
                    WriteJson(response, RefreshToken((string)ReadJson<JObject>(context.Request)?["refreshToken"]));
                }
                else
                {
                    ServeFile(response, Path.Combine(_folder, Uri.UnescapeDataString(path.TrimStart('/'))));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 请求处理失败: {path} - {ex.Message}");
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private ApiResult<ApiResponse> Login(DeviceRequest request)
        {
            if (string.IsNullOrEmpty(request?.DeviceFingerprint))
            {
                return new ApiResult<ApiResponse> { Success = false, Message = "设备指纹不能为空" };
            }

            lock (_devices)
            {
                _devices.Add(request.DeviceFingerprint);
                return IssueTokens(request.DeviceFingerprint, "登录成功");
            }
        }

        private ApiResult<object> Logout(string fingerprint)
        {
            lock (_devices)
            {
                if (!_devices.Remove(fingerprint))
                {
                    return new ApiResult<object> { Success = false, Message = "设备未登录" };
                }

                foreach (var token in _refreshTokens.Where(p => p.Value == fingerprint).Select(p => p.Key).ToList())
                {
                    _refreshTokens.Remove(token);
                }
                return new ApiResult<object> { Success = true, Message = "登出成功" };
            }
        }

        private ApiResult<ApiResponse> RefreshToken(string refreshToken)
        {
            lock (_devices)
            {
                if (refreshToken == null || !_refreshTokens.TryGetValue(refreshToken, out var fingerprint))
                {
                    return new ApiResult<ApiResponse> { Success = false, Message = "刷新令牌无效" };
                }

                _refreshTokens.Remove(refreshToken);
                return IssueTokens(fingerprint, "令牌已刷新");
            }
        }

        private ApiResult<ApiResponse> IssueTokens(string fingerprint, string message)
        {
            var tokens = new ApiResponse { AccessToken = NewToken(), RefreshToken = NewToken() };
            _refreshTokens[tokens.RefreshToken] = fingerprint;
            return new ApiResult<ApiResponse> { Success = true, Message = message, Data = tokens };
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static T ReadJson<T>(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        private static void WriteJson(HttpListenerResponse response, object value)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(body, 0, body.Length);
        }

        private static void ServeFile(HttpListenerResponse response, string filePath)
        {
            if (!File.Exists(filePath))
            {
                response.StatusCode = 404;
                return;
            }

            using (var file = File.OpenRead(filePath))
            {
                response.ContentLength64 = file.Length;
                file.CopyTo(response.OutputStream);
            }
        }
    }
}
