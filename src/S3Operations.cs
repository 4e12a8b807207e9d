/*
 * Turns calls on the connection's m_S3Wrapper into methods that report success as a bool and keep
 * the failure text in m_lastErrorString, which a caller reads through GetlastErrorString right
 * after a false return. Most operations first fill an empty region with GetBucketLocation, then
 * make one wrapper call, treating either a thrown exception or a non-empty error string from the
 * wrapper as failure. The constructor reads a socket timeout and an enhanced-download switch from
 * registry values for later buffer transfers. GetFileToBuffer retries a download, and
 * MergeFilesIntoSingleFile tries to abort a multipart upload when the merge fails.
 */
using System;
using System.Collections.Generic;
using CVVSWrapperLibManaged;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon;
using Amazon.Runtime;
using System.Threading;


namespace AmazonSDKWrapper
{
    class S3Operations
    {
        /// <summary>
        /// Source of m_S3Wrapper, the client object through which the methods here make their S3
        /// calls.
        /// </summary>
        AmazonConnection m_connection;
        EvDebugWrapper m_logger;
        /// <summary>
        /// Text of the most recent failure; the methods here do not clear it on success, apart from
        /// DeleteS3Objects, which empties it before its request, so an older message can remain
        /// after a later success.
        /// </summary>
        private string m_lastErrorString;
        /// <summary>
        /// Read/write timeout in seconds, set to 300 before the registry read in the constructor;
        /// only PutFileFromBuffer passes it on.
        /// </summary>
        private int m_socketReadWriteTimeoutInSec;
        /// <summary>
        /// Retry count handed to AbortMultiPartUpload when a merge fails.
        /// </summary>
        private const int abortRequestRetry = 5;
        /// <summary>
        /// Download mode passed to the wrapper's GetFileToBuffer; set to true before the registry
        /// read.
        /// </summary>
        private Boolean m_useEnhancedDownload;
        /// <summary>
        /// Registry value names read on every MergeFilesIntoSingleFile call, one for the batch
        /// switch and one for the batch size.
        /// </summary>
        const string awsMergeBatchProcessing = "AWSMergeBatchProcessing";
        const string awsMergeBatchSize = "AWSMergeBatchSize";

        /// <summary>
        /// Defaults are assigned before each getRegistryValue call because the values go in by ref,
        /// so they are the starting values the registry read works from; the Int32.MinValue and
        /// Int32.MaxValue bounds span the whole integer range.
        /// </summary>
        public S3Operations (AmazonConnection connection, EvDebugWrapper logger)
	    {
            const string methodName = "S3Operations";
            m_connection = connection;
            m_logger = logger;
            m_socketReadWriteTimeoutInSec = 300;
            CVPIWrapper wrapper = new CVPIWrapper();
            wrapper.getRegistryValue("nAWSSocketTimeoutInSeconds", ref m_socketReadWriteTimeoutInSec, Int32.MinValue, Int32.MaxValue);

            m_useEnhancedDownload = true;  // Set Default to use enhanced download
            wrapper.getRegistryValue("bUseEnhancedDownload", ref m_useEnhancedDownload);
            m_logger.Debug(methodName, "Enhanced download {0}", m_useEnhancedDownload == true ? "Enabled" : "Disabled");
	    }
        public string GetlastErrorString()
        { 
            return m_lastErrorString;
        }

        /// <summary>
        /// Deletes one object; the region lookup, wrapper call and error handling have the same
        /// shape as UploadFile, DownloadFile and DeleteFolder.
        /// </summary>
        public bool DeleteFile(string bucketName, string bucketRegion, string key)
	    {
            const string methodName = "S3Operations::DeleteFile";
            try
            {
                string error = "";
                // The lookup's bool result is not checked: if it fails, bucketRegion stays empty,
                // m_lastErrorString already holds the lookup error, and the delete still runs.
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);
                m_connection.m_S3Wrapper.DeleteFile(bucketName, key, bucketRegion, ref error);
                // The wrapper can fail without throwing by writing into the ref string, so a
                // non-empty value counts as failure and becomes m_lastErrorString.
                if (!string.IsNullOrEmpty(error))
                {
                    m_lastErrorString = error;
                    return false;
                };
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Exception - {0}", ex.ToString());
                // A null or empty exception message is stored as an empty string rather than null.
                m_lastErrorString = string.IsNullOrEmpty(ex.Message) ? String.Empty : ex.Message;
                return false;
            }

            return true;
	    }
        /// <summary>
        /// Uploads the local file at strLocalFilePath under the key destFileName, with the same
        /// failure handling as DeleteFile.
        /// </summary>
        public bool UploadFile(string bucketName, string bucketRegion, string destFileName, string strLocalFilePath)
	    {
            const string methodName = "S3Operations::UploadFile";
            try
            {
                string error = "";
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);
                m_connection.m_S3Wrapper.UploadFile(bucketName, destFileName, bucketRegion, strLocalFilePath, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    m_lastErrorString = error;
                    return false;
                };
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = string.IsNullOrEmpty(ex.Message) ? String.Empty : ex.Message;
                return false;
            }

            return true;
	    }
        /// <summary>
        /// Downloads key into strLocalFilePath; the wrapper takes the region before the key here,
        /// unlike its DeleteFile and UploadFile calls.
        /// </summary>
        public bool DownloadFile(string bucketName, string bucketRegion, string key, string strLocalFilePath)
	    {
            const string methodName = "S3Operations::DownloadFile";
            try
            {
                string error = "";
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);
                m_connection.m_S3Wrapper.DownloadFile(bucketName, bucketRegion, key, strLocalFilePath, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    m_lastErrorString = error;
                    return false;
                };
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = string.IsNullOrEmpty(ex.Message) ? String.Empty : ex.Message;
                return false;
            }

            return true;
	    }

        public bool DeleteFolder(string bucketName, string bucketRegion, string key, bool recursive)
        {
            const string methodName = "S3Operations::DeleteFolder";
            try
            {
                string error = "";
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);

                // A trailing slash makes the key a folder prefix, so "logs" becomes "logs/" and a
                // sibling key such as "logs2/x" does not start with it.
                if (!key.EndsWith("/"))
                    key = key + '/';

                // recursive is passed straight through; what it covers is decided inside the
                // wrapper.
                m_connection.m_S3Wrapper.DeleteFolder(bucketName, key, recursive, bucketRegion, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    m_lastErrorString = error;
                    return false;
                };
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = string.IsNullOrEmpty(ex.Message) ? String.Empty : ex.Message;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Writes the region name into bucketLocation and returns true, or records the error,
        /// leaves bucketLocation unchanged and returns false; most methods here call it to fill an
        /// empty region.
        /// </summary>
        public bool GetBucketLocation(string bucketName, ref string bucketLocation)
	    {
            const string methodName = "S3Operations::GetBucketLocation";
            try
            {
                S3Region region = m_connection.m_S3Wrapper.GetBucketLocation(bucketName);
                // USEast1 and EUWest1 are replaced by the RegionEndpoint system names, such as
                // "us-east-1", rather than the raw S3Region value; any other region uses its Value
                // string as is.
                if (region == S3Region.USEast1)
                {
                    bucketLocation = RegionEndpoint.USEast1.SystemName.ToString();
                }
                else if (region == S3Region.EUWest1)
                {
                    bucketLocation = RegionEndpoint.EUWest1.SystemName.ToString();
                }
                else
                {
                    bucketLocation = region.Value;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Exception for bucket : {0} - {1}", bucketName, ex.ToString());
                m_lastErrorString = string.IsNullOrEmpty(ex.Message) ? String.Empty : ex.Message;
                return false;
            }

            return true;
	    }
        /// <summary>
        /// bucketsList is replaced with a new list before the try, so the caller never gets its old
        /// contents back, even when listing fails.
        /// </summary>
        public bool GetBucketsList(ref List<SBucketInfoLib> bucketsList)
	    {
            const string methodName = "S3Operations::GetBucketsList";
            bucketsList = new List<SBucketInfoLib>();
            try
            {
                List<S3Bucket> buckets = m_connection.m_S3Wrapper.ListBuckets();
                foreach (S3Bucket bucket in buckets)
                {
                    SBucketInfoLib bucketInfoLib = new SBucketInfoLib();
                    // A missing creation date becomes the default DateTime rather than an error.
                    bucketInfoLib.bucketCreationTime = bucket.CreationDate.GetValueOrDefault();
                    // A failed region lookup for one bucket does not stop the loop; the bucket is
                    // still added and m_lastErrorString keeps that error even though the method
                    // returns true.
                    GetBucketLocation(bucket.BucketName, ref bucketInfoLib.bucketRegion);
                    bucketInfoLib.strBucketName = bucket.BucketName;
                    bucketsList.Add(bucketInfoLib);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = string.IsNullOrEmpty(ex.Message) ? string.Empty : ex.Message;
                return false;
            }
            return true;
	    }

        /// <summary>
        /// Returns true only when the looked-up region equals region by exact, case-sensitive
        /// string comparison; a bucket found in another region gives false with no error recorded.
        /// </summary>
        public bool DoesS3BucketExist(string bucketName, string region)
        {
            const string methodName = "S3Operations::DoesS3BucketExist";

            try
            {
                string bucketRegion = String.Empty;
                if (!GetBucketLocation(bucketName, ref bucketRegion))
                    return false;

                if (bucketRegion == region)
                    return true;
            }
            catch (Exception ex)
            {
                m_logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Lists one level below path with "/" as the delimiter; onlyFiles is passed inverted as
        /// the wrapper's last argument.
        /// </summary>
        public bool GetNextLevelObjects(string bucketName, string bucketRegion, string path, bool onlyFiles,
                                    ref List<S3ObjectInfoLib> objectsList)
	    {
            const string methodName = "S3Operations::GetNextLevelObjects";
            try
            {
                // The output list is replaced inside the try, so after a failure the caller holds
                // whatever entries were gathered before the error.
                objectsList = new List<S3ObjectInfoLib>();
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);
                // Normalises path to end in "/"; an empty path becomes "/".
                if (!path.EndsWith("/"))
                    path = path + '/'; 
                m_logger.Debug(methodName, "Key : {0}", path);
                List<S3Object> objectList = m_connection.m_S3Wrapper.ListNextLevelObjectsInBucket
                    (bucketName, path, bucketRegion, "/", !onlyFiles);

                foreach (S3Object obj in objectList)
                {
                    S3ObjectInfoLib objectInfoLib = new S3ObjectInfoLib();
                    // An entry whose key is path itself is skipped, so a folder is not listed as
                    // its own child.
                    if (string.Equals(path, obj.Key))
                    {
                    }
                    else
                    {
                        if (obj.Key.EndsWith("/"))
                            objectInfoLib.isFolder = true;
                        else
                            objectInfoLib.isFolder = false;
                        // The name is the last non-empty segment: "a/b/c/" gives "c" and
                        // "a/b/file.txt" gives "file.txt", while isFolder comes from the trailing
                        // slash.
                        string[] keyParts = obj.Key.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        objectInfoLib.name = keyParts[keyParts.Length - 1];
                        objectInfoLib.size = obj.Size.GetValueOrDefault();
                        objectInfoLib.modifiedTime = obj.LastModified.GetValueOrDefault();
                        // A listing entry can lack an owner, in which case an empty string is
                        // stored.
                        objectInfoLib.owner = obj.Owner != null ? obj.Owner.DisplayName : "";
                        objectsList.Add(objectInfoLib);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from here down are logged at Debug level, unlike the Error level used
                // by the methods above.
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }

            return true;
	    }
        /// <summary>
        /// Sends the byte array as the object's content, passing the configured socket timeout.
        /// </summary>
        public bool PutFileFromBuffer(string bucketName, string bucketRegion, string key, byte[] buffer, long bufferSize)
	    {
            const string methodName = "S3Operations::PutFileFromBuffer";
            try
            {
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);
                m_logger.Debug(methodName, "Key : {0}", key);
                m_connection.m_S3Wrapper.PutFileFromBuffer(bucketName, key, bucketRegion,
                    buffer, m_socketReadWriteTimeoutInSec);
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }

            return true;
	    }
        /// <summary>
        /// The region lookup and first log run outside the try; GetBucketLocation catches its own
        /// exceptions, so the loop is still reached when it fails.
        /// </summary>
        public bool GetFileToBuffer(string bucketName, string bucketRegion, string key, ref byte[] buffer, int bufferSize)
	    {
            const string methodName = "S3Operations::GetFileToBuffer";
            bool status = false;
            if (String.IsNullOrEmpty(bucketRegion))
                GetBucketLocation(bucketName, ref bucketRegion);
            m_logger.Debug(methodName, "Key : {0}", key);
            // Up to five attempts: after five false results retryCount is 5, the loop ends and
            // false is returned, with m_lastErrorString not set for a plain false result.
            int retryCount = 0;
            while (!status && retryCount < 5)
            {
                try
                {
                    status = m_connection.m_S3Wrapper.GetFileToBuffer(bucketName, key, bucketRegion,
                        ref buffer, bufferSize, m_useEnhancedDownload);
                    if (!status)
                        retryCount++;
                }
                catch (Exception ex)
                {
                    m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                    m_lastErrorString = ex.Message;
                    // Matched on the exception message text; a connection reset counts as an
                    // attempt and waits 2000 ms before the next try, whereas a false result
                    // retries at once.
                    if (ex.Message.Contains("An existing connection was forcibly closed by the remote host"))
                    {
                      retryCount++;
                      System.Threading.Thread.Sleep(2000);
                    }
                    else if(ex.ToString().Contains("This stream does not support seek operations"))
                    {
                        // Retry with enhanced download.
                        m_logger.Debug(methodName, "using enhanced download.");
                        try
                        {
                            return m_connection.m_S3Wrapper.GetFileToBuffer(bucketName, key, bucketRegion,
                                ref buffer, bufferSize, true);
                        }
                        catch (Exception fallbackEx)
                        {
                            m_lastErrorString = fallbackEx.Message;
                            return false;
                        }
                    }
                    else
                        return false;
                }

            }             
            return status;
	    }
        /// <summary>
        /// Passes the slash-terminated key to PutObject; status starts true and only the catch
        /// turns it false.
        /// </summary>
        public bool createFolder(string bucketName,string bucketRegion, string key)
	    {
            const string methodName = "S3Operations::createFolder";
            bool status = true;
            try
            {
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);

                if (!key.EndsWith("/"))
                    key = key + '/';

                m_connection.m_S3Wrapper.PutObject(bucketName, key, bucketRegion);
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                status = false;
            }

            return status;
	    }

        /// <summary>
        /// The return value tells whether the check completed and fileExists holds the answer;
        /// fileExists is written only when the check completes.
        /// </summary>
        public bool DoesS3FileExist(string bucket, string bucketRegion, string key, ref bool fileExists)
        {
            const string methodName = "S3Operations::DoesS3FileExist";
            bool status = true;
            try
            {
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucket, ref bucketRegion);

                // Fetching metadata is the existence test: if it returns without throwing, the
                // object is taken to exist.
                m_connection.m_S3Wrapper.GetMetadata(bucket, key, bucketRegion);
                fileExists = true;
            }
            catch (AmazonS3Exception ex)
            {
                // A "NotFound" error code is the normal absent answer, not a failure; this handler
                // has to come before the general one, since C# requires the more specific catch
                // first.
                if (string.Equals(ex.ErrorCode, "NotFound"))
                {
                    fileExists = false;
                }
                else
                {
                    m_logger.Debug(methodName, ex.ToString());
                    m_lastErrorString = ex.Message;
                    status = false;
                }
                
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, ex.ToString());
                m_lastErrorString = ex.Message;
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Hands the source folder, target file key and batch settings to the wrapper's merge; an
        /// empty region is looked up from the source bucket only.
        /// </summary>
        public bool MergeFilesIntoSingleFile(string bucketRegion, string sourceBucket,string targetBucket,
            string sourceFolderKey, string targetFileKey)
	    {
            bool status = false;
            const string methodName = "S3Operations::MergeFilesIntoSingleFile";
            try
            {
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(sourceBucket, ref bucketRegion);

                if (!sourceFolderKey.EndsWith("/"))
                    sourceFolderKey = sourceFolderKey + '/';

                CVPIWrapper wrapper = new CVPIWrapper();
                // The defaults 1 and 500 are overwritten by registry reads on every call, so a
                // changed registry value applies to the next merge.
                Int32 batchProcessingValue = 1;
                Int32 batchProcessingSize = 500;

                wrapper.getRegistryValue(awsMergeBatchProcessing, ref batchProcessingValue, Int32.MinValue, Int32.MaxValue);
                wrapper.getRegistryValue(awsMergeBatchSize, ref batchProcessingSize, Int32.MinValue, Int32.MaxValue);

                // The wrapper writes its error text straight into m_lastErrorString through the
                // ref parameter.
                status = m_connection.m_S3Wrapper.MergeS3FilesIntoSingleFile(sourceBucket, targetBucket,
                    sourceFolderKey, targetFileKey, bucketRegion,
                    batchProcessingValue, batchProcessingSize, ref m_lastErrorString);
                
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                status = false;
            }
            // The status log and abort attempt sit outside the try, so they run both for a false
            // result and after an exception.
            if (status)
            {
                m_logger.Debug(methodName, "successfully merged file.");
            }
            else
            {
                m_logger.Debug(methodName, "Error {0} ", m_lastErrorString);
                // try to abort multipart upload too.
               try
               {
                    // The abort targets the source bucket and source folder key with
                    // abortRequestRetry tries; its outcome and any exception from it are only
                    // logged and never change the returned status.
                    if (m_connection.m_S3Wrapper.AbortMultiPartUpload(sourceBucket, 
                        bucketRegion, sourceFolderKey, abortRequestRetry))                        
                        m_logger.Debug(methodName, "Successfully aborted Multipart upload");
                    else
                        m_logger.Debug(methodName, "Failed to abort Multipart upload");
               }
               catch(Exception ex)
               {
                   m_logger.Debug(methodName, "Exception while aborting multi part upload {0}", ex.ToString());   
               }
               
            }

            return status;
	    }

        /// <summary>
        /// Deletes several keys through one wrapper call.
        /// </summary>
        public bool DeleteS3Objects(string bucketName, string bucketRegion,List<string> keys)
        {
            bool status = false;
            const string methodName = "S3Operations::DeleteS3Objects";
            try
            {
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucketName, ref bucketRegion);

                // Clearing the field first lets success be judged by it staying empty after the
                // call; without it, an older message would make a successful delete report false.
                m_lastErrorString = "";
                m_connection.m_S3Wrapper.DeleteObjects(bucketName, keys, bucketRegion, ref m_lastErrorString);
                if (string.IsNullOrEmpty(m_lastErrorString)) status = true;

            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                status = false;
            }

            return status;
        }
        /// <summary>
        /// On success replaces s3FileInfo with a new object filled from the metadata; on failure
        /// the caller's object is left as it was.
        /// </summary>
        public bool GetFileInfo(string bucket, string bucketRegion, string key, ref S3ObjectInfoLib s3FileInfo)
	    {
            bool status = false;
            const string methodName = "S3Operations::GetFileInfo";
            try
            {
                if (String.IsNullOrEmpty(bucketRegion))
                    GetBucketLocation(bucket, ref bucketRegion);

                GetObjectMetadataResponse metaDataResponse = 
                    m_connection.m_S3Wrapper.GetMetadata(bucket, key, bucketRegion);

                s3FileInfo = new S3ObjectInfoLib();
                // name is the full key here, whereas GetNextLevelObjects stores only the last path
                // segment; isFolder and owner are not set.
                s3FileInfo.name = key;
                s3FileInfo.size = metaDataResponse.ContentLength;
                s3FileInfo.modifiedTime = metaDataResponse.LastModified.GetValueOrDefault();
                status = true;

            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                status = false;
            }

            return status;
	    }

        /// <summary>
        /// The region is passed as given, with no lookup, because the bucket is the one being
        /// created.
        /// </summary>
        public bool CreateBucket(string bucket, string region)
        {
            const string methodName = "S3Operations::CreateBucket";
            try
            {
                m_connection.m_S3Wrapper.CreateBucket(bucket, region);
                return true;
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Applies canonicalId to the bucket through the wrapper's UpdateAcl after filling an empty
        /// region.
        /// </summary>
        public bool ShareBucket(string bucket, string bucketRegion, string canonicalId)
        {
            const string methodName = "S3Operations::ShareBucket";
            try
            {
                if (String.IsNullOrEmpty(bucketRegion))
                {
                    GetBucketLocation(bucket, ref bucketRegion);
                }
                m_connection.m_S3Wrapper.UpdateAcl(bucket, bucketRegion, canonicalId);
                return true;
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
            
        }
    }
}
