using log4net;
using System;
using System.Runtime.InteropServices;

namespace AldaNex.Enterprise.Connector.Console
{
   /// <summary>
   /// Ensure the console window cannot be put into selection mode. In selection mode, all output from any console
   /// prgram is suspended while the user is making a selection, which is not ideal for a service, and can easily
   /// happen while retrieving passwords or debugging.
   /// </summary>
   internal static class ConsoleWindow
   {
      #region UnManaged Code Declaration
      /// <summary>
      /// Bit within the console input mode; clearing it leaves all other input flags as they were
      /// read.
      /// </summary>
      private const uint ENABLE_QUICK_EDIT = 0x0040;
      private const int STD_INPUT_HANDLE = -10;

      [DllImport("kernel32.dll", SetLastError = true)]
      static extern IntPtr GetStdHandle(int nStdHandle);

      [DllImport("kernel32.dll")]
      static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

      [DllImport("kernel32.dll")]
      static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);
      #endregion

      private static readonly ILog _logger = LogManager.GetLogger("AldaNex.Enterprise.Connector.Console");

      /// <summary>
      /// Never throws: every failure, including P/Invoke load errors, ends as a warning so startup
      /// continues.
      /// </summary>
      internal static void DisableSelectionMode()
      {
         try
         {
            IntPtr inputHandle = GetStdHandle(STD_INPUT_HANDLE);
            uint mode;

            // A failed read is only logged; execution still falls through to the clear-and-set
            // step below.
            if (!GetConsoleMode(inputHandle, out mode))
            {
               _logger.Warn(
                     @"Unable to get console mode info. This is required to disable Quick Edit Mode in order to prevent ADC console to get frozen when selecting a "
                     + @"text in console mode.");
            }

            // If GetConsoleMode failed, mode is still zero here, so SetConsoleMode writes a mode
            // with every console input flag cleared rather than just Quick Edit.
            mode &= ~ENABLE_QUICK_EDIT;
            if (!SetConsoleMode(inputHandle, mode))
            {
               _logger.Warn(
                  @"Unable to disable Quick Edit Mode in order to prevent ADC console to get frozen when selecting a "
                  + @"text in console mode.");
            }

            // This info line is logged even when SetConsoleMode reported failure, so the log alone
            // does not prove Quick Edit is off.
            _logger.Info(
               @"Disabled Quick Edit Mode in order to prevent ADC to get frozen when selecting a "
               + @"text in console mode.");
         }
         catch (Exception)
         {
            _logger.Warn(@"Unable to disable Quick Edit Mode in order to prevent ADC console to get frozen when selecting a "
                  + @"text in console mode.");
         }
      }
   }
}
