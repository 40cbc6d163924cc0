/*
 * Builds a device description from DeviceFingerprintCollector and sends it through the injected
 * ApiClient to log the device in, log it out by fingerprint, or exchange a refresh token.
 */
using BRIVOVIO.Http.Utilities;
using BRIVOVIO.Share.Dtos;
using BRIVOVIO.Shared.Dtos.Requests;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace BRIVOVIO.Http.Services
{
	public class DeviceService
	{
		private readonly ApiClient _apiClient;

		public DeviceService(ApiClient apiClient)
		{
			_apiClient = apiClient;
		}

		public DeviceRequest CreateDevice()
		{
			var deviceInfo = DeviceFingerprintCollector.GetDetailedDeviceInfo();
			// The whole info object goes in as indented JSON, so HardwareInfo repeats the
			// fingerprint and name that are also sent in their own fields.
			string hardware = JsonConvert.SerializeObject(deviceInfo, Formatting.Indented);

			return new DeviceRequest
			{
				DeviceFingerprint = deviceInfo.Fingerprint,
				DeviceName = deviceInfo.DeviceName,
				HardwareInfo = hardware,
				ClientVersion = deviceInfo.CurrentVersion
			};
		}

		// 新增登录方法
		public async Task<ApiResult<ApiResponse>> LoginAsync()
		{
			var request = CreateDevice();
			return await _apiClient.PostAsync<ApiResult<ApiResponse>>("/Devices/Login", request);
		}

		// 新增登出方法
		public async Task<ApiResult<object>> LogoutAsync()
		{
			// Device info is collected again instead of kept from login, so the fingerprint in the
			// URL is whatever the collector yields now.
			var deviceInfo = DeviceFingerprintCollector.GetDetailedDeviceInfo();
			return await _apiClient.GetAsync<ApiResult<object>>($"/Devices/Logout/{deviceInfo.Fingerprint}");
		}
		// 新增刷新token方法
		public async Task<ApiResult<ApiResponse>> RefreshTokenAsync(string refreshToken)
		{
			return await _apiClient.PostAsync<ApiResult<ApiResponse>>("/auth/refresh-token", new { refreshToken });
		}

	}
}
