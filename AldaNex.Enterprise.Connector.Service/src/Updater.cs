/*
 * Watches a folder for two trigger files and acts on each after a 3 second delay through one-shot
 * timers. A created AutoUpdate.bat is read by RunIt. When UpdaterStarter reports a pending update,
 * RunIt copies a new updater executable into the install folder and launches it. A created
 * restart.dat makes Restart call the service's stop callback and start it again 3 seconds later.
 * The _UpdateQue flag is set when a trigger is accepted and cleared only by Restart.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Linq;
using AldaNex.Enterprise.Connector.UpdateProxy;
using AldaNex.Enterprise.Connector.Service;

namespace AldaNex.Enterprise.Connector.Service
{
    public class Updater
    {
        private bool _UpdateQue;

        /// <summary>
        /// Static path of the last AutoUpdate.bat seen; the service deletes that file on each
        /// start.
        /// </summary>
        private static string _fileName;


        public const string RESTARTFILENAME = "restart.dat";

        private FileSystemWatcher _fs;
        private Timer _updateTimer;
        private Timer _restartTimer;
        private Timer _startTimer;
        private string MyLocation;
        private Action OnStop;
        private Action<string[]> OnStart;

        public static string FileName
        {
            get { return _fileName; }
        }
        
        private string sourcepath = string.Empty;
        private string backuppath = string.Empty;
        private string targetpath = string.Empty;


        public Updater(string mylocatoin, Action onStop, Action<string[]> onStart)
        {
            MyLocation = mylocatoin;
            OnStart = onStart;
            OnStop = onStop;
            // Both timers start disabled, with due time and period of -1, and only _fs_Created
            // arms them.
            _updateTimer = new Timer(RunIt, null, -1, -1);
            _restartTimer = new Timer(Restart, null, -1, -1);
        }

        public void StartListening(string location)
        {
            if (_fs == null)
            {
                // Reports only files created directly in location, and location stays fixed after
                // the first call.
                _fs = new FileSystemWatcher(location, "*.*");
                _fs.EnableRaisingEvents = true;
                _fs.Created += _fs_Created;
            }
        }

        private void Restart(object o)
        {
            Logger.Info("Restart onstop null- " + (OnStop == null));
            Logger.Info("Restart onstart null- " + (OnStart == null));            
            OnStop();
            Logger.Info("Retsrt called onstop");
            // Held in a field so the one-shot start timer is not collected before it fires after
            // 3000 ms.
            _startTimer = new Timer((i) =>
            {
                Logger.Info("Restart calling onstart");
                OnStart(null);
                Logger.Info("Restart called onstart");
            }, null,3000, -1);
            _UpdateQue = false;


        }


        private void RunIt(object o)
        {
            try
            {
                string txt = File.ReadAllText(_fileName);
                // Splits on double quotes and drops empty pieces, so the text "a" "b" yields a, a
                // single space, and b. That is the three pieces required, and args[0] is the
                // folder holding the new updater.
                var args = txt.Split(new[] { "\"" }, StringSplitOptions.RemoveEmptyEntries);
                Logger.InfoFormat("Read [{0} - {1}]", new object[] { args.Count(), txt });

                if (args.Count() == 3)
                {
                    Logger.Info("Delete AutoUpdate.bat");
                    File.Delete(_fileName);

                    Logger.Info("Checking for update");

                    if (UpdaterStarter.NeedsUpdate())
                    {
                        Logger.Info("Copying new updater");
                        try
                        {
                            File.Copy(Path.Combine(args[0], "AldaNex.Enterprise.Connector.Service.Updater.exe"),
                                Path.Combine(MyLocation, "AldaNex.Enterprise.Connector.Service.Updater.exe") , true);

                            Logger.Info("Launching Update");

                            UpdaterStarter.LaunchUpdater();
                        }
                        catch (Exception updateError)
                        {
                            Logger.Info("Failed to update");
                            Logger.Error(updateError);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void _fs_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (e.FullPath.Contains("AutoUpdate.bat") ||
                    e.Name.Contains("AutoUpdate.bat") && !_UpdateQue)
                {
                    _UpdateQue = true;
                    _fileName = e.FullPath;
                    // Arms the one-shot timer, so RunIt reads the file 3000 ms after its creation
                    // is reported.
                    _updateTimer.Change(3000, -1);
                }
                else if (e.FullPath.Contains(RESTARTFILENAME) || e.Name.Contains(RESTARTFILENAME) && !_UpdateQue)
                {
                    Logger.Info("restart.dat detected");
                    _UpdateQue = true;
                    _restartTimer.Change(3000, -1);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }    
}
