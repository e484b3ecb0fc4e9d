/*
 * Defines the JSON shapes the client exchanges with the VPN API, plus the saved credentials that
 * API calls read, with wire names fixed by JsonPropertyName. VpnApiService serializes the request
 * types and reads the response and error types through VpnApiJsonContext. Credentials and
 * EncryptedBlob are registered in a separate source-generated CredentialsJsonContext. Credentials
 * supplies the API URL and key that every request in VpnApiService needs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvaVan.Win.Models;

/// <summary>
/// VpnApiService refuses to build a client when ApiUrl or ApiKey is blank, so the empty-string
/// defaults fail with a readable message before any network call.
/// </summary>
public sealed class Credentials
{
    [JsonPropertyName("apiUrl")]
    public string ApiUrl { get; set; } = "";

    [JsonPropertyName("apiKey")]
    public string ApiKey { get; set; } = "";

    [JsonPropertyName("keyId")]
    public string KeyId { get; set; } = "";

    [JsonPropertyName("currentProfileId")]
    public string CurrentProfileId { get; set; } = "";

    [JsonPropertyName("currentProfileName")]
    public string CurrentProfileName { get; set; } = "";
}

public sealed class EncryptedBlob
{
    [JsonPropertyName("v")]
    public int V { get; set; }

    [JsonPropertyName("kid")]
    public string Kid { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; }

    [JsonPropertyName("ct")]
    public string Ct { get; set; }

    [JsonPropertyName("n")]
    public string N { get; set; }

    [JsonPropertyName("t")]
    public string T { get; set; }

    [JsonPropertyName("d")]
    public string D { get; set; }
}

/// <summary>
/// DownloadProfileAsync throws before sending when this key is null, empty or whitespace.
/// </summary>
public sealed class GetClientProfileRequest
{
    [JsonPropertyName("mlKemPublicKey")]
    public string MlKemPublicKey { get; set; } = "";
}

/// <summary>
/// The profile comes encrypted to the key sent in the request; Ct, N, T and D decrypt it with
/// KeyProvisioningService.DecryptPayloadAsync.
/// </summary>
public sealed class GetClientProfileResponse
{
    /// <summary>
    /// OvpnId is the value later sent in RevokeClientProfileRequest. DownloadProfileAsync rejects
    /// the response if OvpnId, Ct, N, T or D is blank, but it accepts a blank ProfileName.
    /// </summary>
    [JsonPropertyName("ovpnId")]
    public string OvpnId { get; set; } = "";

    [JsonPropertyName("profileName")]
    public string ProfileName { get; set; } = "";

    [JsonPropertyName("ct")]
    public string Ct { get; set; } = "";

    [JsonPropertyName("n")]
    public string N { get; set; } = "";

    [JsonPropertyName("t")]
    public string T { get; set; } = "";

    [JsonPropertyName("d")]
    public string D { get; set; } = "";
}

public sealed class RevokeClientProfileRequest
{
    [JsonPropertyName("ovpnId")]
    public string OvpnId { get; set; } = "";
}

/// <summary>
/// On a 2xx reply, Success must be true or RevokeProfileAsync throws; a 404 reply is never read
/// into this type.
/// </summary>
public sealed class RevokeClientProfileResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}

/// <summary>
/// When a request fails, ReadErrorMessage uses a non-blank Error in place of the raw body.
/// </summary>
public sealed class ApiErrorResponse
{
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";
}

[JsonSerializable(typeof(Credentials))]
[JsonSerializable(typeof(EncryptedBlob))]
internal partial class CredentialsJsonContext : JsonSerializerContext;

[JsonSerializable(typeof(GetClientProfileRequest))]
[JsonSerializable(typeof(GetClientProfileResponse))]
[JsonSerializable(typeof(RevokeClientProfileRequest))]
[JsonSerializable(typeof(RevokeClientProfileResponse))]
[JsonSerializable(typeof(ApiErrorResponse))]
internal partial class VpnApiJsonContext : JsonSerializerContext;
