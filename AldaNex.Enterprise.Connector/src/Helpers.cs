/*
 * Gathers static helpers used across the connector. The nonull wrappers let a caller evaluate a
 * chain of property or index accesses and get a fallback instead of certain exceptions.
 * sslStreamHelper builds on the prefixed string overload, so each diagnostic line holds either the
 * value or the exception text. DPAPIEncryptionHelper round-trips strings through machine-scoped
 * protection and Base64, and StatusReport holds process-wide state that its ToString turns into a
 * single-line XML document.
 */
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;
using AldaNex.Enterprise.DirectoryServices;
using System.Reflection;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;


namespace AldaNex.Enterprise.Connector
{
    public static class Helpers
    {
        /// <summary>
        /// Returns act's result, or defaultvalue (null unless given) when act throws
        /// NullReferenceException, IndexOutOfRangeException or ArgumentOutOfRangeException; any
        /// other exception propagates. For example, () =&gt; list[5] on a three-item List throws
        /// ArgumentOutOfRangeException, and the default comes back.
        /// </summary>
        public static T nonull<T>(Func<T> act, T defaultvalue=null)
            where T : class
        {
            try
            {
                return act();
            }
            catch (NullReferenceException)
            {
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentOutOfRangeException) { }
            return defaultvalue;
        }

        /// <summary>
        /// This is the value-type counterpart. It has no fallback parameter and returns default(T)
        /// on the same three exceptions, so it gives 0 for int and false for bool.
        /// </summary>
        public static T nonull<T>(Func<T> act) where T:struct
        {
            try
            {
                return act();
            }
            catch (NullReferenceException)
            {
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentOutOfRangeException) { }
            return default(T);
        }

        /// <summary>
        /// Catches every exception, so the result always starts with prefix. With prefix
        /// "RevocationFlag - " and act returning "EntireChain", the result is "RevocationFlag -
        /// EntireChain"; on failure, the exception text follows the prefix instead.
        /// </summary>
        public static string nonull(Func<string> act, string prefix)
        {
            try
            {
                return prefix + act();
            }
            catch (Exception e)
            {
                return prefix + e.ToString();
            }
        }

        /// <summary>
        /// Returns true when a completes and false on any exception. The exception is logged
        /// through logger.Error(msg, e) when a logger is given, and a failure inside logging is
        /// swallowed too, so it does not escape.
        /// </summary>
        public static bool noexception(Action a, ILog logger = null, string msg = "")
        {
            try
            {
                a();
                return true;
            }
            catch (Exception e)
            {
                try
                {
                    if (logger != null)
                    {
                        logger.Error(msg, e);
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Double-checked locking: predicate is tested first without the lock, so a false result
        /// skips locking. It is tested again under the lock because another thread may have changed
        /// the state in between. predicate can therefore run twice per call, and a null argument
        /// makes the call do nothing.
        /// </summary>
        public static void locked(this Object lockObject, Func<bool> predicate, Action action)
        {
            if(predicate!=null && lockObject!=null && action!=null)
                if (predicate())
                    lock (lockObject)
                        if (predicate())
                            action();
        }


        public static class Folders
        {
            /// <summary>
            /// Lazily filled by ConfigFolder and kept for the rest of the process.
            /// </summary>
            static string _configFolder;
            public static string CurrentVersoinFolder
            {
                get
                {
                    return rootFolder;
                }
            }

            public static bool EnsureFolder(string newFolder)
            {
                if (!Directory.Exists(newFolder))
                {
                    Directory.CreateDirectory(newFolder);
                }
                return Directory.Exists(newFolder);
            }


            static string rootFolder
            {
                get
                {
                    // Prefers the AppDomain's cache path when one is configured. Otherwise it uses
                    // the directory of the executing assembly's file.
                    if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.SetupInformation.CachePath))
                    {
                        return AppDomain.CurrentDomain.SetupInformation.CachePath;
                    }

                    return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                }
            }

            public static string ConfigFolder
            {
                get
                {
                    if (_configFolder == null)
                    {
                        // Directory of the process's main executable, computed on first use and
                        // then cached. This can differ from rootFolder when this assembly is
                        // loaded from another location.
                        _configFolder = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    }
                    return _configFolder;
                }
            }
        }




        public static class sslStreamHelper
        {
            /// <summary>
            /// Each property is read through the prefixed nonull overload, so one failing property
            /// becomes a line of exception text instead of ending the dump. The outer catch handles
            /// anything else; for example, a null chain throws at the first ChainPolicy access, and
            /// the exception text is appended after the "X509Chain" header.
            /// </summary>
            public static string chainasstring(X509Chain chain)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("X509Chain");
                try {
                    if (chain.ChainPolicy != null)
                    {
                        sb.AppendLine("Chain Policy");
                        sb.AppendLine(nonull(() => chain.ChainPolicy.RevocationFlag.ToString(), "RevocationFlag - "));
                        sb.AppendLine(nonull(() => chain.ChainPolicy.RevocationMode.ToString(), "RevocationMode - "));
                        sb.AppendLine(nonull(() => chain.ChainPolicy.VerificationFlags.ToString(), "VerificationFlags - "));
                    }
                    sb.AppendLine(nonull(()=>chain.ChainContext.ToString(), "Chain Context: "));
                    if (chain.ChainElements != null)
                    {
                        sb.AppendLine("Chain Elements");
                        foreach (X509ChainElement ce in chain.ChainElements)
                        {
                            sb.AppendLine(nonull(() => ce.Certificate.ToString(), "Chain Element: \t"));
                            if (ce.ChainElementStatus != null)
                                foreach (var ces in ce.ChainElementStatus)
                                    sb.AppendLine(nonull(() => "[" + ces.Status + "-" + ces.StatusInformation + "]", "\tChain Element: \t"));
                        }
                    }

                    if (chain.ChainStatus != null)
                    {
                        sb.AppendLine("ChainStatus");
                        foreach (X509ChainStatus cs in chain.ChainStatus)
                            sb.AppendLine(nonull(() => "\t[" + cs.Status + "-" + cs.StatusInformation + "]", "-->"));
                    }

                }catch(Exception e)
                {
                    sb.AppendLine(e.ToString());
                }
                return sb.ToString();
            }

            /// <summary>
            /// On failure, only the exception text is returned, without the "X509Certificate = "
            /// prefix. A null cert takes that path.
            /// </summary>
            public static string certAsString(X509Certificate cert)
            {
                string s = "X509Certificate = ";
                try
                {
                    s += cert.ToString();
                }
                catch(Exception e)
                {
                    return e.ToString();
                }
                return s;
            }
           
            /// <summary>
            /// A null stream yields only the header line. Otherwise one line reports whether
            /// certificate revocation is checked.
            /// </summary>
            public static string sslStreamAsString(System.Net.Security.SslStream str)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("sslStreamAsString");
                try
                {
                    if (str != null)
                    {
                        sb.AppendLine(string.Format("{0}", nonull(() => str.CheckCertRevocationStatus.ToString(), "CheckCertRevocationStatus: ")));
                    }
                }
                catch (Exception e)
                {
                    sb.AppendLine(e.ToString());
                }
                return sb.ToString();
            }
        }

        

        public static class DPAPIEncryptionHelper
        {
            /// <summary>
            /// Decryption needs the same entropy bytes, so changing them makes every previously
            /// stored value unreadable.
            /// </summary>
            static byte[] additionalEntropy = System.Text.Encoding.ASCII.GetBytes("AldanexADC");
            /// <summary>
            /// Null and empty input come back unchanged. Other text is encoded as UTF-8, protected
            /// with LocalMachine scope and returned as Base64, so only the same machine can
            /// unprotect it.
            /// </summary>
            public static string EncryptString(string plainText)
            {
                if (string.IsNullOrEmpty(plainText))
                {
                    return plainText;
                }
                return System.Convert.ToBase64String(
                    System.Security.Cryptography.ProtectedData.Protect(
                                             System.Text.Encoding.UTF8.GetBytes(plainText),
                                             additionalEntropy,
                                             System.Security.Cryptography.DataProtectionScope.LocalMachine));
            }

            /// <summary>
            /// Reverses EncryptString step by step. Invalid Base64 makes FromBase64String throw
            /// FormatException, and data protected on another machine or altered afterwards makes
            /// Unprotect throw CryptographicException.
            /// </summary>
            public static string DecryptString(string encryptedText)
            {
                if (string.IsNullOrEmpty(encryptedText))
                {
                    return encryptedText;
                }
                System.Byte[] decryptedData = System.Security.Cryptography.ProtectedData.Unprotect(
                                                    System.Convert.FromBase64String(encryptedText),
                                                    additionalEntropy,
                                                    System.Security.Cryptography.DataProtectionScope.LocalMachine);

                return System.Text.Encoding.UTF8.GetString(decryptedData);
            }
        }


        /// <summary>
        /// All members are static, so one report is shared by the whole process, and any code can
        /// set its values.
        /// </summary>
        [Serializable]
        public static class StatusReport
        {
            public static string UserAccount { get; set; }
            public static string ADCVersion { get; set; }
            /// <summary>
            /// The setter discards its value. The getter reads the environment on each call and
            /// returns an empty string if that fails.
            /// </summary>
            public static string MachineName {
                get
                {
                    try
                    {
                        return System.Environment.MachineName;
                    }
                    catch
                    {
                        return string.Empty;
                    }
                }
                set { }
            }
            public static int FieldsCountSentToAldaNex { get; set; }
            public static List<string> ForbidenAttributes { get; set; }
            public static List<DomainStatus> Domains { get; set; }
            public static string Token { get; set; }

            public static int UserSchemaMandatoryAttributeCount { get; set; }
            public static int UserSchemaOptionalAttributeCount { get; set; }
            public static bool UserSchemaOptionalAttributesFound { get; set; }
            public static bool UserSchemaMandatoryAttributesFound { get; set; }
            public static bool UserSchemaScanned { get; set; }

            public static bool LoadingDomainsFromCache { get; set; }
            public static bool LoadingDomainsViaDiscovery { get; set; }

            /// <summary>
            /// Starts both lists empty, so ToString can loop over them unless they are later set to
            /// null.
            /// </summary>
            static StatusReport()
            {
                ForbidenAttributes = new List<string>();
                Domains = new List<DomainStatus>();
            }

            /// <summary>
            /// Static, so it does not override object.ToString. Null string values become empty
            /// elements and booleans are written as "true" or "false". DisableFormatting returns
            /// the whole document on one line.
            /// </summary>
            public static string ToString()
            {

                var root = new XElement("StatusRport");
                root.Add(new XElement("ADCVersion", ADCVersion));
                root.Add(new XElement("MachineName", MachineName));
                root.Add(new XElement("Token" , Token.Mask()));
                root.Add(new XElement("UserAccount", UserAccount));
                root.Add(new XElement("LoadingDomainsFromCache", LoadingDomainsFromCache));
                root.Add(new XElement("LoadingDomainsViaDiscovery", LoadingDomainsViaDiscovery));
                root.Add(new XElement("FieldsCountSentToAldaNex", FieldsCountSentToAldaNex));
                root.Add(new XElement("UserSchemaScanned", UserSchemaScanned));
                root.Add(new XElement("UserSchemaMandatoryAttributeCount", UserSchemaMandatoryAttributeCount));
                root.Add(new XElement("UserSchemaMandatoryAttributesFound", UserSchemaMandatoryAttributesFound));
                root.Add(new XElement("UserSchemaOptionalAttributeCount", UserSchemaOptionalAttributeCount));
                root.Add(new XElement("UserSchemaOptionalAttributesFound", UserSchemaOptionalAttributesFound));

                var na = new XElement("NoAccessUserScemaAttributes");
                foreach (var n in ForbidenAttributes)
                {
                    na.Add(new XElement("Name", n));
                }
                root.Add(na);

                var domains = new XElement("Domains");
                foreach (var d in Domains)
                {
                    domains.Add(d.ToXElement());
                }
                root.Add(domains);

                return root.ToString(SaveOptions.DisableFormatting);
            }

            /// <summary>
            /// Builds a quoted pair such as "a":"b" for Prop("a", "b"); val is inserted exactly as
            /// given.
            /// </summary>
            private static string Prop(string name, string val)
            {
                return "\""+name+"\":\""+val+"\"";
            }

            public static ConnectorProfile Profile { get; set; }

            [Serializable]
            public class DomainStatus
            {
                public DomainStatus()
                {
                }
                public string Name { get; set; }
                public string IP { get; set; }
                public string Error { get; set; }

                public string BaseDN { get; set; }

                /// <summary>
                /// Produces one DomainStatus element whose six children follow a fixed order; null
                /// values become empty elements.
                /// </summary>
                public XElement ToXElement()
                {
                    var root = new XElement("DomainStatus");
                    root.Add(new XElement("Name",Name));
                    root.Add(new XElement("IP", IP));
                    root.Add(new XElement("BaseDN", BaseDN));
                    root.Add(new XElement("Error", Error));
                    root.Add(new XElement("groupError", groupError));
                    root.Add(new XElement("GroupCountFound", GroupCountFound));
                    
                    return root;
                }
                public string groupError { get; set; }

                public int GroupCountFound { get; set; }
            }
        }
    }
}
