/*
 * Sends one text line to the local named pipe ARWPipe, blocking in Connect until a server end of
 * that pipe exists.
 */
using System.IO;
using System.IO.Pipes;

namespace AntiRansomware.Shared
{
    public static class PipeHelper
    {
        public static void SendStopSignal(string stopCode, string pid)
        {
            using (var client = new NamedPipeClientStream(".", "ARWPipe", PipeDirection.Out))
            {
                client.Connect();
                var writer = new StreamWriter(client);
                writer.WriteLine(pid + stopCode);
                writer.Flush();
            }
        }
    }
}
