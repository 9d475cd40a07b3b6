/*
 * Integration tests start the built ARWWatcherService under mono-service and UndoWindowsSafeMode
 * under mono, with stubs/ first on PATH and the event log written as files in a random temp
 * directory. They check effects through two fixed temp files, the RunOnce registry value and the
 * log text. Each test gets a fresh sleep process as the watched process. Dispose kills it and the
 * service and removes the reboot flag, lock file and log directory. WaitFor polls because the
 * service acts on its own threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AntiRansomware.Shared;
using Microsoft.Win32;
using Xunit;

namespace ARWWatcherService.Tests
{
    // One class, so that its tests run in sequence: the pipe, the stand-ins' files,
    // the registry and the reboot flag are machine-wide.
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// This is passed to the service in StartService, and the stop test sends it to end the
        /// service.
        /// </summary>
        private const string StopCode = "4711";
        private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string RunOnceValueName = "*ARWSafeMode";
        /// <summary>
        /// SystemInformation.RebootRequired checks this same path, so creating the file makes a
        /// reboot look pending.
        /// </summary>
        private const string RebootFlag = "/var/run/reboot-required";
        private static readonly string _binDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The name is random for each instance, so every test starts with an empty event log.
        /// </summary>
        private readonly string _eventLogDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _bcdeditStore = Path.Combine(Path.GetTempPath(), "bcdedit-store");
        private readonly string _shutdownRequests = Path.Combine(Path.GetTempPath(), "shutdown-requests");
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own watched process, whose pid
        /// goes to the service.
        /// </summary>
        private readonly Process _watched = Process.Start("sleep", "600");
        private Process _service;

        /// <summary>
        /// Leftovers from an earlier test are removed so later reads start from empty.
        /// </summary>
        public ServiceTests()
        {
            File.Delete(_bcdeditStore);
            File.Delete(_shutdownRequests);
        }

        public void Dispose()
        {
            // File.Delete raises no error for a missing file, so these deletes need no existence
            // checks.
            File.Delete(RebootFlag);
            Kill(_watched);
            if (_service != null)
            {
                Kill(_service);
            }
            // This is the lock file set by the -l option in StartService.
            File.Delete(_eventLogDirectory + ".lock");
            if (Directory.Exists(_eventLogDirectory))
            {
                Directory.Delete(_eventLogDirectory, true);
            }
        }

        [Fact]
        public void StopSignal_WrongCodeLeavesServiceRunning_RightCodeEndsIt()
        {
            _service = StartService(_watched.Id);
            Assert.True(WaitFor(() => ReadEventLog().Contains("After - OnStart"), 20));

            PipeHelper.SendStopSignal("wrong", _watched.Id.ToString());
            // False means the service was still running 2 s after the wrong code.
            Assert.False(_service.WaitForExit(2000));

            PipeHelper.SendStopSignal(StopCode, _watched.Id.ToString());
            Assert.True(_service.WaitForExit(10000));
            Assert.Contains("OnExit", ReadEventLog());
        }

        [Fact]
        public void Start_WithPidOfNoWatchedProcess_ExitsAsInvalid()
        {
            // The runner's own pid is not the sleep process named in the arguments, so the service
            // is expected to reject them and exit.
            _service = StartService(Process.GetCurrentProcess().Id);

            Assert.True(_service.WaitForExit(20000));
            Assert.Contains("OnStart - Failed invalid arguments", ReadEventLog());
        }

        [Fact]
        public void Watcher_SwitchesToSafeModeWhenProcessVanishes_RevertsWhenRebootPending()
        {
            _service = StartService(_watched.Id);
            Assert.True(WaitFor(() => ReadEventLog().Contains("After - OnStart"), 20));

            Kill(_watched);
            // The watched process is gone, so up to 16 s is allowed for a restart request to
            // appear.
            Assert.True(WaitFor(() => Read(_shutdownRequests) != "", 16));
            Assert.Contains("{current} safeboot minimal", Read(_bcdeditStore));
            // This is the quoted executable path passed to the service, in the form
            // ShutdownToSafemode writes.
            Assert.Equal("\"/usr/bin/sleep\"", ReadRunOnceValue());

            // Once a reboot looks pending, the service is expected to remove both safe-mode
            // changes.
            File.WriteAllText(RebootFlag, "");
            Assert.True(WaitFor(() => ReadRunOnceValue() == null && !Read(_bcdeditStore).Contains("safeboot"), 5));
            // Exactly one line is expected, so the revert must not add a second restart.
            Assert.Equal(new[] { "/r /t 0" }, File.ReadAllLines(_shutdownRequests));
        }

        [Fact]
        public void UndoWindowsSafeMode_RevertsSafeModeAndRestarts()
        {
            // This sets up the state a safe-mode switch leaves, for UndoWindowsSafeMode to undo.
            File.WriteAllText(_bcdeditStore, "{current} safeboot minimal\n");
            using (var key = Registry.LocalMachine.CreateSubKey(RunOnceKey))
            {
                key.SetValue(RunOnceValueName, "\"/usr/bin/sleep\"");
            }

            var undo = Start("mono", Path.Combine(_binDirectory, "UndoWindowsSafeMode.exe"));
            Assert.True(undo.WaitForExit(30000));

            Assert.DoesNotContain("safeboot", Read(_bcdeditStore));
            Assert.Null(ReadRunOnceValue());
            Assert.Equal("/r /t 0\n", Read(_shutdownRequests));
            Assert.Contains("UndoWindowsSafeMode:Start", ReadEventLog());
            Assert.Contains("UndoWindowsSafeMode:End", ReadEventLog());
        }

        private Process StartService(int pid)
        {
            // --no-daemon keeps the service in this process so WaitForExit sees its end. The
            // arguments are the pid, the stop code, the executable path and the process name.
            return Start("mono-service", $"--no-daemon -l:{_eventLogDirectory}.lock "
                + $"{Path.Combine(_binDirectory, "ARWWatcherService.exe")} {pid} {StopCode} /usr/bin/sleep sleep");
        }

        // Starts a program as the README does: stubs/ first on PATH, the event log in files.
        private Process Start(string fileName, string arguments)
        {
            var stubs = new DirectoryInfo(_binDirectory);
            // The loop walks up from the output directory to the first ancestor that contains
            // stubs/.
            while (!Directory.Exists(Path.Combine(stubs.FullName, "stubs")))
            {
                stubs = stubs.Parent;
            }
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            // The colon is the Unix PATH separator, and putting stubs/ first means its bcdedit.exe
            // and shutdown.exe are found before any others.
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(stubs.FullName, "stubs") + ":"
                + Environment.GetEnvironmentVariable("PATH");
            // Mono's local event log type stores entries as files under this directory, which
            // ReadEventLog reads back.
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + _eventLogDirectory;
            return Process.Start(startInfo);
        }

        private string ReadEventLog()
        {
            // Every .log file at any depth is joined, and the result is empty until the directory
            // exists.
            return Directory.Exists(_eventLogDirectory)
                ? string.Join("\n", Directory.GetFiles(_eventLogDirectory, "*.log", SearchOption.AllDirectories)
                    .Select(File.ReadAllText))
                : "";
        }

        private static object ReadRunOnceValue()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RunOnceKey))
            {
                return key?.GetValue(RunOnceValueName);
            }
        }

        private static string Read(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// The condition is checked at least once and about every 100 ms after that, and false is
        /// returned only after a failed check past the deadline. For example, 5 s gives about 50
        /// checks.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private static void Kill(Process process)
        {
            // Kill on an exited process throws, hence the check. WaitForExit then makes sure the
            // process is gone before cleanup goes on.
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
        }
    }
}
