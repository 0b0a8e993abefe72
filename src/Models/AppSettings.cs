/*
 * Plain settings holder: login token and username, remember-me (default true), auto-connect
 * (default false), last adapter and cached profile.
 */
namespace TorlaVan.Models
{
    public class AppSettings
    {
        public string Token { get; set; }
        public string Username { get; set; }
        public bool RememberMe { get; set; } = true;
        public bool AutoConnectOnLaunch { get; set; } = false;
        public string LastAdapterName { get; set; }
        public ProfileResponse CachedProfile { get; set; }
    }
}
