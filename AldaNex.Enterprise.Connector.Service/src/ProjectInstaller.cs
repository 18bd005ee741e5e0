using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Windows.Forms;
using NetFwTypeLib;
using System.Runtime.InteropServices;

namespace AldaNex.Enterprise.Connector.Service
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Only COM failures with this code are ignored by the firewall steps; any other code still
        /// fails the installer.
        /// </summary>
        private const int _firewallServiceDisabledErrorCode = unchecked((int)0x800706D9);

        public const string FirewallRuleName = "AldaNex SSO Identity Provider Web Server";

        public ProjectInstaller()
        {
            InitializeComponent();
        }
        void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            var serviceInstaller = sender as ServiceInstaller;
            if (serviceInstaller != null)
            {
                var serviceController = new ServiceController(serviceInstaller.ServiceName);
                try
                {                    
                    // A failed start only shows a message and the install still succeeds; with
                    // StartType Automatic the service starts at the next boot.
                    serviceController.Start();
                }
                catch
                {
                    MessageBox.Show($"Unable to start AldaNex Active Directory Connector automatically. You will need to start the service manually.");
                }
            }
        }
        /// <summary>
        /// Committing is raised only once installation has succeeded, so a rolled-back install
        /// leaves no firewall rule.
        /// </summary>
        private void ProjectInstaller_Committing(object sender, InstallEventArgs e)
        {
            // Check if the firewall service is available and enable the port rule if so.
            try
            {
                // TCP port 8080, all scopes and both IP versions, under FirewallRuleName, which is
                // the same name DisablePortRule matches on uninstall.
                WindowsFirewall.EnablePortRule(FirewallRuleName,
                    8080, NET_FW_SCOPE_.NET_FW_SCOPE_ALL,
                    NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP,
                    NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
            }
            catch (COMException ex)
            {
                // Only fail on an exception not involved with the firewall service being disabled since it's an optional part
                // of the installation and not a requirement.
                if (ex.ErrorCode != _firewallServiceDisabledErrorCode)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The rule is disabled, not removed, so a later install finds and re-enables the same
        /// entry.
        /// </summary>
        private void ProjectInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            // Check if the firewall service is available and disable the port rule if so.
            try
            {
                WindowsFirewall.DisablePortRule(FirewallRuleName);
            }
            catch (COMException ex)
            {
                // Only fail on an exception not involved with the firewall service being disabled since it's an optional part
                // of the installation and not a requirement.
                if (ex.ErrorCode != _firewallServiceDisabledErrorCode)
                {
                    throw;
                }
            }
        }
    }
}
