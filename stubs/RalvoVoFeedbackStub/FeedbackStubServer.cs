// Stand-in for the RalvoVo cloud feedback function (the server RalvoVoClient posts feedback to).
// Listens on 127.0.0.1 only, takes POST {base}/feedback as multipart form data, keeps what it got
// and answers with a FeedbackResponse JSON ({ id, status }).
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

    /// <summary>Raw multipart bodies received, in order.</summary>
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
            if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/feedback")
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
                Received.Enqueue(await reader.ReadToEndAsync());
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
