/*
 * Entry point for the console connector: it logs the attribute configuration check, sets the
 * security protocol, and then either runs the diagnostics for the "/d" argument or starts the
 * connector. In normal mode it reads a directory token, builds the configuration and a
 * ForestConnectorController, starts the controller on a thread-pool thread, and blocks the main
 * thread on a ManualResetEvent. That event is set by Ctrl+Break or by a failed start, after which
 * Stop is called and the program waits for a key. Ctrl+C only prints the controller's report.
 */
using log4net;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Security;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace AldaNex.Enterprise.Connector.Console
{
   internal class Program
   {
      private static readonly ILog _logger = LogManager.GetLogger("AldaNex.Enterprise.Connector.Console");

      private static void Main(string[] args)
      {
         _logger.Info($"Config SpecialDirectoryAttributes: {DirectoryAttributeFormatCollection.Validate()}");

         SecurityUtil.SetSupportedSecurityProtocolToSecured();
         // Exactly one argument is needed; it is compared lower-cased and trimmed, so " /D " also
         // selects diagnostics.
         if (args != null && args.Length == 1 && args[0].ToLower().Trim() == "/d")
         {
            Diags diags = new Diags();
            diags.Discover();
            System.Console.WriteLine("test complete");
            System.Console.ReadKey();
            return;
         }

         // If this is being run under a debugger, don't mess with console window selection mode.
         if (!Debugger.IsAttached)
         {
            ConsoleWindow.DisableSelectionMode();
         }

         AppDomain.CurrentDomain.SetCachePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
         string directoryToken = null;
         try
         {
            // If reading the token or dumping the environment throws, the message is shown and the
            // process exits with -1 after a key press, so the configuration below is never built.
            directoryToken = DirectoryTokenMgr.GetDirectoryToken_static();
            _logger.Info(EnvironmentInfo.Dump(string.Empty, Configuration.VersionDetails));
         }
         catch (Exception ex)
         {
            System.Console.WriteLine(ex.Message);
            System.Console.WriteLine();
            System.Console.WriteLine("Press an key to exit!");
            System.Console.ReadKey();
            Environment.Exit(-1);
         }

         Configuration configuration = new Configuration(directoryToken);
         ManualResetEvent stopEvent = new ManualResetEvent(false);
         ForestConnectorController forestConnectorController = new ForestConnectorController(configuration);

         System.Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
         {
            // Cancelling keeps the process alive for both keys: Ctrl+C clears the screen and
            // prints the report, while any other special key (Ctrl+Break) starts shutdown by
            // setting the stop event.
            e.Cancel = true;

            if (e.SpecialKey == ConsoleSpecialKey.ControlC)
            {
               System.Console.Clear();
               System.Console.WriteLine(forestConnectorController.Report() + "\r\n");
               e.Cancel = true;
            }
            else
            {
               _logger.Info("# Connector Shutdown [Start]");
               stopEvent.Set();
            }
         };

         // Start runs on a pool thread so the main thread can wait; if Start throws, setting the
         // event lets the main thread go on to Stop instead of waiting forever.
         ThreadPool.QueueUserWorkItem(new WaitCallback(
            (state) =>
            {
               try
               {
                  forestConnectorController.Start();
               }
               catch (Exception e)
               {
                  _logger.Error(string.Format("Active Directory Connector was unable to start due to error '{0}'", e.Message), e);
                  stopEvent.Set();
               }
            }));

         stopEvent.WaitOne(Timeout.Infinite);
         forestConnectorController.Stop();

         _logger.Info("# Connector Shutdown [Complete]");
         System.Console.WriteLine();
         System.Console.WriteLine("Press an key to exit!");
         System.Console.ReadKey();
      }
   }
}
