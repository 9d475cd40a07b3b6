/*
 * Runs as a Windows service that watches a companion process, identified by the process name and
 * id passed as start arguments. OnStart checks that a process with that name and id exists, then
 * starts a named pipe listener and runs the monitor's polling loop on its own task; if the check
 * fails, it exits at once. The cancellation token source is shared between the monitor loop and
 * Exit. Exit cancels the token and ends the process, and it is reached on a matching pipe line, on
 * session logoff or on invalid arguments. Each step is written as an informational event log
 * entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using AntiRansomware.Shared;

namespace ARWWatcherService
{
    public partial class ARWService : ServiceBase
    {
        private AntiRansomwareMonitor _watcher;
        private CancellationTokenSource _cTokenSource;
        private string _pid;
        private string _stopCode;

        public ARWService()
        {
            // With CanStop false the service control manager cannot stop the service, so it ends
            // only through Exit.
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanStop = false;
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            WriteEventlogMessage("OnStart");
            _cTokenSource = new CancellationTokenSource();
            _watcher = new AntiRansomwareMonitor();
            // Arguments are read by position: pid, stop code, executable path, process name, the
            // order StartService builds; fewer than four elements throws here.
            _pid = args[0];
            _stopCode = args[1];
            var antiRansomwareExecutablePath = args[2];
            var antiRansomwareProcessName = args[3];
            if (CheckIfDataValid(antiRansomwareProcessName, _pid))
            {
                StartServer();
                Task task = new Task(() =>
                {
                    // Start blocks until the token is cancelled, so it runs on a separate task to
                    // let OnStart return.
                    _watcher.Start(_pid, antiRansomwareExecutablePath, antiRansomwareProcessName,
                        _cTokenSource.Token, WriteEventlogMessage);
                });
                task.Start();
                WriteEventlogMessage("After - OnStart");
                return;
            }

            WriteEventlogMessage("OnStart - Failed invalid arguments");
            Exit();
        }

        private bool CheckIfDataValid(string antiRansomwareProcessName, string pId)
        {
            WriteEventlogMessage($"AntiRansomware - ProcessName: {antiRansomwareProcessName} pId: {pId}");
            var processes = Process.GetProcessesByName(antiRansomwareProcessName);
            // Valid only if some process with this name has exactly this id; int.Parse throws on a
            // non-numeric pid. Example: pid "1234" with processes 1234 and 5678 gives true, with
            // only 5678 gives false.
            if (processes.Length == 0 || processes.All(ar => ar.Id != int.Parse(pId)))
            {
                return false;
            }

            return true;
        }

        private void Exit()
        {
            WriteEventlogMessage("OnExit");
            // Environment.Exit ends the whole process with code 0 rather than going through the
            // normal service stop path.
            _cTokenSource.Cancel();
            Environment.Exit(0);
        }

        private static void WriteEventlogMessage(string message)
        {
            // A new EventLog is created, written and closed for every message, so no log handle is
            // kept between calls.
            var evt = new EventLog();
            evt.Source = "AntiRansomwareWatcher";
            // Write an informational entry to the event log.    
            evt.WriteEntry(message,
                EventLogEntryType.Information);
            evt.Close();
        }
        private void StartServer()
        {
            Task.Factory.StartNew(() =>
            {
                // One client at a time: when a client closes its end, ReadLine returns null, the
                // server disconnects and blocks until the next client connects.
                var namedPipeServer = new NamedPipeServerStream("ARWPipe");
                namedPipeServer.WaitForConnection();
                var reader = new StreamReader(namedPipeServer);
                var writer = new StreamWriter(namedPipeServer);

                while (true)
                {
                    var readLine = reader.ReadLine();
                    if (readLine == null)
                    {
                        namedPipeServer.Disconnect();
                        namedPipeServer.WaitForConnection();
                    }
                    // The stop command is the pid followed directly by the stop code, e.g. pid
                    // "1234" and code "abc" give the line "1234abc".
                    if (readLine == _pid + _stopCode)
                    {
                        Exit();
                    }
                }
            });
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            WriteEventlogMessage("OnSessionChange " + changeDescription.Reason);
            base.OnSessionChange(changeDescription);
            // A logoff of the session ends the service, the same way a stop command does.
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                Exit();
            }
        }
    }
}
