// Stand-in for the management service (a server that commands the agents), which these machines lack:
// a loopback WebSocket server at /ws for the agent. SendAsync passes one text frame to the agent; each
// connect (with the agent's request headers), each frame from the agent and each close is handed to
// the output as one line. GET /files/{name} serves a file of the working folder.
using System.Net.WebSockets;
using System.Text;

public class ManagementServer : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly Action<string> output;
    private WebSocket? agent;

    public ManagementServer(string url, Action<string> output)
    {
        this.output = output;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", Link);
        app.MapGet("/files/{name}", (string name) =>
        {
            var file = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(name));
            return File.Exists(file) ? Results.File(file) : Results.NotFound();
        });
        app.Lifetime.ApplicationStopping.Register(() => agent?.Abort());
    }

    public string Address => app.Urls.First();

    public Task StartAsync()
    {
        return app.StartAsync();
    }

    public Task WaitForShutdownAsync()
    {
        return app.WaitForShutdownAsync();
    }

    public async Task SendAsync(string text)
    {
        if (agent?.State != WebSocketState.Open)
        {
            output("no agent linked");
            return;
        }
        await agent.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private async Task Link(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        agent = socket;
        output("connect " + string.Join(" ", context.Request.Headers.Select(header => $"{header.Key}={header.Value}")));
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    output($"closed {received.CloseStatus}");
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage)
                {
                    output("agent " + Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
        {
            output($"closed {ex.Message}");
        }
    }
}
