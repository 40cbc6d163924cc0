/*
 * Checks RemoteService initialization and RemoteConfigManager through the shared RemoteConfig.json
 * settings file and a local StubServer. The cases are loading from the backup config service,
 * failing when neither service answers, caching, forced refresh and local-only settings.
 */
using BRIVOVIO.Http.Models;
using BRIVOVIO.Http.Services;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace BRIVOVIO.Http.Tests
{
    public class RemoteServiceTests
    {
        [Fact]
        public async Task InitializeAsync_LoadsConfigFromBackup_WhenPrimaryIsDead()
        {
            using (var standIn = new StandIn())
            {
                standIn.WriteJson("config.json", new RemoteConfig
                {
                    PrimaryApiEndpoint = standIn.Url,
                    LatestVersion = "999.0",
                    ForceUpdate = true,
                    PrimaryDownloadUrl = standIn.Url + "/update-999.0.zip"
                });
                // The primary config service is a port nobody listens on, so the config must come
                // from the backup URL.
                StandIn.WriteSettings(new RemoteConfig
                {
                    ConfigServicePrimary = StandIn.DeadUrl + "/config.json",
                    ConfigServiceBackup = standIn.Url + "/config.json"
                });

                var service = new RemoteService();
                var result = await service.InitializeAsync();

                Assert.True(result.Success);
                Assert.Equal(standIn.Url, result.Config.PrimaryApiEndpoint);
                Assert.True(service.IsAvailable());
                Assert.NotNull(service.GetApiClient());
                // 999.0 with ForceUpdate set should exceed the running version, so an update is
                // expected.
                Assert.True(result.UpdateStatus.UpdateAvailable);
                Assert.Equal(standIn.Url + "/update-999.0.zip", result.UpdateStatus.DownloadUrl);
            }
        }

        [Fact]
        public async Task InitializeAsync_Fails_WhenNoConfigServiceAnswers()
        {
            // No server runs in this test, so both config URLs refuse connections.
            StandIn.WriteSettings(new RemoteConfig
            {
                ConfigServicePrimary = StandIn.DeadUrl + "/config.json",
                ConfigServiceBackup = StandIn.DeadUrl + "/config.json"
            });

            var service = new RemoteService();
            var result = await service.InitializeAsync();

            Assert.False(result.Success);
            Assert.False(service.IsAvailable());
            Assert.Throws<InvalidOperationException>(() => service.GetApiClient());
        }

        [Fact]
        public async Task ConfigManager_CachesUntilRefreshed_UsesLocalSettingsWhenRemoteDisabled()
        {
            using (var standIn = new StandIn())
            {
                standIn.ServeConfig(new RemoteConfig { LatestVersion = "1.0" });
                var manager = new RemoteConfigManager();
                Assert.Equal("1.0", (await manager.GetConfigAsync(false)).LatestVersion);

                standIn.WriteJson("config.json", new RemoteConfig { LatestVersion = "2.0" });
                // Still 1.0: the file changed, but the cached copy is inside its ten-minute
                // lifetime.
                Assert.Equal("1.0", (await manager.GetConfigAsync(false)).LatestVersion);
                await manager.RefreshConfigAsync();
                Assert.Equal("2.0", (await manager.GetConfigAsync(false)).LatestVersion);

                // With remote config off, the settings file itself is the config, so 3.0 wins over
                // the served 2.0 even though ConfigServicePrimary is set.
                StandIn.WriteSettings(new RemoteConfig
                {
                    RemoteConfigEnabled = false,
                    LatestVersion = "3.0",
                    ConfigServicePrimary = standIn.Url + "/config.json"
                });
                Assert.Equal("3.0", (await manager.GetConfigAsync(true)).LatestVersion);

                File.Delete(StandIn.SettingsPath);
                // A new manager is needed because the old one would return its cached 3.0. With no
                // settings file and no cache, the result is null.
                Assert.Null(await new RemoteConfigManager().GetConfigAsync(false));
            }
        }
    }
}
