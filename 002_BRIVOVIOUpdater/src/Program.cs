/*
 * Command-line entry point of the updater: it parses "--key value" options, requires an
 * "--install" flag, and passes the update directory and the PID to wait for to UpdateLauncher,
 * which installs the files and restarts the main program. Every path ends in WaitAndExit, with
 * exit code 0 after success and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BRIVOVIO.Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            // 显示更新器启动信息（简化版）
            Console.WriteLine("🚀 军棋助手 - 更新程序启动");

            // Also catches exceptions thrown inside RunInstallation, such as a non-numeric
            // wait-pid or a missing main executable at launch, and turns them into exit code 1.
            try
            {
                // 解析命令行参数
                var arguments = ParseArguments(args);

                // Only the presence of the key is checked; "--install" normally has no value after
                // it, so it is stored with a null value.
                if (!arguments.ContainsKey("install"))
                {
                    Console.WriteLine("❌ 无效的命令行参数");
                    Console.WriteLine("用法: updater.exe --install --wait-pid <PID> --update-path <路径>");
                    WaitAndExit(3, 1);
                    return;
                }

                // 执行更新安装流程
                RunInstallation(arguments);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 更新器执行失败: {ex}");
                WaitAndExit(5, 1);
            }
        }

        private static void RunInstallation(Dictionary<string, string> arguments)
        {
            var updatePath = arguments.ContainsKey("update-path") ? arguments["update-path"] : null;
            // A missing wait-pid becomes 0, which makes UpdateLauncher skip waiting for a process.
            var waitPid = arguments.ContainsKey("wait-pid") ? int.Parse(arguments["wait-pid"]) : 0;

            if (string.IsNullOrEmpty(updatePath))
            {
                Console.WriteLine("❌ 未指定更新路径");
                WaitAndExit(3, 1);
                return;
            }

            var launcher = new UpdateLauncher(updatePath, waitPid);
            var success = launcher.InstallUpdate();

            if (success)
            {
                Console.WriteLine("✅ 更新完成！");
                Console.WriteLine("🚀 启动新版本...");

                // 启动新版本
                launcher.LaunchMainApplication();

                // 等待新版本启动后自动关闭
                WaitAndExit(3);
            }
            else
            {
                Console.WriteLine("❌ 更新失败，请手动重启应用");
                WaitAndExit(5, 1);
            }
        }

        /// <summary>
        /// Prints one countdown line per second, then ends the whole process, so no code after a
        /// call to this method runs.
        /// </summary>
        private static void WaitAndExit(int seconds, int exitCode = 0)
        {
            Console.WriteLine($"⏳ {seconds}秒后退出...");
            for (int i = seconds; i > 0; i--)
            {
                Console.WriteLine($"倒计时: {i}秒");
                Thread.Sleep(1000);
            }
            Environment.Exit(exitCode);
        }

        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            var arguments = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    var key = args[i].Substring(2);
                    // The next token becomes the value only if it exists and is not itself an
                    // option; e.g. "--install --wait-pid 42" yields install=null and
                    // wait-pid="42", and a repeated key keeps its last value.
                    var value = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[i + 1] : null;
                    arguments[key] = value;
                    if (value != null) i++; // 跳过下一个值
                }
            }

            return arguments;
        }
    }
}
