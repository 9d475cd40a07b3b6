// Stand-in for the Windows Update Agent's COM type library (WUApiLib), which
// is not to be had here: only the member that the watcher calls.
using System.IO;

namespace WUApiLib
{
    public class SystemInformation
    {
        // Debian writes this flag file when installed updates wait for a reboot.
        public bool RebootRequired => File.Exists("/var/run/reboot-required");
    }
}
