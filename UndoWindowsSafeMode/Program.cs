using System;
using AntiRansomware.Shared.WindowsRuntimeModelHelper;

namespace UndoWindowsSafeMode
{
    class Program
    {
        static void Main(string[] args)
        {
            WriteEventlogMessage("UndoWindowsSafeMode:Start switch to windows-normal-mode");

            // The proxy logs each revert step through WriteEventlogMessage; the start and end
            // entries bracket those messages.
            WindowsRuntimeModeProxy.ReverseAllChangesToDefault(WriteEventlogMessage, true);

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
