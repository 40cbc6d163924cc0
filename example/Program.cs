/*
 * Runs the host steps in a fixed order. It initializes first, then does device login, token
 * refresh and logout only if the service is available. It then runs an update check and hands off
 * to the updater when an update is pending.
 */
using BRIVOVIO.Http.Services;
using System;
using System.Threading.Tasks;

namespace BRIVOVIO.Http.Example
{
    /// <summary>
    /// 示例宿主程序 - 完成宿主的部分：初始化远程服务、设备登录、检查并下载更新、交给 updater.exe 安装
    /// </summary>
    class Program
    {
        static async Task Main()
        {
            // UpdateService 的路径相对于宿主目录
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            var remoteService = new RemoteService();
            var initResult = await remoteService.InitializeAsync();
            Console.WriteLine($"初始化: {initResult.Success} - {initResult.Message}，有更新: {initResult.UpdateStatus?.UpdateAvailable} ({initResult.UpdateStatus?.CurrentVersion} -> {initResult.UpdateStatus?.LatestVersion})");

            if (remoteService.IsAvailable())
            {
                var login = await remoteService.DeviceService.LoginAsync();
                Console.WriteLine($"🔑 登录: {login.Success} - {login.Message}");

                // Uses the refresh token from login; if login failed, Data is null and null is
                // passed on.
                var refresh = await remoteService.DeviceService.RefreshTokenAsync(login.Data?.RefreshToken);
                Console.WriteLine($"🔄 刷新令牌: {refresh.Success} - {refresh.Message}");

                var logout = await remoteService.DeviceService.LogoutAsync();
                Console.WriteLine($"👋 登出: {logout.Success} - {logout.Message}");
            }

            // Subscribed before ManualCheckAsync so statuses raised during that check are printed.
            remoteService.UpdateManager.StatusChanged += status => Console.WriteLine($"📦 更新状态: {status}");
            await remoteService.UpdateManager.ManualCheckAsync();

            if (UpdateService.HasPendingUpdate())
            {
                UpdateService.ApplyPendingUpdate();
                Console.WriteLine("🚀 已启动更新器，退出程序");
            }
        }
    }
}
