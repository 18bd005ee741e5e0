/*
 * Runs a one-off discovery check that prints environment and version details, walks the Active
 * Directory forest, and for each domain found tries to open both a normal directory connection and
 * a global catalog connection, printing the configuration naming context each one reports.
 * Discover builds the discovery service with OnDomainFound as its handler, so each found domain
 * passes from GetDirectoryForestV2 through OnDomainFound into tryToConnect. All results go to the
 * console, and both handlers catch every exception and print it, so no exception leaves them.
 */
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Services;
using System;
using System.Text;

namespace AldaNex.Enterprise.Connector.Console
{
   class Diags
   {

      public void Discover()
      {
         System.Console.WriteLine(EnvironmentInfo.Dump(string.Empty, Configuration.VersionDetails));
         // The Func passed here returns 1 for every string, and the last two callbacks write their
         // text straight to the console.
         ActiveDirectoryDiscoveryService active = new ActiveDirectoryDiscoveryService(null,
                  AldaNex.Enterprise.Connector.Properties.Settings.Default.IsFindAllDomainControllersEnabled,
                  AldaNex.Enterprise.Connector.Properties.Settings.Default.LdapConnectionUseServerDnsName,
            new EventHandler(OnDomainFound),
            new Func<String, Int32>((o) => { return 1; }), s => System.Console.WriteLine(s), s => System.Console.WriteLine(s));
         active.GetDirectoryForestV2();
         // The handler is removed only after the forest walk has finished, and clean is then
         // called on the service.
         active.OnDomainFound -= new EventHandler(OnDomainFound);
         active.clean();
      }

      private void OnDomainFound(object sender, EventArgs e)
      {
         StringBuilder output = new StringBuilder();
         try
         {
            output.AppendLine("\r\n***************************\tOnDomainFound\t***************************");
            var args = e as ActiveDirectoryDiscoveryService.DomainDiscovertyEventArgs;
            // If the event args are not of the expected type, the cast yields null and the
            // resulting exception is caught below and printed.
            tryToConnect(args.DirectoryTree.DnsDomainName);
         }
         catch (Exception ex)
         {
            System.Console.WriteLine(ex.ToString());
         }
      }

      private void tryToConnect(String dnsDomainName)
      {
         var output = new StringBuilder();
         try
         {
            output.AppendLine("\r\n***************************\t" + dnsDomainName + "\t***************************");
            Configuration config = new Configuration("");
            output.AppendLine(@" CreateDirectoryService ");
            using (var forestConfigDirectory = config.DirectoryService.CreateDirectoryService(dnsDomainName, null, config.Connector.DomainControllerWhiteList, false, null))
            {
               output.AppendLine("\tNamingContextDN:" + forestConfigDirectory.GetNamingContextDN(NamingContext.ConfigurationNamingContext));

               output.AppendLine(@" CreateDirectoryService Global");
               // Same call as above except that the fourth argument is true, which is the
               // connection this output labels Global.
               using (var forestGlobalCatalog = config.DirectoryService.CreateDirectoryService(dnsDomainName, null, config.Connector.DomainControllerWhiteList, true, null))
               {
                  output.AppendLine("\tNamingContextDN:" + forestGlobalCatalog.GetNamingContextDN(NamingContext.ConfigurationNamingContext));

                  // The gathered text is printed here only when both connections succeed; on
                  // failure the catch prints whatever was gathered up to the failing step, then
                  // the exception.
                  output.AppendLine("******************************************************"); System.Console.WriteLine(output.ToString());
               }
            }
         }
         catch (Exception ex)
         {
            System.Console.WriteLine(output.ToString());
            System.Console.WriteLine(ex);
            System.Console.WriteLine("\r\n\r\n\r\n");
         }
      }
   }
}
