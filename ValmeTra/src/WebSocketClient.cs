/*
 * Maintains the single web socket link to the management service. StartAsync connects with
 * customer id, host IPv4 and agent version headers, then starts a background loop that reassembles
 * incoming frames. Each complete text message raises PropertyChanged named "MessageReceived" with
 * the message text as sender. Connecting and loop exit raise it named State with this client as
 * sender. Outgoing results go through SendFileResult, which a semaphore serialises so that only
 * one send is ever pending on the socket.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using ValmeTra.Constants;
using ValmeTra.Model;

namespace ValmeTra
{
    public class WebSocketClient : IWebSocketClient
    {
        private ClientWebSocket? socket;
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public event PropertyChangedEventHandler? PropertyChanged;

        public WebSocketState State => socket?.State ?? WebSocketState.None;

        /// <summary>
        /// On failure the new client is disposed and false is returned, and the socket field keeps
        /// its previous value. A missing URI throws inside the try and is handled the same way.
        /// </summary>
        public async Task<bool> StartAsync(string wsUri, string customerId, CancellationToken cancellationToken)
        {
            var client = new ClientWebSocket();
            client.Options.SetRequestHeader(Headers.CustomerId, customerId);
            client.Options.SetRequestHeader(Headers.CustomerIp, GetHostIpAddress());
            client.Options.SetRequestHeader(Headers.AgentVersion, Assembly.GetExecutingAssembly().GetName().Version!.ToString());
            try
            {
                await client.ConnectAsync(new Uri(wsUri), cancellationToken);
            }
            catch (Exception ex)
            {
                client.Dispose();
                Program.logger.Warn($"Cannot link to {wsUri}: {ex.Message}");
                return false;
            }
            socket = client;
            // The State event fires before the receive loop starts, so listeners already see Open.
            OnStateChanged();
            // The receive task is not awaited; ReceiveAsync catches and reports its own
            // exceptions.
            _ = ReceiveAsync(client);
            return true;
        }

        public async Task StopAsync()
        {
            var client = socket;
            // Only an open socket is closed; otherwise the call returns at once.
            if (client?.State != WebSocketState.Open)
            {
                return;
            }
            // The close handshake is bounded by a timeout. Cancellation and other close errors are
            // reported rather than thrown.
            using var timeout = new CancellationTokenSource(Resource.CLOSE_SOCKET_TIMEOUT_MS);
            try
            {
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
            }
            catch (Exception ex)
            {
                Program.ReportException(ex);
            }
        }

        public async Task SendFileResult(ApiResult? apiResult = null)
        {
            // A null argument sends a bare success result. Serialisation happens before the lock
            // so the lock is held only for the send.
            var frame = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(apiResult ?? new ApiResult { Success = true }));
            await sendLock.WaitAsync();
            try
            {
                // A send before any connection fails with a null reference here, which is caught
                // and reported. With CancellationToken.None, a stalled send keeps the lock.
                await socket!.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Program.ReportException(ex);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task ReceiveAsync(ClientWebSocket client)
        {
            // Messages longer than the buffer are accumulated across reads. For example, a
            // 20000-byte message takes at least three reads, 8192 + 8192 + 3616 bytes, and is
            // raised once when EndOfMessage arrives.
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                while (client.State == WebSocketState.Open)
                {
                    var received = await client.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        // CloseReceived means the server started the close, so the close is
                        // answered to complete the handshake.
                        if (client.State == WebSocketState.CloseReceived)
                        {
                            await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        }
                        break;
                    }
                    message.Write(buffer, 0, received.Count);
                    if (received.EndOfMessage)
                    {
                        var text = Encoding.UTF8.GetString(message.ToArray());
                        // The stream is emptied after each message so the next one starts clean.
                        // Binary messages are assembled and then discarded.
                        message.SetLength(0);
                        if (received.MessageType == WebSocketMessageType.Text)
                        {
                            PropertyChanged?.Invoke(text, new PropertyChangedEventArgs("MessageReceived"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.ReportException(ex);
            }
            // However the loop ends, the State event is raised and the client is disposed. The
            // State event comes first so that listeners read the state while the client is still
            // intact.
            OnStateChanged();
            client.Dispose();
        }

        private void OnStateChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        }

        private static string GetHostIpAddress()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address).Where(address => address.AddressFamily == AddressFamily.InterNetwork);
            return (addresses.FirstOrDefault(address => !IPAddress.IsLoopback(address)) ?? IPAddress.Loopback).ToString();
        }
    }
}
