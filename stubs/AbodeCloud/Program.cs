// Stand-in for the Abode cloud (my.goabode.com), which can't be reached here: the four calls that the Abode program makes.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
string sAccountsPath = app.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
JsonArray accounts = JsonNode.Parse(File.ReadAllText(sAccountsPath)).AsArray();
var tokens = new ConcurrentDictionary<string, JsonNode>();
var accessTokens = new ConcurrentDictionary<string, string>();

JsonNode SignedIn(HttpRequest request)
{
    string sToken = request.Headers["ABODE-API-KEY"];
    string sAccessToken;
    if (sToken == null || !tokens.ContainsKey(sToken) || !accessTokens.TryGetValue(sToken, out sAccessToken))
        return null;
    return request.Headers.Authorization == "Bearer " + sAccessToken ? tokens[sToken] : null;
}

app.MapPost("/api/auth2/login", (JsonObject login) =>
{
    JsonNode account = accounts.FirstOrDefault(a => (string)a["id"] == (string)login["id"]);
    if (account == null || (string)account["password"] != (string)login["password"])
        return Results.Json(new { code = 400, message = "Invalid email or password" }, statusCode: 400);
    string sMfaType = (string)account["mfa_type"] ?? "";
    if (sMfaType != "" && string.IsNullOrEmpty((string)login["mfa_code"]))
        return Results.Json(new { mfa_type = sMfaType });
    string sToken = Guid.NewGuid().ToString("N");
    tokens[sToken] = account;
    return Results.Json(new { token = sToken });
});

app.MapGet("/api/auth2/claims", (HttpRequest request) =>
{
    string sToken = request.Headers["ABODE-API-KEY"];
    if (sToken == null || !tokens.ContainsKey(sToken))
        return Results.Unauthorized();
    accessTokens[sToken] = Guid.NewGuid().ToString("N");
    return Results.Json(new { access_token = accessTokens[sToken] });
});

app.MapGet("/api/v1/devices", (HttpRequest request) =>
    SignedIn(request) is JsonNode account ? Results.Content(account["devices"].ToJsonString(), "application/json") : Results.Unauthorized());

app.MapGet("/api/v1/panel", (HttpRequest request) =>
    SignedIn(request) is JsonNode account ? Results.Content(account["panel"].ToJsonString(), "application/json") : Results.Unauthorized());

app.Run();
