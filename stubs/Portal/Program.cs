// Stand-in for the TorlaVan portal (the sign-in and subscription server), not the real service.
// It answers only the calls the desktop client's ApiService makes, from the users, Google client_id and
// app config in portal.json, and keeps the tokens and Google sign-in states it issues in memory.
// It sells nothing: every plan it reports has expired, so the client's expiry check blocks connecting.
// Start: dotnet run --project stubs/Portal --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

var portal = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "portal.json")))!;
var users = portal["users"]!.AsArray();
var tokens = new ConcurrentDictionary<string, string>();
var registeredIps = new ConcurrentDictionary<string, string>();
var googleStates = new ConcurrentDictionary<string, object>();

string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

JsonNode? FindUser(string? login, params string[] fields) =>
    users.FirstOrDefault(u => fields.Any(f => string.Equals((string?)u![f], login, StringComparison.OrdinalIgnoreCase)));

object SignIn(string username)
{
    var token = NewKey();
    tokens[token] = username;
    return new { status = "success", token, web_username = username };
}

IResult Refused(string detail) => Results.Json(new { detail }, statusCode: 401);

IResult BadSession() => Refused("نشست نامعتبر است یا منقضی شده است.");

app.MapPost("/api/user/login", (Credentials body) =>
{
    var user = FindUser(body.Username, "username", "email");
    return user != null && (string?)user["password"] == body.Password
        ? Results.Json(SignIn((string)user["username"]!))
        : Refused("نام کاربری یا رمز عبور نادرست است.");
});

app.MapGet("/api/user/profile", (string? token) => token != null && tokens.ContainsKey(token)
    ? Results.Json(new { status = "success", plan_tier = "free", plan_expires_at = DateTimeOffset.UtcNow.AddDays(-1).ToString("o") })
    : BadSession());

app.MapPost("/api/user/register-ip", (TokenBody body, HttpContext http) =>
{
    if (body.Token == null || !tokens.TryGetValue(body.Token, out var username))
    {
        return BadSession();
    }
    var address = http.Connection.RemoteIpAddress?.ToString() ?? "نامشخص";
    registeredIps[username] = address;
    return Results.Json(new { status = "success", message = $"آدرس آی‌پی {address} برای {username} ثبت شد." });
});

app.MapGet("/api/app/config", () =>
{
    var config = portal["app_config"]!.DeepClone().AsObject();
    config["status"] = "success";
    return Results.Json(config);
});

app.MapPost("/api/auth/google/miniapp-init", () =>
{
    var state = NewKey();
    googleStates[state] = new { status = "pending" };
    return Results.Json(new { state, client_id = (string?)portal["google_client_id"] });
});

app.MapGet("/api/auth/google/poll", (string? state) => Results.Json(state != null && googleStates.TryGetValue(state, out var result)
    ? result
    : new { status = "error", message = "نشست ورود با گوگل یافت نشد." }));

// Stands in for Google's redirect after the person picked an account.
app.MapGet("/auth/google/callback", (string? state, string? email) =>
{
    if (state == null || !googleStates.ContainsKey(state))
    {
        return Results.Text("نشست ورود با گوگل یافت نشد.", statusCode: 400);
    }
    var user = FindUser(email, "email");
    if (user == null)
    {
        const string unknownAccount = "این حساب گوگل در TorlaVan ثبت نشده است.";
        googleStates[state] = new { status = "error", message = unknownAccount };
        return Results.Text(unknownAccount);
    }
    googleStates[state] = SignIn((string)user["username"]!);
    return Results.Text("ورود انجام شد؛ به برنامه بازگردید.");
});

app.Run();

record Credentials(string? Username, string? Password);

record TokenBody(string? Token);
