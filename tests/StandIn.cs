/*
 * Starts a StubServer on a free loopback port, serving a fresh temp folder. It writes JSON files
 * into that folder and writes the host's RemoteConfig.json in the test output directory, the same
 * path RemoteConfigManager reads.
 */
using BRIVOVIO.Http.Models;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// 测试共用宿主目录里的 RemoteConfig.json 和当前目录，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVOVIO.Http.Tests
{
    /// <summary>
    /// 在空闲本地端口上启动替身服务器，提供临时目录中的文件
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly StubServer.StubServer _server;

        public StandIn()
        {
            Folder = TempFolder();
            Url = "http://127.0.0.1:" + FreePort();
            // HttpListener prefixes must end with a slash. Url itself has none, so paths like
            // "/config.json" append cleanly.
            _server = new StubServer.StubServer(Url + "/", Folder);
        }

        public string Url { get; }
        public string Folder { get; }

        // 无人监听的地址
        public static string DeadUrl => "http://127.0.0.1:" + FreePort();

        public void WriteJson(string name, object value)
        {
            File.WriteAllText(Path.Combine(Folder, name), JsonConvert.SerializeObject(value));
        }

        // 提供 config.json，并让宿主的设置指向它
        public void ServeConfig(RemoteConfig config)
        {
            WriteJson("config.json", config);
            // Only ConfigServicePrimary is set; every other settings field keeps its default.
            WriteSettings(new RemoteConfig { ConfigServicePrimary = Url + "/config.json" });
        }

        public static void WriteSettings(RemoteConfig settings)
        {
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings));
        }

        public static string SettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteConfig.json");

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port. The listener is stopped before
        /// returning, so the port is free but not held. Each call, including each read of DeadUrl,
        /// yields a fresh one.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
