namespace NoteRoost.Services;

/// <summary>
/// Production ClingNote update endpoints: the stable installer downloads,
/// the update feed, and the embedded public keys used to verify the feed.
/// Non-secret public material only.
/// </summary>
public static class ProductionUpdateConfiguration
{
    public const string StableChannel = "stable";

    private const string DownloadsHost = "https://downloads.app-site.example/updates/stable/";

    public static Uri InstallerUrl(string version)
    {
        // The host constant ends with a slash, so the file name appends directly; e.g. version
        // 1.2.3 gives ClingNote-1.2.3-setup.exe.
        return new Uri($"{DownloadsHost}ClingNote-{version}-setup.exe");
    }

    public static readonly Uri FeedUri = new(DownloadsHost + "latest.json");

    /// <summary>
    /// Embedded public halves of the feed signing keys, by key id
    /// (base64 of the encoded public key).
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PublicKeysBase64 =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["update-2026"] =
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElGYCr9QMdd5sD8EQ3Lngz+jkHppZn+K5cy1fwL7Ocbbblu+ANL40cz8HSBiDkqVU4sfqhcU0otVVuO8+MS84rA==",
        };

    /// <summary>
    /// Blank entries are skipped before decoding; a malformed value makes FromBase64String throw
    /// during type initialization.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> PublicKeys { get; } =
        PublicKeysBase64
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .ToDictionary(
                pair => pair.Key,
                pair => Convert.FromBase64String(pair.Value));
}
