// License-server stand-in for NoteRoost (ClingNote). The real licensing server (trial claim, /license/activate,
// /refresh, /deactivate) can't be had, so this listens on 127.0.0.1 and answers every request the app sends with a
// refusal, in the response shapes HttpTrialClaimService and HttpLicenseActivationService read. It never grants a
// trial, an activation or a lease. Point the app at it with NOTEROOST_TRIAL_CLAIM_URL=<base>/trial/claim and
// NOTEROOST_LICENSE_API_BASE_URL=<base>/license.

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NoteRoost.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;
    private int _requestCount;

    private RefusingLicenseServer(int port)
    {
        BaseAddress = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>e.g. http://127.0.0.1:5123 (no trailing slash).</summary>
    public string BaseAddress { get; }

    /// <summary>The value for NOTEROOST_TRIAL_CLAIM_URL.</summary>
    public string TrialClaimUrl => BaseAddress + "/trial/claim";

    /// <summary>The value for NOTEROOST_LICENSE_API_BASE_URL.</summary>
    public string LicenseApiBaseUrl => BaseAddress + "/license";

    /// <summary>How many requests it has answered.</summary>
    public int RequestCount => Volatile.Read(ref _requestCount);

    /// <summary>Starts listening on 127.0.0.1, on <paramref name="port"/> or a free port when 0.</summary>
    public static RefusingLicenseServer Start(int port = 0) => new(port != 0 ? port : FreeLoopbackPort());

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

            Interlocked.Increment(ref _requestCount);
            var (status, json) = Refusal(context.Request.HttpMethod, context.Request.Url?.AbsolutePath ?? string.Empty);
            var body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            try
            {
                await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // The client went away; nothing to refuse any more.
            }
        }
    }

    /// <summary>The refusal for a request: status and JSON body.</summary>
    internal static (int Status, string Json) Refusal(string method, string path)
    {
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            return (405, """{"error":"method_not_allowed"}""");
        }

        return path.TrimEnd('/') switch
        {
            // Non-success status: HttpTrialClaimService reports HttpStatus, no trial start.
            "/trial/claim" => (403, """{"error":"trial_refused","reason":"This stand-in never grants a trial."}"""),
            // 'activation_failed' is what the app maps to InvalidLicense; no lease is sent.
            "/license/activate" => (400, """{"error":"activation_failed","reason":"This stand-in never activates a license."}"""),
            "/license/refresh" => (403, """{"error":"refresh_refused"}"""),
            "/license/deactivate" => (403, """{"deactivated":false,"error":"deactivation_refused"}"""),
            _ => (404, """{"error":"not_found"}""")
        };
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _loop.ConfigureAwait(false);
    }
}
