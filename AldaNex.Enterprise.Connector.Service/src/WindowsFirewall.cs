/*
 * Enables, creates or disables a named, globally open port rule in the current profile of Windows
 * Firewall through its COM manager. Rules are found by case-insensitive name, so enabling twice
 * reuses one rule. Disabling leaves the rule in place with Enabled turned off.
 */
using System;
using System.Linq;

namespace AldaNex.Enterprise.Connector.Service
{
    public static class WindowsFirewall
    {
        private static NetFwTypeLib.INetFwMgr GetFirewallManager()
        {
            return Activator.CreateInstance(Type.GetTypeFromCLSID(Guid.Parse("{304CE942-6E39-40D8-943A-B913C40C9CD4}"))) as NetFwTypeLib.INetFwMgr;
        }

        public static void EnablePortRule(string name, int port, NetFwTypeLib.NET_FW_SCOPE_ scope, NetFwTypeLib.NET_FW_IP_PROTOCOL_ protocol, NetFwTypeLib.NET_FW_IP_VERSION_ ipVersion)
        {
            // An empty name is rejected as well as a null one.
            if (string.IsNullOrEmpty(name)) { throw new ArgumentNullException(nameof(name)); }

            var fwMgr = GetFirewallManager();
            var portRule =
                fwMgr
                .LocalPolicy
                .CurrentProfile
                .GloballyOpenPorts
                .OfType<NetFwTypeLib.INetFwOpenPort>()
                .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

            // An existing rule is only re-enabled; its port, scope, protocol and IP version are
            // left unchanged.
            if (portRule != null)
            {
                // Update the port rule if it's been disabled to make sure it is enabled
                if (!portRule.Enabled)
                {
                    portRule.Enabled = true;
                }
            }
            else
            {
                // Create the port rule since it doesn't exist
                portRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWOpenPort")) as NetFwTypeLib.INetFwOpenPort;
                // A new rule is created from the HNetCfg.FWOpenPort ProgID, filled with the given
                // settings and added already enabled.
                portRule.Name = name;
                portRule.Port = port;
                portRule.Scope = scope;
                portRule.Protocol = protocol;
                portRule.IpVersion = ipVersion;
                portRule.Enabled = true;

                // Add the rule
                fwMgr
                .LocalPolicy
                .CurrentProfile
                .GloballyOpenPorts
                .Add(portRule);
            }
        }

        public static void DisablePortRule(string name)
        {
            var portRule =
                GetFirewallManager()
                .LocalPolicy
                .CurrentProfile
                .GloballyOpenPorts
                .OfType<NetFwTypeLib.INetFwOpenPort>()
                .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

            // A missing rule is not treated as an error.
            if (portRule != null)
            {
                portRule.Enabled = false;
            }
        }
    }
}
