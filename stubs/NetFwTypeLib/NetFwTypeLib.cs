// Stand-in for the NetFwTypeLib COM interop assembly (the Windows Firewall's legacy INetFwMgr API in
// hnetcfg.dll), written from this project's call sites in 005 WindowsFirewall.cs and
// ProjectInstaller.cs: only the interfaces and enum members they use. It holds no classes: on
// Windows the objects come from COM (HNetCfg.FwMgr, HNetCfg.FWOpenPort); there is no COM here, so
// the installer's firewall step compiles against these and is not run.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_SCOPE_
    {
        NET_FW_SCOPE_ALL
    }

    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    public enum NET_FW_IP_VERSION_
    {
        NET_FW_IP_VERSION_ANY
    }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);
    }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
        bool Enabled { get; set; }
    }
}
