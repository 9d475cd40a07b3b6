/*
 * Marked RunInstaller, so AssemblyInstaller runs it, installing ARWWatcherService under the
 * LocalSystem account.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace ARWWatcherService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
