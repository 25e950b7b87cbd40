// Stand-in for the Abode cloud (my.goabode.com), which can't be reached here: the four calls that the Abode program makes.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

// Serves four Abode-style endpoints from a JSON accounts file: login returns a token, claims turns
// that token into a bearer access token, and devices and panel return that account's stored
// sections.
var app = WebApplication.CreateBuilder(args).Build();
string sAccountsPath = app.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
JsonArray accounts = JsonNode.Parse(File.ReadAllText(sAccountsPath)).AsArray();
var tokens = new ConcurrentDictionary<string, JsonNode>();
var accessTokens = new ConcurrentDictionary<string, string>();

IResult AccountPart(HttpRequest request, string sPart)
{
    string sToken = request.Headers["ABODE-API-KEY"];
    string sAccessToken;
    if (sToken == null || !accessTokens.TryGetValue(sToken, out sAccessToken) || request.Headers.Authorization != "Bearer " + sAccessToken)
        return Results.Unauthorized();
    return Results.Content(tokens[sToken][sPart].ToJsonString(), "application/json");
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

app.MapGet("/api/v1/devices", (HttpRequest request) => AccountPart(request, "devices"));

app.MapGet("/api/v1/panel", (HttpRequest request) => AccountPart(request, "panel"));

app.Run();
