// Stand-in, for local runs and tests only, for two services this machine cannot reach:
// - the sign-in service: a plain OAuth endpoint set that MSAL accepts (browser sign-in with form_post,
//   refresh tokens, client credentials with a secret or a certificate, the managed identity endpoint).
//   It is not a rebuilt Entra ID; it signs its tokens with a key it makes once (signing.key).
// - the certificate service: checks the bearer token and signs the caller's SSH public key with its own
//   CA through ssh-keygen, for the assets standin.json grants that identity.
// Use: run in the state folder, with the path of standin.json as the only argument (stubs/start does).
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Base64Url = System.Buffers.Text.Base64Url;

var data = JsonNode.Parse(File.ReadAllText(args[0]))!;
var state = Directory.GetCurrentDirectory();
var tenantId = (string)data["tenantId"]!;
var apiAudience = $"api://{data["apiClientId"]}";
var signingKey = RSA.Create(2048);
if (File.Exists("signing.key")) signingKey.ImportFromPem(File.ReadAllText("signing.key"));
else File.WriteAllText("signing.key", signingKey.ExportPkcs8PrivateKeyPem());
var codes = new Dictionary<string, (string User, string ClientId, string Challenge)>();

if (!File.Exists(Path.Combine(state, "ca")) && Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", "ca") != 0)
    throw new InvalidOperationException("ssh-keygen could not make the CA key");

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(8443, o => o.UseHttps(X509Certificate2.CreateFromPemFile("tls.crt", "tls.key"))));
var app = builder.Build();

// ---- sign-in service ----

app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest req) =>
{
    var q = req.Query;
    if (q["client_id"] != (string)data["apiClientId"]!) return Results.BadRequest("unknown client_id");
    // No sign-in page is shown here: a code is issued at once for login_hint or the configured
    // user and posted back to whatever redirect_uri was sent, where Entra ID would authenticate
    // the user and accept only a registered redirect URI.
    var code = RandomNumberGenerator.GetHexString(32);
    var user = string.IsNullOrEmpty(q["login_hint"]) ? (string)data["user"]! : q["login_hint"].ToString();
    lock (codes) codes[code] = (user, q["client_id"]!, q["code_challenge"]!);
    var form = $"""
        <html><body onload="document.forms[0].submit()">
        <form method="post" action="{WebUtility.HtmlEncode(q["redirect_uri"])}">
        <input type="hidden" name="code" value="{code}">
        <input type="hidden" name="state" value="{WebUtility.HtmlEncode(q["state"])}">
        </form></body></html>
        """;
    return Results.Content(form, "text/html");
});

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest req) =>
{
    var f = await req.ReadFormAsync();
    var clientId = f["client_id"].ToString();
    var audience = ResourceOf(f["scope"].ToString());
    switch (f["grant_type"].ToString())
    {
        case "authorization_code":
            (string User, string ClientId, string Challenge) grant;
            lock (codes)
                if (!codes.Remove(f["code"].ToString(), out grant)) return OAuthError("invalid_grant", "unknown or used code");
            var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString())));
            if (grant.ClientId != clientId || grant.Challenge != challenge) return OAuthError("invalid_grant", "code does not match client or verifier");
            return UserTokens(grant.User, clientId, audience, f["scope"]);
        case "refresh_token":
            // Refresh tokens here are signed JWTs checked only for signature, type and expiry, and
            // are accepted from any client_id; Entra ID issues opaque refresh tokens bound to the
            // client they were issued to.
            var refresh = ReadToken(f["refresh_token"].ToString(), "refresh");
            if (refresh == null) return OAuthError("invalid_grant", "refresh token is not valid");
            return UserTokens((string)refresh["preferred_username"]!, clientId, audience, f["scope"]);
        case "client_credentials":
            var sp = data["servicePrincipals"]!.AsArray().FirstOrDefault(s => (string)s!["clientId"]! == clientId);
            var ok = sp?["secret"] != null
                ? (string)sp["secret"]! == f["client_secret"]
                : sp != null && AssertionIsValid(f["client_assertion"].ToString(), clientId, Path.Combine(state, (string)sp["certificate"]!));
            if (!ok) return OAuthError("invalid_client", $"Invalid client secret or assertion provided for {clientId}.", 401);
            return Results.Json(new
            {
                token_type = "Bearer", expires_in = 3600, ext_expires_in = 3600,
                access_token = AccessToken(new() { ["appid"] = clientId, ["oid"] = GuidOf(clientId) }, audience)
            });
        default:
            return OAuthError("unsupported_grant_type", "grant type not supported here");
    }
});

// Unlike the instance metadata service, this endpoint answers on the local port, requires no
// api-version parameter and ignores any client_id or object_id, always returning the one
// configured identity.
app.MapGet("/metadata/identity/oauth2/token", (HttpRequest req) =>
{
    if (req.Headers["Metadata"] != "true") return Results.BadRequest(new { error = "invalid_request", error_description = "Metadata header missing" });
    var name = (string)data["managedIdentity"]!;
    return Results.Json(new
    {
        access_token = AccessToken(new() { ["appid"] = name, ["oid"] = GuidOf(name) }, req.Query["resource"]!),
        expires_in = "3600", expires_on = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString(),
        resource = req.Query["resource"].ToString(), token_type = "Bearer", client_id = name
    });
});

// ---- certificate service ----

app.MapGet("/api/version", () => Results.Json(new { version = (string)data["version"]! }));

app.MapGet("/api/assets", (HttpRequest req) =>
    Identity(req) is { } id ? Results.Json(Assets(id)) : ApiError(401, "token is missing, expired, or not for this service"));

app.MapPost("/api/certificate", async (HttpRequest req) =>
{
    if (Identity(req) is not { } id) return ApiError(401, "token is missing, expired, or not for this service");
    var body = (await JsonNode.ParseAsync(req.Body))!;
    string Field(string name) => body[name]?.ToString() ?? "";
    var certLength = (int?)body["certLength"] ?? 0;
    if (certLength < 1) return ApiError(400, "certLength must be at least 1 hour");
    var granted = Assets(id).Any(a => (string)a!["endpoint"]! == Field("endpoint") && (string)a["userName"]! == Field("userName")
        && (Field("policyType") == "" || (string)a["policyType"]! == Field("policyType"))
        && (Field("policyID") == "" || (string)a["policyID"]! == Field("policyID")));
    if (!granted) return ApiError(403, $"{id} is not granted {Field("userName")}@{Field("endpoint")}");

    var keyFile = Path.Combine(state, $"request-{Guid.NewGuid():N}.pub");
    await File.WriteAllTextAsync(keyFile, Field("publicKey") + "\n");
    try
    {
        if (Run("ssh-keygen", "-q", "-s", "ca", "-I", id, "-n", Field("userName"), "-V", $"+{certLength}h", keyFile) != 0)
            return ApiError(400, "the public key could not be signed");
        var certificate = (await File.ReadAllTextAsync(keyFile.Replace(".pub", "-cert.pub"))).Trim();
        return Results.Json(new { certificate });
    }
    finally
    {
        File.Delete(keyFile);
        File.Delete(keyFile.Replace(".pub", "-cert.pub"));
    }
});

app.MapPost("/api/jit", async (HttpRequest req) =>
{
    if (Identity(req) is not { } id) return ApiError(401, "token is missing, expired, or not for this service");
    var body = (await JsonNode.ParseAsync(req.Body))!;
    var ip = req.HttpContext.Connection.RemoteIpAddress!.ToString();
    await File.AppendAllTextAsync(Path.Combine(state, "jit.log"), $"{id} {body["endpoint"]} {body["port"]} {ip}\n");
    return Results.Json(new { ip });
});

app.Run();

// ---- helpers ----

IResult UserTokens(string user, string clientId, string audience, string scope)
{
    var oid = GuidOf(user);
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var idToken = Sign(new()
    {
        ["aud"] = clientId, ["iss"] = $"https://localhost:8443/{tenantId}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
        ["name"] = user, ["oid"] = oid, ["preferred_username"] = user, ["sub"] = oid, ["tid"] = tenantId, ["ver"] = "2.0"
    });
    return Results.Json(new
    {
        token_type = "Bearer", scope = string.Join(' ', scope.Split(' ').Where(s => s.StartsWith("api://"))),
        expires_in = 3600, ext_expires_in = 3600,
        access_token = AccessToken(new() { ["preferred_username"] = user, ["oid"] = oid }, audience),
        refresh_token = Sign(new() { ["typ"] = "refresh", ["preferred_username"] = user, ["exp"] = now + 86400 }),
        id_token = idToken,
        client_info = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { uid = oid, utid = tenantId }))
    });
}

string AccessToken(Dictionary<string, object> claims, string audience)
{
    claims["aud"] = audience;
    claims["tid"] = tenantId;
    claims["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
    return Sign(claims);
}

string Sign(Dictionary<string, object> claims)
{
    var unsigned = $"{Base64Url.EncodeToString("""{"alg":"RS256","typ":"JWT"}"""u8)}.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims))}";
    return $"{unsigned}.{Base64Url.EncodeToString(signingKey.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))}";
}

// The claims of a token this run signed and that has not expired, or null.
JsonNode ReadToken(string token, string expectedType)
{
    var parts = token.Split('.');
    if (parts.Length != 3 || !Base64Url.IsValid(parts[2])) return null;
    if (!signingKey.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        return null;
    var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
    var fresh = (long?)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return fresh && (string)claims["typ"] == expectedType ? claims : null;
}

// The caller's identity, from a valid bearer token for this service, or null.
string Identity(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    var claims = header.StartsWith("Bearer ") ? ReadToken(header["Bearer ".Length..], null) : null;
    return (string)claims?["aud"] == apiAudience ? (string)(claims["preferred_username"] ?? claims["appid"]) : null;
}

JsonArray Assets(string identity) => data["assets"]![identity]?.AsArray() ?? new JsonArray();

// A client assertion signed with the key of the registered certificate (RS256 or PS256), for this client.
bool AssertionIsValid(string assertion, string clientId, string certificateFile)
{
    var parts = assertion.Split('.');
    if (parts.Length != 3 || !File.Exists(certificateFile)) return false;
    using var rsa = X509Certificate2.CreateFromPemFile(certificateFile).GetRSAPublicKey()!;
    var padding = (string)JsonNode.Parse(Base64Url.DecodeFromChars(parts[0]))!["alg"] == "PS256" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
    var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
    return rsa.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, padding)
        && (string)claims["sub"] == clientId && long.Parse(claims["exp"]!.ToString()) > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

// "api://x/user_impersonation openid" -> "api://x"
static string ResourceOf(string scope)
{
    var api = scope.Split(' ').FirstOrDefault(s => s.StartsWith("api://")) ?? scope;
    var slash = api.LastIndexOf('/');
    return slash > "api://".Length ? api[..slash] : api;
}

// Object ids are derived from the name, so the same user or client gets the same oid on every run,
// whereas Entra ID assigns them.
static string GuidOf(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))).ToString();

static IResult OAuthError(string error, string description, int status = 400) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

static IResult ApiError(int status, string error) => Results.Json(new { error }, statusCode: status);

static int Run(string fileName, params string[] args)
{
    using var process = Process.Start(new ProcessStartInfo(fileName, args))!;
    process.WaitForExit();
    return process.ExitCode;
}
