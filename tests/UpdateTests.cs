/*
 * Tests UpdateManager's update decision, its download with fallback to the mirror URL and status
 * events, its periodic timer, and the handoff to updater.exe. The last two tests run the real
 * updater.exe under mono in a temp app folder.
 */
using BRIVOVIO.Http.Models;
using BRIVOVIO.Http.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BRIVOVIO.Http.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task CheckUpdateAsync_OffersOnlyForcedNewerMajorMinor()
        {
            var current = new Version(UpdateManager.GetCurrentVersion());
            var newer = $"{current.Major}.{current.Minor + 1}";
            var manager = new UpdateManager();

            var available = await manager.CheckUpdateAsync(new RemoteConfig
            {
                LatestVersion = newer,
                ForceUpdate = true,
                PrimaryDownloadUrl = "update.zip"
            });
            Assert.True(available.UpdateAvailable);
            Assert.Equal(newer, available.LatestVersion);
            Assert.Equal("update.zip", available.DownloadUrl);

            // Each config misses one condition: the forced flag, a major/minor increase,
            // auto-update enabled, or a parsable version. Version.Build is -1 for a two-part
            // version, hence Math.Max: "1.2" yields the build-only bump "1.2.1".
            foreach (var config in new[]
            {
                new RemoteConfig { LatestVersion = newer },
                new RemoteConfig { LatestVersion = $"{current.Major}.{current.Minor}.{Math.Max(current.Build, 0) + 1}", ForceUpdate = true },
                new RemoteConfig { LatestVersion = newer, ForceUpdate = true, AutoUpdateEnabled = false },
                new RemoteConfig { LatestVersion = "abc", ForceUpdate = true }
            })
            {
                Assert.False((await manager.CheckUpdateAsync(config)).UpdateAvailable);
            }
        }

        [Fact]
        public async Task DownloadUpdateAsync_FallsBackToMirror_FailsWhenBothDead_AndNeedsNoConfig()
        {
            using (var standIn = new StandIn())
            {
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var source = StandIn.TempFolder();
                File.WriteAllText(Path.Combine(source, "new.txt"), "9.9");
                // The zip holds new.txt containing "9.9" so the extracted copy can be checked.
                ZipFile.CreateFromDirectory(source, Path.Combine(standIn.Folder, "update-9.9.zip"));
                standIn.ServeConfig(new RemoteConfig { MirrorDownloadUrl = standIn.Url + "/update-9.9.zip" });
                var manager = new UpdateManager();
                var statuses = new List<UpdateStatus>();
                manager.StatusChanged += statuses.Add;
                // The check result's own URL is dead, so the download can only succeed through the
                // mirror URL in the served config.
                var result = UpdateCheckResult.Available("1.0", "9.9", StandIn.DeadUrl + "/update-9.9.zip", null, true);

                await manager.DownloadUpdateAsync(result);

                // The expected extract location is temp/update under the test's base directory,
                // which the marker must also record.
                var extractPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp", "update");
                Assert.Equal("9.9", File.ReadAllText(Path.Combine(extractPath, "new.txt")));
                Assert.True(UpdateService.HasPendingUpdate());
                var marker = UpdateService.GetPendingUpdate();
                Assert.Equal("9.9", marker.Version);
                Assert.Equal(extractPath, marker.UpdatePath);
                Assert.Equal(new[] { UpdateStatus.Downloading, UpdateStatus.ReadyToInstall }, statuses.ToArray());

                statuses.Clear();
                var deadConfig = new RemoteConfig { MirrorDownloadUrl = StandIn.DeadUrl };
                // With an explicit config whose mirror is also dead, the download must throw and
                // report Failed after Downloading.
                await Assert.ThrowsAnyAsync<Exception>(() => manager.DownloadUpdateAsync(result, deadConfig));
                Assert.Equal(new[] { UpdateStatus.Downloading, UpdateStatus.Failed }, statuses.ToArray());

                // 配置服务不可达时，按检查结果中的地址下载
                StandIn.WriteSettings(new RemoteConfig { ConfigServicePrimary = StandIn.DeadUrl });
                var withoutConfig = UpdateCheckResult.Available("1.0", "9.9", standIn.Url + "/update-9.9.zip", null, true);
                // Removed first so the file check below proves a new extraction.
                Directory.Delete(extractPath, true);
                await new UpdateManager().DownloadUpdateAsync(withoutConfig);
                Assert.True(File.Exists(Path.Combine(extractPath, "new.txt")));
                UpdateService.ClearUpdateMarker();
            }
        }

        [Fact]
        public async Task Start_ChecksAtOnce_AndStopEndsTheTimer()
        {
            // Remote config is off, so each check reads only the local settings and needs no
            // server.
            StandIn.WriteSettings(new RemoteConfig { RemoteConfigEnabled = false });
            var manager = new UpdateManager();
            var checks = 0;
            manager.StatusChanged += status =>
            {
                // Counted with Interlocked because timer checks may raise the event on other
                // threads.
                if (status == UpdateStatus.NoUpdateAvailable) Interlocked.Increment(ref checks);
            };

            // 默认间隔 30 分钟：只有立即执行的那次检查
            manager.Start();
            await Task.Delay(500);
            Assert.Equal(1, checks);

            manager.CheckInterval = TimeSpan.FromMilliseconds(100);
            // With a 100 ms interval, the test expects more than three checks within the next 1000
            // ms.
            manager.Start();
            await Task.Delay(1000);
            manager.Stop();
            Assert.True(checks > 3);

            // The first wait lets a check already running finish; the count must then stay fixed.
            await Task.Delay(300);
            var checksAfterStop = checks;
            await Task.Delay(500);
            Assert.Equal(checksAfterStop, checks);
        }

        [Fact]
        public void ApplyPendingUpdate_WithoutUpdater_Throws()
        {
            Environment.CurrentDirectory = StandIn.TempFolder();
            // The current directory is an empty temp folder, so no updater.exe is there to start.
            UpdateService.CreateUpdateMarker("9.9", "temp/update");

            Assert.Throws<FileNotFoundException>(() => UpdateService.ApplyPendingUpdate());
        }

        [Fact]
        public void Updater_InstallsUpdate_AndStartsMainProgram()
        {
            var appFolder = StandIn.TempFolder();
            var updatePath = Path.Combine(appFolder, "temp", "update");
            Directory.CreateDirectory(Path.Combine(updatePath, "data"));
            File.WriteAllText(Path.Combine(updatePath, "data", "new.txt"), "9.9");
            var mainProgram = Path.Combine(updatePath, "QiJiZhuShou.exe");
            // The main program is a shell script that writes started.txt, marked executable with
            // chmod so it can run.
            File.WriteAllText(mainProgram, "#!/bin/sh\necho started > started.txt\n");
            Process.Start("chmod", $"+x \"{mainProgram}\"").WaitForExit();

            RunUpdater(appFolder, $"--install --update-path \"{updatePath}\"");

            // The updater is expected to copy the update tree into the app folder, delete the
            // update folder and start the program there.
            Assert.Equal("9.9", File.ReadAllText(Path.Combine(appFolder, "data", "new.txt")));
            Assert.False(Directory.Exists(updatePath));
            Assert.True(File.Exists(Path.Combine(appFolder, "started.txt")));
        }

        [Fact]
        public void Updater_PrintsUsage_ForWrongArguments()
        {
            var output = RunUpdater(StandIn.TempFolder(), "--update-path somewhere");

            // Without --install, the updater should print its usage line instead of installing.
            Assert.Contains("updater.exe --install --wait-pid <PID> --update-path", output);
        }

        // 像宿主那样把 updater.exe 放在程序目录里并在该目录下运行
        private static string RunUpdater(string appFolder, string arguments)
        {
            // File.Copy throws if the target exists, so each call needs a fresh folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe"), Path.Combine(appFolder, "updater.exe"));
            var startInfo = new ProcessStartInfo("mono", "updater.exe " + arguments)
            {
                WorkingDirectory = appFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Standard output is read to the end before WaitForExit so a full pipe cannot
                // block the child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
