/*
 * WebSocket client contract. StartAsync takes a URI, customer id and cancellation token and
 * reports success as a bool. SendFileResult takes an optional ApiResult.
 */
using System.ComponentModel;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using ValmeTra.Model;

namespace ValmeTra
{
    public interface IWebSocketClient
    {
        event PropertyChangedEventHandler PropertyChanged;
        WebSocketState State { get; }
        Task StopAsync();
        Task<bool> StartAsync(string wsUri, string customerId, CancellationToken cancellationToken);
        Task SendFileResult(ApiResult apiResult = null);
    }
}
