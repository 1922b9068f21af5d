using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BMS.Desktop.Tests.Services;

/// <summary>
/// The tests that point the HTTP services' base-URL variables at a LoopbackHttpServer run one at
/// a time, since the variables are process-wide.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class HttpServerCollection
{
    public const string Name = "LoopbackHttp";
}

/// <summary>
/// Serves HTTP on 127.0.0.1 at a free port for the tests; answers each request with what the
/// handler returns for "METHOD /path?query" and the request body, and records the requests.
/// </summary>
internal sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string, (int Status, string ContentType, byte[] Body)> _handler;
    private readonly List<(string Request, string Body)> _requests = new();

    public string BaseUrl { get; }

    /// <summary>Every request so far: "METHOD /path?query" and its body.</summary>
    public List<(string Request, string Body)> Requests { get { lock (_requests) return _requests.ToList(); } }

    public LoopbackHttpServer(Func<string, string, (int Status, string ContentType, byte[] Body)> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>A JSON answer.</summary>
    public static (int, string, byte[]) Json(int status, string json) => (status, "application/json", Encoding.UTF8.GetBytes(json));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var request = $"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery}";
            lock (_requests) _requests.Add((request, body));

            var (status, contentType, content) = _handler(request, body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            await context.Response.OutputStream.WriteAsync(content);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
