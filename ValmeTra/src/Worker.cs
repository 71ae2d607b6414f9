/*
 * Hosted background service that keeps the management link up and runs the commands sent over it.
 * ExecuteAsync first wires the callbacks: results raised by LdapService pass through
 * clientLdapService to SendFileResult, and State changes are logged. It then checks every five
 * seconds and reconnects whenever the link is not open, unless a Disconnect command set the
 * disconnected flag. Both this class and LdapService see every incoming frame. Here a frame whose
 * JSON has a Command is run as a ClientAction, and most actions send one ApiResult reply.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.WebSockets;
using ValmeTra.Model;
using ValmeTra.Security;
using ValmeTra.Services;

namespace ValmeTra
{
    /// <summary>
    /// Keeps the link to the management service open and runs the commands (ClientAction) it sends.
    /// </summary>
    public class Worker : BackgroundService
    {
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
        private readonly ILdapService ldapService;
        private readonly IWebSocketClient webSocketClient;
        private readonly IClientLdapService clientLdapService;
        private readonly IConfiguration configuration;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly string baseDir = AppContext.BaseDirectory;
        /// <summary>
        /// Disconnect sets this flag, and Reconnect or Pause clear it. While it is set, the loop
        /// does not reconnect.
        /// </summary>
        private bool disconnected;

        public Worker(ILdapService ldapService, IWebSocketClient webSocketClient, IClientLdapService clientLdapService, IConfiguration configuration, IHttpClientFactory httpClientFactory)
        {
            this.ldapService = ldapService;
            this.webSocketClient = webSocketClient;
            this.clientLdapService = clientLdapService;
            this.configuration = configuration;
            this.httpClientFactory = httpClientFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Handlers are wired before subscribing and before the first connection, so no frame
            // or result is missed. A sender that is not an ApiResult becomes null and sends a bare
            // success reply.
            clientLdapService.ActionResultReceived = (sender, e) => _ = webSocketClient.SendFileResult(sender as ApiResult);
            clientLdapService.PropertyChanged = (sender, e) => Program.logger.Info($"Link to the management service: {webSocketClient.State}");
            ldapService.ActionResultReceived += (sender, e) => clientLdapService.ActionResultReceived(sender!, e);
            // The LdapService handler is subscribed on the same event, so both handlers receive
            // every frame.
            webSocketClient.PropertyChanged += OnPropertyChanged;
            ldapService.MessageReceivedSubscribe();

            while (!stoppingToken.IsCancellationRequested)
            {
                // The result of Connect is ignored here; a failed attempt is simply retried after
                // the delay.
                if (!disconnected && webSocketClient.State != WebSocketState.Open)
                {
                    await Connect(stoppingToken);
                }
                // ContinueWith swallows the cancellation from Task.Delay at shutdown, so the loop
                // ends through its token check instead of throwing.
                await Task.Delay(ReconnectDelay, stoppingToken).ContinueWith(task => { });
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancelling ExecuteAsync first stops the loop from reconnecting after the link is
            // closed.
            await base.StopAsync(cancellationToken);
            await webSocketClient.StopAsync();
        }

        private Task<bool> Connect(CancellationToken cancellationToken)
        {
            // StartAsync handles a missing Service:Uri like any other failed connection.
            return webSocketClient.StartAsync(configuration["Service:Uri"]!, configuration["Service:CustomerId"]!, cancellationToken);
        }

        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // State events are passed to the logging callback; for any other property name the
            // sender is the frame text.
            if (e.PropertyName == nameof(IWebSocketClient.State))
            {
                clientLdapService.PropertyChanged(sender!, e);
                return;
            }
            CommandMessage? message;
            try
            {
                // JSON that Newtonsoft cannot read as a CommandMessage is dropped, and a frame
                // without a Command is ignored.
                message = JsonConvert.DeserializeObject<CommandMessage>((string)sender!);
            }
            catch (JsonException)
            {
                return;
            }
            if (message?.Command != null)
            {
                // The command runs without being awaited. RunCommand catches its own exceptions,
                // and SendFileResult reports its own.
                _ = RunCommand(message);
            }
        }

        private async Task RunCommand(CommandMessage message)
        {
            // The result starts out as a success, and only failures change it.
            var result = new ApiResult { Success = true, Command = message.Command };
            try
            {
                // As in LdapService, numeric text that parses to an undefined value is rejected
                // with a 400 reply.
                if (!Enum.TryParse(message.Command, true, out ClientAction action) || !Enum.IsDefined(action))
                {
                    LdapService.Fail(result, "400", Resource.InvalidOperation);
                    await webSocketClient.SendFileResult(result);
                    return;
                }
                result.Command = action.ToString();
                switch (action)
                {
                    // None sends no reply at all.
                    case ClientAction.None:
                        return;
                    case ClientAction.Disconnect:
                    case ClientAction.Reconnect:
                    case ClientAction.Pause:
                        disconnected = action == ClientAction.Disconnect;
                        // The reply is sent before the link closes, because it could not be sent
                        // afterwards. The return skips the final send, so only one reply goes out.
                        // Pause leaves the five-second loop to reconnect, while Reconnect
                        // reconnects at once.
                        await webSocketClient.SendFileResult(result);
                        await webSocketClient.StopAsync();
                        if (action == ClientAction.Reconnect)
                        {
                            await Connect(CancellationToken.None);
                        }
                        return;
                    case ClientAction.Update:
                        // Result carries the download URL here.
                        await DownloadUpdate(message.Result);
                        break;
                    case ClientAction.UpdateAndRestart:
                        await DownloadUpdate(message.Result);
                        // The updater is started without waiting, and the reply still goes out
                        // afterwards.
                        StartUpdater();
                        break;
                    case ClientAction.Restart:
                        StartUpdater();
                        break;
                    case ClientAction.SendLogs:
                        // The first file target's name layout is rendered for the current time, so
                        // a date-based layout gives the current log file. No file target makes
                        // First throw, which produces a 500 reply.
                        var logFile = LogManager.Configuration!.AllTargets.OfType<FileTarget>().First().FileName.Render(new LogEventInfo { TimeStamp = DateTime.Now });
                        // Path.Combine returns the rendered path unchanged when it is absolute.
                        // FileShare.ReadWrite allows reading while the logger still holds the file
                        // open for writing.
                        using (var reader = new StreamReader(new FileStream(Path.Combine(baseDir, logFile), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        {
                            result.Data = await reader.ReadToEndAsync();
                        }
                        break;
                    case ClientAction.SendConfig:
                        result.Data = await File.ReadAllTextAsync(Path.Combine(baseDir, Resource.ProdAppSettingsFile));
                        break;
                    case ClientAction.UploadConfig:
                    case ClientAction.UploadConfigAndRestart:
                        // Result's text replaces the settings file exactly as sent.
                        await File.WriteAllTextAsync(Path.Combine(baseDir, Resource.InitAppSettingsFile), message.Result);
                        if (action == ClientAction.UploadConfigAndRestart)
                        {
                            StartUpdater();
                        }
                        break;
                    case ClientAction.UploadNLogConfig:
                        await File.WriteAllTextAsync(Path.Combine(baseDir, Resource.NLogConfigFile), message.Result);
                        break;
                    case ClientAction.SendCertInfo:
                        result.Data = CertificateHelper.GetStoreInfo();
                        break;
                    case ClientAction.ServiceStop:
                        // Only directory request handling stops; the link stays up and commands
                        // keep working. ServiceStart resubscribes, and repeated starts still leave
                        // a single handler.
                        ldapService.MessageReceivedUnSubscribe();
                        break;
                    case ClientAction.ServiceStart:
                        ldapService.MessageReceivedSubscribe();
                        break;
                }
            }
            catch (Exception ex)
            {
                Program.ReportException(ex, message.Command);
                LdapService.Fail(result, "500", ex.Message);
            }
            await webSocketClient.SendFileResult(result);
        }

        private async Task DownloadUpdate(string url)
        {
            var file = Path.Combine(baseDir, "Update", Path.GetFileName(new Uri(url).LocalPath));
            // The whole download is held in memory before it is written.
            var content = await httpClientFactory.CreateClient().GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(file, content);
            Program.logger.Info($"Update downloaded: {file}");
        }

        private void StartUpdater()
        {
            // Updater.exe runs directly with the argument "restart" and the base directory as its
            // working directory.
            Process.Start(new ProcessStartInfo(Path.Combine(baseDir, "Updater.exe"), "restart") { WorkingDirectory = baseDir, UseShellExecute = false });
        }
    }
}
