// Stands in for the platform's WebViewManager: HTTP and a WebSocket on 127.0.0.1 in place of the native web view.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class BrowserWebViewManager : WebViewManager
{
    private const string SocketPath = "/_webview";

    // Defines the two calls blazor.webview.js makes on window.external, over a WebSocket, then
    // starts Blazor when the page asks for a manual start (autostart="false"), as the platforms do.
    private const string BridgeScript = """
        <script>
        (() => {
          const socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_webview');
          const pending = [], handlers = [];
          socket.onopen = () => pending.splice(0).forEach(m => socket.send(m));
          socket.onmessage = e => handlers.forEach(h => h(e.data));
          window.external = {
            sendMessage: m => socket.readyState === WebSocket.OPEN ? socket.send(m) : pending.push(m),
            receiveMessage: h => handlers.push(h)
          };
          document.addEventListener('DOMContentLoaded', () => {
            if (document.querySelector('script[src$="blazor.webview.js"][autostart="false"]')) Blazor.start();
          });
        })();
        </script>
        """;

    private readonly Uri _baseUri;
    private readonly string _hostPage;
    private Channel<string>? _outbox;

    public BrowserWebViewManager(IServiceProvider services, Dispatcher dispatcher, Uri baseUri,
        IFileProvider fileProvider, JSComponentConfigurationStore jsComponents, string hostPageRelativePath)
        : base(services, dispatcher, baseUri, fileProvider, jsComponents, hostPageRelativePath)
    {
        _baseUri = baseUri;
        _hostPage = "/" + hostPageRelativePath;
    }

    public Uri? CurrentUri { get; private set; }

    /// <summary>
    /// Nothing is loaded here, unlike a native web view. The address is only kept for the caller to
    /// print, and the page loads when a browser opens it.
    /// </summary>
    protected override void NavigateCore(Uri absoluteUri) => CurrentUri = absoluteUri;

    protected override void SendMessage(string message) => _outbox?.Writer.TryWrite(message);

    public async Task StartServerAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        var server = builder.Build();
        server.UseWebSockets();
        server.Run(HandleAsync);
        await server.StartAsync();
    }

    private async Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "/";
        if (path == SocketPath && context.WebSockets.IsWebSocketRequest)
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RunSocketAsync(socket);
            return;
        }

        var uri = new Uri(_baseUri, path.TrimStart('/') + context.Request.QueryString).ToString();
        // Addresses without a file extension are app routes: they get the host page.
        var isPageRoute = !Path.HasExtension(path);
        if (!TryGetResponseContent(uri, isPageRoute, out var status, out _, out var content, out var headers))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        await using (content)
        {
            context.Response.StatusCode = status;
            foreach (var (name, value) in headers)
            {
                if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    context.Response.Headers[name] = value;
            }
            if (isPageRoute || path == _hostPage)
            {
                using var reader = new StreamReader(content, Encoding.UTF8);
                await context.Response.WriteAsync(WithBridge(await reader.ReadToEndAsync()));
            }
            else
            {
                await content.CopyToAsync(context.Response.Body);
            }
        }
    }

    private static string WithBridge(string html)
    {
        var head = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
        var at = head < 0 ? 0 : html.IndexOf('>', head) + 1;
        return html.Insert(at, BridgeScript);
    }

    /// <summary>One page at a time: a new connection (a reload, another tab) takes the place of the last.</summary>
    private async Task RunSocketAsync(WebSocket socket)
    {
        var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        Interlocked.Exchange(ref _outbox, outbox)?.Writer.TryComplete();
        var sending = Task.Run(async () =>
        {
            await foreach (var message in outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        });

        var buffer = new byte[64 * 1024];
        using var received = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                received.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                MessageReceived(_baseUri, Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length));
                received.SetLength(0);
            }
        }
        catch (WebSocketException)
        {
            // The browser went away without a close handshake.
        }
        finally
        {
            outbox.Writer.TryComplete();
            Interlocked.CompareExchange(ref _outbox, null, outbox);
        }
        try { await sending; } catch (WebSocketException) { }
    }
}
