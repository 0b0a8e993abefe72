/*
 * Points XDG_DATA_HOME at a fresh temporary folder for each test, so StorageService reads and
 * writes its config there, and Dispose deletes that folder afterwards. The tests check a full
 * round trip of settings with a cached profile. They also check that ClearSession removes only the
 * token, and that an unreadable config file loads as default settings.
 */
using System;
using System.IO;
using TorlaVan.Models;
using TorlaVan.Services;
using Xunit;

namespace TorlaVan.Tests
{
    public sealed class StorageServiceTests : IDisposable
    {
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "torlavan-data-" + Guid.NewGuid().ToString("N"));
        private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public StorageServiceTests()
        {
            Directory.CreateDirectory(_dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            Directory.Delete(_dataHome, true);
        }

        [Fact]
        public void SavedSessionWithCachedProfileIsLoadedBack()
        {
            new StorageService().SaveSettings(new AppSettings
            {
                Token = "tok-1",
                Username = "sara",
                CachedProfile = new ProfileResponse { Status = "success", PlanTier = "gold", PlanExpiresAt = "2027-01-01T00:00:00Z" }
            });

            // A second instance, so the values must come back from disk and not from the first
            // instance.
            var loaded = new StorageService().LoadSettings();

            Assert.Equal("tok-1", loaded.Token);
            Assert.Equal("sara", loaded.Username);
            Assert.True(loaded.CachedProfile.IsSuccess);
            Assert.Equal("gold", loaded.CachedProfile.PlanTier);
            Assert.Equal("2027-01-01T00:00:00Z", loaded.CachedProfile.PlanExpiresAt);
        }

        [Fact]
        public void SignOutDropsTheTokenAndKeepsTheUserName()
        {
            var storage = new StorageService();
            storage.SaveSettings(new AppSettings { Token = "tok-2", Username = "sara" });

            storage.ClearSession();

            var loaded = storage.LoadSettings();
            Assert.Null(loaded.Token);
            Assert.Equal("sara", loaded.Username);
        }

        [Fact]
        public void CorruptConfigLoadsAsFreshSettings()
        {
            var storage = new StorageService();
            // Written after the service is constructed. File.WriteAllText does not create folders,
            // so the test relies on the TorlaVan folder existing by then.
            File.WriteAllText(Path.Combine(_dataHome, "TorlaVan", "config.json"), "{ not json");

            var loaded = storage.LoadSettings();

            Assert.Null(loaded.Token);
            // RememberMe reading true shows that default settings are used when parsing fails.
            Assert.True(loaded.RememberMe);
        }
    }
}
