// Stand-in for the MelvaVan API server, which can't be had here. It keeps its state in memory and
// serves what the client calls, plus the administrator's key provisioning:
//   dotnet run --project stubs/MelvaVanApi -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using MelvaVanApi;

var app = WebApplication.Create(args);

// API key -> key id, and ovpnId -> the profile's owner and whether it is still live.
var apiKeys = new ConcurrentDictionary<string, string>();
var profiles = new ConcurrentDictionary<string, Profile>();

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

// The administrator's side: the body is the client's base64 public key, the answer the
// EncryptedBlob that the client pastes into its setup screen.
app.MapPost("/admin/provision", async (HttpRequest request) =>
{
    var publicKey = (await new StreamReader(request.Body).ReadToEndAsync()).Trim();
    var apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    var keyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    SealedPayload sealedKey;
    try
    {
        sealedKey = PayloadSealer.Seal(publicKey, Encoding.UTF8.GetBytes(apiKey));
    }
    catch (Exception ex) when (ex is FormatException or ArgumentException)
    {
        return Error(400, "The public key is not a valid ML-KEM-768 key.");
    }

    apiKeys[apiKey] = keyId;
    var url = $"{request.Scheme}://{request.Host}/";
    return Results.Json(new { v = 1, kid = keyId, url, ct = sealedKey.Ct, n = sealedKey.N, t = sealedKey.T, d = sealedKey.D });
});

app.MapPost("/api/client/profile", (HttpRequest request, ProfileRequest body) =>
{
    var apiKey = request.Headers["X-Api-Key"].ToString();
    if (!apiKeys.ContainsKey(apiKey))
    {
        return Error(401, "Invalid API key.");
    }

    var ovpnId = Guid.NewGuid().ToString("N");
    var profileName = "melvavan-" + ovpnId[..8];
    // A profile that Debian's openvpn runs without a TUN device or root.
    var ovpn = $"# MelvaVan profile {ovpnId}\ndev null\nproto udp\nremote 127.0.0.1 1194\nnobind\nverb 3\n";
    SealedPayload sealedProfile;
    try
    {
        sealedProfile = PayloadSealer.Seal(body.MlKemPublicKey ?? "", Encoding.UTF8.GetBytes(ovpn));
    }
    catch (Exception ex) when (ex is FormatException or ArgumentException)
    {
        return Error(400, "mlKemPublicKey is not a valid ML-KEM-768 public key.");
    }

    profiles[ovpnId] = new Profile(apiKey, Revoked: false);
    return Results.Json(new { ovpnId, profileName, ct = sealedProfile.Ct, n = sealedProfile.N, t = sealedProfile.T, d = sealedProfile.D });
});

app.MapPost("/api/client/profile/revoke", (HttpRequest request, RevokeRequest body) =>
{
    var apiKey = request.Headers["X-Api-Key"].ToString();
    if (!apiKeys.ContainsKey(apiKey))
    {
        return Error(401, "Invalid API key.");
    }

    if (body.OvpnId is null || !profiles.TryGetValue(body.OvpnId, out var profile) || profile.ApiKey != apiKey || profile.Revoked)
    {
        return Error(404, "Profile not found.");
    }

    profiles[body.OvpnId] = profile with { Revoked = true };
    return Results.Json(new { success = true });
});

app.Run();

internal sealed record Profile(string ApiKey, bool Revoked);

internal sealed record ProfileRequest(string? MlKemPublicKey);

internal sealed record RevokeRequest(string? OvpnId);
