/*
 * Tests UpdateManagerService's version check and its download of an offered update from a
 * LocalHttpServer into TorlaVan.new.exe beside the running app. Dispose deletes that file after
 * each test. Offer builds the config the portal would send, with version v9.0 and a download
 * address on the local server.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorlaVan.Models;
using TorlaVan.Services;
using Xunit;

namespace TorlaVan.Tests
{
    public sealed class UpdateManagerServiceTests : IDisposable
    {
        private readonly string _newExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorlaVan.new.exe");

        public void Dispose()
        {
            File.Delete(_newExePath);
        }

        [Fact]
        public void IsNewerVersionComparesWithTheRunningVersion()
        {
            // These pass only if the running version lies above 0.9.5 and below 2.1. A leading v
            // is accepted, and a non-numeric value counts as not newer.
            Assert.True(UpdateManagerService.IsNewerVersion("v2.1"));
            Assert.True(UpdateManagerService.IsNewerVersion("3"));
            Assert.False(UpdateManagerService.IsNewerVersion("0.9.5"));
            Assert.False(UpdateManagerService.IsNewerVersion("latest"));
        }

        [Fact]
        public async Task OfferedUpdateIsDownloadedBesideTheApp()
        {
            using var server = new LocalHttpServer((request, body) => (200, new string('M', 60000)));

            bool downloaded = await new UpdateManagerService().CheckAndDownloadUpdateAsync(Offer(server, true));

            Assert.True(downloaded);
            Assert.Equal(60000, new FileInfo(_newExePath).Length);
        }

        [Fact]
        public async Task TooSmallDownloadIsRefusedAndLeavesNoFile()
        {
            // An 18-byte body, against the 60000 bytes of the passing test. The refused download
            // must leave neither the final file nor the .tmp file behind.
            using var server = new LocalHttpServer((request, body) => (200, "<html>error</html>"));

            bool downloaded = await new UpdateManagerService().CheckAndDownloadUpdateAsync(Offer(server, true));

            Assert.False(downloaded);
            Assert.False(File.Exists(_newExePath));
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorlaVan.new.tmp")));
        }

        [Fact]
        public async Task NothingIsDownloadedWhenNoUpdateIsOffered()
        {
            using var server = new LocalHttpServer((request, body) => (200, new string('M', 60000)));

            bool downloaded = await new UpdateManagerService().CheckAndDownloadUpdateAsync(Offer(server, false));

            Assert.False(downloaded);
            // The server must receive no request at all, so without an offer the address is never
            // fetched.
            Assert.Empty(server.Requests);
            Assert.False(File.Exists(_newExePath));
        }

        private static AppConfigResponse Offer(LocalHttpServer server, bool updateAvailable)
        {
            return new AppConfigResponse
            {
                Status = "success",
                LatestVersion = "v9.0",
                UpdateAvailable = updateAvailable,
                UpdateUrl = server.Url + "/download/TorlaVan.exe"
            };
        }
    }
}
