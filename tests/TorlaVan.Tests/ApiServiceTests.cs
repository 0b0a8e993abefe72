/*
 * Each test points ApiService at a LocalHttpServer that always replies with one fixed status and
 * body. It then checks both what the service makes of that reply and the exact request line the
 * server recorded. The portal address reaches the service through the TORLAVAN_API_URL environment
 * variable, so the Portal helper sets it before building the service and Dispose clears it again.
 * The tests cover login, profile, IP registration, remote config and both Google sign-in steps,
 * each with success and refusal cases.
 */
using System;
using System.Threading.Tasks;
using TorlaVan.Services;
using Xunit;

namespace TorlaVan.Tests
{
    public sealed class ApiServiceTests : IDisposable
    {
        /// <summary>
        /// Holds only the server from the latest Portal call. A test that calls Portal more than
        /// once must dispose the earlier servers itself.
        /// </summary>
        private LocalHttpServer? _server;

        public void Dispose()
        {
            // Cleared so that later tests in the same process never see the address of this test's
            // closing server.
            Environment.SetEnvironmentVariable("TORLAVAN_API_URL", null);
            _server?.Dispose();
        }

        private ApiService Portal(int status, string body)
        {
            // The handler ignores the request and gives every call the same reply, so each test
            // covers exactly one portal answer.
            _server = new LocalHttpServer((request, requestBody) => (status, body));
            Environment.SetEnvironmentVariable("TORLAVAN_API_URL", _server.Url);
            // The service is built only after the variable is set; the tests rely on it taking the
            // portal address from the variable at this point.
            return new ApiService();
        }

        [Fact]
        public async Task LoginSendsTheCredentialsAndGivesTheToken()
        {
            var api = Portal(200, "{\"status\":\"success\",\"token\":\"tok-9\",\"web_username\":\"sara\"}");

            var (success, response, error) = await api.LoginAsync(" sara@example.com ", "secret");

            Assert.True(success);
            Assert.Equal("tok-9", response!.Token);
            Assert.Equal("sara", response.WebUsername);
            Assert.Null(error);
            Assert.Equal("POST /api/user/login {\"username\":\"sara@example.com\",\"password\":\"secret\"}", _server!.Requests[0]);
        }

        /// <summary>
        /// Four reply shapes are covered: a message on a 200 error reply, a plain detail string on
        /// 401, the msg of the first entry of a detail list on 422, and a Persian text naming code
        /// 500 when the body is not JSON.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"status\":\"error\",\"message\":\"رمز عبور نادرست است.\"}", "رمز عبور نادرست است.")]
        [InlineData(401, "{\"detail\":\"کاربر یافت نشد.\"}", "کاربر یافت نشد.")]
        [InlineData(422, "{\"detail\":[{\"loc\":[\"body\",\"password\"],\"msg\":\"field required\"}]}", "field required")]
        [InlineData(500, "Internal Server Error", "خطای سرور با کد 500. لطفاً دوباره تلاش کنید.")]
        public async Task RefusedLoginShowsTheServersReason(int status, string body, string expected)
        {
            var (success, _, error) = await Portal(status, body).LoginAsync("sara", "wrong");

            Assert.False(success);
            Assert.Equal(expected, error);
        }

        [Fact]
        public async Task ProfileOfAValidSessionGivesThePlan()
        {
            var api = Portal(200, "{\"status\":\"success\",\"plan_tier\":\"gold\",\"plan_expires_at\":\"2027-03-01T00:00:00Z\"}");

            // The space in "tok 9" checks query escaping; it must reach the server as tok%209.
            var (success, profile, _, unauthorized) = await api.GetProfileAsync("tok 9");

            Assert.True(success);
            Assert.False(unauthorized);
            Assert.Equal("gold", profile!.PlanTier);
            Assert.Equal("2027-03-01T00:00:00Z", profile.PlanExpiresAt);
            Assert.StartsWith("GET /api/user/profile?token=tok%209", _server!.Requests[0]);
        }

        [Fact]
        public async Task ProfileRefusedWith401MarksTheSessionUnauthorized()
        {
            // A 401 here must give a failed call with no profile and the fourth value set to true.
            var (success, profile, _, unauthorized) = await Portal(401, "{\"detail\":\"توکن نامعتبر است.\"}").GetProfileAsync("old");

            Assert.False(success);
            Assert.Null(profile);
            Assert.True(unauthorized);
        }

        [Fact]
        public async Task RegisterIpSendsTheTokenAndGivesTheMessage()
        {
            var api = Portal(200, "{\"status\":\"success\",\"message\":\"آی‌پی 127.0.0.1 ثبت شد.\"}");

            var (success, message) = await api.RegisterIpAsync("tok-9");

            Assert.True(success);
            Assert.Equal("آی‌پی 127.0.0.1 ثبت شد.", message);
            Assert.Equal("POST /api/user/register-ip {\"token\":\"tok-9\"}", _server!.Requests[0]);
        }

        [Fact]
        public async Task RegisterIpRefusalGivesTheReason()
        {
            // A reply with HTTP 200 still counts as a refusal when its status is error, and the
            // reason is taken from its detail field.
            var (success, message) = await Portal(200, "{\"status\":\"error\",\"detail\":\"اشتراک منقضی شده است.\"}").RegisterIpAsync("tok-9");

            Assert.False(success);
            Assert.Equal("اشتراک منقضی شده است.", message);
        }

        [Fact]
        public async Task RemoteConfigFillsBlankDnsWithTheBuiltInServers()
        {
            // Both an empty DNS value and a whitespace-only one must be replaced by the built-in
            // addresses asserted below.
            var api = Portal(200, "{\"status\":\"success\",\"primary_dns\":\"\",\"secondary_dns\":\" \",\"update_available\":true,\"latest_version\":\"2.0\",\"ui_config\":{\"connect_btn_text\":\"وصل شو\"}}");

            var config = await api.GetRemoteConfigAsync();

            Assert.True(config.IsSuccess);
            Assert.Equal("203.0.113.40", config.PrimaryDns);
            Assert.Equal("203.0.113.223", config.SecondaryDns);
            Assert.True(config.UpdateAvailable);
            Assert.Equal("وصل شو", config.UiConfig.ConnectBtnText);
        }

        [Fact]
        public async Task RemoteConfigFallsBackWhenThePortalFails()
        {
            // A 503 with a body that is not JSON must still yield a config: its Status is
            // fallback, it carries the built-in primary DNS and it offers no update.
            var config = await Portal(503, "down").GetRemoteConfigAsync();

            Assert.Equal("fallback", config.Status);
            Assert.Equal("203.0.113.40", config.PrimaryDns);
            Assert.False(config.UpdateAvailable);
        }

        [Fact]
        public async Task GoogleAuthUrlCarriesTheClientIdAndState()
        {
            // The slash in st/1 is escaped to st%2F1 inside the Google authorization address,
            // while the state returned to the caller keeps it unescaped.
            var (authUrl, state) = await Portal(200, "{\"state\":\"st/1\",\"client_id\":\"client-7\"}").StartGoogleAuthAsync();

            Assert.Equal("st/1", state);
            Assert.StartsWith("https://accounts.google.com/o/oauth2/v2/auth?client_id=client-7&", authUrl);
            Assert.Contains("&state=st%2F1&", authUrl);
            Assert.StartsWith("POST /api/auth/google/miniapp-init ", _server!.Requests[0]);
        }

        [Fact]
        public async Task GooglePollReportsPendingSuccessAndError()
        {
            var pending = await Portal(200, "{\"status\":\"pending\"}").PollGoogleAuthAsync("st/1");
            Assert.False(pending.Completed);
            // The trailing space is the separator LocalHttpServer adds before the empty body of a
            // GET.
            Assert.Equal("GET /api/auth/google/poll?state=st%2F1 ", _server!.Requests[0]);
            // Disposed by hand because the next Portal call replaces _server, and Dispose stops
            // only the last server.
            _server.Dispose();

            var success = await Portal(200, "{\"status\":\"success\",\"token\":\"tok-g\",\"web_username\":\"sara\"}").PollGoogleAuthAsync("st");
            // The whole result is compared as a five-value tuple. Success carries true, true, the
            // token and the user name, while the error case below carries true, false and only the
            // message.
            Assert.Equal((true, true, "tok-g", "sara", (string?)null), success);
            _server.Dispose();

            var error = await Portal(200, "{\"status\":\"error\",\"message\":\"حساب گوگل ثبت نشده است.\"}").PollGoogleAuthAsync("st");
            Assert.Equal((true, false, (string?)null, (string?)null, "حساب گوگل ثبت نشده است."), error);
        }
    }
}
