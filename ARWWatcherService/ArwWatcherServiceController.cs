/*
 * Holds the service entry point and static helpers that let another process install, uninstall,
 * start and stop the service named ARWWatcherService. Each helper first checks installation by
 * reading the service status and returns quietly when its precondition fails. StartService passes
 * pid, stop code, executable path and process name as start arguments, which OnStart reads by
 * position. StopService does not ask the service control manager to stop it; it sends a stop
 * signal through PipeHelper instead, matching the service's CanStop being false.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;
using AntiRansomware.Shared;

namespace ARWWatcherService
{
    public static class ArwWatcherServiceController
    {
        static readonly string _arwWatchServiceName = "ARWWatcherService";
        // The main entry point for the process
        [STAThread]
        static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[]
            {
                new ARWService()
            };
            // Run blocks until the services it hosts have stopped.
            ServiceBase.Run(servicesToRun);
        }

        public static void InstallService()
        {
            if (IsInstalled())
                return;

            using (AssemblyInstaller installer = GetInstaller())
            {
                // The same state dictionary is passed to Install, Commit and Rollback so each step
                // sees what the earlier steps recorded.
                IDictionary state = new Hashtable();
                try
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
                catch
                {
                    try
                    {
                        // Rollback errors are swallowed so that the rethrow below reports the
                        // original install failure.
                        installer.Rollback(state);
                    }
                    catch { }
                    throw;
                }
            }
        }
        private static bool IsInstalled()
        {
            using (ServiceController controller = new ServiceController(_arwWatchServiceName))
            {
                try
                {
                    // Reading Status throws when no service of that name exists; every exception
                    // is taken to mean not installed.
                    var x = controller.Status;
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
        }

        private static AssemblyInstaller GetInstaller()
        {
            // The null argument means the installers get no command-line options.
            AssemblyInstaller installer = new AssemblyInstaller(typeof(ArwWatcherServiceController).Assembly, null);
            // Creates a new InstallContext for this installer run.
            installer.UseNewContext = true;
            return installer;
        }

        public static void UninstallService()
        {
            if (!IsInstalled()) return;

            using (AssemblyInstaller installer = GetInstaller())
            {
                IDictionary state = new Hashtable();
                installer.Uninstall(state);
            }
        }

        public static void StartService(string pid,
            string stopCode, 
            string antiRansomwareExecutablePath,
        string antiRansomwareProcessName)
        {
            if (!IsInstalled()) return;

            using (ServiceController controller = new ServiceController(_arwWatchServiceName))
            {
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    // The array order must match the indices OnStart reads from args.
                    controller.Start(new string[] {pid,stopCode, antiRansomwareExecutablePath,
                        antiRansomwareProcessName});
                    // Throws a System.ServiceProcess.TimeoutException if the service is not
                    // running within 10 seconds.
                    controller.WaitForStatus(ServiceControllerStatus.Running,
                        TimeSpan.FromSeconds(10));
                }
            }
        }

        public static void StopService(string pid, string stopCode)
        {
            if (!IsInstalled()) return;

            using (ServiceController controller = new ServiceController(_arwWatchServiceName))
            {
                // Any status other than Stopped, including pending states, sends the signal.
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    // The service exits only if the line it reads equals the pid followed directly
                    // by the stop code.
                    PipeHelper.SendStopSignal(stopCode,pid);
                }
            }
        }

      
    }
}
