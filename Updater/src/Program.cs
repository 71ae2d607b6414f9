/*
 * Installs, updates and restarts the ValmeTra Windows service from files placed in an Update
 * folder beside ValmeTra.exe. Main picks the working directory and registers the service through
 * sc.exe if no service of that name exists. It then starts the service and returns early when the
 * Update folder is empty, unless "restart" was passed. Otherwise it stops the service, moves each
 * top-level file from Update over the installed copy once WaitForIdleFile can open it, and starts
 * the service again. StopService and StartService poll with bounded waits and log failures instead
 * of throwing, so Main always carries on to the next step.
 */
using NLog;
using NLog.Web;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Updater
{
    static class Program
    {
        /// <summary>
        /// Logging is configured from nlog-updater.config in the static initializer, before Main
        /// runs.
        /// </summary>
        public static readonly Logger logger = NLogBuilder.ConfigureNLog("nlog-updater.config").GetCurrentClassLogger();

        static void Main(string[] args)
        {
            string folder = string.Empty;
            bool isRestart = false;

            if (args != null && args.Length > 0)
            {                
                // Any argument equal to "restart" forces the stop, move and start cycle even when
                // the Update folder is empty.
                isRestart = args.Contains("restart");
            }

            // Prefers the folder of the running assembly and falls back to the current directory
            // only when ValmeTra.exe is not there; if neither holds it, the else branch at the end
            // logs that the service was not found.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!File.Exists(Path.Combine(directory, "ValmeTra.exe")))
            {
                directory = Environment.CurrentDirectory;
            }
            Console.WriteLine("Path=" + directory);

            Console.WriteLine("Executing assembly location: " + directory + ", BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine(Environment.CurrentDirectory);
            Console.WriteLine("WORKING DIRECTORY: " + directory);
            logger.Info("WORKING DIRECTORY: " + directory);

            if (!string.IsNullOrWhiteSpace(folder))
            {
                directory = folder;
            }

            string updateDirectory = Path.Combine(directory, "Update");

            Console.WriteLine("updateDirectory=" + updateDirectory);

            // Creating the folder up front means the entry counts below never hit a missing
            // directory on a first run.
            if (!Directory.Exists(updateDirectory))
            {
                Directory.CreateDirectory(updateDirectory);
            }

            Console.WriteLine("Update folder location: " + updateDirectory);
            logger.Info("Update folder location: " + updateDirectory);

            // The lookup compares names case-insensitively, so an existing service spelled with
            // other casing also counts as present.
            bool isServiceAlreadyExist = ServiceController.GetServices().Any(s => s.ServiceName.Equals("ValmeTra", StringComparison.CurrentCultureIgnoreCase));

            string exePath = Path.Combine(directory, "ValmeTra.exe");
            Console.WriteLine("exePath = " + exePath);
            if (!isServiceAlreadyExist && File.Exists(exePath))
            {
                //Create ValmeTra Service
                logger.Info("Starting ValmeTra Updater at: {time}", DateTimeOffset.Now);
                // Registers the service to start automatically under LocalSystem, with the exe as
                // its binary. WaitForExit below lets the registration finish before
                // ServiceController uses the service.
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"create ValmeTra start= auto binPath= \"{exePath}\" obj= \".\\LocalSystem\" password= \"\" ",
                    WorkingDirectory = directory,
                    UseShellExecute = false,
                    CreateNoWindow = false
                });

                logger.Info($"Updater started at {process.StartTime}");
                Console.WriteLine($"Updater started at {process.StartTime}");
                process.WaitForExit();
            }

            if (File.Exists(exePath))
            {
                ServiceController service = new ServiceController("ValmeTra");
                // The service is started before the update check, so it is running even when Main
                // returns at the "Nothing to update" exit.
                StartService(service);
                Console.WriteLine("Using an Update folder: " + updateDirectory);
                logger.Info("Using an Update folder: " + updateDirectory);


                Console.WriteLine($"The update folder files count: {Directory.GetFileSystemEntries(updateDirectory).Count()}");
                logger.Info($"The update folder files count: {Directory.GetFileSystemEntries(updateDirectory).Count()}");

                // The count includes subfolders, but only top-level files are moved below, so an
                // Update folder holding only subfolders passes this check and moves nothing.
                if (!isRestart && (!Directory.Exists(updateDirectory) ||
                    !Directory.GetFileSystemEntries(updateDirectory).Any()))
                {
                    Console.WriteLine("Nothing to update, exiting..");
                    logger.Info("Nothing to update, exiting..");
                    return;
                }

                //Stop the service so we can overwrite the files.
                logger.Info("Stopping VL service...");
                // StopService works on its own controller and disposes it. This object's Status is
                // read separately, and any value other than Stopped adds a fixed 15-second pause
                // before files are replaced.
                StopService(service);
                logger.Info("VL service stopped.");

                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    logger.Info("Wait for 15 second to finish service stopping process..");
                    Thread.Sleep(15000);
                }
                //Move the files over.
                if (Directory.Exists(updateDirectory))
                {
                    Console.WriteLine("Start copying files...");
                    logger.Info("Start copying files...");

                    string destFile = string.Empty;
                    foreach (string file in Directory.GetFiles(updateDirectory))
                    {
                        // Each file keeps its name and lands directly in the install directory.
                        // The move overwrites, so successfully moved files leave Update, and files
                        // that fail stay there for the next run.
                        destFile = Path.Combine(directory, Path.GetFileName(file));
                        Console.WriteLine("Copying " + file + " to " + destFile);
                        logger.Info("Copying " + file + " to " + destFile);
                        try
                        {
                            // Returns true at once when the destination does not exist yet, so new
                            // files are moved without waiting.
                            if (WaitForIdleFile(destFile))
                            {
                                File.Move(file, destFile, true);
                            }
                            else
                            {
                                logger.Info("Error: The process cannot access the file '" + destFile + "' because it is being used by another process.");
                            }                            
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error copying file " + file + ": " + ex.Message);
                            logger.Info("Error copying file " + file + ": " + ex.Message);
                        }
                    }
                }
                // Joining the current thread with a timeout acts as a 3-second pause before the
                // restart.
                Thread.CurrentThread.Join(3000);
                service.Close();
                // A new controller is created for the restart instead of reusing the closed one.
                service = new ServiceController("ValmeTra");
                StartService(service);
                service.Close();
                service.Dispose();
            }
            else
            {
                Console.WriteLine("ValmeTra service not found");
                logger.Error("ValmeTra service not found");
            }
        }



        private static void StopService(ServiceController service)
        {
            try
            {
                // The parameter is replaced by a new controller, so the finally block disposes
                // this one and not the caller's.
                service = new ServiceController("ValmeTra");

                logger.Info(string.Format("ABOUT TO STOP: {0}", service.Status));
                // Does nothing when the service is already stopped or stopping.
                if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                {
                    logger.Info("TRYING TO STOP THE SERVICE.");
                    service.Stop();

                    // If Stopped is not reached within 20 seconds, WaitForStatus throws, and the
                    // catch below logs the error.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    logger.Info(string.Format("STOPPED?. {0}", service.Status));
                    int i = 0;
                    while (service.Status != ServiceControllerStatus.Stopped)
                    {
                        logger.Info(string.Format("IN THE LOOP!!!!. {0}", service.Status));
                        Thread.CurrentThread.Join(1000);
                        i++;
                        // The counter passes 20 after 21 one-second waits, and the loop then gives
                        // up.
                        if (i > 20)
                        {
                            Console.WriteLine("CANNOT STOP THE SERVICE!");
                            break;
                        }
                    }

                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        logger.Info("ValmeTra service stopped.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }
            finally
            {
                service.Dispose();
            }
        }

        private static void StartService(ServiceController service)
        {
            try
            {

                // Start is skipped when the service is already running or starting.
                if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
                {
                    service.Start();
                    // Without a timeout, this blocks until the service reports Running.
                    service.WaitForStatus(ServiceControllerStatus.Running);
                    int i = 0;
                    while (service.Status != ServiceControllerStatus.Running)
                    {
                        Task.Delay(1000);
                        i++;
                        if (i > 20)
                        {
                            Console.WriteLine("CANNOT START THE SERVICE!!!");
                            break;
                        }
                    }
                    logger.Info("ValmeTra service started.");


                }
            }
            catch (Exception ex)
            {
                // Errors are only logged after a half-second pause, so a failed start never stops
                // Main.
                Thread.CurrentThread.Join(500);
                logger.Error("Error: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }

        }

        /// <summary>
        /// Waits until the file can be opened for read and write, which File.Open allows only when
        /// no other handle shares it. It makes up to 31 attempts with a one-second pause after each
        /// failure: after 31 failures i is 31, the loop ends, and the method returns false.
        /// </summary>
        private static bool WaitForIdleFile(string path)
        {
            bool ready = false;

            if (File.Exists(path) == false) return true;

            int i = 0;
            while (!ready && i <= 30)
            {
                try
                {
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite))
                    {
                        ready = true;
                    }
                }
                catch
                {
                    ++i;
                    Thread.CurrentThread.Join(1000);
                }
            }
            return ready;
        }




    }


}
