/*
 * Posts a device hash to a trial-claim endpoint and turns every outcome into a TrialClaimResult
 * instead of letting exceptions escape to the caller. ClaimAsync first checks the configured URL,
 * then sends the JSON body, and maps a non-success status, an unparseable or incomplete body, a
 * timeout and transport errors each to a failure kind, writing a line to the optional diagnostic
 * log for each. Only a success response whose body carries a trial start time yields a successful
 * result.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace NoteRoost.Services;

/// <summary>
/// ClaimAsync sets Succeeded only together with a non-null TrialStartedUtc, and fills
/// HttpStatusCode only for HttpStatus failures.
/// </summary>
public sealed record TrialClaimResult(
    bool Succeeded,
    DateTimeOffset? TrialStartedUtc,
    TrialClaimFailureKind FailureKind = TrialClaimFailureKind.None,
    int? HttpStatusCode = null);

/// <summary>
/// HTTP-backed trial claim via the claim service. When the claim
/// endpoint URL isn't configured the service returns a structured <c>NotConfigured</c>
/// failure rather than throwing, so callers in unreleased configurations behave safely
/// and display an accurate explanation.
/// </summary>
public sealed class HttpTrialClaimService : ITrialClaimService
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read, so
    /// the request goes out as {"deviceHash": ...} and a response field trialStartedUtc binds to
    /// TrialStartedUtc.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string _endpointUrl;
    private readonly LocalDiagnosticLog? _log;

    public HttpTrialClaimService(HttpClient? httpClient = null, string? endpointUrl = null, LocalDiagnosticLog? log = null)
    {
        // Without an injected client a private one with a 10-second timeout is created; that
        // timeout surfaces as a TaskCanceledException, which ClaimAsync maps to Timeout.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Only null falls back to the build's URL; an explicit empty string is kept and later
        // reported as NotConfigured.
        _endpointUrl = endpointUrl ?? LicensingUrls.TrialClaimUrl;
        _log = log;
    }

    public async Task<TrialClaimResult> ClaimAsync(string deviceHash, CancellationToken cancellationToken = default)
    {
        // Checked before any network work, so a blank URL becomes NotConfigured instead of an
        // exception from PostAsync.
        if (string.IsNullOrWhiteSpace(_endpointUrl))
        {
            _log?.Write("Trial claim unavailable: endpoint is not configured for this build.", null);
            return new TrialClaimResult(false, null, TrialClaimFailureKind.NotConfigured);
        }

        try
        {
            var requestBody = JsonSerializer.Serialize(new TrialClaimRequestBody(deviceHash), JsonOptions);
            using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(_endpointUrl, content, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _log?.Write($"Trial claim service returned HTTP {(int)response.StatusCode} ({response.StatusCode}).", null);
                return new TrialClaimResult(false, null, TrialClaimFailureKind.HttpStatus, (int)response.StatusCode);
            }

            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            TrialClaimResponseBody? payload;
            try
            {
                payload = JsonSerializer.Deserialize<TrialClaimResponseBody>(responseBody, JsonOptions);
            }
            catch (JsonException ex)
            {
                _log?.Write("Trial claim service returned malformed JSON.", ex);
                return new TrialClaimResult(false, null, TrialClaimFailureKind.InvalidResponse);
            }

            // Covers both a literal null body and an object without a start time; for example
            // {"isNewClaim":true} deserializes but leaves TrialStartedUtc null, so it is reported
            // as InvalidResponse.
            if (payload?.TrialStartedUtc is not { } startedUtc)
            {
                _log?.Write("Trial claim service returned an unexpected response.", null);
                return new TrialClaimResult(false, null, TrialClaimFailureKind.InvalidResponse);
            }

            return new TrialClaimResult(true, startedUtc);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, so the cancellation came
            // from the HttpClient timeout.
            _log?.Write("Trial claim failed: request timed out.", ex);
            return new TrialClaimResult(false, null, TrialClaimFailureKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            _log?.Write("Trial claim failed: network/DNS error.", ex);
            return new TrialClaimResult(false, null, TrialClaimFailureKind.Network);
        }
        catch (Exception ex)
        {
            _log?.Write("Trial claim failed: unexpected client error.", ex);
            return new TrialClaimResult(false, null, TrialClaimFailureKind.Network);
        }
    }

    private sealed record TrialClaimRequestBody(string DeviceHash);

    /// <summary>
    /// TrialStartedUtc is nullable, so a body that omits it still deserializes and ClaimAsync can
    /// classify it as InvalidResponse rather than a JSON error.
    /// </summary>
    private sealed record TrialClaimResponseBody(DateTimeOffset? TrialStartedUtc, bool IsNewClaim);
}
