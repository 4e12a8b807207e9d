/*
 * Wraps a set of S3 clients, one per configured region, and exposes synchronous bucket and object
 * operations on top of them. connect must run first. It builds one AmazonS3Client per
 * RegionEndpoint, applying the proxy settings from setProxy and the timeouts and retry count from
 * CVPIWrapper lookups, and stores each client under its region's system name. Most operations
 * choose a client by bucket region through GetS3Client(regionName), while ListBuckets,
 * GetBucketLocation and GetCanonicalId use the single client chosen earlier by SetServiceURL.
 * Marker-based listing helpers feed both folder deletion, done in batches of up to 1000 keys, and
 * the merge of many objects into one object through server-side multipart part copies.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Amazon;
using System.IO;
using Amazon.S3.Transfer;
using CVVSWrapperLibManaged;

namespace AmazonSDKWrapper
{
    /// <summary>
    /// Holds the per-region clients in m_s3Clients and one current client in m_s3Client;
    /// region-based calls fail until connect has filled the dictionary.
    /// </summary>
    public class AmazonSDKWrapperS3Client
    {
        private const long oneKb = 1024L;
        private const long OneMb = 1048576L;
        /// <summary>
        /// 1048576 × 1024 = 1073741824 bytes, used as the copy range size when the temporary part
        /// objects are merged into the final object.
        /// </summary>
        private const long OneGb = 1048576L*1024;

        /// <summary>
        /// Bytes requested per ReadBytes call in the enhanced download path of GetFileToBuffer.
        /// </summary>
        private const int m_downloadCacheSize = 1024;

        /// <summary>
        /// Key names passed to CVPIWrapper.getRegistryValue in connect; a value only overrides the
        /// SDK default when it passes the checks there (timeouts above 0, retry count 0 or more).
        /// </summary>
        private const string AMAZON_S3_CONNECT_TIMEOUT_REG_KEY = "nAmazonS3ConnectTimeoutInSeconds";
        private const string AMAZON_S3_READ_WRITE_TIMEOUT_REG_KEY = "nAmazonS3ReadWriteTimeoutInSeconds"; 
        private const string AMAZON_S3_MAX_RETRY_COUNT_REG_KEY = "nAmazonS3MaxRetryCount";
        private const string AMAZON_S3_PROXY_BYPASS_LIST_REG_KEY = "sAmazonS3ProxyBypassList";

        /// <summary>
        /// Clients keyed by RegionEndpoint.SystemName; connect fills it, and
        /// GetS3Client(regionName) and SetServiceURL read it.
        /// </summary>
        Dictionary<string, IAmazonS3> m_s3Clients = new Dictionary<string, IAmazonS3>();
        /// <summary>
        /// Stays null until SetServiceURL succeeds, so ListBuckets, DoesBucketExist,
        /// GetBucketLocation, GetCanonicalId and UpdateAcl hit a null reference without that call.
        /// </summary>
        IAmazonS3 m_s3Client = null;
        List<RegionEndpoint> m_regionEndPointList = null;

        /// <summary>
        /// When null, connect builds clients from the config alone, so the SDK resolves credentials
        /// by its own default chain.
        /// </summary>
        private AWSCredentials m_credentials = null;
        private EvDebugWrapper m_logger = null;

        private string m_proxyHost = null;
        private int m_ProxyPort = 0;
        private string m_proxyUserName = null;
        private string m_proxyPassword = null;

        /// <summary>
        /// Splits the bypass-list value read in connect on ';'.
        /// </summary>
        private Char[] PROXY_BYPASS_LIST_DELIMITER_ARRAY = new Char[] { ';' };

        /// <summary>
        /// Only stores its arguments and creates no client; regionEndPointList must be non-null by
        /// the time connect runs because connect iterates it.
        /// </summary>
        public AmazonSDKWrapperS3Client(AWSCredentials credentials, List<RegionEndpoint> regionEndPointList, EvDebugWrapper logger)
        {
            m_regionEndPointList = regionEndPointList;
            m_logger = logger;
            m_credentials = credentials;
        }

        /// <summary>
        /// Proxy values are only copied into configs inside connect, so they must be set before
        /// connect; clients that already exist are not changed.
        /// </summary>
        public void setProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_ProxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }

        #region Client Connection
        /// <summary>
        /// Builds one client per listed region and always returns true. Calling it again replaces
        /// the entry for each listed region and keeps clients of regions no longer listed.
        /// </summary>
        public bool connect()
        {
            string methodName = "AmazonSDKWrapperS3Client::connect";
            // With these starting values the checks below skip each setting, so the SDK default
            // stays unless the lookup stores a positive timeout or a retry count of 0 or more.
            int amazonS3ConnectTimeoutInSeconds = 0;
            int amazonS3ReadWriteTimeoutInSeconds = 0;
            int amazonS3MaxRetryCount = -1;
            List<string> proxyBypassList = null;

            CVPIWrapper pi = new CVPIWrapper();
            pi.getRegistryValue(AMAZON_S3_CONNECT_TIMEOUT_REG_KEY, ref amazonS3ConnectTimeoutInSeconds, int.MinValue, int.MaxValue);
            pi.getRegistryValue(AMAZON_S3_READ_WRITE_TIMEOUT_REG_KEY, ref amazonS3ReadWriteTimeoutInSeconds, int.MinValue, int.MaxValue);
            pi.getRegistryValue(AMAZON_S3_MAX_RETRY_COUNT_REG_KEY, ref amazonS3MaxRetryCount, int.MinValue, int.MaxValue);

             if(amazonS3ConnectTimeoutInSeconds > 0)
                m_logger.Debug(methodName, "Setting the S3 connect timeout to:{0} seconds", amazonS3ConnectTimeoutInSeconds.ToString());

            if (amazonS3ReadWriteTimeoutInSeconds > 0)
                m_logger.Debug(methodName, "Setting the S3 read-write timeout to:{0} seconds", amazonS3ReadWriteTimeoutInSeconds.ToString());

            // A retry count of 0 is accepted and turns SDK retries off; -1 remains the "not set"
            // marker.
            if (amazonS3MaxRetryCount >= 0)
                m_logger.Debug(methodName, "Setting the S3 max. retries count to:{0}", amazonS3MaxRetryCount.ToString());

            // The bypass list is only looked up when a proxy host is set, because it is only
            // applied inside the proxy branch below; it is logged only when the lookup returns
            // true.
            if (!String.IsNullOrEmpty(m_proxyHost) && pi.getRegistryValue(AMAZON_S3_PROXY_BYPASS_LIST_REG_KEY, PROXY_BYPASS_LIST_DELIMITER_ARRAY, ref proxyBypassList))
                m_logger.Debug(methodName, "Setting S3 proxy bypass list to: {0}", String.Join(";", proxyBypassList));

            // Each region gets a fresh AmazonS3Config, so a setting applied for one region cannot
            // carry over to another.
            foreach (RegionEndpoint regionEndPoint in m_regionEndPointList)
            {
                AmazonS3Config config = new AmazonS3Config();
                config.RegionEndpoint = regionEndPoint;

                if (!String.IsNullOrEmpty(m_proxyHost))
                {
                    config.ProxyHost = m_proxyHost;
                    // Proxy credentials are attached only when both the user name and the password
                    // are non-empty; a port of 0 leaves the SDK's default port.
                    if (!String.IsNullOrEmpty(m_proxyUserName) && !String.IsNullOrEmpty(m_proxyPassword))
                        config.ProxyCredentials = new NetworkCredential(m_proxyUserName,m_proxyPassword);
                    if (m_ProxyPort != 0)
                        config.ProxyPort = m_ProxyPort;
                    // The null-conditional comparison is false both when the list was never read
                    // (null) and when it is empty, so neither case sets a bypass list.
                    if (proxyBypassList?.Count > 0)
                        config.ProxyBypassList = proxyBypassList;
                }

                //setting the read write and conenct timeout property
                if(amazonS3ConnectTimeoutInSeconds > 0)
                    config.Timeout = TimeSpan.FromSeconds(amazonS3ConnectTimeoutInSeconds);

                if (amazonS3ReadWriteTimeoutInSeconds > 0)
                    config.ReadWriteTimeout = TimeSpan.FromSeconds(amazonS3ReadWriteTimeoutInSeconds);

                // MaxErrorRetry counts retries after the first attempt, so a value of 2 allows up
                // to three tries of a request.
                if (amazonS3MaxRetryCount >= 0)
                    config.MaxErrorRetry = amazonS3MaxRetryCount;

                IAmazonS3 client = null;
                if (m_credentials == null)
                {
                    client = new AmazonS3Client(config);
                }
                else
                {
                    client = new AmazonS3Client(m_credentials, config);
                }
                // A region whose SystemName is "us-east-1" is stored under "us-east-1";
                // SetServiceURL and GetS3Client look clients up under this same string form.
                m_s3Clients[regionEndPoint.SystemName.ToString()] = client;
            }
            return true;
        }

        /// <summary>
        /// The name is passed by ref to AmazonConnection.GetRegionEndPoint first, so the lookup
        /// uses whatever string that call leaves in it. An unknown name returns false and keeps the
        /// previous selection.
        /// </summary>
        public bool SetServiceURL(string regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            if (!m_s3Clients.ContainsKey(regionName))
                return false;
            m_s3Client = m_s3Clients[regionName];
            return true;
        }

        /// <summary>
        /// Resolves the name the same way as SetServiceURL, but the dictionary indexer throws
        /// KeyNotFoundException when connect built no client for it. Every region-based operation
        /// below goes through this overload.
        /// </summary>
        public IAmazonS3 GetS3Client(string regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return m_s3Clients[regionName];
        }

        public IAmazonS3 GetS3Client()
        {
            return m_s3Client;
        }
        #endregion

        /// <summary>
        /// httpVerb is cast straight to the SDK HttpVerb enum, so the caller's integer must match
        /// that enum's numbering. The URL is signed by the client for bucketRegion and expires at
        /// urlExpiry.
        /// </summary>
        public String GetPreAssignedURL(String bucketName, String key, DateTime urlExpiry, int httpVerb, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            GetPreSignedUrlRequest request = new GetPreSignedUrlRequest()
            {
                BucketName = bucketName,
                Key = key,
                Expires = urlExpiry,
                Verb = (HttpVerb)httpVerb
            };

            return GetS3Client(bucketRegion).GetPreSignedURL(request);
        }

        /// <summary>
        /// autoCloseStream goes into the request and decides whether the SDK closes ms after the
        /// upload. A null response is turned into an exception, so callers never receive null.
        /// </summary>
        public PutObjectResponse PutObject(string bucketName, string key, MemoryStream ms, bool autoCloseStream, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            if (ms == null)
                throw new ArgumentNullException("ms");

            PutObjectRequest request = new PutObjectRequest()
            {
                BucketName = bucketName,
                Key = key,
                InputStream = ms,
                AutoCloseStream = autoCloseStream,
            };
            PutObjectResponse response = GetS3Client(bucketRegion).PutObject(request);
            if (response == null)
                throw new NullReferenceException("PutObjectResponse is null.");
            return response;
        }
        /// <summary>
        /// Puts an object with no body. MergeS3FilesIntoSingleFile uses it with a key ending in '/'
        /// to create the marker object for its temporary part container.
        /// </summary>
        public PutObjectResponse PutObject(string bucketName, string key, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            PutObjectRequest request = new PutObjectRequest()
            {
                BucketName = bucketName,
                Key = key
            };
            PutObjectResponse response = GetS3Client(bucketRegion).PutObject(request);
            if (response == null)
                throw new NullReferenceException("PutObjectResponse is null.");
            return response;
        }

        /// <summary>
        /// Deletes one specific version of a key. versionId is required here, unlike DeleteFile,
        /// which deletes by key through the batch delete.
        /// </summary>
        public DeleteObjectResponse DeleteObject(string bucketName, string key, string versionId, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            if (String.IsNullOrEmpty(versionId))
                throw new ArgumentNullException("versionId");

            DeleteObjectRequest request = new DeleteObjectRequest()
            {
                BucketName = bucketName,
                Key = key,
                VersionId = versionId
            };
            DeleteObjectResponse response = GetS3Client(bucketRegion).DeleteObject(request);
            if (response == null)
                throw new NullReferenceException("DeleteObjectResponse is null.");
            return response;
        }

        /// <summary>
        /// Collects every object whose key starts with key, 1000 keys per request, following
        /// NextMarker until a response is not truncated. With no delimiter, keys at any depth under
        /// the prefix are included.
        /// </summary>
        public List<S3Object> ListS3Objects(string bucketName, string key, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            List<S3Object> listObject = new List<S3Object>();
            ListObjectsRequest request = new ListObjectsRequest();
            request.MaxKeys = 1000;
            request.BucketName = bucketName;
            request.Prefix = key;
            do
            {
                ListObjectsResponse response = GetS3Client(bucketRegion).ListObjects(request);
                if (response == null)
                    throw new NullReferenceException("ListObjectsResponse is null");
                listObject.AddRange(response.S3Objects);

                if (response.IsTruncated == true)
                {
                    // The next request resumes after the last key returned, so pages neither
                    // overlap nor skip keys.
                    request.Marker = response.NextMarker;
                }
                else
                {
                    // Setting request to null is the loop's exit signal.
                    request = null;
                }
            } while (request != null);

            return listObject;
        }

        //Public wapper provided for backward compatibility
        public void DeleteFile(string bucketName, string key, string bucketRegion, ref string errorMessage)
        {
            // Routes a single key through the multi-object delete, so an S3 per-key failure is
            // appended to errorMessage instead of being thrown.
            DeleteObjects(bucketName, new List<string>() { key }, bucketRegion, ref errorMessage);
        }

        public void UploadFile(string bucketName, string destFileName, string bucketRegion, string strLocalFilePath, ref string errorMessage)
        {
            try
            {
                // TransferUtility switches to a multipart upload for large files, in parts of
                // PartSize = 6291456 bytes (6 × 1048576). An AmazonS3Exception is rethrown as
                // NullReferenceException carrying the message and inner exception.
                TransferUtility utility = new TransferUtility(GetS3Client(bucketRegion));
                TransferUtilityUploadRequest request = new TransferUtilityUploadRequest()
                {
                    BucketName = bucketName,
                    FilePath = strLocalFilePath,
                    StorageClass = S3StorageClass.ReducedRedundancy,
                    PartSize = 6291456, // 6 MB.
                    Key = destFileName
                };
                utility.Upload(request);
            }
            catch (AmazonS3Exception e)
            {
                throw new NullReferenceException(e.Message + e.InnerException);
            }
        }

        //Added for backward compatibility, errorMessage will not be passed eventually
        public void DownloadFile(string bucketName, string bucketRegion, string key, string strLocalFilePath, ref string errorMessage)
        {
            // Streams the object body to strLocalFilePath. On AmazonS3Exception the text is both
            // stored in errorMessage and rethrown as NullReferenceException; the argument checks
            // and any other exception pass through unchanged.
            try
            {
                if (String.IsNullOrEmpty(bucketName))
                    throw new ArgumentNullException("bucketName");
                if (String.IsNullOrEmpty(key))
                    throw new ArgumentNullException("key");
                GetObjectRequest request = new GetObjectRequest();
                request.BucketName = bucketName;
                request.Key = key;
                GetObjectResponse response = GetS3Client(bucketRegion).GetObject(request);
                response.WriteResponseStreamToFile(strLocalFilePath);
            }
            catch (AmazonS3Exception e)
            {
                errorMessage = e.Message + e.InnerException;
                throw new NullReferenceException(e.Message + e.InnerException);
            }
        }

        public void DeleteFolder(string bucketName, string key, bool recursive, string bucketRegion, ref string errorMessage)
        {
            // Sets errorMessage to empty on entry to every call, including the nested calls made
            // for subfolders, before any per-key delete errors are appended.
            errorMessage = "";
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            // Recursive mode lists 500 entries per page with common prefixes included, so
            // subfolders show up as keys ending in '/'. Each of these is taken out of the batch
            // and handed to a nested DeleteFolder, then the remaining files and the folder's own
            // marker key are deleted.
            if (recursive)
            {
                String marker = "";
                do
                {
                    List<S3Object> s3ObjList = ListNextLevelObjectsInBucket(bucketName, key, bucketRegion, ref marker, "/", true, 500);
                    List<string> deleteList = s3ObjList.ConvertAll(convertS3ObjectToKeyString);
                    // An empty page means nothing is left under the prefix, so only the marker
                    // object named key is deleted and the method returns.
                    if (deleteList.Count == 0)
                    {
                        DeleteObjects(bucketName, new List<string> { key }, bucketRegion, ref errorMessage);
                        return;
                    }
                    // Iterates over a copy made by ToList because deleteList is changed inside the
                    // loop, and changing the list being enumerated would throw.
                    foreach (String deleteItem in deleteList.ToList())
                    {
                        if (deleteItem.EndsWith("/"))
                        {
                            deleteList.Remove(deleteItem);
                            DeleteFolder(bucketName, deleteItem, recursive, bucketRegion, ref errorMessage);
                        }
                    }
                    DeleteObjects(bucketName, deleteList, bucketRegion, ref errorMessage);
                    DeleteObjects(bucketName, new List<string> { key }, bucketRegion, ref errorMessage);
                } while (!String.IsNullOrEmpty(marker));
            }
            else
            {
                // Non-recursive mode lists without common prefixes, so only objects directly under
                // key are deleted; the '/' delimiter hides deeper keys, and the listing drops a
                // first entry equal to key, so the folder marker also remains.
                String marker = "";
                do
                {
                    List<S3Object> s3ObjList = ListNextLevelObjectsInBucket(bucketName, key,bucketRegion, ref marker, "/", false, 500);
                    List<string> deleteList = s3ObjList.ConvertAll(convertS3ObjectToKeyString);
                    DeleteObjects(bucketName, deleteList, bucketRegion, ref errorMessage);
                }
                while (!String.IsNullOrEmpty(marker));
            }
        }

        /// <summary>
        /// Converter for List.ConvertAll that maps listed objects, including the key-only entries
        /// made for common prefixes, to their keys.
        /// </summary>
        public static string convertS3ObjectToKeyString(S3Object s3Obj)
        {
            return s3Obj.Key;
        }

        /// <summary>
        /// Sends keys in slices of at most 1000, the limit checked in Delete1000Objects; 2500 keys
        /// go out as 1000, 1000 and 500. An empty list returns before any request is made.
        /// </summary>
        public void DeleteObjects(string bucketName, List<string> objects, string bucketRegion, ref string errorMessage)
        {
            if (objects.Count == 0)
                return;
            int processed = 0;
            List<string> current1000Objs;
            do
            {
                // Skip/Take counts from the start of the list each round, so processed acts as the
                // offset of the next slice.
                current1000Objs = objects.Skip(processed).Take(1000).ToList();
                DeleteObjectsResponse response = Delete1000Objects(bucketName, bucketRegion, current1000Objs);
                if (response.DeleteErrors.Count > 0)
                {
                    // Keys that S3 reports as not deleted are appended as "key: code" joined by ";
                    // ". Request-level exceptions are not caught and propagate to the caller.
                    errorMessage += string.Join("; ", response.DeleteErrors.Select(e => e.Key + ": " + e.Code));
                }
                processed += current1000Objs.Count;
            } while (processed < objects.Count);
        }

        /// <summary>
        /// Checks the 1000-key limit of the S3 multi-object delete before any request is sent.
        /// </summary>
        private DeleteObjectsResponse Delete1000Objects(string bucketName, string bucketRegion, List<string> objects)
        {
            DeleteObjectsRequest request = new DeleteObjectsRequest();
            if (objects.Count > 1000)
                throw new Exception("S3 object count exceeds the maximum (1000) for multiple objects deletion");

            request.BucketName = bucketName;
            foreach (String obj in objects)
            {
                request.AddKey(obj);
            }
            DeleteObjectsResponse response = GetS3Client(bucketRegion).DeleteObjects(request);
            if (response == null)
                throw new NullReferenceException("DeleteObjectsResponse is null.");
            return response;
        }

        /// <summary>
        /// A null SDK response is turned into an exception; the method returns nothing on success.
        /// </summary>
        public void EnableVerioningOnBucket(string bucketName, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            PutBucketVersioningRequest request = new PutBucketVersioningRequest()
            {
                BucketName = bucketName,
                VersioningConfig = new S3BucketVersioningConfig()
                {
                    Status = VersionStatus.Enabled
                }
            };
            PutBucketVersioningResponse response = GetS3Client(bucketRegion).PutBucketVersioning(request);
            if (response == null)
                throw new NullReferenceException("PutBucketVersioningResponse is null.");
        }

        /// <summary>
        /// Uses the client chosen by SetServiceURL rather than a region-keyed client, and returns
        /// the buckets owned by the account that signs the request.
        /// </summary>
        public List<S3Bucket> ListBuckets()
        {
            ListBucketsResponse response = m_s3Client.ListBuckets();
            if (response == null)
                throw new NullReferenceException("ListBucketsResponse is null.");
            return response.Buckets;
        }

        /// <summary>
        /// Compares names with ordinal, case-sensitive string equality against the full bucket
        /// list, at the cost of one ListBuckets request per call.
        /// </summary>
        public bool DoesBucketExist(string bucketName)
        {
            List<S3Bucket> buckets = ListBuckets();
            foreach (S3Bucket tmpBucket in buckets)
            {
                if (tmpBucket.BucketName == bucketName)
                {
                    return true;
                }
            }
            return false;
        }

        #region Cloud Volume Snapshot
        /// <summary>
        /// Wraps the whole buffer in a MemoryStream as the object body and applies a per-request
        /// read/write timeout given in seconds. The response is not inspected, so the method
        /// returns true whenever PutObject does not throw.
        /// </summary>
        public bool PutFileFromBuffer(string bucketName, string key, string bucketRegion, byte[] buffer, int readWriteTimeoutInSec)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            PutObjectRequest request = new PutObjectRequest();
            request.BucketName = bucketName;
            request.Key = key;
            request.ReadWriteTimeout = TimeSpan.FromSeconds(readWriteTimeoutInSec);
            request.InputStream = new System.IO.MemoryStream(buffer);
            GetS3Client(bucketRegion).PutObject(request);

            return true;
        }

        /// <summary>
        /// Assigns a newly built array to buffer that is sized to the downloaded data, replacing
        /// whatever array the caller passed in.
        /// </summary>
        public bool GetFileToBuffer(string bucketName, string key, string bucketRegion, ref byte[] buffer, long bufferSize, bool useEnhancedDownload)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            GetObjectRequest request = new GetObjectRequest();
            request.BucketName = bucketName;
            request.Key = key;
            GetObjectResponse response = GetS3Client(bucketRegion).GetObject(request);
            if (response == null)
                throw new Exception("GetObjectResponse is null.");

            var reader = new BinaryReader(response.ResponseStream);
            // Enhanced mode does not rely on the stream's length. It reads 1024-byte chunks until
            // ReadBytes returns an empty array, so a 2500-byte object arrives as 1024, 1024 and
            // 452 bytes and then an empty read.
            if (useEnhancedDownload)
            {
                var catchData = new List<byte>();
                var byteRead = reader.ReadBytes(m_downloadCacheSize);

                while (byteRead.Length > 0)
                {
                    catchData.AddRange(byteRead.Take(byteRead.Length));
                    byteRead = reader.ReadBytes(m_downloadCacheSize);
                }
                buffer = new byte[catchData.Count];
                // ToArray yields an array sized exactly to the bytes read, replacing the one
                // allocated on the line before.
                buffer = catchData.ToArray();
            }
            else
            {
                // Length-based mode sizes the output from ResponseStream.Length, cast to int, so
                // it needs a stream that reports its length.
                var length = (int)response.ResponseStream.Length;
                var dataBuffer = new byte[length];
                buffer = new byte[length];
                buffer = Enumerable.Repeat<byte>(0, length).ToArray();
                dataBuffer = Enumerable.Repeat<byte>(0, length).ToArray();

                var bytesLeft = length;
                var iBufPos = 0;
                // A Read may return fewer bytes than asked. For a 3000-byte object, a first read
                // of 2000 is copied to positions 0-1999 and the next read of 1000 to 2000-2999; a
                // zero-byte read ends the loop early.
                while (bytesLeft > 0)
                {
                    var c = reader.Read(dataBuffer, 0, length);
                    Buffer.BlockCopy(dataBuffer, 0, buffer, iBufPos, c);
                    if (c == 0)
                    {
                        break;
                    }
                    iBufPos += c;
                    bytesLeft -= c;
                }
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Lists every page, 500 entries each, under prefix, following NextMarker until a response
        /// is not truncated. An empty prefix or "/" lists from the bucket root, and addCommonPrefix
        /// adds each subfolder as a key-only S3Object.
        /// </summary>
        public List<S3Object> ListNextLevelObjectsInBucket(string bucketName, string prefix, string bucketRegion, string delimiter = "", bool addCommonPrefix = false)
        {
            List<S3Object> listObject = new List<S3Object>();
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            ListObjectsRequest request = new ListObjectsRequest()
            {
                BucketName = bucketName,
                MaxKeys = 500,
            };
            if (!String.IsNullOrEmpty(prefix) && !String.Equals(prefix, "/"))
                request.Prefix = prefix;
            if (!String.IsNullOrEmpty(delimiter))
                request.Delimiter = delimiter;
            do
            {
                ListObjectsResponse response = GetS3Client(bucketRegion).ListObjects(request);
                if (response == null)
                    throw new NullReferenceException("ListObjectsResponse is null.");
                listObject.AddRange(response.S3Objects);
                //load all common prefixes which is like folders in windows explorer
                if (addCommonPrefix)
                {
                    List<string> commonPrefixes = response.CommonPrefixes;
                    // With a delimiter, S3 returns deeper "folders" only as common prefixes and
                    // not as objects, so these synthetic entries are the only way they appear in
                    // the result.
                    foreach (String prefixStr in commonPrefixes)
                    {
                        S3Object s3Obj = new S3Object();
                        s3Obj.Key = prefixStr;
                        listObject.Add(s3Obj);
                    }
                }

                if (response.IsTruncated == true)
                    request.Marker = response.NextMarker;
                else
                    request = null;
            } while (request != null);
            //remove folder itself
            if (listObject.Count > 0 && listObject[0].Key == prefix)
            {
                listObject.RemoveAt(0);
            }
            return listObject;
        }

        // Use this function in the case that need only N objects, caller should handlel the marker for paging
        // This method should be efficient than searching all and truncate to N
        public List<S3Object> GetNObjects(string bucketName, string key, string bucketRegion, string delimiter, bool onlyFile, int N, ref string marker, ref bool noMore)
        {
            // Gathers up to N entries starting at marker, asking for at most 200 per call and
            // shrinking the last request to what remains; N=450 with full pages gives requests of
            // 200, 200 and 50. A caller passing noMore already true gets an empty list with no
            // request made.
            int processed = 0;
            List<S3Object> listObject = new List<S3Object>();
            int remaining = N;
            //AWS S3 api does not accept number > 1000
            int chunk = 200;
            if(noMore)
                return listObject;
            noMore = false;
            while (true)
            {
                if (remaining < chunk)
                    chunk = remaining;
                // Each call moves marker forward, so the caller can resume the next page of N from
                // where this one stopped.
                List<S3Object> newList = ListNextLevelObjectsInBucket(bucketName, key, bucketRegion, ref marker, delimiter, !onlyFile, chunk);
                processed += newList.Count;
                remaining -= newList.Count;
                if (processed <= N)
                {
                    listObject.AddRange(newList);
                }
                // An empty marker means S3 reported no further pages, so noMore tells the caller
                // not to ask again.
                if (String.IsNullOrEmpty(marker))
                    noMore = true;
                if (listObject.Count == N || String.IsNullOrEmpty(marker))
                {
                    break;
                }
                else
                    continue;
            }
            return listObject;
        }

        // Use this function to do paging, and delimiter is a must which ensures the right marker format
        public List<S3Object> ListNextLevelObjectsInBucket(string bucketName, string prefix, string bucketRegion, ref string marker, string delimiter = "", bool addCommonPrefix = false, int N = 500)
        {
            // Fetches a single page of at most N entries starting after marker and writes back
            // through marker either the NextMarker to resume from or "" when the listing is
            // finished; DeleteFolder and GetNObjects loop until it is empty.
            List<S3Object> listObject = new List<S3Object>();
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            ListObjectsRequest request = new ListObjectsRequest()
            {
                BucketName = bucketName,
                MaxKeys = N,
            };
            if (!String.IsNullOrEmpty(prefix) && !String.Equals(prefix, "/"))
                request.Prefix = prefix;
            if (!String.IsNullOrEmpty(delimiter))
                request.Delimiter = delimiter;
            // A non-empty marker makes S3 start listing with the first key after it.
            if (!String.IsNullOrEmpty(marker))
                request.Marker = marker;
            ListObjectsResponse response = GetS3Client(bucketRegion).ListObjects(request);
            if (response == null)
                throw new NullReferenceException("ListObjectsResponse is null.");
            listObject.AddRange(response.S3Objects);
            //load all common prefixes which is like folders in windows explorer
            if (addCommonPrefix)
            {
                List<string> commonPrefixes = response.CommonPrefixes;
                foreach (String prefixStr in commonPrefixes)
                {
                    S3Object s3Obj = new S3Object();
                    s3Obj.Key = prefixStr;
                    listObject.Add(s3Obj);
                }
            }
            //Must ensure the marker retruned has hashmap in server
            if (response.IsTruncated == true)
                marker = response.NextMarker;
            else
                marker = "";
            //remove folder itself
            if (listObject.Count > 0 && listObject[0].Key == prefix)
            {
                listObject.RemoveAt(0);
            }
            return listObject;
        }

        /// <summary>
        /// Concatenates the files directly under sourceFolderKey, in key order, into targetFileKey
        /// using server-side part copies. Up to 8192 sources are merged in one multipart upload.
        /// With more, each page of 8192 is merged into a temporary object under
        /// "&lt;target&gt;_chunks/" and those objects are then merged into the final key. The
        /// argument checks throw; later failures return false with erroMsg set.
        /// </summary>
        public bool MergeS3FilesIntoSingleFile(string sourceBucket, string targetBucket, string sourceFolderKey, string targetFileKey, string bucketRegion, 
            int doBatchProcessing, int batchSize, ref string erroMsg)
        {
            if (String.IsNullOrEmpty(sourceBucket))
                throw new ArgumentNullException("sourceBucketName");
            if (String.IsNullOrEmpty(targetBucket))
                throw new ArgumentNullException("targetBucketName");
            if (String.IsNullOrEmpty(sourceFolderKey))
                throw new ArgumentNullException("sourceFolderKey");
            try
            {
                Int32 pageSize = 8192;

                long partSizeInBytes, objectSizeInBytes, lastObjectSizeInBytes;
                string marker = "";
                bool firstLoadFinished = false;
                var sourceFiles = GetNObjects(sourceBucket, sourceFolderKey, bucketRegion, "/", true, pageSize,ref marker, ref firstLoadFinished);
                if (sourceFiles.Count == 0)
                {
                    erroMsg = "No objects found under " + sourceFolderKey + " in bucket " + sourceBucket;
                    return false;
                }
                // The first object's length serves as both the copy range size and the assumed
                // length of every source but the last; the last object's own length is read
                // separately.
                var metadata = GetMetadata(sourceBucket, sourceFiles[0].Key, bucketRegion);
                partSizeInBytes = objectSizeInBytes = metadata.ContentLength;
                metadata = GetMetadata(sourceBucket, sourceFiles[sourceFiles.Count() - 1].Key, bucketRegion);
                lastObjectSizeInBytes = metadata.ContentLength;

                // firstLoadFinished is already true when the first page used up the listing, so a
                // single multipart upload covers all sources.
                if (firstLoadFinished) //only one round of loading
                {
                    MergeFilesIntoSingleFileAsync(sourceBucket, targetBucket, bucketRegion, targetFileKey, sourceFiles, partSizeInBytes, objectSizeInBytes, lastObjectSizeInBytes,
                        doBatchProcessing, batchSize);
                }
                else
                {
                    //merge every batch first
                    int partNum = 0;
                    // Resetting the marker restarts the listing, so the first page is fetched
                    // again inside the loop below.
                    marker = "";
                    firstLoadFinished = false;
                    // For targetFileKey "a/b/disk.vhd", lastSlashPos is 3, which gives "a/b" +
                    // "/disk.vhd" + "_chunks/" = "a/b/disk.vhd_chunks/"; a key without '/' gives
                    // lastSlashPos 0 and "disk.vhd_chunks/".
                    int lastSlashPos = Math.Max(targetFileKey.LastIndexOf('/'), 0);
                    string partContainer = targetFileKey.Substring(0, lastSlashPos);
                    string fileName = targetFileKey.Substring(lastSlashPos, targetFileKey.Length - lastSlashPos);
                    partContainer = partContainer + fileName + "_chunks/";

                    string errorMsg = "";
                    // Clears anything already stored under the container, then creates an empty
                    // marker object for it before any part is written.
                    DeleteFolder(targetBucket, partContainer, true, bucketRegion, ref errorMsg);
                    PutObject(targetBucket, partContainer, bucketRegion);
                    List<S3Object> partFiles = new List<S3Object>();

                    do
                    {
                        
                        // partFiles keeps the temporary objects in creation order (Temp_part0.vhd,
                        // Temp_part1.vhd, ...), so the final merge follows page order no matter
                        // how these keys would sort.
                        string partKey = partContainer + "Temp_part" + partNum.ToString() + ".vhd";
                        partNum++;

                        sourceFiles.Clear();
                        sourceFiles = GetNObjects(sourceBucket, sourceFolderKey, bucketRegion, "/", true, pageSize, ref marker, ref firstLoadFinished);
                        metadata = GetMetadata(sourceBucket, sourceFiles[0].Key, bucketRegion);
                        objectSizeInBytes = metadata.ContentLength;
                        metadata = GetMetadata(sourceBucket, sourceFiles[sourceFiles.Count() - 1].Key, bucketRegion);
                        lastObjectSizeInBytes = metadata.ContentLength;
                        // partSizeInBytes still holds the first source's length from the initial
                        // listing, while objectSizeInBytes and lastObjectSizeInBytes are refreshed
                        // for each page.
                        MergeFilesIntoSingleFileAsync(sourceBucket, targetBucket, bucketRegion, partKey, sourceFiles, partSizeInBytes, objectSizeInBytes, lastObjectSizeInBytes, 
                            doBatchProcessing, batchSize);
                        S3Object s3Obj = new S3Object();
                        s3Obj.Key = partKey;
                        partFiles.Add(s3Obj);
                    } while (!String.IsNullOrEmpty(marker));

                    //merge these parts into single file again
                    partSizeInBytes = OneGb; //each part is 1GB
                    // In the second pass each temporary object is copied in ranges of OneGb bytes,
                    // so a 2.5 GB temporary object becomes ranges of 1 GB, 1 GB and 0.5 GB.
                    metadata = GetMetadata(targetBucket, partFiles[0].Key, bucketRegion);
                    objectSizeInBytes = metadata.ContentLength;
                    metadata = GetMetadata(targetBucket, partFiles[partFiles.Count() - 1].Key, bucketRegion);
                    lastObjectSizeInBytes = metadata.ContentLength;
                    MergeFilesIntoSingleFileAsync(targetBucket, targetBucket, bucketRegion, targetFileKey, partFiles, partSizeInBytes, objectSizeInBytes, lastObjectSizeInBytes, 
                        doBatchProcessing, batchSize);

                    //remove temp files in cloud
                    string err = "";
                    // The temporary objects are removed only after the final merge returns. Errors
                    // from this deletion go into err and do not change the result.
                    DeleteFolder(targetBucket, partContainer, true,bucketRegion, ref err);
                }
            }
            catch (Exception e)
            {
                // The inner exception is preferred because the Task.WaitAll calls in the merge
                // wrap copy failures in an AggregateException, whose InnerException is the first
                // failure.
                erroMsg = e.InnerException != null ? e.InnerException.Message : e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Aborts every in-progress multipart upload whose key starts with prefix, lists again, and
        /// repeats every 2 seconds while any remain, for at most maxRetryCount + 2 rounds. Returns
        /// true only when the last listing was empty.
        /// </summary>
        public bool AbortMultiPartUpload(string bucket, string region, string prefix, int maxRetryCount)
        {

            List<Amazon.S3.Model.MultipartUpload> listMpUploads = new List<MultipartUpload>();
            int retryCount = 0;
            ListMultipartUploadsRequest multipartReq = new ListMultipartUploadsRequest();
            multipartReq.BucketName = bucket;
            multipartReq.Prefix = prefix;

            // One listing call returns a single page of in-progress uploads, and the loop below
            // aborts the uploads on that page.
            ListMultipartUploadsResponse multipartRes = GetS3Client(region).ListMultipartUploads(multipartReq);
            listMpUploads = multipartRes.MultipartUploads;
            bool success = false;

            //abort all in progress multipart files uploads which sharing same prefix
            while (!success)
            {
                foreach (Amazon.S3.Model.MultipartUpload u in listMpUploads)
                {
                    AbortMultipartUploadResponse ret = GetS3Client(region).AbortMultipartUpload(bucket, u.Key, u.UploadId);
                }
                multipartRes = GetS3Client(region).ListMultipartUploads(multipartReq);
                listMpUploads = multipartRes.MultipartUploads;
                //graceful retry in 2 seconds
                if (listMpUploads.Count == 0 || retryCount > maxRetryCount)
                    success = true;
                else
                    Thread.Sleep(2000);
                retryCount++;
            }
            return (listMpUploads.Count()== 0 ? true : false);
        }

        /// <summary>
        /// Fetches object metadata without the body; the merge reads its ContentLength to plan copy
        /// ranges.
        /// </summary>
        public GetObjectMetadataResponse GetMetadata(string bucket, string key, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucket))
                throw new ArgumentNullException("sourceBucketName");
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("targetBucketName");
            GetObjectMetadataRequest metadataRequest = new GetObjectMetadataRequest()
            {
                BucketName = bucket,
                Key = key,
            };
            return GetS3Client(bucketRegion).GetObjectMetadata(metadataRequest);
        }

        //https://aws.amazon.com/blogs/developer/uploading-an-object-using-multipart-upload-api/
        //https://aws.amazon.com/blogs/developer/parallel-data-uploading-using-the-aws-sdk-for-net-and-the-task-parallel-library/
        //This function service file after 5GB, using loop to go through all batches, max file size 5TB
        //batchsize is for doBatchProcessing
        private bool MergeFilesIntoSingleFileAsync(string sourceBucket, string targetBucket, string bucketRegion, string fileKey, List<S3Object> objects,
            long partSize, long objectSize, long lastObjectSize, int doBatchProcessing, int batchSize = 500)
        {
            // An empty list returns false before any multipart upload is started.
            if (objects.Count == 0)
                return false;
            // Opens one multipart upload on targetBucket/fileKey, copies byte ranges of the source
            // objects in list order, then completes the upload with the collected ETags. Part
            // numbers run on across objects: a 10485760-byte object with partSize 4194304 gives
            // ranges 0-4194303, 4194304-8388607 and 8388608-10485759 as parts 1-3, and the next
            // object starts at part 4.
            List<CopyPartResponse> copyResponses = new List<CopyPartResponse>();
            InitiateMultipartUploadRequest initiateRequest = new InitiateMultipartUploadRequest
            {
                BucketName = targetBucket,
                Key = fileKey
            };
            var initResponse = GetS3Client(bucketRegion).InitiateMultipartUpload(initiateRequest);
            int i = 1;
            // Set up the request.
            List<Task<CopyPartResponse>> tasks = new List<Task<CopyPartResponse>>();
            for (int objectIndex = 0; objectIndex < objects.Count(); objectIndex++)
            {
                //only last object is tricky
                if (objectIndex == objects.Count - 1)
                    objectSize = lastObjectSize;
                // Every object is copied as objectSize bytes long except the last, whose own
                // length replaced objectSize just above.
                for (long j = 0; j < objectSize; j = j + partSize)
                {
                    // The last range is clipped to objectSize - 1, because LastByte is inclusive
                    // and must not pass the end of the source.
                    long eachLastPos = (j + partSize - 1L >= objectSize) ? (objectSize - 1L) : (j + partSize - 1L);
                    CopyPartRequest copyPartRequest = new CopyPartRequest
                    {
                        DestinationBucket = targetBucket,
                        DestinationKey = fileKey,
                        SourceBucket = sourceBucket,
                        SourceKey = objects[objectIndex].Key,
                        UploadId = initResponse.UploadId,
                        FirstByte = j,
                        LastByte = eachLastPos,
                        PartNumber = i,
                    };
                    // Copy requests start without waiting; each task's response carries the ETag
                    // and part number needed to complete the upload.
                    tasks.Add(GetS3Client(bucketRegion).CopyPartAsync(copyPartRequest));

                    // When doBatchProcessing is 1, the code waits for all outstanding copies after
                    // every batchSize parts (with 500, after parts 500, 1000, ...), which bounds
                    // how many run at once. Any other value starts all copies before the single
                    // wait below.
                    if (doBatchProcessing == 1)
                    {
                        //force early processing from time to time after batchSize is full
                        //https://searchcloudstorage.techtarget.com/answer/What-size-is-a-part-in-a-multi-part-S3-upload
                        if (i % batchSize == 0)
                        {
                            Task<CopyPartResponse>[] temptasks = tasks.ToArray();
                            Task.WaitAll(temptasks);
                            foreach (Task<CopyPartResponse> task in tasks)
                            {
                                copyResponses.Add(task.Result);
                            }
                            tasks.Clear();
                        }
                    }
                    i++;
                }
            }
            // Waits for the copies left after the last full batch, or for all of them when
            // batching is off; a failed copy surfaces here as an AggregateException from WaitAll.
            if (tasks.Count > 0)
            {
                Task<CopyPartResponse>[] temptasks = tasks.ToArray();
                Task.WaitAll(temptasks);
                foreach (Task<CopyPartResponse> task in tasks)
                {
                    copyResponses.Add(task.Result);
                }
            }
            CompleteMultipartUploadRequest completeRequest = new CompleteMultipartUploadRequest
            {
                BucketName = targetBucket,
                Key = fileKey,
                UploadId = initResponse.UploadId
            };
            // AddPartETags takes the part number and ETag from each copy response, and S3 joins
            // the parts in part-number order to form fileKey.
            completeRequest.AddPartETags(copyResponses);
            GetS3Client(bucketRegion).CompleteMultipartUpload(completeRequest);

            return true;
        }

        /// <summary>
        /// Creates the bucket through the client for bucketRegion; a null response becomes an
        /// exception.
        /// </summary>
        public PutBucketResponse CreateBucket(string bucketName, string bucketRegion)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            PutBucketRequest request = new PutBucketRequest()
            {
                BucketName = bucketName,
            };
            PutBucketResponse response = GetS3Client(bucketRegion).PutBucket(request);
            if (response == null)
                throw new NullReferenceException("PutBucketResponse is null.");
            return response;
        }

        /// <summary>
        /// Asks the client chosen by SetServiceURL, not a region-keyed one, for the bucket's
        /// region.
        /// </summary>
        public S3Region GetBucketLocation(string bucketName)
        {
            if (String.IsNullOrEmpty(bucketName))
                throw new ArgumentNullException("bucketName");
            GetBucketLocationRequest request = new GetBucketLocationRequest()
            {
                BucketName = bucketName,
            };
            GetBucketLocationResponse response = m_s3Client.GetBucketLocation(request);
            if (response == null)
                throw new NullReferenceException("PutBucketResponse is null.");
            return response.Location;
        }

        /// <summary>
        /// Makes sure canonicalId holds FULL_CONTROL on the bucket. If a grant with that canonical
        /// user and permission already exists, it returns true without writing; otherwise it adds
        /// that grant to the existing ACL, keeps the other grants, and writes the ACL back.
        /// </summary>
        public bool UpdateAcl(string bucketName, string bucketRegion, string canonicalId)
        {
            // Get current acl
            GetACLRequest getReq = new GetACLRequest();
            getReq.BucketName = bucketName;
            GetACLResponse getRes = GetS3Client(bucketRegion).GetACL(getReq);
            foreach (S3Grant grant in getRes.AccessControlList.Grants)
            {
                if (grant.Grantee.CanonicalUser == canonicalId && grant.Permission == S3Permission.FULL_CONTROL)
                {
                    //no need to change for the bucket
                    return true;
                }
            }
            // Update acl 
            PutACLRequest putReq = new PutACLRequest();
            putReq.BucketName = bucketName;
            S3Grantee grantee = new S3Grantee();
            grantee.CanonicalUser = canonicalId;
            Owner owner = new Owner();
            // The owner id comes from GetCanonicalId on the current client, so SetServiceURL must
            // have run before this call.
            owner.Id = GetCanonicalId();
            S3AccessControlList list = getRes.AccessControlList;
            list.Owner = owner;
            list.AddGrant(grantee, S3Permission.FULL_CONTROL);
            putReq.AccessControlList = list;
            PutACLResponse putRes = GetS3Client(bucketRegion).PutACL(putReq);
            if (putRes == null)
                throw new NullReferenceException("PutACLResponse is null.");
            return true;
        }

        /// <summary>
        /// Returns the owner id from a ListBuckets response of the current client, which is the
        /// canonical id of the account whose credentials sign the request.
        /// </summary>
        public String GetCanonicalId()
        {
            ListBucketsResponse listRes = m_s3Client.ListBuckets();
            if (listRes == null || listRes.Owner == null)
                throw new NullReferenceException("ListBucketsResponse is null.");
            return listRes.Owner.Id;
        }
    }
}
