/*
 * Body posted at login, identifying the device and its client version.
 */
namespace BRIVOVIO.Shared.Dtos.Requests
{
    public class DeviceRequest
    {
        public string DeviceFingerprint { get; set; }
        public string DeviceName { get; set; }
        public string HardwareInfo { get; set; }
        public string ClientVersion { get; set; }
    }
}
