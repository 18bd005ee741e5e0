/*
 * Carries out a self-update request. It reads a download URL and an expected SHA-1 from the
 * request. On a thread-pool thread it downloads the package over HTTPS from the one configured
 * host, checks the hash, unzips the package in a fresh timestamped folder, checks the signing
 * certificates of the extracted AldaNex binaries against this running assembly, and writes
 * AutoUpdate.bat. The steps are chained with short-circuit and, so the first failing step stops
 * the rest and triggers Cleanup, which deletes AutoUpdate.bat and the whole timestamped folder. A
 * static busy flag shared by all instances allows one attempt at a time, and Handle replies Ok
 * once an attempt has been started.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using log4net;
using AldaNex.Enterprise.Connector.Contracts;
using static AldaNex.Enterprise.Connector.Helpers;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Validators;

namespace AldaNex.Enterprise.Connector.Handlers
{
    public class SelfUpdateCommandHandler : CommandHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SelfUpdateCommandHandler));
        private readonly IConnectorEventService _eventService;
        private readonly Configuration _config;
        private readonly ServerCertificateValidator _serverCertificateValidator;

        private static bool _Busy = false;

        public SelfUpdateCommandHandler(IConnectorEventService eventService, Configuration config)
        {
            if (eventService == null)
            {
                throw new ArgumentNullException("eventService");
            }
            _eventService = eventService;
            _config = config;
            // The validator is built once here so that its callback can be attached to each
            // download request. It receives the connector section of the configuration.
            _serverCertificateValidator = new ServerCertificateValidator(config.Connector);
        }

        public override string CommandName
        {
            get { return "update_req"; }
        }

        public override CommandMessage Handle(CommandMessage request)
        {
            if (request == null)
            {
                return null;
            }
            var result = new CommandMessage();
            result.WriteLine("cmd", CommandName);
            result.WriteLine("id", request.ReadLine("id"));
            // A second request while one is running gets Failed and queues no work.
            if (_Busy)
            {
                result.WriteResult(CommandMessageResult.Failed);
            }
            else
            {
                _Busy = true;
                try
                {
                    StartSelfUpdateProcess(request);
                }
                catch (Exception ex)
                {
                    var msg = String.Format("Unable to process self update command due to error '{0}'", ex.Message);
                    _logger.Error(string.Format("{0}\r\n{1}", msg, ex));
                    _eventService.Publish(ConnectorEventType.Exception, ex.ToString());
                }
                // Ok only means the request was accepted. Errors thrown while starting are logged
                // and published above, and the background steps report later through
                // notifications.
                result.WriteResult(CommandMessageResult.Ok);
            }
            return result;
        }

        private void StartSelfUpdateProcess(CommandMessage request)
        {
            // These start empty so that the catch below can tell whether a download path was ever
            // chosen before it calls Cleanup.
            string localFilName=string.Empty,url=string.Empty,expectedSha=string.Empty;
            bool includeIt = false;
            try
            {
                url = request.ReadLine("url").Replace("-----",":");
                expectedSha = request.ReadLine("sha");
                // Both values are required. If either is empty, includeIt stays false and the
                // check after this block reports the failure and clears the flag.
                if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(expectedSha))
                {
                    // A malformed URL makes the Uri constructor throw UriFormatException, which
                    // lands in the outer catch.
                    var uri = new Uri(url);
                    // Only the configured host passes. A rejected host also leaves includeIt
                    // false, so nothing is queued.
                    if (IsAcceptableDownloadUriHost(uri))
                    {
                        includeIt = true;
                        _logger.DebugFormat("URL set to:[{0}]",url);
                        // A timestamped folder per attempt keeps extracted files apart. The
                        // 24-hour "HH" is the field the updater parses.
                        var newfolder = Path.Combine(Folders.CurrentVersoinFolder, DateTime.Now.ToString("yyyy_M_dd_HH_mm_ss_UPDATE"));
                        localFilName = Path.Combine(newfolder, uri.Segments.Last());
                        // The local path goes in as the work item state o. Because includeIt is
                        // already true, the code after this block does not clear the busy flag;
                        // the queued work owns it from here.
                        ThreadPool.QueueUserWorkItem( (object o) =>
                        {
                            try
                            {
                            // The order matters. The folder must exist before Download writes into
                            // it, the hash is checked before anything is unpacked, certificates
                            // are checked on the unpacked files, and AutoUpdate.bat is written
                            // only after all else passed. The https test comes after EnsureFolder,
                            // so a non-https URL still creates the folder, which Cleanup then
                            // removes.
                            if (Folders.EnsureFolder(newfolder) && (uri.Scheme.ToLower() == "https") && Download(url, o.ToString())
                                && VerifyDownloadSHA(o.ToString(), expectedSha) && Extract(o.ToString()) &&
                                ValidateFileCertificatdes(o.ToString()) &&
                                WriteNotificationFile(o.ToString()))
                            {
                                _eventService.Publish(ConnectorEventType.Notification,
                                    "Download update completed. Unpacking, updating and restarting underway");
                            }
                            else
                            {
                                Cleanup(o.ToString());
                                _eventService.Publish(ConnectorEventType.Notification, "AutoUpdate Failed");
                            }
                            }
                            catch (Exception ex)
                            {
                                // An exception from any step, such as Extract meeting an existing
                                // file, gets the same cleanup and notification as a false result.
                                _logger.Error(string.Format("AutoUpdate failed because of exception - {0}\r\n{1}", ex.Message, ex));
                                Cleanup(o.ToString());
                                _eventService.Publish(ConnectorEventType.Notification, "AutoUpdate Failed");
                            }
                            finally
                            {
                                // The finally block releases the flag whether the chain succeeded,
                                // returned false or threw.
                                _Busy = false;
                            }
                        }, localFilName);
                    }
                }
                // Reached for missing data and for a rejected host. Both leave no work queued, so
                // the flag has to be cleared here.
                if (!includeIt)
                {
                    _logger.ErrorFormat("AutoUpdate Failed. Requiered data not present [{0}] [{1}]", url, expectedSha);
                    _eventService.Publish(ConnectorEventType.Notification, "AutoUpdate Failed. Requiered data not present");
                    _Busy = false;
                }
            }
            catch (Exception x)
            {
                // Cleanup runs only if localFilName was set before the exception. Its own errors
                // are swallowed so that the flag is still cleared.
                try
                {
                    if (!string.IsNullOrEmpty(localFilName))
                    {
                        Cleanup(localFilName);
                    }
                }
                catch
                {
                }
                _Busy = false;
                _logger.Error(string.Format("AutoUpdate failed because of exception - {0}\r\n{1}", x.Message, x));
            }
        }

        /// <summary>
        /// Builds a chain with online revocation checks on every certificate in it and no relaxed
        /// verification flags. Any entry in ChainStatus fails the check, including an unreachable
        /// revocation server, and only the first status is logged.
        /// </summary>
        private static bool ValidateCert(X509Certificate2 cert)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            // The decision rests on ChainStatus being empty, not on the value Build returns.
            chain.Build(cert);
            if (chain.ChainStatus.Length != 0)
            {
                _logger.InfoFormat("Certificate chain validation failed: [{0}]", chain.ChainStatus[0].Status);
                return false;
            }
            _logger.Debug("Certificate chain validation sucsess");
            return true;
        }

        /// <summary>
        /// All AldaNex.*.dll/.exe files in the extraction folder must be signed with a verifying
        /// certificate whose subject and public key length match this running assembly. An unsigned
        /// file throws and aborts. With no matching files, All returns true.
        /// </summary>
        private bool ValidateFileCertificatdes(string p)
        {
            try
            {
                // The reference certificate comes from this running assembly's Authenticode
                // signature. If that assembly is unsigned, CreateFromSignedFile throws and the
                // catch returns false.
                var location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                _logger.DebugFormat("Looking for certificate in: [{0}]", location);
                var CurrentCert = new X509Certificate2(X509Certificate.CreateFromSignedFile(location));
                var currentPublicKey = CurrentCert.GetPublicKey();

                _logger.DebugFormat("key length [{0}]",currentPublicKey.Length);

                _logger.DebugFormat("Looking for extracted files here [{0}]", Path.GetDirectoryName(p));
                // The scan covers the folder that holds the downloaded zip, which is also where
                // Extract unpacked it. The AldaNex. prefix test is case-sensitive, while the
                // extension test is not. Each file's certificate must also pass Verify and
                // ValidateCert, and All stops at the first file that fails.
                return new DirectoryInfo(Path.GetDirectoryName(p)).GetFiles().Where(
                    fil =>
                        fil.Name.StartsWith("AldaNex.") &&
                        (fil.Extension.ToLower() == ".dll" || fil.Extension.ToLower() == ".exe"))
                    .Select(fil =>
                        new { fil, ok = ((Func<String, bool>)(s =>
                    {
                        _logger.DebugFormat("going to examin [{0}]", s);
                        return true;
                    }))(fil.FullName)
                    })
                    .Select(a =>  new { fil = a, cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(a.fil.FullName)) }).Select(
                            a => new { a, Valid = ((Func<X509Certificate2, bool>)(s =>
                            {
                                _logger.DebugFormat("Cert Val [{0}]",s==null);
                                return true;
                            }))(a.cert) })
                        .Select(a => new
                        {
                            Cert = a.a.cert,
                            name = a.a.fil.fil.Name,
                            Valid = a.a.cert.Verify(),
                            OfEqualLength = currentPublicKey.Length.Equals(a.a.cert.GetPublicKey().Length)
                        }).All(f => (f.Valid && f.OfEqualLength && (f.Cert.Subject == CurrentCert.Subject) && ValidateCert(f.Cert)));
            }
            catch (Exception ex)
            {
                // An unsigned file or any other throw is published as SelfUpdate Aborted and
                // yields false, so the chain stops and Cleanup runs.
                _logger.ErrorFormat("SelfUpdate Aborted. Error while attempting to validate file certificates: [{0}] -> {1}", ex.Message, ex.ToString());
                _eventService.Publish(ConnectorEventType.Notification, string.Format("SelfUpdate Aborted. Error while attempting to validate file certificates: [{0}]", ex.Message));
                return false;
            }
        }

        private bool VerifyDownloadSHA(string p, string expectedsha)
        {
            bool pass = false;
            var sha1 = new SHA1CryptoServiceProvider();
            using (var fs = System.IO.File.Open(p, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // The hash is compared as BitConverter text: uppercase hex pairs joined by
                // hyphens, such as 0A-1B-2C. The comparison is exact and case-sensitive, so the
                // sha line must arrive in that form.
                pass = BitConverter.ToString(sha1.ComputeHash(fs)) == expectedsha;
                fs.Close();
            }
            var message = string.Format("hash match [{0}]",pass);
            if (!pass)
            {
                _eventService.Publish(ConnectorEventType.Notification, "Downloaded SHA mismatched expected SHA while attempting to autoupdate. Update aborted!");
                _logger.Error(message);
            }
            else
            {
                _logger.Info(message);
            }
            return pass;
        }

        private bool Extract(string localFileName)
        {
            // The zip is unpacked into its own timestamped folder, so the zip and its contents end
            // up side by side.
            if (File.Exists(localFileName))
            {
                // Throws if an extracted file already exists; the exception is caught by the
                // queued work instead of returning false.
                ZipFile.ExtractToDirectory(localFileName, Path.GetDirectoryName(localFileName));
                _logger.InfoFormat("Extracted {0} [COMPLETE]", localFileName);
                return true;
            }
            _logger.ErrorFormat("Extraction file does not exist: [{0}]",localFileName);
            return false;
        }

        private bool WriteNotificationFile(string localFileName)
        {
            try
            {
                var currentFolder = Folders.CurrentVersoinFolder;
                // With {0} a double quote, the text is three quoted values written with no spaces
                // between them: the new package folder, v_ plus the version with dots turned into
                // underscores, and the current folder. For version 2.5.1 the middle value is
                // v_2_5_1, giving "newfolder""v_2_5_1""currentfolder".
                var cmdLine = string.Format("{0}{1}{0}{0}{2}{0}{0}{3}{0}", "\"", Path.GetDirectoryName(localFileName),
                    "v_" + Configuration.Version.Replace(".", "_"),currentFolder);
                // This is the last step in the chain, so the file is written only when every
                // earlier step passed.
                File.WriteAllText(Path.Combine(currentFolder, "AutoUpdate.bat"), cmdLine);
                _logger.InfoFormat("AutoUpdate.bat written");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        private bool Download(string url, string localFileName)
        {
            try
            {
                _logger.DebugFormat("Downloading {0} [START]", url);
                // set up our download request
                var request = HttpWebRequest.CreateHttp(url);
                request.Method = "GET";
                // The limit is 1000*60 ms, or 60 seconds, for obtaining the response. Reads from
                // the response stream fall under the separate ReadWriteTimeout, which is left at
                // its default.
                request.Timeout = 1000*60;
                request.KeepAlive = true;
                // The system proxy is used with the process's default network credentials.
                var iwProxy = WebRequest.GetSystemWebProxy();
                if (iwProxy != null)
                {
                    iwProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    request.Proxy = iwProxy;
                }
                request.UserAgent = "ADC " + Configuration.Version;
                // The configured validator decides whether the server's TLS certificate is
                // accepted for this request.
                request.ServerCertificateValidationCallback += _serverCertificateValidator.ServerCertificateValidationCallback;
                // Redirects are not followed, so a 3xx response comes back as the response itself
                // and is rejected below instead of leading on to another location.
                request.AllowAutoRedirect = false;
                using (var httpResponse = (HttpWebResponse) request.GetResponse())
                {
                    if (DoesUriResponseHaveAnyRedirects(httpResponse))
                    {
                        throw new Exception("Url redirect is not allowed for selfupdate");
                    }
                    // The body is copied in 1024-byte chunks until Read returns 0 at the end of
                    // the stream.
                    var buff = new byte[1024];
                    using (var remoteStream = File.OpenWrite(localFileName))
                    {
                        using (var stream = httpResponse.GetResponseStream())
                        {

                            var size = stream.Read(buff, 0, buff.Length);
                            while (size > 0)
                            {
                                remoteStream.Write(buff, 0, size);
                                size = stream.Read(buff, 0, buff.Length);
                            }
                        }
                        remoteStream.Flush();
                        remoteStream.Close();
                    }
                }
                _logger.DebugFormat("Downloading {0} [COMPLETE]", localFileName);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including the redirect exception or a rejected server certificate,
                // is published and logged. Returning false then stops the chain.
                _eventService.Publish(ConnectorEventType.Exception, ex.ToString());
                _logger.Error("Error downloading file:", ex);
            }
            return false;
        }

        private static bool DoesUriResponseHaveAnyRedirects(HttpWebResponse response)
        {
            var statusCode = (int) response.StatusCode;
            // Any status from 300 to 399 inclusive counts, for example 302 or 304.
            return statusCode >= 300 && statusCode <= 399;
        }

        private bool IsAcceptableDownloadUriHost(Uri uri)
        {
            // The host must match the configured host exactly, ignoring case. A subdomain of that
            // host does not match, and the port is not compared.
            return !string.IsNullOrEmpty(uri.Host)
                && uri.Host.Equals(Settings.Default.AcceptableDownloadUriHost, StringComparison.OrdinalIgnoreCase);
        }

        private void Cleanup(string localFilName)
        {
           // The two deletions are attempted independently, each swallowing its own errors, so a
           // failure to delete AutoUpdate.bat does not stop the folder removal.
           try
            {
                if (File.Exists(Path.Combine(Folders.CurrentVersoinFolder, "AutoUpdate.bat")))
                {
                    File.Delete(Path.Combine(Folders.CurrentVersoinFolder, "AutoUpdate.bat"));
                }
            }
            catch
            {

            }
            try
            {
                // The whole timestamped folder is removed recursively, taking the zip, the
                // extracted files and anything else in it.
                if (Directory.Exists(Path.GetDirectoryName(localFilName)))
                {
                    Directory.Delete(Path.GetDirectoryName(localFilName), true);
                }
            }
            catch
            {
            }
        }
    }
}
