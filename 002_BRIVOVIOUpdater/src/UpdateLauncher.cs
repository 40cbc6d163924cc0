/*
 * Installs an update by copying every file under an update directory over the updater's own base
 * directory, keeping relative paths. InstallUpdate runs fixed steps in order: wait for the old
 * process to end, check that the update directory has files, back up four known files into a
 * timestamped folder, replace the files, then delete the update directory and leftover archives.
 * Only a failed validation or a copy error makes it return false; waiting, backup and cleanup log
 * their errors and continue. The caller starts the main program separately through
 * LaunchMainApplication.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BRIVOVIO.Updater
{
    public class UpdateLauncher
    {
        private string _updatePath;
        private string _appDirectory;
        private int _waitProcessId;

        public UpdateLauncher(string updatePath, int waitProcessId = 0)
        {
            _updatePath = updatePath ?? throw new ArgumentNullException(nameof(updatePath));
            _waitProcessId = waitProcessId;
            // Target of the replacement and root of the backup and temp folders; since it is the
            // updater's own base directory, the updater has to sit in the application folder.
            _appDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        public bool InstallUpdate()
        {
            try
            {
                Console.WriteLine("🔄 开始安装更新...");

                // 1. 等待主进程完全退出
                if (_waitProcessId > 0)
                {
                    // Waiting first lets the old process release its files before they are deleted
                    // and overwritten.
                    WaitForMainProcessExit();
                }

                // 2. 验证更新文件
                Console.WriteLine("🔍 验证更新文件...");
                if (!ValidateUpdateFiles())
                {
                    Console.WriteLine("❌ 更新文件验证失败");
                    return false;
                }

                // 3. 备份当前版本
                Console.WriteLine("💾 备份当前版本...");
                BackupCurrentVersion();

                // 4. 替换文件
                Console.WriteLine("🔄 开始替换文件...");
                // Throws on the first file that cannot be copied; the catch below then returns
                // false, cleanup is skipped and the update directory stays in place.
                ReplaceFiles();

                // 5. 清理临时文件
                Console.WriteLine("🧹 清理临时文件...");
                CleanupTempFiles();

                Console.WriteLine("✅ 更新安装完成");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 更新安装失败: {ex.Message}");
                return false;
            }
        }

        private void WaitForMainProcessExit()
        {
            Console.WriteLine($"⏳ 等待主进程退出 (PID: {_waitProcessId})...");

            // GetProcessById throws ArgumentException when no process has that ID, which is
            // treated as already exited; any other error is only logged and installation goes on.
            try
            {
                var mainProcess = Process.GetProcessById(_waitProcessId);
                mainProcess.WaitForExit(30000); // 最多等待30秒

                // After the 30 s wait a still-running process is killed and given up to 5 s more,
                // followed in every case by the fixed 2 s pause.
                if (!mainProcess.HasExited)
                {
                    Console.WriteLine("⚠️ 主进程未在30秒内退出，强制终止");
                    mainProcess.Kill();
                    mainProcess.WaitForExit(5000);
                }

                Thread.Sleep(2000); // 额外等待确保文件句柄释放
                Console.WriteLine("✅ 主进程已退出");
            }
            catch (ArgumentException)
            {
                // 进程已经退出
                Console.WriteLine("✅ 主进程已退出");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ 等待进程退出时出错: {ex.Message}");
            }
        }

        private bool ValidateUpdateFiles()
        {
            if (!Directory.Exists(_updatePath))
            {
                Console.WriteLine($"❌ 更新目录不存在: {_updatePath}");
                return false;
            }

            // 检查是否有文件
            var files = Directory.GetFiles(_updatePath, "*", SearchOption.AllDirectories);
            // Counts files in all subdirectories, so a directory holding only empty folders is
            // rejected.
            if (files.Length == 0)
            {
                Console.WriteLine("❌ 更新目录为空");
                return false;
            }

            Console.WriteLine($"✅ 找到 {files.Length} 个待更新文件");
            return true;
        }

        private void BackupCurrentVersion()
        {
            // One folder per run, named by local time to the second; two runs within the same
            // second share it and overwrite its files.
            var backupPath = Path.Combine(_appDirectory, "backup", DateTime.Now.ToString("yyyyMMdd-HHmmss"));

            try
            {
                if (!Directory.Exists(backupPath))
                    Directory.CreateDirectory(backupPath);

                // 备份关键文件
                var criticalFiles = new[] { "QiJiZhuShou.exe", "JQ.Core.dll", "JQ.Http.dll", "JQ.Entity.dll" };

                // Only these four files are backed up, each only if present; all other application
                // files are left without a copy.
                foreach (var fileName in criticalFiles)
                {
                    var sourcePath = Path.Combine(_appDirectory, fileName);
                    if (File.Exists(sourcePath))
                    {
                        var backupFilePath = Path.Combine(backupPath, fileName);
                        File.Copy(sourcePath, backupFilePath, true);
                    }
                }

                Console.WriteLine($"✅ 当前版本已备份到: {backupPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ 备份失败: {ex.Message}，继续更新...");
                // 备份失败不影响更新继续进行
            }
        }

        private void ReplaceFiles()
        {
            var updateFiles = Directory.GetFiles(_updatePath, "*", SearchOption.AllDirectories);
            var totalFiles = updateFiles.Length;
            var processedFiles = 0;

            Console.WriteLine($"📁 发现 {totalFiles} 个文件需要更新");

            foreach (var updateFile in updateFiles)
            {
                // For example, a file at "lib\a.dll" under the update directory is written to
                // "lib\a.dll" under the application directory, creating "lib" if needed.
                var relativePath = GetRelativePath(updateFile, _updatePath);
                var targetPath = Path.Combine(_appDirectory, relativePath);

                try
                {
                    // 确保目标目录存在
                    var targetDir = Path.GetDirectoryName(targetPath);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);

                    // 如果目标文件存在，先删除
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }

                    // 复制文件
                    File.Copy(updateFile, targetPath, true);
                    processedFiles++;

                    Console.WriteLine($"✅ [{processedFiles}/{totalFiles}] 更新: {relativePath}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ 文件更新失败: {relativePath} - {ex.Message}");
                    throw;
                }
            }

            Console.WriteLine($"✅ 共更新 {updateFiles.Length} 个文件");
        }

        private void CleanupTempFiles()
        {
            // Reached only when every file was copied; an exception stops the remaining deletions
            // but is only logged, so InstallUpdate still reports success.
            try
            {
                // 删除更新标记文件
                var updateFlagPath = Path.Combine(_appDirectory, "update.flag");
                if (File.Exists(updateFlagPath))
                    File.Delete(updateFlagPath);

                // 删除临时更新目录
                if (Directory.Exists(_updatePath))
                    Directory.Delete(_updatePath, true);

                // 清理下载的临时文件
                var tempDirectory = Path.Combine(_appDirectory, "temp");
                if (Directory.Exists(tempDirectory))
                {
                    // Removes only files matching update-*.zip directly inside temp; subfolders
                    // are not searched.
                    var tempFiles = Directory.GetFiles(tempDirectory, "update-*.zip");
                    foreach (var tempFile in tempFiles)
                    {
                        File.Delete(tempFile);
                    }
                }

                Console.WriteLine("✅ 临时文件清理完成");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ 临时文件清理失败: {ex.Message}");
            }
        }

        public void LaunchMainApplication()
        {
            // A relative path, so both the existence check and Process.Start resolve it against
            // the current working directory rather than _appDirectory.
            var mainExePath = "QiJiZhuShou.exe";

            if (!File.Exists(mainExePath))
            {
                throw new FileNotFoundException($"主程序未找到: {mainExePath}");
            }

            Process.Start(mainExePath);
        }

        private string GetRelativePath(string fullPath, string basePath)
        {
            var baseUri = new Uri(basePath + Path.DirectorySeparatorChar);
            var fileUri = new Uri(fullPath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
