/*
 * Keeps a pending-update marker as a JSON file named update.flag in the current working directory.
 * CreateUpdateMarker writes the version, the extracted folder and the local creation time.
 * GetPendingUpdate and HasPendingUpdate read that state, ApplyPendingUpdate starts updater.exe for
 * the recorded folder, and ClearUpdateMarker deletes the file.
 */
using BRIVOVIO.Http.Models;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;

namespace BRIVOVIO.Http.Services
{
    public static class UpdateService
    {
        private const string UpdateMarkerFile = "update.flag";
        private const string UpdateTempDir = "temp/update";

        public static bool HasPendingUpdate()
        {
            // Both the marker and the extracted folder must exist; the relative paths resolve
            // against the current working directory.
            return File.Exists(UpdateMarkerFile) && Directory.Exists(UpdateTempDir);
        }

        public static void CreateUpdateMarker(string version, string updatePath)
        {
            var marker = new UpdateMarker
            {
                Version = version,
                UpdatePath = updatePath,
                CreatedTime = DateTime.Now
            };

            var json = JsonConvert.SerializeObject(marker, Formatting.Indented);
            File.WriteAllText(UpdateMarkerFile, json);
        }

        public static UpdateMarker GetPendingUpdate()
        {
            if (!File.Exists(UpdateMarkerFile))
                return null;

            try
            {
                var json = File.ReadAllText(UpdateMarkerFile);
                return JsonConvert.DeserializeObject<UpdateMarker>(json);
            }
            catch
            {
                // A corrupt or unreadable marker is treated like a missing one.
                return null;
            }
        }

        public static void ApplyPendingUpdate()
        {
            var marker = GetPendingUpdate();
            if (marker == null)
                return;

            // 检查更新器是否存在
            var updaterPath = "updater.exe";
            if (!File.Exists(updaterPath))
            {
                throw new FileNotFoundException("更新器 updater.exe 未找到");
            }

            // 获取当前进程ID
            var currentProcessId = Process.GetCurrentProcess().Id;

            // 启动更新器
            var arguments = $"--install --wait-pid {currentProcessId} --update-path \"{marker.UpdatePath}\"";
            Process.Start(updaterPath, arguments);
        }

        public static void ClearUpdateMarker()
        {
            if (File.Exists(UpdateMarkerFile))
            {
                File.Delete(UpdateMarkerFile);
            }
        }
    }

    public class UpdateMarker
    {
        public string Version { get; set; }
        public string UpdatePath { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}
