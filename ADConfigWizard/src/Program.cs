/*
 * Decides which config file the wizard edits, then starts the form. With no arguments it uses
 * ConnectorService.exe.config in the current directory; otherwise the arguments, joined by spaces,
 * name its folder. A Console.exe.config beside it becomes MirrorFileName only if it exists and
 * opens for read and write. Main sets ARGS and calls SetFilename before creating the form.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.ServiceProcess;

namespace ADConfigWizard
{
    static class Program
    {
        public static string FILENAME = "";
        public static string MirrorFileName = null; 
        public static string[] ARGS = null;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ARGS = args;
            SetFilename(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(args));
        }

        public static bool ValidateAccess(string file)
        {
            if (!File.Exists(file))
            {
                return false;
            }

            try
            {
                // Opening for read and write and closing at once probes access; any exception,
                // such as a lock or denied permission, yields false.
                using (File.Open(file, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static ServiceController ADC
        {
            get
            {
                string servicename = "AldaNex Active Directory Connector";
                // Scans every installed service and returns the first whose display name matches
                // exactly; null when none does.
                foreach (ServiceController scTemp in ServiceController.GetServices())
                {
                    if (scTemp.DisplayName == servicename)
                    {
                        return scTemp;
                    }
                }
                return null;
            }
        }

        private static void SetFilename(string[] args)
        {
            string path = "";
            try
            {
                if (args == null || args.Length < 1)
                {
                    FILENAME = Path.Combine(Environment.CurrentDirectory, "ConnectorService.exe.config");

                    string consoleFilename = Path.Combine(Environment.CurrentDirectory, "Console.exe.config");
                    if (ValidateAccess(consoleFilename))
                    {
                        MirrorFileName = consoleFilename;
                    }
                }
                else
                {
                    // Reads ARGS rather than args, so Main must assign ARGS first; arguments C:\My
                    // and Folder become the path "C:\My Folder", rejoining a folder path split at
                    // spaces.
                    for (int i = 0; i < ARGS.Length; i++)
                    {
                        path += (i > 0 ? " " : "") + ARGS[i];
                    }
                    FILENAME = Path.Combine(path, "ConnectorService.exe.config");
                    string mirrorFilename = Path.Combine(path, "Console.exe.config");
                    if (ValidateAccess(mirrorFilename))
                    {
                        MirrorFileName = mirrorFilename;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, such as invalid path characters, are shown in a message box and
                // startup continues.
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
