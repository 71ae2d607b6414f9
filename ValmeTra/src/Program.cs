/*
 * Starts the service. Main resolves the base folder and runs Bootstrapper.InitializeApp to write
 * and load the production settings. It then builds and runs a generic host that serves
 * controllers, runs the Worker hosted service and can run as a Windows service. baseDir is shared
 * state read by CreateHostBuilder, so Main must set it first. Any exception from startup or the
 * host run goes to ReportException, and a stop message is logged whether or not one occurred.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using NLog;
using NLog.Web;
using System.Runtime.CompilerServices;
using ValmeTra.Services;

namespace ValmeTra
{

    public class Program
    {
        /// <summary>
        /// Configured from the nlog.config file named in Resource and shared by Main and
        /// ReportException.
        /// </summary>
        public static readonly Logger logger = NLogBuilder.ConfigureNLog(Resource.NLogConfigFile).GetCurrentClassLogger();
        private static string baseDir = string.Empty;
        public static async Task Main(string[] args)
        {
            try
            {
                baseDir = string.IsNullOrWhiteSpace(System.Reflection.Assembly.GetExecutingAssembly().Location) ? AppContext.BaseDirectory : Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Console.WriteLine("BASE=" + baseDir);

                Bootstrapper.InitializeApp(baseDir);

                await CreateHostBuilder(args).Build().RunAsync();
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
            finally
            {
                logger.Info($"Application STOPPED at {DateTimeOffset.Now}");
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder => webBuilder.Configure(app =>
            {
                app.UseRouting();
                app.UseEndpoints(endpoints => endpoints.MapControllers());
            }))
            .ConfigureAppConfiguration((hostingContext, config) =>
            {
                // The production file is added after the default sources, so its keys override
                // same-named keys from them. The null-forgiving operator relies on baseDir holding
                // the folder Main resolved.
                config.SetBasePath(baseDir!)
                .AddJsonFile(Resource.ProdAppSettingsFile);


            })
            .ConfigureServices((hostContext, services) =>
            {

                // These services are registered as singletons, so each is a single instance shared
                // for the host's lifetime.
                services.AddHostedService<Worker>();
                services.AddSingleton<ILdapService, LdapService>();
                services.AddSingleton<IWebSocketClient, WebSocketClient>();
                services.AddSingleton<IClientLdapService, ClientLdapService>();

                services.AddControllers()
                .AddNewtonsoftJson(options => options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore);

                services.AddHttpClient();
                // Copies the 10-second default from the local HostOptions class into the
                // framework's HostOptions. Because the two share a name, the framework type needs
                // its full namespace.
                services.Configure<Microsoft.Extensions.Hosting.HostOptions>(options => options.ShutdownTimeout = new HostOptions().ShutdownTimeout);


            })
        .UseWindowsService()
        .UseNLog();

        public static void ReportException(Exception ex,
            string customInfo = "not provided.",
            [CallerMemberName] string location = "(Caller name not set)")
        {
            string title = string.Empty;
            // The inner exception is written to the console at once and is also prefixed to the
            // logged text.
            if (ex.InnerException != null)
            {
                title = $"{DateTimeOffset.Now}  Inner Exception {ex.InnerException.GetType().Name}: {ex.InnerException.Message}. ";
                Console.WriteLine(title);
            }

            title = title + "Error: " + ex.Message + ". StackTrace: " + ex.StackTrace + ". ";


            // The error log carries the message and stack trace. The info log and the console
            // repeat them with the custom info appended.
            logger.Error(title);

            title = title + "Custom info: " + customInfo;
            logger.Info(title);
            Console.WriteLine(title);

        }
    }
}
