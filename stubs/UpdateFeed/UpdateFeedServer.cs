// Update-feed stand-in for NoteRoost (ClingNote). The real download server can't be had, so this listens on
// 127.0.0.1, makes a throwaway ECDSA P-256 key, writes its public half as a DER .spki file (what
// DirectUpdateTestConfiguration reads from NOTEROOST_DIRECT_UPDATE_TEST_PUBLIC_KEY) and serves /latest.json, a
// stable-channel manifest signed with that key the way UpdateManifestVerifier checks it, plus the installer file the
// manifest names. It signs on its own (no app code), as the real release tooling would.

using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NoteRoost.Stubs.UpdateFeed;

public sealed class UpdateFeedServer : IAsyncDisposable
{
    /// <summary>The key id the app's test mode trusts (DirectUpdateTestConfiguration.TestKeyId).</summary>
    public const string KeyId = "local-test-ephemeral";
    private readonly HttpListener _listener = new();
    private readonly byte[] _installer;
    private readonly byte[] _manifest;
    private readonly string _installerPath;
    private readonly Task _loop;

    private UpdateFeedServer(int port, string version, byte[] installer, string publicKeyPath)
    {
        BaseAddress = $"http://127.0.0.1:{port}";
        _installer = installer;
        _installerPath = $"/ClingNote-{version}-setup.exe";
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(publicKeyPath))!);
        File.WriteAllBytes(publicKeyPath, key.ExportSubjectPublicKeyInfo());
        _manifest = SignedManifest(key, version, BaseAddress + _installerPath, installer);
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>e.g. http://127.0.0.1:5123 (no trailing slash).</summary>
    public string BaseAddress { get; }

    /// <summary>The value for NOTEROOST_DIRECT_UPDATE_TEST_FEED_URL.</summary>
    public string FeedUrl => BaseAddress + "/latest.json";

    /// <summary>
    /// Makes a key, writes its public half to <paramref name="publicKeyPath"/> (.spki) and serves a manifest for
    /// <paramref name="version"/> naming <paramref name="installer"/>, on <paramref name="port"/> or a free port when 0.
    /// </summary>
    public static UpdateFeedServer Start(string version, byte[] installer, string publicKeyPath, int port = 0)
        => new(port != 0 ? port : FreeLoopbackPort(), version, installer, publicKeyPath);

    /// <summary>The manifest JSON and its signature over the canonical lines the app verifies.</summary>
    internal static byte[] SignedManifest(ECDsa key, string version, string installerUrl, byte[] installer)
    {
        var published = new DateTimeOffset(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, TimeSpan.Zero);
        var sha256 = Convert.ToHexString(SHA256.HashData(installer));
        var size = installer.LongLength.ToString(CultureInfo.InvariantCulture);
        var canonical = string.Join("\n", "1", "stable", version, published.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            installerUrl, sha256, size, string.Empty, KeyId);
        var signature = key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1,
            channel = "stable",
            version,
            publishedUtc = published,
            installer = new { url = installerUrl, sha256, sizeBytes = installer.LongLength },
            releaseNotesUrl = (string?)null,
            keyId = KeyId,
            signature = Convert.ToBase64String(signature)
        });
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            var path = context.Request.Url?.AbsolutePath ?? string.Empty;
            var (status, type, body) = !string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)
                ? (405, "text/plain", Array.Empty<byte>())
                : path == "/latest.json" ? (200, "application/json", _manifest)
                : path == _installerPath ? (200, "application/octet-stream", _installer)
                : (404, "text/plain", Array.Empty<byte>());
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.LongLength;
            try
            {
                await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // The client went away.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _loop.ConfigureAwait(false);
    }
}
