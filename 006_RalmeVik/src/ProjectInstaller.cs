/*
 * Installer found at install time through RunInstaller(true); the constructor builds the service
 * process and service installers.
 */
using System.ComponentModel;
using System.Configuration.Install;


namespace RalmeVik
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
