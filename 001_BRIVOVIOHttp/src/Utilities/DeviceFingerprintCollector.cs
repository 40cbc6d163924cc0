/*
 * Gathers machine name, OS version, bitness, processor count and the running client version. The
 * fingerprint is derived from the first four only, so it survives client updates but changes when
 * any of those four values does.
 */
using BRIVOVIO.Http.Services;
using System;
using System.Security.Cryptography;
using System.Text;

namespace BRIVOVIO.Http.Utilities
{
    /// <summary>
    /// 设备指纹采集 - 由硬件信息计算稳定的设备指纹
    /// </summary>
    public static class DeviceFingerprintCollector
    {
        public static DeviceInfo GetDetailedDeviceInfo()
        {
            var info = new DeviceInfo
            {
                DeviceName = Environment.MachineName,
                OSVersion = Environment.OSVersion.VersionString,
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                ProcessorCount = Environment.ProcessorCount,
                CurrentVersion = UpdateManager.GetCurrentVersion()
            };

            var hardware = $"{info.DeviceName}|{info.OSVersion}|{info.Is64BitOperatingSystem}|{info.ProcessorCount}";
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(hardware));
                info.Fingerprint = BitConverter.ToString(hash).Replace("-", "");
            }
            return info;
        }
    }

    public class DeviceInfo
    {
        public string Fingerprint { get; set; }
        public string DeviceName { get; set; }
        public string CurrentVersion { get; set; }
        public string OSVersion { get; set; }
        public bool Is64BitOperatingSystem { get; set; }
        public int ProcessorCount { get; set; }
    }
}
