/*
 * Registers an HTTP service principal name for this machine's fully qualified host name under the
 * current Windows account, by running setspn.exe from the system folder. setspn first lists the
 * account's SPNs, and one is added only when that output lacks "HTTP/" followed by the host name.
 * Success of the add is judged from the tool's output text, and every failure is returned as
 * false.
 */
using log4net;
using System;
using System.IO;

namespace AldaNex.Enterprise.Connector.Workers
{
    public static class SPN
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SPN));

        private static readonly string _fileName;

        static SPN()
        {
            // _setspnFileName is a compile-time constant, so it is available here even though it
            // is declared at the end of the class.
            _fileName = Path.Combine(AldaNex.Enterprise.Utils.Enviroment.GetSystemFolder(), _setspnFileName);
        }

        private static System.Diagnostics.ProcessStartInfo getPSI(string args)
        {
            return new System.Diagnostics.ProcessStartInfo(_fileName, args)
            {
                LoadUserProfile = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        /// <summary>
        /// Waits at most 2000 ms for the process to exit, then reads the redirected standard output
        /// to its end.
        /// </summary>
        private static string runit(System.Diagnostics.ProcessStartInfo psi)
        {
            var p = System.Diagnostics.Process.Start(psi);
            var stdo = p.StandardOutput;
            p.WaitForExit(2000);
            return stdo.ReadToEnd();
        }

        private static bool spnexists(string service)
        {
            // The -l option lists the SPNs registered for the given account; the check is a plain
            // substring search of that output.
            return runit(getPSI("-l " +
                System.Security.Principal.WindowsIdentity.GetCurrent().Name))
                .Contains("HTTP/" + service);
        }

        private static bool addspn(string service)
        {
            var response = runit(getPSI("-s HTTP/" + service + " " +
                System.Security.Principal.WindowsIdentity.GetCurrent().Name));

            // The add counts as successful only when the output contains all three markers:
            // "Registering", the host name and "Updated object".
            return response.Contains("Registering") && response.Contains(service) && response.Contains("Updated object");
        }

        public static bool setspn()
        {
            try
            {
                if (!File.Exists(_fileName))
                {
                    _logger.Info(_fileName + " can not be found");
                    return false;
                }

                // Resolves the machine name through DNS to get the fully qualified host name used
                // in the SPN.
                string currenthostname = System.Net.Dns.GetHostEntry(Environment.MachineName).HostName;

                if (spnexists(currenthostname) == false)
                {
                    var result = addspn(currenthostname);
                    _logger.Info(result + " when attempted to add spn for " + currenthostname);
                    return result;
                }
                else
                {
                    _logger.Info(" spn already exists for:  " + currenthostname);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed DNS lookup or a process error, is logged at Info
                // level and reported as false rather than thrown.
                _logger.Info("while attempting to add spn: " + ex.ToString());
                return false;
            }
        }
        const string _setspnFileName = "setspn.exe";
    }
}
