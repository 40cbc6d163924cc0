/*
 * Drives DeviceService against a local StubServer. The first test runs login, refresh and logout
 * through a RemoteService initialized from a served config. The second checks ApiClient's switch
 * to the backup endpoint.
 */
using BRIVOVIO.Http.Models;
using BRIVOVIO.Http.Services;
using BRIVOVIO.Share.Dtos;
using System;
using System.Threading.Tasks;
using Xunit;

namespace BRIVOVIO.Http.Tests
{
    public class DeviceServiceTests
    {
        [Fact]
        public async Task LoginRefreshLogout_SucceedThroughRemoteService()
        {
            using (var standIn = new StandIn())
            {
                standIn.ServeConfig(new RemoteConfig { PrimaryApiEndpoint = standIn.Url, AutoUpdateEnabled = false });
                var service = new RemoteService();
                Assert.True((await service.InitializeAsync()).Success);

                var login = await service.DeviceService.LoginAsync();
                Assert.True(login.Success);

                var refresh = await service.DeviceService.RefreshTokenAsync(login.Data.RefreshToken);
                Assert.True(refresh.Success);
                // The server issues a new random refresh token on each refresh, so the token must
                // change.
                Assert.NotEqual(login.Data.RefreshToken, refresh.Data.RefreshToken);

                Assert.True((await service.DeviceService.LogoutAsync()).Success);
                // A token the server never issued must be rejected.
                Assert.False((await service.DeviceService.RefreshTokenAsync("unknown")).Success);
            }
        }

        [Fact]
        public async Task ApiClient_UsesBackupEndpoint_AndThrowsWhenNoneAnswers()
        {
            using (var standIn = new StandIn())
            {
                // DeadUrl points at a port with no listener, so the primary call throws and the
                // backup answers.
                var client = new ApiClient(new RemoteConfig { PrimaryApiEndpoint = StandIn.DeadUrl, BackupApiEndpoint = standIn.Url });
                Assert.True((await new DeviceService(client).LoginAsync()).Success);

                var deadClient = new ApiClient(new RemoteConfig { PrimaryApiEndpoint = StandIn.DeadUrl, BackupApiEndpoint = StandIn.DeadUrl });
                // With both endpoints dead, the backup's exception propagates out of GetAsync.
                await Assert.ThrowsAnyAsync<Exception>(() => deadClient.GetAsync<ApiResult<object>>("/Devices/Logout/unknown"));
            }
        }
    }
}
