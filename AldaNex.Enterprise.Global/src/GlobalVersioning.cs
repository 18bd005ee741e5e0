/*
 * Keeps one process-wide, lazily created version record, read from a named assembly's product file
 * version, or from its assembly version when that read throws. The first Instance access builds
 * it. FullVersion gives four dot-separated parts, Version gives the first three, and Source says
 * which lookup succeeded.
 */
using System;
using System.Diagnostics;
using System.Reflection;
namespace AldaNex.Enterprise.Global
{
    public class GlobalVersioning
    {
        public enum VersionSource {
            GLOBAL_VERSION,
            FILE_VERSION,
            ASSEMBLY_VERION,
            ERROR
        };
        /// <summary>
        /// Lock object guarding creation; the second null check inside the lock stops two threads
        /// that both saw null from each building an instance.
        /// </summary>
        private static object _sync = new object();
        private static GlobalVersioning _instance = null;
        public static GlobalVersioning Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_sync)
                    {
                        if (_instance == null)
                        {
                            _instance = new GlobalVersioning();
                        }
                    }
                }
                return _instance;
            }
        }
        private GlobalVersioning() {
            // ERROR is only the starting value, and the lookup below overwrites it through its out
            // parameter; if loading the assembly throws, construction and Instance throw too.
            _source = VersionSource.ERROR;
            if (versionString == null)
            {
                versionString = VersionFromExecutingAssembly(out _source);
            }
            else
            {
                _source = VersionSource.GLOBAL_VERSION;
            }
        }
        private string versionString;
        public VersionSource Source { get { return _source; } }
        private VersionSource _source;
        public string FullVersion {
            get { return versionString; }
        }
        public string Version {
            get {
                // we are sure that version has only three separators
                string[] t = versionString.Split('.');
                return string.Format("{0}.{1}.{2}", t[0], t[1], t[2]);
            }
        }
        private static string VersionFromExecutingAssembly(out VersionSource source)
        {
            Assembly asm = Assembly.Load("AldaNex.Enterprise.Connector");
            string path = asm.Location;
            try { 
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                source = VersionSource.FILE_VERSION;
                return string.Format("{0}.{1}.{2}.{3}",
                    version.ProductMajorPart,
                    version.ProductMinorPart,
                    version.ProductBuildPart,
                    version.ProductPrivatePart);
            } catch { }
            // Reached only when reading the file version info threw, since the empty catch above
            // swallows any exception from it.
            AssemblyName assname = asm.GetName();
            source = VersionSource.ASSEMBLY_VERION;
            return string.Format("{0}.{1}.{2}.{3}",
                assname.Version.Major,
                assname.Version.Minor,
                assname.Version.Build,
                assname.Version.Revision);
        }
    }
}
