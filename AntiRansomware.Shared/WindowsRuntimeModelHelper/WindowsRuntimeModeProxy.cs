/*
 * Switches the machine into minimal safe boot and back by running bcdedit.exe and shutdown.exe and
 * editing one RunOnce value under HKLM. ShutdownToSafemode sets the safeboot flag, registers the
 * given executable to run at the next start, then restarts at once. ReverseAllChangesToDefault
 * removes both and restarts only when asked. Each command's exit code and standard output go to
 * the caller's log action.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace AntiRansomware.Shared.WindowsRuntimeModelHelper
{
    public static class WindowsRuntimeModeProxy
    {
        private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        // A RunOnce name starting with '*' is run in safe mode too.
        private const string RunOnceValueName = "*ARWSafeMode";

        public static void ShutdownToSafemode(string antiRansomwareExecutablePath, Action<string> logAction)
        {
            RunCommand("bcdedit.exe", "/set {current} safeboot minimal", logAction);
            using (var key = Registry.LocalMachine.CreateSubKey(RunOnceKey))
            {
                // The path is quoted so a path with spaces stays one command.
                key.SetValue(RunOnceValueName, "\"" + antiRansomwareExecutablePath + "\"");
            }
            logAction($"RunOnce {RunOnceValueName} set to \"{antiRansomwareExecutablePath}\"");
            // This comes last, so both changes are in place before the immediate restart (/t 0).
            RunCommand("shutdown.exe", "/r /t 0", logAction);
        }

        public static void ReverseAllChangesToDefault(Action<string> logAction, bool restart)
        {
            RunCommand("bcdedit.exe", "/deletevalue {current} safeboot", logAction);
            using (var key = Registry.LocalMachine.OpenSubKey(RunOnceKey, true))
            {
                // key is null when RunOnce is absent, and false makes a missing value no error.
                key?.DeleteValue(RunOnceValueName, false);
            }
            logAction($"RunOnce {RunOnceValueName} deleted");
            if (restart)
            {
                RunCommand("shutdown.exe", "/r /t 0", logAction);
            }
        }

        private static void RunCommand(string fileName, string arguments, Action<string> logAction)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit so a full output buffer cannot
                // stall the child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                logAction($"{fileName} {arguments}: exit code {process.ExitCode} {output.Trim()}");
            }
        }
    }
}
