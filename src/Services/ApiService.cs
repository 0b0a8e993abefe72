/*
 * Wraps the HTTP calls the desktop client makes to its backend: password login, profile fetch, IP
 * registration, remote configuration and a Google sign-in flow. One HttpClient, built in the
 * constructor with the proxy disabled and a 15-second timeout, serves every method. All responses
 * are parsed with the shared case-insensitive _jsonOptions. Each method catches exceptions and
 * reports failure through its return value, mostly a success flag plus a Persian user-facing
 * message; GetRemoteConfigAsync returns built-in fallback values instead. The Google flow starts
 * with StartGoogleAuthAsync, whose returned state is then passed to PollGoogleAuthAsync until
 * Completed comes back true.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TorlaVan.Models;

namespace TorlaVan.Services
{
    public class ApiService
    {
        // TorlaVan API portal (standard HTTPS)
        private const string BaseUrl = "https://portal.example";

        /// <summary>
        /// Reused for every request, so the base address, timeout and User-Agent header are set
        /// once in the constructor and relative paths resolve against that base address.
        /// </summary>
        private readonly HttpClient _httpClient;

        public ApiService()
        {
            // With UseProxy false, requests go straight to the server and ignore any system proxy
            // settings.
            var handler = new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null
            };

            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("TORLAVAN_API_URL") ?? BaseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "TorlaVan-DesktopClient/1.0");
        }

        /// <summary>
        /// Authenticates the user with the specified username/email and password.
        /// </summary>
        public async Task<(bool Success, LoginResponse? Response, string? ErrorMessage)> LoginAsync(string username, string password)
        {
            try
            {
                // Only the username is trimmed; the password is sent exactly as typed.
                var requestData = new LoginRequest
                {
                    Username = username.Trim(),
                    Password = password
                };

                var json = JsonSerializer.Serialize(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("/api/user/login", content);
                // The body is read before the status check so that both the success and the error
                // branches can parse it.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var loginResp = JsonSerializer.Deserialize<LoginResponse>(responseContent, _jsonOptions);
                    // A 2xx status alone is not enough. The body must also report IsSuccess and
                    // carry a non-empty Token, so a 200 with an empty token is treated as a failed
                    // login.
                    if (loginResp != null && loginResp.IsSuccess && !string.IsNullOrEmpty(loginResp.Token))
                    {
                        return (true, loginResp, null);
                    }
                    else
                    {
                        // Success status code but invalid credentials inside JSON body
                        var errorMsg = loginResp?.Message ?? loginResp?.Detail ?? "نام کاربری یا کلمه عبور نادرست است.";
                        return (false, loginResp, errorMsg);
                    }
                }
                else
                {
                    // HTTP error code (like 400, 401, 422, 500)
                    try
                    {
                        // The first attempt reads the body as a LoginResponse. Any parse failure
                        // falls through to the raw JSON attempt below.
                        var loginResp = JsonSerializer.Deserialize<LoginResponse>(responseContent, _jsonOptions);
                        var errorDetail = loginResp?.Message ?? loginResp?.Detail;
                        if (!string.IsNullOrEmpty(errorDetail))
                        {
                            return (false, null, errorDetail);
                        }
                    }
                    catch
                    {
                        // Not a standard login JSON response, try to find a different error description format
                    }

                    // Try raw FastAPI error JSON deserialization
                    try
                    {
                        // The raw document handles "detail" as either a plain string or an array
                        // of objects. For example, {"detail":[{"msg":"field required"}]} yields
                        // "field required". A non-object root or array item throws inside
                        // TryGetProperty, and the catch below absorbs that.
                        using var rawJson = JsonDocument.Parse(responseContent);
                        if (rawJson.RootElement.TryGetProperty("detail", out var detailElement))
                        {
                            if (detailElement.ValueKind == JsonValueKind.String)
                                return (false, null, detailElement.GetString());
                            
                            if (detailElement.ValueKind == JsonValueKind.Array && detailElement.GetArrayLength() > 0)
                            {
                                var firstError = detailElement[0];
                                if (firstError.TryGetProperty("msg", out var msgElement))
                                    return (false, null, msgElement.GetString());
                            }
                        }
                        if (rawJson.RootElement.TryGetProperty("message", out var messageElement))
                        {
                            if (messageElement.ValueKind == JsonValueKind.String)
                                return (false, null, messageElement.GetString());
                        }
                    }
                    catch
                    {
                        // Ignore raw Json parse fail
                    }

                    // This is the last resort when no message could be extracted. It embeds the
                    // numeric code, e.g. 503.
                    var statusCode = (int)response.StatusCode;
                    return (false, null, $"خطای سرور با کد {statusCode}. لطفاً دوباره تلاش کنید.");
                }
            }
            catch (TaskCanceledException)
            {
                // This clause is ordered before the broader HttpRequestException and Exception
                // clauses so that timeouts get their own message.
                return (false, null, "مهلت ارتباط با سرور به پایان رسید (Timeout). اتصال اینترنت خود را بررسی نمایید.");
            }
            catch (HttpRequestException httpEx)
            {
                return (false, null, $"خطا در اتصال به سرور: {httpEx.Message}");
            }
            catch (Exception ex)
            {
                return (false, null, $"خطای غیرمنتظره: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches the profile configuration for the authenticated user.
        /// </summary>
        public async Task<(bool Success, ProfileResponse? Response, string? ErrorMessage, bool UnauthorizedOrDeleted)> GetProfileAsync(string token)
        {
            try
            {
                // The token is escaped because it travels in the query string; a '+' becomes %2B
                // so the server does not read it as a space.
                var encodedToken = Uri.EscapeDataString(token);
                var response = await _httpClient.GetAsync($"/api/user/profile?token={encodedToken}");
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var profileResp = JsonSerializer.Deserialize<ProfileResponse>(responseContent, _jsonOptions);
                    if (profileResp != null && profileResp.IsSuccess)
                    {
                        return (true, profileResp, null, false);
                    }
                    else
                    {
                        // Check if token is explicitly flagged as expired or invalid
                        bool isUnauthorized = responseContent.Contains("token") || responseContent.Contains("منقضی") || responseContent.Contains("invalid");
                        var errorMsg = profileResp?.Message ?? profileResp?.Detail ?? "خطا در بازیابی اطلاعات کاربر.";
                        return (false, profileResp, errorMsg, isUnauthorized);
                    }
                }
                else
                {
                    // Only 401 and 403 set the unauthorized flag; any other error status leaves it
                    // false.
                    bool isUnauthorizedRes = response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden;
                    // Try to extract an error string from the response body
                    try
                    {
                        var profileResp = JsonSerializer.Deserialize<ProfileResponse>(responseContent, _jsonOptions);
                        if (!string.IsNullOrEmpty(profileResp?.Message))
                        {
                            return (false, null, profileResp.Message, isUnauthorizedRes);
                        }
                    }
                    catch { }

                    // Interpolating HttpStatusCode prints the enum name, such as "NotFound",
                    // rather than the number used in LoginAsync.
                    return (false, null, $"خطای سرور ({response.StatusCode}) در دریافت پروفایل.", isUnauthorizedRes);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout, reports UnauthorizedOrDeleted as false, so a
                // network failure is never flagged as a bad token.
                return (false, null, $"خطا در دریافت پروفایل: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Registers the current outbound IP address using the user's secure token.
        /// </summary>
        public async Task<(bool Success, string Message)> RegisterIpAsync(string token)
        {
            try
            {
                // The request body carries only the token; the client sends no address of its own.
                var requestData = new RegisterIpRequest
                {
                    Token = token
                };

                var json = JsonSerializer.Serialize(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("/api/user/register-ip", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var ipResp = JsonSerializer.Deserialize<RegisterIpResponse>(responseContent, _jsonOptions);
                    if (ipResp != null && ipResp.IsSuccess)
                    {
                        // On success, the server's own text is preferred, then Detail, then a
                        // built-in message.
                        return (true, ipResp.Message ?? ipResp.Detail ?? "آدرس آی‌پی با موفقیت در فایروال سرور ثبت شد.");
                    }
                    else
                    {
                        var errorMsg = ipResp?.Message ?? ipResp?.Detail ?? "خطا در ثبت آی‌پی توسط سرور.";
                        return (false, errorMsg);
                    }
                }
                else
                {
                    try
                    {
                        var ipResp = JsonSerializer.Deserialize<RegisterIpResponse>(responseContent, _jsonOptions);
                        if (!string.IsNullOrEmpty(ipResp?.Message))
                        {
                            return (false, ipResp.Message);
                        }
                    }
                    catch { }

                    // The status enum name is used here, as in GetProfileAsync.
                    return (false, $"خطای سرور ({response.StatusCode}) در ثبت آی‌پی.");
                }
            }
            catch (Exception ex)
            {
                return (false, $"خطا در اتصال به سرور برای ثبت آی‌پی: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches the remote application configuration, falling back to built-in DNS servers.
        /// </summary>
        public async Task<AppConfigResponse> GetRemoteConfigAsync()
        {
            // Built first so it can serve two roles: the whole result on any failure, and
            // per-field defaults for a successful response that leaves DNS fields blank.
            var fallback = new AppConfigResponse
            {
                Status = "fallback",
                PrimaryDns = "203.0.113.40",
                SecondaryDns = "203.0.113.223",
                UpdateAvailable = false
            };

            try
            {
                var response = await _httpClient.GetAsync("/api/app/config");
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var config = JsonSerializer.Deserialize<AppConfigResponse>(responseContent, _jsonOptions);
                    // A non-2xx status, a null body, IsSuccess false or any exception all end at
                    // the fallback return below.
                    if (config != null && config.IsSuccess)
                    {
                        // Each DNS field is checked separately. A config with only SecondaryDns
                        // blank keeps its remote PrimaryDns and takes only the fallback secondary.
                        if (string.IsNullOrWhiteSpace(config.PrimaryDns))
                            config.PrimaryDns = fallback.PrimaryDns;

                        if (string.IsNullOrWhiteSpace(config.SecondaryDns))
                            config.SecondaryDns = fallback.SecondaryDns;

                        return config;
                    }
                }
            }
            catch { }

            return fallback;
        }

        /// <summary>
        /// Starts a Google sign-in session and builds the browser authorization URL.
        /// </summary>
        public async Task<(string? AuthUrl, string? State)> StartGoogleAuthAsync()
        {
            try
            {
                // The default serializer options apply no naming policy, so the body is exactly
                // {"mode":"login","client":"windows_client"}.
                var requestData = new { mode = "login", client = "windows_client" };

                var json = JsonSerializer.Serialize(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("/api/auth/google/miniapp-init", content);
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(responseContent);
                    // Both "state" and "client_id" must be present; if either is missing, the
                    // method returns (null, null).
                    if (doc.RootElement.TryGetProperty("state", out var stateElement) &&
                        doc.RootElement.TryGetProperty("client_id", out var clientIdElement))
                    {
                        var state = stateElement.GetString() ?? "";
                        var clientId = clientIdElement.GetString() ?? "";
                        // The redirect URI is fixed here and does not follow BaseAddress or the
                        // TORLAVAN_API_URL override.
                        var redirectUri = Uri.EscapeDataString("https://portal.example/auth/google/callback");
                        var scope = Uri.EscapeDataString("openid email profile");
                        // With response_type=code, Google sends the authorization code to the
                        // server's callback rather than to this client, which is why the outcome
                        // has to be polled. prompt=select_account makes Google show the account
                        // chooser.
                        var authUrl = $"https://accounts.google.com/o/oauth2/v2/auth?client_id={clientId}&redirect_uri={redirectUri}&response_type=code&scope={scope}&state={Uri.EscapeDataString(state)}&prompt=select_account";
                        // The caller needs this state value to poll PollGoogleAuthAsync for the
                        // result.
                        return (authUrl, state);
                    }
                }
            }
            catch { }

            return (null, null);
        }

        /// <summary>
        /// Polls the server for the result of a Google sign-in session.
        /// </summary>
        public async Task<(bool Completed, bool Success, string? Token, string? Username, string? ErrorMessage)> PollGoogleAuthAsync(string stateKey)
        {
            try
            {
                var url = "/api/auth/google/poll?state=" + Uri.EscapeDataString(stateKey);
                var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(responseContent);

                    // A missing "status" becomes an empty string, which matches neither branch
                    // below and so counts as still pending.
                    var status = doc.RootElement.TryGetProperty("status", out var statusElement)
                        ? statusElement.GetString() ?? ""
                        : "";

                    if (status == "success")
                    {
                        // A missing token or web_username yields an empty string rather than null,
                        // so Completed and Success can both be true with an empty Token.
                        var token = doc.RootElement.TryGetProperty("token", out var tokenElement)
                            ? tokenElement.GetString() ?? ""
                            : "";
                        var webUsername = doc.RootElement.TryGetProperty("web_username", out var usernameElement)
                            ? usernameElement.GetString() ?? ""
                            : "";
                        return (true, true, token, webUsername, null);
                    }

                    if (status == "error")
                    {
                        // A missing "message" is replaced by a built-in Persian error text, so an
                        // error result carries a non-empty message.
                        var message = doc.RootElement.TryGetProperty("message", out var messageElement)
                            ? messageElement.GetString() ?? ""
                            : "خطا در احراز هویت با گوگل";
                        return (true, false, null, null, message);
                    }
                }
            }
            catch { }

            // Completed false is returned for a pending status, a non-2xx response and any
            // exception alike, so this value cannot distinguish "not finished yet" from a failed
            // request.
            return (false, false, null, null, null);
        }

        /// <summary>
        /// This static field is initialized before any instance exists, so every method can use it.
        /// Case-insensitive matching lets "detail" bind to Detail, and AllowReadingFromString
        /// accepts quoted numbers such as "5" for numeric properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
    }
}
