/*
 * Sends one ICMP echo to an address and returns the round-trip time in milliseconds, or null when
 * the reply is not a success.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace TorlaVan.Services
{
    public class PingService
    {
        public async Task<long?> MeasureLatencyAsync(string ipAddress, int timeoutMs = 2000)
        {
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var reply = await ping.SendPingAsync(ipAddress, timeoutMs);
                    if (reply.Status == IPStatus.Success)
                    {
                        return reply.RoundtripTime;
                    }
                }
            }
            catch
            {
            }
            // Reached both for an unsuccessful reply and for a caught exception, so callers cannot
            // tell the two apart.
            return null;
        }
    }
}
