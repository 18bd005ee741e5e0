/*
 * Reads the directory token either from a plain-text file or from an encrypted HKLM registry
 * value. The file is used when it existed at type initialisation; otherwise the registry key path
 * is chosen by process bitness. The instance method forwards to the static lookup, so every
 * instance uses the same source.
 */
using static AldaNex.Enterprise.Connector.Helpers;
using AldaNex.Enterprise.Global;
using System;
using System.Linq;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;

namespace AldaNex.Enterprise.Connector
{
    [Serializable]
    public class DirectoryTokenMgr : ITokenProvider
    {
        public static readonly string AppRegistryKeyName; 
        public const string DirectoryTokenRegistryValueName = "DirectoryToken";
        public const string TOKEN_FILE_NAME = "DirectoryToken.txt";
        /// <summary>
        /// Checked once in the static constructor, so creating or deleting the file later does not
        /// change the chosen source in this process.
        /// </summary>
        static private readonly bool tokenFileExists;


        static DirectoryTokenMgr()
        {
            // The relative file name resolves against the process's current directory.
            if (File.Exists(TOKEN_FILE_NAME))
            {
                tokenFileExists = true;
            }

            // A 64-bit process reads the path under Wow6432Node; a 32-bit process reads the plain
            // Software path.
            if (Environment.Is64BitProcess)
            {
                AppRegistryKeyName = @"Software\Wow6432Node\AldaNex, Inc.\Active Directory Connector";
            }
            else
            {
                AppRegistryKeyName = @"Software\AldaNex, Inc.\Active Directory Connector";
            }
        }

        public string GetDirectoryToken()
        {
            return GetDirectoryToken_static();
        }

        public static string GetDirectoryToken_static()
        {
            if (tokenFileExists)
            {
                return DirectoryTokenFromFile();
            }
            return DirectoryTokenFromRegistry();
        }

        public static string DirectoryTokenFromFile()
        {
            // The whole file content is the token, trimmed of surrounding whitespace.
            return File.ReadAllText(TOKEN_FILE_NAME).Trim();
        }

        public static string DirectoryTokenFromRegistry()
        {
            using (var hive = Registry.LocalMachine)
            {
                using (var key = hive.OpenSubKey(AppRegistryKeyName))
                {
                    // A missing key or value throws before any decryption is tried.
                    if (key == null)
                    {
                        throw new ArgumentNullException(string.Format("Unable to retrieve directory token from registry because the key [{0}] is missing or invalid", AppRegistryKeyName));
                    }

                    var value = key.GetValue(DirectoryTokenRegistryValueName);

                    if (value == null)
                    {
                        throw new ArgumentNullException(string.Format("Unable to retrieve directory token from registry because the value [{0}] does not exist in key [{1}]", DirectoryTokenRegistryValueName, AppRegistryKeyName));
                    }

                    try
                    {
                        // Any exception inside this try, including the empty-token one, is caught
                        // below and rethrown as InvalidOperationException wrapping it. A
                        // CryptographicException from decryption gets its own message naming the
                        // value and key.
                        var directoryToken = DPAPIEncryptionHelper.DecryptString(value.ToString().Trim());

                        if (string.IsNullOrEmpty(directoryToken))
                        {
                            throw new ArgumentNullException(string.Format("Unable to retrieve directory token from registry because the value {0} is empty", DirectoryTokenRegistryValueName));
                        }

                        return directoryToken.ToString().Trim();
                    }
                    catch (CryptographicException e)
                    {
                        throw new InvalidOperationException(string.Format("Unable to retrieve directory token from registry because the value [{0}] is not a valid encrypted string in key [{1}]", DirectoryTokenRegistryValueName, AppRegistryKeyName), e);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException(string.Format("Unable to retrieve {0} from registry key [{1}]", DirectoryTokenRegistryValueName, AppRegistryKeyName), e);
                    }
                }
            }
        }
    }
}
