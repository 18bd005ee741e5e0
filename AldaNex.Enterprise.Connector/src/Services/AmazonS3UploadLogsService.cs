/*
 * Uploads a local log file to Amazon S3 and then deletes the local copy, whether or not the upload
 * succeeded. Upload validates the request and then picks one of two paths. When the
 * configuration's upload-through flag is on and the request has a Url, the file is streamed to
 * that URL with an HTTP PUT. Otherwise the S3 SDK client writes the file to the bucket, using the
 * key, secret and region given to the four-argument constructor. Both paths rely on the
 * certificate validator that the configuration-only constructor builds.
 */
using System;
using System.Net;
using System.Net.Security;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using log4net;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Validators;
using ServiceStack.ServiceInterface;
using ConnectorSettings = AldaNex.Enterprise.Connector.Properties.Settings;

namespace AldaNex.Enterprise.Connector.Services
{
    public class AmazonS3UploadLogsService : IUploadLogsService<AmazonS3UploadLogsService.UploadRequest>
    {
        /// <summary>
        /// SourceFileName is the local path that is read and then deleted. TargetFileName becomes
        /// the S3 object key on the direct path. A non-empty Url selects the PUT path when the flag
        /// allows it, and also removes the credential check in Validate.
        /// </summary>
        public class UploadRequest : IUploadLogsServiceRequest
        {
            public string SourceFileName { get; set; }

            public string TargetFileName { get; set; }

            public string Url { get; set; }
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(AmazonS3UploadLogsService));

        private RegionEndpoint _region;
        private string _apikey = "";
        private string _apisecret = "";
        private string _bucketName = "";
        private ConnectorConfiguration _connectorConfig;
        private readonly ServerCertificateValidator serverCertificateValidator;

        /// <summary>
        /// Chains to the configuration-only constructor first, so the configuration and certificate
        /// validator are set before the key, secret, bucket and region are stored.
        /// </summary>
        public AmazonS3UploadLogsService(ConnectorConfiguration connectorConfig,
            string key, string secret, string bucket, string region) : this(connectorConfig)
        {
            this._apikey = key;
            this._bucketName = bucket;
            this._apisecret = secret;

            // The region is trimmed and lowercased before matching, so " USWest2 " becomes
            // "uswest2" and maps to RegionEndpoint.USWest2. Any other name leaves _region null,
            // and UploadDirectlyToAmazonS3 later rejects that. A null region string throws here.
            switch (region.Trim().ToLower())
            {
                case "useast1":
                    this._region = RegionEndpoint.USEast1;
                    break;
                case "uswest1":
                    this._region = RegionEndpoint.USWest1;
                    break;
                case "uswest2":
                    this._region = RegionEndpoint.USWest2;
                    break;
            }
        }

        public AmazonS3UploadLogsService(ConnectorConfiguration connectorConfig)
        {
            this._connectorConfig = connectorConfig;
            this.serverCertificateValidator = new ServerCertificateValidator(connectorConfig);
        }

        /// <summary>
        /// Callers never see false: success returns true, and any failure is logged at debug level
        /// and rethrown.
        /// </summary>
        public bool Upload(UploadRequest request)
        {


            try
            {
                this.Validate(request);

                // The PUT path needs both the flag and a non-empty Url. With the flag off, a
                // supplied Url is ignored and the direct S3 path runs.
                if (_connectorConfig.UploadLogThroughAldaNex && !string.IsNullOrEmpty(request.Url))
                {
                    UploadThroughAldaNexToAmazonS3(request);
                }
                else
                {
                    UploadDirectlyToAmazonS3(request);
                }
            }
            catch (Exception ex)
            {
                _logger.DebugFormat("Failed to upload the logfile : {0} due to exception: {1}", request.SourceFileName, ex.Message);
                throw ex;
            }
            finally
            {
                // Runs after both success and failure, so the source file is removed even when the
                // upload threw. A failed delete is only logged and does not replace the upload's
                // own exception.
                try
                {
                    System.IO.File.Delete(request.SourceFileName);
                    _logger.Debug("DELETED: " + request.SourceFileName);
                }
                catch (Exception xe)
                {
                    _logger.Debug("DELETED: " + xe.ToString());
                    
                }
            }

            return true;
        }

        /// <summary>
        /// When Url is null or empty, the API key, secret and bucket name must all be non-empty.
        /// When a Url is present, nothing is checked here.
        /// </summary>
        private void Validate(UploadRequest request)
        {
            if (string.IsNullOrEmpty(request.Url))
            {
                if (string.IsNullOrEmpty(this._apikey) || string.IsNullOrEmpty(this._apisecret) || string.IsNullOrEmpty(_bucketName))
                    throw new Exception("Invalid UploadRequest");
            }
        }

        /// <summary>
        /// Virtual, so a subclass can supply the request object used by the PUT path.
        /// </summary>
        protected virtual HttpWebRequest CreateRequest(string url)
        {
            return (HttpWebRequest)WebRequest.Create(url);
        }


        private void UploadThroughAldaNexToAmazonS3(UploadRequest uploadlogRequest)
        {
            HttpWebRequest req = CreateRequest(uploadlogRequest.Url);

            // Uses the system proxy, with the process's default network credentials, whenever one
            // is returned.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            if (proxy != null)
            {
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                req.Proxy = proxy;
            }

            req.KeepAlive = false;

            req.Method = "PUT";
            // UploadLogTimeout is a TimeSpan converted to whole milliseconds, e.g. 2 minutes gives
            // 120000.
            req.Timeout = (int)ConnectorSettings.Default.UploadLogTimeout.TotalMilliseconds;

            // Server certificates on this request are checked by the shared validator rather than
            // by the process-wide default.
            req.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(serverCertificateValidator.ServerCertificateValidationCallback);

            using (var upload = req.GetRequestStream())
            {
                // The file is copied in 8192-byte chunks, so the whole log never has to be held in
                // memory. A Read that returns 0 marks the end of the file.
                byte[] buffer = new Byte[8192];

                using (var file = new System.IO.FileStream(uploadlogRequest.SourceFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {

                    int length = 0;
                    while ((length = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        upload.Write(buffer, 0, length);
                    }
                }
            }

            _logger.Debug("Uploading: " + uploadlogRequest.SourceFileName + " - [START]");
            // GetResponse completes the request and throws WebException on an error status. The
            // response is only disposed; its body is never read.
            using (var resp = req.GetResponse() as HttpWebResponse)
            {
            }
            _logger.Debug("Uploading: " + uploadlogRequest.SourceFileName + " - [COMPLETE]");
        }


        private void UploadDirectlyToAmazonS3(UploadRequest request)
        {
            // _region is still null unless the constructor matched one of the three supported
            // names.
            if(_region == null)
            {
                throw new ArgumentException("region not specified. Make sure server environment region is populated and passed to this service. (USEast1,USWest1,USWest2)");
            }
            _logger.Debug("Uploading: " + request.SourceFileName + " - [START]");
            string keyName = _apikey;
            string secretKeyID = _apisecret;
    
            AmazonS3Config clientConfig = new AmazonS3Config();
            clientConfig.RegionEndpoint = this._region;
            AmazonS3Client client = new AmazonS3Client(keyName, secretKeyID, clientConfig);

            TransferUtility transfer = new TransferUtility(client);

            // Blocks on the asynchronous put, so the method returns only after S3 has accepted the
            // object, or it throws S3's error back to Upload.
            client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = this._bucketName,
                Key = request.TargetFileName,
                FilePath = request.SourceFileName
            }).GetAwaiter().GetResult();

            _logger.Debug("Uploading: " + request.SourceFileName + " - [COMPLETE]");
        }
    }
}
