// Stand-in for the RalvoVo cloud: the feedback function (RalvoVoClient posts feedback to it) and
// the analytics intake (AnalyticsService posts event batches to it). Listens on 127.0.0.1 only,
// takes POST {base}/feedback (multipart form data) and POST {base}/analytics (JSON), keeps what it
// got and answers with JSON ({ id, status }).
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace RalvoVoFeedbackStub;

public sealed class FeedbackStubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FeedbackStubServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public string BaseUrl { get; }

    /// <summary>Raw bodies received, in order, each prefixed by its path.</summary>
    public ConcurrentQueue<string> Received { get; } = new();

    /// <summary>While false, every submission is answered 503.</summary>
    public bool Accepting { get; set; } = true;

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
            var response = context.Response;
            if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath is not ("/feedback" or "/analytics"))
            {
                response.StatusCode = 404;
            }
            else if (!Accepting)
            {
                response.StatusCode = 503;
            }
            else
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.Latin1);
                Received.Enqueue(context.Request.Url!.AbsolutePath + "\n" + await reader.ReadToEndAsync());
                var body = Encoding.UTF8.GetBytes($"{{\"id\":\"{Guid.NewGuid()}\",\"status\":\"received\"}}");
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(body);
            }
            response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
