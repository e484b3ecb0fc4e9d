/*
 * Calls the VPN API to fetch an encrypted client profile and to revoke one, building a new
 * HttpClient from the saved credentials for each call. Both methods check their argument, POST a
 * JSON body to a path relative to the API URL with the key in an X-Api-Key header, read the whole
 * reply as text, and turn a non-success status into an InvalidOperationException whose message
 * comes from ReadErrorMessage. Argument, credential and payload checks also throw
 * InvalidOperationException. Exceptions raised by the HTTP call itself, or by parsing a success
 * body, pass through uncaught.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MelvaVan.Win.Models;

namespace MelvaVan.Win.Services;

public sealed class VpnApiService
{
    /// <summary>
    /// The response is returned only when OvpnId and all four encrypted fields are non-blank, so a
    /// caller can decrypt it and later revoke it without checking again. A 2xx body holding JSON
    /// null also throws.
    /// </summary>
    public async Task<GetClientProfileResponse> DownloadProfileAsync(Credentials credentials, string mlKemPublicKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(mlKemPublicKey))
        {
            throw new InvalidOperationException("The generated ML-KEM public key is empty.");
        }

        using var client = CreateClient(credentials);
        using var content = new StringContent(
            JsonSerializer.Serialize(new GetClientProfileRequest { MlKemPublicKey = mlKemPublicKey }, VpnApiJsonContext.Default.GetClientProfileRequest),
            Encoding.UTF8,
            "application/json");

        using var response = await client.PostAsync("api/client/profile", content, cancellationToken);
        // The body is read before the status is checked so that ReadErrorMessage can use the
        // server's error text.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadErrorMessage(response.StatusCode, responseText));
        }

        var result = JsonSerializer.Deserialize(responseText, VpnApiJsonContext.Default.GetClientProfileResponse);
        if (result is null || string.IsNullOrWhiteSpace(result.OvpnId) || string.IsNullOrWhiteSpace(result.Ct) || string.IsNullOrWhiteSpace(result.N) || string.IsNullOrWhiteSpace(result.T) || string.IsNullOrWhiteSpace(result.D))
        {
            throw new InvalidOperationException("The server returned an invalid VPN profile payload.");
        }

        return result;
    }

    /// <summary>
    /// Returns true or throws; it never returns false.
    /// </summary>
    public async Task<bool> RevokeProfileAsync(Credentials credentials, string ovpnId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ovpnId))
        {
            throw new InvalidOperationException("A VPN profile ID is required to revoke a profile.");
        }

        using var client = CreateClient(credentials);
        using var content = new StringContent(
            JsonSerializer.Serialize(new RevokeClientProfileRequest { OvpnId = ovpnId }, VpnApiJsonContext.Default.RevokeClientProfileRequest),
            Encoding.UTF8,
            "application/json");

        using var response = await client.PostAsync("api/client/profile/revoke", content, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

        // A 404 counts as already revoked. It is checked before IsSuccessStatusCode, which would
        // otherwise make it throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return true;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadErrorMessage(response.StatusCode, responseText));
        }

        var result = JsonSerializer.Deserialize(responseText, VpnApiJsonContext.Default.RevokeClientProfileResponse);
        if (result is null || !result.Success)
        {
            throw new InvalidOperationException("The server did not confirm VPN profile revocation.");
        }

        return true;
    }

    /// <summary>
    /// Each call gets a new client, which the caller disposes through its using declaration. ApiUrl
    /// is checked before ApiKey, so credentials missing both report the URL.
    /// </summary>
    private static HttpClient CreateClient(Credentials credentials)
    {
        if (string.IsNullOrWhiteSpace(credentials.ApiUrl))
        {
            throw new InvalidOperationException("The API URL is missing from your saved credentials.");
        }

        if (string.IsNullOrWhiteSpace(credentials.ApiKey))
        {
            throw new InvalidOperationException("The API key is missing from your saved credentials.");
        }

        return new HttpClient
        {
            BaseAddress = BuildBaseUri(credentials.ApiUrl),
            DefaultRequestHeaders =
            {
                { "X-Api-Key", credentials.ApiKey }
            }
        };
    }

    /// <summary>
    /// Forces a trailing slash so relative request paths are appended to the base path rather than
    /// replacing its last segment. For example, a base path of /v1 becomes /v1/, so
    /// api/client/profile resolves to /v1/api/client/profile and not /api/client/profile.
    /// </summary>
    private static Uri BuildBaseUri(string apiUrl)
    {
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("The saved API URL is not a valid absolute URL.");
        }

        // A URI that already ends in a slash is returned as is. A bare host counts, since its
        // AbsoluteUri ends with the root slash.
        if (uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
        {
            return uri;
        }

        var builder = new UriBuilder(uri)
        {
            Path = uri.AbsolutePath.TrimEnd('/') + Path.AltDirectorySeparatorChar
        };
        return builder.Uri;
    }

    /// <summary>
    /// Chooses, in order: the JSON error field when it is non-blank, then the status code with the
    /// raw body, then the status code with its enum name. For example, a 401 with an empty body
    /// gives "Server returned 401 (Unauthorized)."
    /// </summary>
    private static string ReadErrorMessage(HttpStatusCode statusCode, string responseText)
    {
        try
        {
            var error = JsonSerializer.Deserialize(responseText, VpnApiJsonContext.Default.ApiErrorResponse);
            if (!string.IsNullOrWhiteSpace(error?.Error))
            {
                return error.Error;
            }
        }
        catch
        {
            // A body that is not valid JSON lands here. An empty body still falls through to the
            // status-only message at the end.
            if (!string.IsNullOrWhiteSpace(responseText))
            {
                return $"Server returned {(int)statusCode}: {responseText}";
            }
        }

        if (!string.IsNullOrWhiteSpace(responseText))
        {
            return $"Server returned {(int)statusCode}: {responseText}";
        }

        return $"Server returned {(int)statusCode} ({statusCode}).";
    }
}
