// Stand-in for the Babylon licence server (the server BabylonClient validates and deactivates
// licences with). Listens on 127.0.0.1 only and always refuses: POST {base}/api/ralbenor/v2/validate
// is answered 403 with a BabylonError JSON ({ error, message }), POST .../deactivate with 404, and
// any other request (the reachability probe) with 200, so the program sees a reachable server that
// grants nothing and goes on at the Free tier.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace BabylonLicenseStub;

public sealed class LicenseStubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseStubServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public string BaseUrl { get; }

    /// <summary>Paths and bodies of the requests received, in order.</summary>
    public ConcurrentQueue<(string Path, string Body)> Received { get; } = new();

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            var response = context.Response;
            string path = request.Url?.AbsolutePath ?? "/";
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                Received.Enqueue((path, await reader.ReadToEndAsync()));

            string? body = null;
            if (request.HttpMethod == "POST" && path.EndsWith("/validate", StringComparison.Ordinal))
            {
                response.StatusCode = 403;
                body = "{\"error\":\"license_not_found\",\"message\":\"This licence server stand-in grants no licence.\"}";
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("/deactivate", StringComparison.Ordinal))
            {
                response.StatusCode = 404;
                body = "{\"error\":\"license_not_found\",\"message\":\"No activation to remove.\"}";
            }
            else
            {
                response.StatusCode = 200;
            }

            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
            response.Close();
        }
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
