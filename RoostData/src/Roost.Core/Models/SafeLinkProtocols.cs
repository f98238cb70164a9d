namespace Roost.Core.Models;

/// <summary>The link schemes a note may hold and open: absolute http, https and mailto links. Everything else
/// (javascript:, data:, file:, vbscript:, relative or anchor-only links) is refused.</summary>
public static class SafeLinkProtocols
{
    private static readonly string[] _schemes = [Uri.UriSchemeHttp, Uri.UriSchemeHttps, Uri.UriSchemeMailto];

    /// <summary>
    /// The input is trimmed before parsing. The scheme match ignores case.
    /// </summary>
    public static bool IsSafe(string? link) =>
        !string.IsNullOrWhiteSpace(link)
        && Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)
        && _schemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase)
        && (uri.Scheme == Uri.UriSchemeMailto || uri.Host.Length > 0);
}
