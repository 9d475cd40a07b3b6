using System;
using AntiRansomware.Shared.WindowsRuntimeModelHelper;

namespace UndoWindowsSafeMode
{
    class Program
    {
        static void Main(string[] args)
        {
            WriteEventlogMessage("UndoWindowsSafeMode:Start switch to windows-normal-mode");

            Action<String> eventlogDelegate = (message) =>
            {
                WriteEventlogMessage(message);
            };

            // The lambda adapts WriteEventlogMessage to Action<String> so the proxy can log each
            // revert step; the start and end entries bracket those messages.
            WindowsRuntimeModeProxy.ReverseAllChangesToDefault(eventlogDelegate, true);

            WriteEventlogMessage("UndoWindowsSafeMode:End switch to windows-normal-mode");
        }

        private static void WriteEventlogMessage(String message)
        {
            // A new EventLog is opened and closed for every message, so each entry is written
            // independently.
            var log = new System.Diagnostics.EventLog();
            log.Source = "AntiRansomware";
            log.WriteEntry(message);
            log.Close();
        }
    }


}
