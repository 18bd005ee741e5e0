using System.ServiceProcess;
using AldaNex.Enterprise.Security;

namespace AldaNex.Enterprise.Connector.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {

            // Called before ServiceBase.Run so it precedes any work the service starts.
            SecurityUtil.SetSupportedSecurityProtocolToSecured();

            ServiceBase.Run(new ServiceBase[]
				{
					new ConnectorWindowsService()
				});
        }
    }
}
