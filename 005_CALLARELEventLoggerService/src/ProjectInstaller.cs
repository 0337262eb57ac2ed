/*
 * Installer class picked up at install time; InitializeComponent sets up a delayed automatic-start
 * service that runs as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace CALLAREL.EventLogger.Service
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
