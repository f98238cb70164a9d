// Posts an install-id + license key to the Worker and surfaces the resulting
// lease. Failures are reported back as a LicenseActivationResult so the
// caller can render a friendly message rather than handling exceptions.
//
// Endpoint base URL is resolved through LicensingUrls; while it is empty,
// every call returns the 'service_unavailable' error code without ever
// touching the network.

using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace NoteRoost.Services;

/// <summary>
/// Sends activate, refresh and deactivate requests as JSON POSTs to a base URL and turns each
/// outcome into a result record instead of throwing. Each public method first checks the base URL;
/// when it is blank, the method returns service_unavailable without sending anything. Otherwise
/// PostAsync serializes an anonymous body, and ReadAsync parses the reply into a private response
/// record. Success needs both a 2xx status and a lease (or Deactivated true for deactivation); any
/// other reply surfaces the server's error code, falling back to service_unavailable. Every
/// exception, cancellation included, is caught and mapped to that same fallback.
/// </summary>
public sealed class HttpLicenseActivationService : ILicenseActivationService
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so a reply field "lease"
    /// binds to Lease.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string? _baseUrl;

    public HttpLicenseActivationService(HttpClient? httpClient = null, string? baseUrl = null)
    {
        // The client built here has a 10-second timeout; a timeout throws, and the callers' catch
        // blocks turn that into service_unavailable.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Only a null baseUrl falls back to LicensingUrls; an explicit empty or whitespace string
        // is kept and disables every call.
        _baseUrl = baseUrl ?? LicensingUrls.LicenseApiBaseUrl;
    }

    public async Task<LicenseActivationResult> ActivateAsync(
        Guid deviceId, string licenseKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            return new LicenseActivationResult(false, null, null, "service_unavailable", null);
        }

        try
        {
            var body = new
            {
                deviceId = deviceId.ToString(),
                licenseKey = licenseKey
            };

            using var response = await PostAsync(_baseUrl + "/activate", body, cancellationToken)
                .ConfigureAwait(false);
            // The body is read whatever the status, so a non-2xx reply can still supply Error and
            // Reason.
            var payload = await ReadAsync<ActivateResponseBody>(response, cancellationToken).ConfigureAwait(false);

            // A 2xx reply with no lease, or with a body that is not valid JSON, is treated as a
            // failure.
            if (response.IsSuccessStatusCode
                && payload?.Lease is not null)
            {
                return new LicenseActivationResult(true, payload.Lease, payload.InstanceId, null, null);
            }

            // A failed reply whose body has no error field falls back to service_unavailable, with
            // a null Reason.
            return new LicenseActivationResult(
                false, null, null,
                payload?.Error ?? "service_unavailable",
                payload?.Reason);
        }
        catch (Exception)
        {
            // DNS failure, TLS error, timeout — the user still gets a
            // friendly message.
            return new LicenseActivationResult(false, null, null, "service_unavailable", null);
        }
    }

    public async Task<LicenseRefreshResult> RefreshAsync(
        Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            return new LicenseRefreshResult(false, null, "service_unavailable");
        }

        try
        {
            var body = new { deviceId = deviceId.ToString() };

            using var response = await PostAsync(
                    _baseUrl + "/refresh",
                    body,
                    cancellationToken)
                .ConfigureAwait(false);
            var payload = await ReadAsync<RefreshResponseBody>(response, cancellationToken).ConfigureAwait(false);

            if (response.IsSuccessStatusCode && payload?.Lease is not null)
            {
                return new LicenseRefreshResult(true, payload.Lease, null);
            }

            return new LicenseRefreshResult(false, null, payload?.Error ?? "service_unavailable");
        }
        catch (Exception)
        {
            return new LicenseRefreshResult(false, null, "service_unavailable");
        }
    }

    public async Task<LicenseDeactivationResult> DeactivateAsync(
        Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            return new LicenseDeactivationResult(false, "service_unavailable");
        }

        try
        {
            var body = new { deviceId = deviceId.ToString() };

            using var response = await PostAsync(
                    _baseUrl + "/deactivate",
                    body,
                    cancellationToken)
                .ConfigureAwait(false);
            var payload = await ReadAsync<DeactivateResponseBody>(
                response,
                cancellationToken).ConfigureAwait(false);

            // Deactivated is false when the field is absent or the body cannot be parsed, so only
            // an explicit true counts as success.
            if (response.IsSuccessStatusCode && payload?.Deactivated == true)
            {
                return new LicenseDeactivationResult(true, null);
            }
            return new LicenseDeactivationResult(false, payload?.Error ?? "service_unavailable");
        }
        catch (Exception)
        {
            return new LicenseDeactivationResult(false, "service_unavailable");
        }
    }

    private async Task<HttpResponseMessage> PostAsync(
        string url,
        object requestBody,
        CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(requestBody, JsonOptions);
        // The request content is disposed once the send completes, but the response is returned
        // undisposed; the caller's using disposes it.
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _httpClient.PostAsync(url, content, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<T?> ReadAsync<T>(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A body that is the JSON literal null also yields null, and the callers handle it the
            // same way as a missing field.
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// These records bind through their constructor parameters, which are matched to JSON property
    /// names case-insensitively.
    /// </summary>
    private sealed record ActivateResponseBody(
        string? Lease, string? InstanceId, string? Error, string? Reason);
    private sealed record RefreshResponseBody(string? Lease, string? Error);
    private sealed record DeactivateResponseBody(bool Deactivated, string? Error);
}
