/*
 * Runs SetTorlaVanAsync, ResetDnsToDhcpAsync and ResetDnsToDhcpFastSync against the netsh script
 * in the repository's stubs folder. The constructor puts that folder first on PATH and points the
 * script at a per-test state file through NETSH_STATE. Each state line is an adapter name followed
 * by its primary and secondary DNS, and an empty or missing file means no adapter holds custom
 * DNS. The static DNS addresses are swapped for loopback values during each test and restored in
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorlaVan.Services;
using Xunit;

namespace TorlaVan.Tests
{
    /// <summary>
    /// Runs the DNS jobs against the netsh and ipconfig stand-ins in stubs/, put first on PATH.
    /// </summary>
    public sealed class DnsManagerServiceTests : IDisposable
    {
        /// <summary>
        /// A fresh name per instance; xUnit builds one instance per test, so no test sees another
        /// test's state.
        /// </summary>
        private readonly string _statePath = Path.Combine(Path.GetTempPath(), "netsh-state-" + Guid.NewGuid().ToString("N"));
        private readonly string? _previousPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the static
        /// addresses before the constructor overwrites them.
        /// </summary>
        private readonly string _previousPrimary = DnsManagerService.PrimaryDns;
        private readonly string _previousSecondary = DnsManagerService.SecondaryDns;
        private readonly DnsManagerService _dns = new DnsManagerService();

        public DnsManagerServiceTests()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output until a folder holding stubs/netsh is found. If none
            // exists, Parent becomes null at the root and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "netsh")))
            {
                dir = dir.Parent!;
            }
            // Joined with ':' as on Unix, and placed before the old PATH so this netsh is found
            // before any installed one.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs") + ":" + _previousPath);
            Environment.SetEnvironmentVariable("NETSH_STATE", _statePath);
            DnsManagerService.PrimaryDns = "127.0.0.1";
            DnsManagerService.SecondaryDns = "127.0.0.2";
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _previousPath);
            Environment.SetEnvironmentVariable("NETSH_STATE", null);
            DnsManagerService.PrimaryDns = _previousPrimary;
            DnsManagerService.SecondaryDns = _previousSecondary;
            File.Delete(_statePath);
            // File.Delete does nothing for a missing file, so tests that never wrote state or a
            // lock file still clean up without errors.
            File.Delete(_statePath + ".lock");
        }

        private string[] StateLines()
        {
            return File.Exists(_statePath) ? File.ReadAllLines(_statePath) : Array.Empty<string>();
        }

        private void AssertEveryActiveAdapterUsesTorlaVan()
        {
            var adapters = _dns.GetActiveNetworkInterfaces().Select(nic => nic.Name).ToList();
            Assert.NotEmpty(adapters);
            Assert.Equal(adapters.Select(name => $"{name} 127.0.0.1 127.0.0.2").OrderBy(line => line), StateLines().OrderBy(line => line));
        }

        [Fact]
        public async Task ConnectSetsPrimaryThenSecondaryOnEveryActiveAdapter()
        {
            var (success, message) = await _dns.SetTorlaVanAsync();

            Assert.True(success, message);
            Assert.Equal("دی‌ان‌اس با موفقیت بر روی کارت شبکه تنظیم شد.", message);
            AssertEveryActiveAdapterUsesTorlaVan();
        }

        [Fact]
        public async Task InvalidDnsAddressIsRefusedAndChangesNothing()
        {
            // An address that is not an IP must be refused before netsh runs, which the empty
            // state asserted below confirms.
            DnsManagerService.PrimaryDns = "not-an-ip";

            var (success, message) = await _dns.SetTorlaVanAsync();

            Assert.False(success);
            Assert.Equal("آدرس DNS نامعتبر است.", message);
            Assert.Empty(StateLines());
        }

        [Fact]
        public async Task DisconnectPutsTheAdaptersBackOnDhcp()
        {
            await _dns.SetTorlaVanAsync();
            AssertEveryActiveAdapterUsesTorlaVan();

            var (success, _) = await _dns.ResetDnsToDhcpAsync();

            Assert.True(success);
            Assert.Empty(StateLines());
        }

        [Fact]
        public async Task DisconnectReportsAResetThatFails()
        {
            await _dns.SetTorlaVanAsync();
            Environment.SetEnvironmentVariable("PATH", Path.GetTempPath()); // netsh can no longer be run

            var (success, message) = await _dns.ResetDnsToDhcpAsync();

            Assert.False(success);
            Assert.StartsWith("خطا در بازگردانی DNS: ", message);
            // The adapters must still show the TorlaVan addresses because the failed reset changed
            // nothing; Dispose restores PATH afterwards.
            AssertEveryActiveAdapterUsesTorlaVan();
        }

        [Fact]
        public async Task ExitCleanupPutsTheAdaptersBackOnDhcp()
        {
            await _dns.SetTorlaVanAsync();
            AssertEveryActiveAdapterUsesTorlaVan();

            DnsManagerService.ResetDnsToDhcpFastSync();

            Assert.Empty(StateLines());
        }
    }
}
