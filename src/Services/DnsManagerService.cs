/*
 * Picks the physical adapters that are up and have an IPv4 gateway, then points their IPv4 DNS at
 * the configured primary and secondary servers or back to DHCP by running netsh, and clears the
 * resolver cache with ipconfig afterwards. The same adapter selection drives the set, reset,
 * detection and primary-name methods. Every async command goes through RunCommandAsync, which
 * returns an exit code and the merged console output. Adapter names are checked for quotes before
 * they go into netsh arguments. The static server properties are shared process-wide and are read
 * each time a method runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace TorlaVan.Services
{
    public class DnsManagerService
    {
        public List<NetworkInterface> GetActiveNetworkInterfaces()
        {
            var activeNics = new List<NetworkInterface>();
            try
            {
                var allNics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in allNics)
                {
                    if (nic.OperationalStatus == OperationalStatus.Up && 
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        // Lower-casing first makes the keyword test case-insensitive; for example
                        // "Hyper-V Virtual Ethernet Adapter" becomes lower case and is excluded by
                        // "virtual".
                        var description = nic.Description.ToLowerInvariant();
                        if (!description.Contains("virtual") && !description.Contains("pseudo") && !description.Contains("vpn") && 
                            !description.Contains("hyper-v") && !description.Contains("vmware") && !description.Contains("tap-windows") &&
                            !description.Contains("wsl") && !description.Contains("npcap"))
                        {
                            var ipProps = nic.GetIPProperties();
                            if (ipProps.GetIPv4Properties() != null)
                            {
                                bool hasGateway = ipProps.GatewayAddresses.Where(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.ToString().Equals("0.0.0.0")).Any();
                                if (hasGateway)
                                {
                                    activeNics.Add(nic);
                                }
                            }
                        }
                    }
                }

                if (activeNics.Count == 0)
                {
                    foreach (var nic in allNics)
                    {
                        if (nic.OperationalStatus == OperationalStatus.Up && 
                            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        {
                            bool hasGateway = nic.GetIPProperties().GatewayAddresses.Where(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Any();
                            if (hasGateway)
                            {
                                activeNics.Add(nic);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return activeNics;
        }

        /// <summary>
        /// Returns the name of the first selected adapter in enumeration order, or null when none
        /// qualifies.
        /// </summary>
        public string GetPrimaryAdapterName()
        {
            var nics = GetActiveNetworkInterfaces();
            return nics.FirstOrDefault()?.Name;
        }

        /// <summary>
        /// Returns true as soon as any selected adapter lists a DNS server whose text form equals
        /// the current primary or secondary value or one of the two literals, which equal the
        /// initial property values. Any exception yields false, and IPv6 DNS entries never match.
        /// </summary>
        public bool IsTorlaVanActive()
        {
            try
            {
                var nics = GetActiveNetworkInterfaces();
                foreach (var nic in nics)
                {
                    var ipProps = nic.GetIPProperties();
                    foreach (var dns in ipProps.DnsAddresses)
                    {
                        string ipStr = dns.ToString();
                        if (ipStr == PrimaryDns || ipStr == SecondaryDns || ipStr == "203.0.113.10" || ipStr == "203.0.113.11")
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Mutable and static, so a change affects every instance on the next call.
        /// SetTorlaVanAsync checks these two with IPAddress.TryParse before using them.
        /// </summary>
        public static string PrimaryDns { get; set; } = "203.0.113.10";
        public static string SecondaryDns { get; set; } = "203.0.113.11";
        public static string DohUrl { get; set; } = "https://dns-service.example/dns-query";
        public static string DotHostname { get; set; } = "dns.dns-service.example";

        /// <summary>
        /// Applies the primary server with netsh "set" and then adds the secondary at index 2 on
        /// each selected adapter. The flush runs whatever the outcome.
        /// </summary>
        public async Task<(bool Success, string Message)> SetTorlaVanAsync()
        {
            var activeNics = GetActiveNetworkInterfaces();
            if (activeNics.Count == 0)
            {
                return (false, "هیچ کارت شبکه فعالی متصل به اینترنت یافت نشد.");
            }

            // Validation comes after adapter discovery, so with no adapters the no-adapter message
            // is returned even if the addresses are invalid.
            if (!IPAddress.TryParse(PrimaryDns, out _) || !IPAddress.TryParse(SecondaryDns, out _))
            {
                return (false, "آدرس DNS نامعتبر است.");
            }

            bool anySuccess = false;
            string lastError = "";

            foreach (var nic in activeNics)
            {
                string name = nic.Name;
                // A quote would end the quoted name= argument early. Such adapters are skipped
                // silently and count as neither success nor failure.
                if (!IsSafeArgument(name))
                {
                    continue;
                }
                try
                {
                    // "source=static" replaces the adapter's whole DNS list with the primary
                    // server. A non-zero exit skips the secondary step for that adapter.
                    var setRes = await RunCommandAsync("netsh", $"interface ipv4 set dnsservers name=\"{name}\" source=static address={PrimaryDns} register=both");
                    if (setRes.ExitCode != 0)
                    {
                        lastError = setRes.Output;
                        continue;
                    }

                    // The exit code here is not checked, so an adapter counts as configured once
                    // the primary is set, even if adding the secondary fails.
                    await RunCommandAsync("netsh", $"interface ipv4 add dnsservers name=\"{name}\" address={SecondaryDns} index=2");
                    anySuccess = true;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }
            }

            await FlushDnsAsync();
            // One success is enough. For example, with two adapters where one fails, the result is
            // success and that adapter's error is dropped.
            if (anySuccess)
            {
                return (true, "دی‌ان‌اس با موفقیت بر روی کارت شبکه تنظیم شد.");
            }

            // lastError holds only the output or exception message of the last failure.
            return (false, $"خطا در تنظیم DNS: {lastError}. مطمئن شوید برنامه با دسترسی Administrator اجرا شده است.");
        }

        /// <summary>
        /// Switches DNS back to DHCP. Unlike the set method, any failing adapter makes the whole
        /// reset report failure.
        /// </summary>
        public async Task<(bool Success, string Message)> ResetDnsToDhcpAsync()
        {
            var activeNics = GetActiveNetworkInterfaces();
            if (activeNics.Count == 0)
            {
                // With no adapter detected, this falls back to the two common default names. The
                // reset counts as successful unless both commands fail, and the failure message
                // includes only the Wi-Fi output.
                var ethernetRes = await RunCommandAsync("netsh", $"interface ipv4 set dnsservers name=\"Ethernet\" source=dhcp");
                var wifiRes = await RunCommandAsync("netsh", $"interface ipv4 set dnsservers name=\"Wi-Fi\" source=dhcp");
                await FlushDnsAsync();
                if (ethernetRes.ExitCode != 0 && wifiRes.ExitCode != 0)
                {
                    return (false, $"خطا در بازگردانی DNS: {wifiRes.Output}. مطمئن شوید برنامه با دسترسی Administrator اجرا شده است.");
                }
                return (true, "تنظیمات دی‌ان‌اس به حالت خودکار (DHCP) بازگردانده شد.");
            }

            bool anyFailed = false;
            string lastError = "";
            foreach (var nic in activeNics)
            {
                if (!IsSafeArgument(nic.Name))
                {
                    continue;
                }
                try
                {
                    var resetRes = await RunCommandAsync("netsh", $"interface ipv4 set dnsservers name=\"{nic.Name}\" source=dhcp");
                    if (resetRes.ExitCode != 0)
                    {
                        anyFailed = true;
                        lastError = resetRes.Output;
                    }
                }
                catch { }
            }

            await FlushDnsAsync();
            if (anyFailed)
            {
                return (false, $"خطا در بازگردانی DNS: {lastError}. مطمئن شوید برنامه با دسترسی Administrator اجرا شده است.");
            }
            return (true, "تنظیمات دی‌ان‌اس با موفقیت به حالت پیش‌فرض و خودکار (DHCP) بازگشت.");
        }

        /// <summary>
        /// Returns true only for exit code 0. Both a non-zero exit and an exception give false.
        /// </summary>
        public async Task<bool> FlushDnsAsync()
        {
            try
            {
                var res = await RunCommandAsync("ipconfig", "/flushdns");
                return res.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Static and synchronous, with no async waits and no instance state. It resets every
        /// adapter that is up and is not loopback or tunnel, with no description or gateway filter.
        /// It also always adds "Ethernet" and "Wi-Fi". Every exception is swallowed, so the caller
        /// never sees a failure.
        /// </summary>
        public static void ResetDnsToDhcpFastSync()
        {
            try
            {
                // Case-insensitive, so an adapter reported as "ethernet" is not reset twice when
                // the fixed names are added below.
                var namesToReset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    var allNics = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (var nic in allNics)
                    {
                        if (nic.OperationalStatus == OperationalStatus.Up && 
                            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        {
                            namesToReset.Add(nic.Name);
                        }
                    }
                }
                catch { }

                namesToReset.Add("Ethernet");
                namesToReset.Add("Wi-Fi");

                // All netsh processes are started before any is waited on, so they run side by
                // side instead of one after another.
                var processes = new List<Process>();
                foreach (var name in namesToReset)
                {
                    if (!IsSafeArgument(name))
                    {
                        continue;
                    }
                    try
                    {
                        var proc = new Process();
                        proc.StartInfo = new ProcessStartInfo
                        {
                            FileName = "netsh",
                            Arguments = $"interface ipv4 set dnsservers name=\"{name}\" source=dhcp",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        if (proc.Start())
                        {
                            processes.Add(proc);
                        }
                    }
                    catch { }
                }

                // Each wait is capped at 1.5 s, so n processes still running take at most about
                // 1.5·n s. A process that is still running after its wait is disposed but not
                // killed.
                foreach (var proc in processes)
                {
                    try
                    {
                        proc.WaitForExit(1500);
                        proc.Dispose();
                    }
                    catch { }
                }

                try
                {
                    // Unlike FlushDnsAsync, the flush here ignores the exit code and waits at most
                    // 1 s.
                    using (var flushProc = new Process())
                    {
                        flushProc.StartInfo = new ProcessStartInfo
                        {
                            FileName = "ipconfig",
                            Arguments = "/flushdns",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        flushProc.Start();
                        flushProc.WaitForExit(1000);
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Rejects null, empty and any value containing a double quote, since the value is placed
        /// inside "..." in a netsh argument string.
        /// </summary>
        private static bool IsSafeArgument(string value)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf('"') < 0;
        }

        /// <summary>
        /// Runs the process on a thread-pool thread and reads both redirected streams using the
        /// system default encoding. The wait is capped at 5 s after both streams reach end. The
        /// outputs are joined and trimmed, so an empty stdout with stderr "Access denied" gives
        /// "Access denied". Any exception becomes exit code -1 with the exception message as
        /// output.
        /// </summary>
        private static Task<(int ExitCode, string Output)> RunCommandAsync(string fileName, string arguments)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = fileName,
                            Arguments = arguments,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            StandardOutputEncoding = System.Text.Encoding.Default,
                            StandardErrorEncoding = System.Text.Encoding.Default
                        };

                        process.Start();
                        string stdOut = process.StandardOutput.ReadToEnd();
                        string stdErr = process.StandardError.ReadToEnd();
                        process.WaitForExit(5000);

                        string combinedOutput = (stdOut + " " + stdErr).Trim();
                        return (process.ExitCode, combinedOutput);
                    }
                }
                catch (Exception ex)
                {
                    return (-1, ex.Message);
                }
            });
        }
    }
}
