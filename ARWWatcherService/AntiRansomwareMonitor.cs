/*
 * Polls every 2 seconds for a process with the given name and id until the token is cancelled. If
 * the process is missing, it first checks that Windows Update reports no pending reboot and that
 * no session end or logoff event has arrived. It then waits up to 10 seconds for such an event
 * and, if none comes, sets the lost-connection flag and calls ShutdownToSafemode. On any other
 * poll with that flag set, it calls ReverseAllChangesToDefault and clears the flag. SystemEvents
 * handlers, attached when Start begins and detached when it returns or on Dispose, set the
 * shutting-down flag that the loops read from another thread.
 */
using System;
using System.Linq;
using System.Threading;

namespace ARWWatcherService
{
    public class AntiRansomwareMonitor : IDisposable
    {
        /// <summary>
        /// Static, so the flags are shared by every instance; SystemEvents callbacks write
        /// _windowsIsShuttingDown while the polling thread reads it.
        /// </summary>
        private static bool _windowsIsShuttingDown;
        private static bool _lostAntiRansomwareConnection;
        /// <summary>
        /// Kept in a field so the event handlers, which receive no log parameter, can still log.
        /// </summary>
        private Action<string> _logAction;

        public void Start(string pId, string antiRansomwareExecutablePath,
            string antiRansomwareProcessName, 
            CancellationToken token,
            Action<string> logAction)
        {
            _logAction = logAction;
            // Reset on each Start so a shutdown seen in an earlier run does not hide a missing
            // process now.
            _windowsIsShuttingDown = false;
            AttachWindowsEvents();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var processes = System.Diagnostics.Process.GetProcessesByName(antiRansomwareProcessName);
                    // The process counts as gone if none has the given id. Example: pid "1234"
                    // with only process 5678 running, no reboot pending and no shutdown event
                    // leads to the safe-mode branch.
                    if (!new WUApiLib.SystemInformation().RebootRequired && !_windowsIsShuttingDown
                        && (processes.Length == 0 || processes.All(ar => ar.Id != int.Parse(pId))))
                    {
                        logAction("proname.Length == 0:" + (processes.Length == 0));
                        if (processes.Length != 0)
                        {
                            // Only the first matching process id is logged, even when several
                            // processes share the name.
                            logAction("proname[0].Id != int.Parse(pId):" + processes[0].Id);
                        }
                        logAction("Not-Ok");
                        SwitchToSafeModeIfWindowsIsNotShuttingDown(antiRansomwareExecutablePath, logAction, token);
                    }
                    else
                    {
                        // Only SwitchToSafeModeIfWindowsIsNotShuttingDown sets this flag, so the
                        // restore runs once after each safe-mode switch.
                        if (_lostAntiRansomwareConnection)
                        {
                            logAction("reset WindowsRuntimeModeProxy");
                            AntiRansomware.Shared.WindowsRuntimeModelHelper.WindowsRuntimeModeProxy
                                .ReverseAllChangesToDefault(logAction, false);
                            _lostAntiRansomwareConnection = false;
                        }

                    }
                    // Cancellation is noticed only between polls, so stopping can take up to 2
                    // seconds plus any grace wait.
                    Thread.Sleep(2000);
                }

                logAction("Stop watching");
            }
            catch (Exception ex)
            {
                // Any exception, such as a non-numeric pid or a failing update query, ends the
                // loop; it is logged and the handlers are still detached below.
                logAction(ex.Message);
            }
            DetachWindowsEvents();
        }

        private void SwitchToSafeModeIfWindowsIsNotShuttingDown(string antiRansomwareExecutablePath,
            Action<string> logAction,
            CancellationToken token)
        {
            logAction("waitforWindowsShutDownTime");
            // A 10000 ms budget spent in 100 ms steps gives at most 100 checks, so a process that
            // vanished because of a logoff or shutdown is caught before safe mode starts.
            var counter = 10000;
            while (counter > 0)
            {
                if (_windowsIsShuttingDown || token.IsCancellationRequested)
                {
                    break;
                }
                counter -= 100;
                Thread.Sleep(100);
            }

            // Checked again because the loop also ends when the counter runs out, which is the
            // only case that goes on to safe mode.
            if (_windowsIsShuttingDown || token.IsCancellationRequested)
            {
                logAction("False alarm windows is shutting down.");
                return;
            }

            // Set before the switch so a later poll that finds the process again restores the
            // defaults.
            _lostAntiRansomwareConnection = true;
            logAction("_windowsIsShutingdown = false");
            AntiRansomware.Shared.WindowsRuntimeModelHelper.WindowsRuntimeModeProxy
                .ShutdownToSafemode(antiRansomwareExecutablePath, logAction);

        }

        #region Windows events

        private Microsoft.Win32.SessionEndingEventHandler _sessionEndingEventHandler;
        private Microsoft.Win32.SessionSwitchEventHandler _sessionSwitchEventHandler;
        private Microsoft.Win32.SessionEndedEventHandler _sessionEndedEventHandler;
        private EventHandler _eventHandler;
        /// <summary>
        /// The delegates are kept in fields so DetachWindowsEvents removes the same instances that
        /// were added.
        /// </summary>
        private void AttachWindowsEvents()
        {
            _sessionEndingEventHandler = SystemEventsOnSessionEnding;
            _sessionSwitchEventHandler = SystemEventsOnSessionSwitch;
            _sessionEndedEventHandler = SystemEventsOnSessionEnded;
            _eventHandler = SystemEvents_EventsThreadShutdown;

            Microsoft.Win32.SystemEvents.SessionEnding += _sessionEndingEventHandler;
            Microsoft.Win32.SystemEvents.SessionSwitch += _sessionSwitchEventHandler;
            Microsoft.Win32.SystemEvents.SessionEnded += _sessionEndedEventHandler;
            Microsoft.Win32.SystemEvents.EventsThreadShutdown += _eventHandler;
        }

        private void SystemEvents_EventsThreadShutdown(object sender, EventArgs e)
        {
            _logAction("WindowsShutsDown - SystemEvents_EventsThreadShutdown");
            WindowsShutsDown();
        }

        private void DetachWindowsEvents()
        {
            Microsoft.Win32.SystemEvents.SessionEnding -= _sessionEndingEventHandler;
            Microsoft.Win32.SystemEvents.SessionSwitch -= _sessionSwitchEventHandler;
            Microsoft.Win32.SystemEvents.SessionEnded -= _sessionEndedEventHandler;
            Microsoft.Win32.SystemEvents.EventsThreadShutdown -= _eventHandler;
        }

        private void SystemEventsOnSessionEnded(object sender, Microsoft.Win32.SessionEndedEventArgs e)
        {
            _logAction("WindowsShutsDown - SystemEventsOnSessionEnded");
            WindowsShutsDown();
        }

        private void SystemEventsOnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // Of all session switch reasons, only a logoff counts as shutting down.
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLogoff)
            {
                _logAction("WindowsShutsDown - SystemEventsOnSessionSwitch");
                WindowsShutsDown();
            }
        }

        private void SystemEventsOnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            _logAction("WindowsShutsDown - SystemEventsOnSessionEnding");
            WindowsShutsDown();
        }

        /// <summary>
        /// Dispose only detaches the handlers; removing a handler that is not attached has no
        /// effect.
        /// </summary>
        public void Dispose()
        {
            DetachWindowsEvents();
        }
        #endregion
        /// <summary>
        /// The flag is one-way here; only Start resets it to false.
        /// </summary>
        private void WindowsShutsDown()
        {
            _logAction("WindowsShutsDown");
            _windowsIsShuttingDown = true;
        }

    }
}
