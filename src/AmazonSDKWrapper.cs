using System;
using System.Collections.Generic;
using System.Linq;

using CVVSWrapperLibManaged;
using Amazon.EC2;
using Amazon.EC2.Model;

using TagSpecification = Amazon.EC2.Model.TagSpecification;

namespace AmazonSDKWrapper
{
    /// <summary>
    /// Facade that forwards calls to per-service helpers that all share one AmazonConnection. Call
    /// initialize first, then optionally SetWebProxy, then Connect or ConnectCloudService. Failure
    /// shows as false, -1 or null, with a message in GetLastErrorString, though some forwarders
    /// below do not copy the helper's error.
    /// </summary>
    public class CAmazonSDKWrapper
    {
        /// <summary>
        /// Shared by every helper below. It is created by SetWebProxy, Connect or
        /// ConnectCloudService, whichever runs first, and reused afterwards.
        /// </summary>
        private AmazonConnection m_connection = null;
        /// <summary>
        /// Most wrappers write this only on failure, so after a success it can still hold an older
        /// error. Read it straight after a false or -1 return.
        /// </summary>
        private string m_lastErrorString = "";
        private EvDebugWrapper m_logger = null;
        /// <summary>
        /// This field and the other helper fields (m_amazonUtils, m_importTask, m_amazonCompute,
        /// m_s3Operation) stay null until Connect or ConnectCloudService succeeds. Calls made
        /// before that dereference null.
        /// </summary>
        private InstanceOperations m_vmOperation = null;
        private AmazonUtils m_amazonUtils = null;
        private AmazonImportTask m_importTask = null;
        private AmazonCompute m_amazonCompute = null;
        /// <summary>
        /// Static, so one lock serializes Connect across every instance of the wrapper, not just
        /// this one.
        /// </summary>
        private static readonly Object c_connectionLockObj = new object();
        private S3Operations m_s3Operation = null;
        /// <summary>
        /// Prefix reserved by AWS for its own tag keys. PopulateTagList skips keys that start with
        /// it, using a case-sensitive match.
        /// </summary>
        private const string reservedKeyStartsWith = "aws:";

        public CAmazonSDKWrapper()
        {
        }

        public CAmazonSDKWrapper get()
        {
            return this;
        }

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        #region Connection

        // Standard initialization for the SDK
        public bool initialize(string strInstanceName, string strApplicationName, ulong jobId)
        {
            // Creates the native logger that every other method expects. Returns false only if the
            // logger constructor throws.
            bool bret = false;
            string methodName = "AmazonSDKWrapper::initialize";

            try
            {
                m_logger = new EvDebugWrapperNative(strInstanceName, strApplicationName, jobId);
                bret = true;
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
                // The guard is needed because a throwing constructor leaves m_logger null, unless
                // an earlier initialize had already set it.
                if (m_logger != null)
                    m_logger.Error(methodName, "SetVMFocus Failed {0} {1}", exp.GetType(), exp.ToString());
            }

            return bret;
        }

        public void SetWebProxy(string proxyHost, string proxyUserName, string proxyPassword, int proxyPort)
        {
            // Creates the connection early so proxy settings can be applied before Connect, which
            // reuses it. m_logger should be set first because it is handed to the new connection.
            if (m_connection == null)
                m_connection = new AmazonConnection(m_logger);

            m_connection.SetWebProxy(proxyHost, proxyUserName, proxyPassword, proxyPort);
        }

        /// <summary>
        /// This function is used to Establish connection.
        /// </summary>
        /// <param name="strUrl">Url is something like ec2.amazonaws.com</param>
        /// <param name="strAccessKey">Access key of account.</param>
        /// <param name="strSecretKey">Secret key of account.</param>
        /// <returns>Returns true on success or false on failure.</returns>
        public bool Connect(string strUrl, string strAccessKey, string strSecretKey)
        {
            // initialize must have run first, because m_logger is used on the success path and
            // inside the catch block.
            string functionName = "AmazonSDKWrapper::Connect";

            try
            {
                // The lock object is static, so concurrent Connect calls on any wrapper instance
                // run one at a time.
                lock (c_connectionLockObj)
                {
                    // An existing connection is reused, for example one created by SetWebProxy, so
                    // its proxy settings apply to this connect.
                    if (m_connection == null)
                        m_connection = new AmazonConnection(m_logger);

                    // On failure the helpers from an earlier successful connect are left in place
                    // and still hold the old connection.
                    if (m_connection.Connect(strUrl, strAccessKey, strSecretKey) == false)
                    {
                        m_lastErrorString = m_connection.m_lastErrorString;
                        return false;
                    }

                    m_logger.Debug(functionName, "EC2 client and S3 client is initialized with region name {0}", m_connection.m_defaultS3Region);
                    // The helpers are rebuilt after every successful connect so each holds the
                    // current connection. AmazonUtils is built first because compute, import and
                    // instance operations take it, and InstanceOperations also takes the compute
                    // helper.
                    m_amazonUtils = new AmazonUtils(m_connection, m_logger);
                    m_amazonCompute = new AmazonCompute(m_connection, m_amazonUtils, m_logger);
                    m_importTask = new AmazonImportTask(m_connection, m_amazonUtils, m_logger);
                    m_vmOperation = new InstanceOperations(m_connection, m_amazonUtils, m_logger, m_amazonCompute);
                    m_s3Operation = new S3Operations(m_connection, m_logger);

                    return true;
                }
            }
            catch (Exception exp)
            {
                m_logger.Debug(functionName, "Exception : [{0}]", exp.ToString());
                // A null or empty message is stored as string.Empty. Any other message is stored
                // unchanged.
                m_lastErrorString = String.IsNullOrEmpty(exp.Message) ? string.Empty : exp.Message;
                return false;
            }
        }

        /// <summary>
        /// Same sequence as Connect, but it passes cloudService to the connection and does not take
        /// c_connectionLockObj. The same helpers are rebuilt on success.
        /// </summary>
        public bool ConnectCloudService(string strUrl, string strAccessKey, string strSecretKey, int cloudService)
        {
            string functionName = "AmazonSDKWrapper::Connect";

            try
            {
                if (m_connection == null)
                    m_connection = new AmazonConnection(m_logger);

                if (m_connection.Connect(strUrl, strAccessKey, strSecretKey, cloudService) == false)
                {
                    m_lastErrorString = m_connection.m_lastErrorString;
                    return false;
                }

                m_logger.Debug(functionName, "EC2 client, S3 client, RDS client and DynamoDB client are initialized with region name {0}", m_connection.m_defaultS3Region);
                
                m_amazonUtils = new AmazonUtils(m_connection, m_logger);
                m_amazonCompute = new AmazonCompute(m_connection, m_amazonUtils, m_logger);
                m_importTask = new AmazonImportTask(m_connection, m_amazonUtils, m_logger);
                m_vmOperation = new InstanceOperations(m_connection, m_amazonUtils, m_logger, m_amazonCompute);
                m_s3Operation = new S3Operations(m_connection, m_logger);

                return true;
            }
            catch (Exception exp)
            {
                m_logger.Debug(functionName, "Exception : [{0}]", exp.ToString());
                m_lastErrorString = String.IsNullOrEmpty(exp.Message) ? string.Empty : exp.Message;
                return false;
            }
        }

        /// <summary>
        /// This function is used to for disconnection.
        /// </summary>
        /// <returns>It returns true on success or false on failure.</returns>
        public bool Disconnect()
        {
          try
          {
          }
          catch (Exception exp)
          {
            string errorString = "Disconnect failed " + exp.GetType()?.ToString() + exp.ToString();
            m_logger.Debug("Disconnect", "Failed!! [{0}]", errorString.ToString());
            m_lastErrorString = exp.Message;
            return false;
          }

          return true;
        }

        private void initializeConnection()
        {
        }

        #endregion

        #region HostOperations

        /// <summary>
        /// This function overrides the default region of all clients.
        /// </summary>
        /// <param name="regionName">Region name</param>
        /// <returns>It returns true on success or false on failure</returns>
        public bool overrideRegionName(string regionName)
        {
            // Applies the region to each client in turn. Per-client results are ignored and the
            // method always returns true. m_connection must already exist, since it is used
            // without a null check.
            m_connection.OverrideDefaultEC2Region(regionName);
            m_connection.OverrideDefaultS3Region(regionName);
            m_connection.OverrideDefaultRDSRegion(regionName);
            m_connection.OverrideDefaultDynamoRegion(regionName);
            m_connection.OverrideDefaultKMSRegion(regionName);
            m_connection.OverrideDefaultDocDBRegion(regionName);
            m_connection.OverrideDefaultRedshiftRegion(regionName);

            return true;
        }

        /// <summary>
        /// Override the default EC2 region
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool OverrideDefaultEC2Region(string regionName)
        {
            return m_connection.OverrideDefaultEC2Region(regionName);
        }
        public bool OverrideDefaultS3Region(string regionName)
        {
            return m_connection.OverrideDefaultS3Region(regionName);
        }

        /// <summary>
        /// Override the default RDS region
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool OverrideDefaultRDSRegion(string regionName)
        {
            return m_connection.OverrideDefaultRDSRegion(regionName);
        }

        /// <summary>
        /// Override the default Dynamo region
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool OverrideDefaultDynamoRegion(string regionName)
        {
            return m_connection.OverrideDefaultDynamoRegion(regionName);
        }

        /// <summary>
        /// Override the default DocDB region
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool OverrideDefaultDocDBRegion(string regionName)
        {
            return m_connection.OverrideDefaultDocDBRegion(regionName);
        }

        /// <summary>
        /// Override the default Redshift region
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool OverrideDefaultRedshiftRegion(string regionName)
        {
            return m_connection.OverrideDefaultRedshiftRegion(regionName);
        }

        /// <summary>
        /// This function gets the self instance ID.
        /// </summary>
        /// <param name="instanceId">Out parameter. retrieved instance id.</param>
        /// <returns>Returns true if the instance ID is successfully retrieved. Else false.</returns>
        public static bool GetLocalInstanceId(ref string instanceId)
        {
            // Static and uses no instance state, so it works before initialize or Connect.
            return AmazonConnection.GetLocalInstanceId(ref instanceId);
        }

        /// <summary>
        /// This function fetches the region name from self-instance metatada.
        /// </summary>
        /// <param name="region">Out Parameter. Retrieved region</param>
        /// <returns>Returns true on success.</returns>
        public static bool GetLocalInstanceRegion(ref string region)
        {
            // Static like GetLocalInstanceId, so it needs no connection on this object.
            return AmazonConnection.GetLocalInstanceRegion(ref region);
        }

        /// <summary>
        /// This function returns the current list of data centers.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SDataCenterInfoLib> GetDCInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetDCInfoList(nBasicPropFlags, nExPropFlags);
        }


        /// <summary>
        /// This function returns the current list of hosts.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SHostInfoLib> GetHostInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetHostInfoList(nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function returns the current list of VMs.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SVMInfoLib> GetVMInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetVMInfoList(nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function returns the DC info for a Host.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public int RefreshDCInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nDCs = 0;

            // -1 is the only value treated as failure; 0 is a valid empty result. The other
            // Refresh wrappers below follow the same rule.
            if ((nDCs = m_amazonCompute.RefreshDCInfoList(nBasicPropFlags, nExPropFlags)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nDCs;
        }


        /// <summary>
        /// This function fetches all the Host info and caches it.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public int RefreshHostInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nHosts = 0;

            if ((nHosts = m_amazonCompute.RefreshHostInfoList(nBasicPropFlags, nExPropFlags)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nHosts;
        }


        /// <summary>
        /// This function fetches all the VM info and caches it.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public int RefreshVMInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nVMs = 0;

            if ((nVMs = m_amazonCompute.RefreshVMInfoList(nBasicPropFlags, nExPropFlags)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nVMs;
        }

        /// <summary>
        /// This function returns the Host info for a Host.
        /// </summary>
        /// <param name="strHostName"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public SHostInfoLib GetHostInfoForHost(string strHostName, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetHostInfoForHost(strHostName, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function returns the VM info for a particular VM.
        /// </summary>
        /// <param name="strvmname"></param>
        /// <param name="strvmguid"></param>
        /// <param name="strhostname"></param>
        /// <param name="strRegion"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nexpropflags"></param>
        /// <param name="vmInfo"></param>
        /// <returns></returns>
        public bool GetVMInfoForVM(string strvmname, string strvmguid, string strhostname, string strRegion, ulong nBasicPropFlags, int nexpropflags, ref SVMInfoLib vmInfo)
        {
            // Replaced before the call, so any fields the caller set beforehand are discarded.
            vmInfo = new SVMInfoLib();

            if (!m_amazonCompute.GetVMInfoForVM(strvmname, strvmguid, strhostname, strRegion, nBasicPropFlags, nexpropflags, ref vmInfo))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function returns true if volume is from marketplace..
        /// </summary>
        /// <param name="volumeId"></param>
        /// <param name="region"></param>
        /// <returns></returns>
        public bool IsMarketPlaceVolume(string volumeId, string region)
        {
            bool marketPlaceVolume = false;

            marketPlaceVolume = m_amazonCompute.IsMarketPlaceVolume(volumeId, region);
            // A false return covers both "not a marketplace volume" and a failed lookup. The error
            // string is copied in both cases, so the return alone cannot tell them apart.
            if (!marketPlaceVolume)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return marketPlaceVolume;
        }

        /// <summary>
        /// This function returns the DC info for a particular DC.
        /// </summary>
        /// <param name="strRegionName"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nexpropflags"></param>
        /// <returns></returns>
        public SDataCenterInfoLib GetDCInfoForDC(string strRegionName, ulong nBasicPropFlags, int nexpropflags)
        {
            return m_amazonCompute.GetDCInfoForDC(strRegionName, nBasicPropFlags, nexpropflags);
        }

        /// <summary>
        /// This function returns the information about a disk.
        /// </summary>
        /// <param name="strVolId"></param>
        /// <param name="strRegionName"></param>
        /// <param name="hardDisk"></param>
        /// <param name="volNotFound">Underlying volume was not found</param>
        /// <returns></returns>
        public bool GetDiskInfoForDisk(string strVolId, string strRegionName, ref VMHardDisk hardDisk, ref bool volNotFound)
        {
            bool getDiskInfo = false;

            getDiskInfo = m_amazonCompute.GetDiskInfoForDisk(strVolId, strRegionName, ref hardDisk, ref volNotFound);
            if (!getDiskInfo)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return getDiskInfo;
        }

        /// <summary>
        /// This function returns the key info for volume encryption.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="keyAliasOrKeyId"></param>
        /// <param name="keyArn"> Output: Key Arn of CMK used to encrypt volumes.</param>
        /// <returns></returns>
        public bool DescribeEncryptionKey(string region, string keyAliasOrKeyId, ref string keyArn, ref bool notFound, ref string keyState)
        {
            bool getKeyInfo = false;

            getKeyInfo = m_amazonCompute.DescribeEncryptionKey(region, keyAliasOrKeyId, ref keyArn, ref notFound, ref keyState);
            if (!getKeyInfo)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return getKeyInfo;
        }

        /// <summary>
        /// This function creates a CMK to encrypt the new volumes.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="keyAlias"></param>
        /// <param name="keyArn"> Output: Key id of CMK used to encrypt volumes.</param>
        /// <returns></returns>
        public bool CreateEncryptionKey(string region, string keyAlias, ref string keyArn)
        {
            bool keyCreated = false;

            keyCreated = m_amazonCompute.CreateEncryptionKey(region, keyAlias, ref keyArn);
            if (!keyCreated)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return keyCreated;
        }

        /// <summary>
        /// This function create a grant from target account to given principal.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="keyArn"></param>
        /// <param name="permission"></param>
        /// <returns></returns>
        public bool CreateEncryptionKeyGrant(string region, string keyArn, string permission)
        {
            bool created = false;

            created = m_amazonCompute.CreateEncryptionKeyGrant(region, keyArn, permission);
            if (!created)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return created;
        }

        /// <summary>
        /// This function checks if snapshot/volume will be encrypted by default.
        /// </summary>
        /// <param name="volId">Volume/Snapshot id </param>
        /// <param name="region"></param>
        /// <returns>
        /// True  => volume/snapshot of source will be encrypted with default key.
        /// False => Volume/snaphot will not be encrypted with default key.
        /// </returns>
        public bool IsVolumeDefaultEncrypted(string volId, string region)
        {
            bool isVolumeDefaultEncrypted = false;

            isVolumeDefaultEncrypted = m_amazonCompute.IsVolumeDefaultEncrypted(volId, region);
            // As with IsMarketPlaceVolume, false covers both "not encrypted by default" and a
            // failed check, and the error is copied either way.
            if (!isVolumeDefaultEncrypted)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return isVolumeDefaultEncrypted;
        }

        /// <summary>
        /// This function checks if key is the default key for volume encryption.
        /// </summary>
        /// <param name="kmsKeyId"></param>
        /// <param name="region"></param>
        /// <returns>
        /// True => Key is an aws managed default key for volume encryption.
        /// False => Key not an aws managed default key for volume encryption.
        /// </returns>
        public bool IsDefaultEncryptKey(string kmsKeyId, string region)
        {
            bool isDefaultEncryptKey = false;

            isDefaultEncryptKey = m_amazonCompute.IsDefaultEncryptKey(kmsKeyId, region);
            // False covers both "not the default key" and a failed check, and the error is copied
            // either way.
            if (!isDefaultEncryptKey)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return isDefaultEncryptKey;
        }

        /// <summary>
        /// This function retrieves list of keys in given region.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="encryptionKeyList"></param>
        /// <returns></returns>
        public bool GetVolumeEncryptionKeyList(string region, ref List<SVolumeEncryptionKeyInfoLib> encryptionKeyList)
        {
            bool result = m_amazonCompute.GetVolumeEncryptionKeyList(region, ref encryptionKeyList);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function returns all the inventories matching a tag criterion in specified region
        /// </summary>
        /// <param name="tagRegion"></param>
        /// <param name="tagKey"></param>
        /// <param name="tagValue"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SInventoryInfoLib> GetInventoryInfoListForTag(string tagRegion, string tagKey, string tagValue, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetInventoryInfoListForTag(tagRegion, tagKey, tagValue, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function shares the snapshot with given account.
        /// </summary>
        /// <param name="snapshotId">Id of snapshot</param>
        /// <param name="accountId">Account id of account to which snapshot is shared</param>
        /// <returns></returns>
        public bool ShareSnapshot(string snapshotId, string accountId)
        {
            bool result = m_amazonCompute.ShareSnapshot(snapshotId, accountId);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function unshares the snapshot with given account.
        /// </summary>
        /// <param name="snapshotId">Id of snapshot</param>
        /// <param name="accountId">Account id of account to which snapshot is shared</param>
        /// <returns></returns>
        public bool UnshareSnapshot(string snapshotId, string accountId)
        {
            bool result = m_amazonCompute.UnshareSnapshot(snapshotId, accountId);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function returns amis in given region matching given ami name & os type.
        /// </summary>
        /// <param name="region">Region</param>
        /// <param name="amiName">Name string of AMI. This is optional parameter.</param>
        /// <param name="osType">[Enum] OS Type LINUX||WINDOWS</param>
        /// <param name="amis">Output: List containing amis info.</param>
        /// <returns></returns>
        public bool GetFilteredAmis(string region, string amiName, string osType, ref List<SVMInfoLib> amis)
        {
            bool result = m_amazonCompute.GetFilteredAmis(region, amiName, osType, ref amis);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function shares the AMI with given account.
        /// </summary>
        /// <param name="amiId"></param>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public bool ShareAMI(string amiId, string accountId)
        {
            bool result = m_amazonCompute.ShareAMI(amiId, accountId);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function unshares the AMI with given account.
        /// </summary>
        /// <param name="amiId"></param>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public bool UnshareAMI(string amiId, string accountId)
        {
            bool result = m_amazonCompute.UnshareAMI(amiId, accountId);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function copies AMI to all regions.
        /// </summary>
        /// <param name="sourceAmiId">Source AMI Id to be copied</param>
        /// <param name="sourceRegion">Region of source AMI Id</param>
        /// <returns></returns>
        public bool CopyAmiToAllRegions(string sourceAmiId, string sourceRegion)
        {
            bool result = false;

            result = m_amazonCompute.CopyAmiToAllRegions(sourceAmiId, sourceRegion);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function returns all the VM info for the VMs matching a given tag
        /// </summary>
        /// <param name="tagRegion"></param>
        /// <param name="tagKey"></param>
        /// <param name="tagValue"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SVMInfoLib> GetVMInfoListForTag(string tagRegion, string tagKey, string tagValue, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetVMInfoListForTag(tagRegion, tagKey, tagValue, nBasicPropFlags, nExPropFlags);
        }


        /// <summary>
        /// This function returns all the instance type inventories in specified region
        /// </summary>
        /// <param name="strRegionName"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nexpropflags"></param>
        /// <returns></returns>
        public List<SInventoryInfoLib> GetInstanceTypeInfoListForRegion(string strRegionName, ulong nBasicPropFlags, int nexpropflags, bool bshowAllInstanceTypes)
        {
            return m_amazonCompute.GetInstanceTypeInfoListForRegion(strRegionName, nBasicPropFlags, nexpropflags, bshowAllInstanceTypes);
        }

        /// <summary>
        /// This function returns all the VM info for VMs of specified instance type in specified region
        /// </summary>
        /// <param name="strRegionName"></param>
        /// <param name="strInstanceType"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SVMInfoLib> GetVMInfoListForInstanceType(string strRegionName, string strInstanceType, ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetVMInfoListForInstanceType(strRegionName, strInstanceType, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function retrives all the instance types available for a region.
        /// </summary>
        /// <param name="strRegionName"></param>
        /// <param name="instanceTypeList"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public bool GetAllInstanceTypeList(string strRegionName, ref List<SInstanceTypeInfoLib> instanceTypeList, ulong nBasicPropFlags, int nExPropFlags)
        {
            // A fresh list is used, so results never append to what the caller passed in.
            instanceTypeList = new List<SInstanceTypeInfoLib>();

            if (!m_amazonCompute.GetAllInstanceTypeList(strRegionName, ref instanceTypeList, true, nBasicPropFlags, nExPropFlags))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method returns all roles attached to the instance profile for the region.
        /// </summary>
        /// <param name="region">Region string.</param>
        /// <param name="roleInfoList">List containing role info.</param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public bool GetRoleInfoForRegion(string region, ref List<SRoleInfoLib> roleInfoList, ulong nBasicPropFlags, int nExPropFlags)
        {
            if (!m_amazonCompute.GetRoleInfoForRegion(region, ref roleInfoList, nBasicPropFlags, nExPropFlags))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function checks if vm exits [checks based on id or names]
        /// </summary>
        /// <param name="strInstUuid"></param>
        /// <param name="strVmName"></param>
        /// <param name="strhostName"></param>
        /// <param name="vmExist"></param>
        /// <returns></returns>
        public bool DoesVMExist(string strInstUuid, string strVmName, string strhostName, ref bool vmExist, ref List<SVMInfoLib> vmInfoList)
        {
            if (!m_amazonCompute.DoesVMExist(strInstUuid, strVmName, strhostName, ref vmExist, ref vmInfoList))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }
            return true;
        }

        #endregion

        #region S3Operartions

        public bool DeleteFolder(string bucketName, string bucketRegion, string key, bool recursive)
        {
            if (!m_s3Operation.DeleteFolder(bucketName, bucketRegion, key, recursive))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool UploadFile(string bucketName, string bucketRegion, string destFileName, string strLocalFilePath)
        {
            if (!m_s3Operation.UploadFile(bucketName, bucketRegion, destFileName, strLocalFilePath))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool DownloadFile(string bucketName, string bucketRegion, string key, string strLocalFilePath)
        {
            if (!m_s3Operation.DownloadFile(bucketName, bucketRegion, key, strLocalFilePath))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool DeleteFile(string bucketName, string bucketRegion, string key)
        {
            if (!m_s3Operation.DeleteFile(bucketName, bucketRegion, key))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool GetBucketsList(ref List<SBucketInfoLib> buketsList)
        {
            if (!m_s3Operation.GetBucketsList(ref buketsList))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool CreateBucket(string bucket, string region)
        {
            if (!m_s3Operation.CreateBucket(bucket, region))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool GetNextLevelObjects(string bucketName, string bucketRegion, string path, bool onlyFiles, ref List<S3ObjectInfoLib> s3Objects)
        {
            // A fresh list is used, so listed objects never append to the caller's list.
            s3Objects = new List<S3ObjectInfoLib>();
            if (!m_s3Operation.GetNextLevelObjects(bucketName, bucketRegion, path, onlyFiles, ref s3Objects))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool GetFileToBuffer(string bucketName, string bucketRegion, string key, ref byte[] buffer, int bufferSize)
        {

            if (!m_s3Operation.GetFileToBuffer(bucketName, bucketRegion, key, ref buffer, bufferSize))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool PutFileFromBuffer(string bucketName, string bucketRegion, string key, byte[] buffer, int bufferSize)
        {
            if (!m_s3Operation.PutFileFromBuffer(bucketName, bucketRegion, key, buffer, bufferSize))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }

            return true;
        }

        public bool MergeFilesIntoSingleFile(string bucketRegion, string sourceBucket, string targetBucket, string sourceFolderKey, string targetFileKey)
        {
            if (!m_s3Operation.MergeFilesIntoSingleFile(bucketRegion, sourceBucket, targetBucket, sourceFolderKey, targetFileKey))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }
        public bool createFolder(string bucketName, string bucketRegion, string key)
        {
            if (!m_s3Operation.createFolder(bucketName, bucketRegion, key))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool DoesS3FileExist(string bucket, string bucketRegion, string key, ref bool fileExists)
        {
            if (!m_s3Operation.DoesS3FileExist(bucket, bucketRegion, key, ref fileExists))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }
        public bool DeleteS3Objects(string bucketName, string bucketRegion, List<string> keys)
        {
            if (!m_s3Operation.DeleteS3Objects(bucketName, bucketRegion, keys))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }
        public bool ShareBucket(string bucket, string bucketRegion, string canonicalId)
        {
            if (!m_s3Operation.ShareBucket(bucket, bucketRegion, canonicalId))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }
        public bool GetBucketLocation(string bucket, ref string bucketRegion)
        {
            if (!m_s3Operation.GetBucketLocation(bucket, ref bucketRegion))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }
        public bool DoesS3BucketExist(string bucket, string bucketRegion)
        {
            if (!m_s3Operation.DoesS3BucketExist(bucket, bucketRegion))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }

        public bool GetFileInfo(string bucket, string bucketRegion, string key, ref S3ObjectInfoLib s3FileInfo)
        {
            if (!m_s3Operation.GetFileInfo(bucket, bucketRegion, key, ref s3FileInfo))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// This function deletes volumes with tag ttl less then give expiration time
        /// </summary>
        /// <param name="strRegionName">Name of region</param>
        /// <param name="expirationTime">Expiry DateTime.</param>
        /// <returns></returns>
        public bool DeleteExpiredVolumes(string strRegionName, DateTime expirationTime)
        {
            bool bret = true;

            bret = m_vmOperation.DeleteExpiredVolumes(strRegionName, expirationTime);
            if (!bret)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return bret;
        }

        /// <summary>
        /// This function tags the EBS snapshots for the given AMI
        /// </summary>
        /// <param name="amiId">AMI Id</param>
        /// <param name="tagKey">Key name</param>
        /// <param name="tagValue">Key value</param>
        /// <returns>true => Success; false => failure;</returns>
        public bool TagEBSSnapshotsForAMI(string amiId, string tagKey, string tagValue)
        {
            bool result = m_vmOperation.TagEBSSnapshotsForAMI(amiId, tagKey, tagValue);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// <summary>
        /// This function returns oupost account arn if instance is outposts instance. else populates out param as empty string
        /// </summary>
        /// <param name="instanceId">Instance id to find outposts account ARN </param>
        /// <param name="regionName">region of instance </param>
        /// <param name="outpostARN">out param containing Account ARN for instance in AWS outposts</param>
        /// <returns> true -> Success; false -> call failed</returns>
        public bool GetOutpostAccountARNForInstanceId(string instanceId, string regionName, ref string outpostARN)
        {
            if (!m_amazonCompute.GetOutpostAccountARNForInstanceId(instanceId, regionName, ref outpostARN))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function returns oupost account arn of supbnet if subnet is of outpost. else populates out param as empty string
        /// </summary>
        /// <param name="subnetId">Subnet id to find outposts account ARN </param>
        /// <param name="regionName">region of subnet </param>
        /// <param name="outpostARN">out param containing Account ARN for subnet in AWS outposts</param>
        /// <returns> true -> Success; false -> call failed</returns>
        public bool GetOutpostAccountARNForSubnet(string subnetId, string regionName, ref string outpostARN)
        {
            if (!m_amazonCompute.GetOutpostAccountARNForSubnet(subnetId, regionName, ref outpostARN))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function decodes the encoded authorization message.
        /// </summary>
        /// <param name="strEncodedAuthorizationMessage">encoded error message from dryrun call</param>
        /// <param name="strDecodedAuthorizationMessage">out params containing decoded message</param>
        /// <returns></returns>
        public bool GetDecodedAuthorizationMessage(string strEncodedAuthorizationMessage, out string strDecodedAuthorizationMessage)
        {
            // Goes through the connection's security-token wrapper directly rather than a helper.
            if (m_connection.m_SecurityTokenWrapper.DecodeAuthorizationMessage(strEncodedAuthorizationMessage, out strDecodedAuthorizationMessage))
                return true;

            m_lastErrorString = m_connection.m_SecurityTokenWrapper.m_lastErrorString;
            // Reset to "" on failure so callers always receive a string.
            strDecodedAuthorizationMessage = "";
            return false;
        }

        /// <summary>
        /// Create AMI from instance, adds tags to all snapshots with key 'amidependency' and value 'instance id'.
        /// </summary>
        /// <param name="instanceId">InstanceId to create ami from.</param>
        /// <param name="zoneName">zone name string</param>
        /// <param name="amiResourceTagName">[Optional] Name tag for amis.</param>
        /// <param name="amiName">[Optional] Name property of AMI</param>
        /// <param name="amiDescription">[Optional] AMI description</param>
        /// <param name="exclusionVolIdsList">Volumes ID list need to be exclude while creating AMI</param>
        /// <param name="amiId">[Out parameter] - newly created AMI ID</param>
        /// <returns>true -> success; false -> failure</returns>
        public bool CreateAMI(
                    string instanceId,
                    string zoneName,
                    string amiResourceTagName,
                    string amiName,
                    string amiDescription,
                    List<string> exclusionVolIdsList,
                    ref string amiId)
        {
            if (!m_vmOperation.CreateAMI(instanceId, zoneName, amiResourceTagName, amiName, amiDescription, exclusionVolIdsList, ref amiId))
            {
                m_lastErrorString = m_vmOperation.GetLastErrorString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if ami creation succeeded or not.
        /// </summary>
        /// <param name="amiId">ami ID</param>
        /// <param name="taskSucceeded">[OUT parameter] - Returns true if creation succeeded.</param>
        /// <returns>true -> success; false -> failure</returns>
        public bool isAMITaskCompleted(string amiId, ref bool taskSucceeded)
        {
            // The operation's error is not copied here. Read taskSucceeded for the outcome.
            return m_vmOperation.isAMITaskCompleted(amiId, ref taskSucceeded);
        }

        /// <summary>
        /// Cancels AMI task/operation
        /// </summary>
        /// <param name="amiId">AMI ID</param>
        /// <returns>true -> success; false -> failure</returns>
        public bool CancelAMITask(string amiId)
        {
            // The operation's error is not copied here.
            return m_vmOperation.cancelAMI(amiId);
        }

        /// <summary>
        /// Delete AMI
        /// </summary>
        /// <param name="amiId">AMI ID</param>
        /// <returns></returns>
        public bool DeleteAMI(string amiId, bool deleteSnapshots)
        {
            // Passes 0 as the hours argument, where DeleteExpiredAMI passes the caller's age in
            // hours.
            bool result = m_vmOperation.DeleteAMI(amiId, deleteSnapshots, 0);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// Delete AMI with validation that AMI is created nHours ago or earlier
        public bool DeleteExpiredAMI(string amiId, bool deleteSnapshots, int nHours)
        {
            // Unlike DeleteAMI, this does not copy the operation error into m_lastErrorString.
            return m_vmOperation.DeleteAMI(amiId, deleteSnapshots, nHours);
        }
        /// <summary>
        /// This function sets/overwrites the tag key-value pair for a given Amazon resource
        /// </summary>
        /// <param name="resourceId">Amazon Resource Id like instance-id, volume-id, snapshot-id, tag</param>
        /// <param name="key">tag name</param>
        /// <param name="value">tag value</param>
        /// <param name="overWrite">If true, overwrite value</param>
        /// <returns>true -> success; false -> failure</returns>
        public bool SetTagValue(string resourceId, string key, string value, bool overWrite)
        {
            bool result = m_vmOperation.SetTagValue(resourceId, key, value, overWrite);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// <summary>
        /// This function deletes tag key-value pair of given Amazon resource
        /// </summary>
        /// <param name="resourceId">Amazon Resource Id like instance-id, volume-id, snapshot-id, tag</param>
        /// <param name="key">tag name</param>
        /// <param name="value">tag value</param>
        /// <returns>true -> success; false -> failure</returns>
        public bool DeleteTagValue(string resourceId, string key, string value, bool deleteEntireKey)
        {
            bool result = m_vmOperation.DeleteTagValue(resourceId, key, value, deleteEntireKey);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// <summary>
        /// This function gets the value of given tagkey for Amazon resource
        /// </summary>
        /// <param name="resourceId">Amazon Resource Id like instance-id, volume-id, snapshot-id, tag</param>
        /// <param name="key">Tag key name</param>
        /// <param name="value">Tag value if found, empty string otherwise</param>
        /// <returns>true -> success; false -> failure</returns>
        public bool GetTagValue(string resourceId, string key, ref string value)
        {
            bool result = m_vmOperation.GetTagValue(resourceId, key, ref value);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// <summary>
        /// This function gets all the tags and values of specified resource type and region
        /// return value can be filtered by Tag key / Tag value
        /// </summary>
        /// <param name="region">Region string</param>
        /// <param name="resourceType">resource type; Must be one of supported AWS resourece types</param>
        /// <param name="key">key used to filter the returned tag lists.</param>
        /// <param name="value">value used to filter the returned tag lists.</param>
        /// <param name="keys">Output: list containing the tag keys</param>
        /// <param name="values">Output: list containing the tag values</param>
        /// <returns></returns>
        public bool GetTagList(string region, string resourceType, string resourceId, string key, string value, out List<string> keys, out List<string> values)
        {
            List<KeyValuePair<string, string>> arrKeys = new List<KeyValuePair<string, string>>();
            // Both outputs are null, not empty, when the call fails.
            keys = null;
            values = null;

            if (!m_vmOperation.GetTagList(region, resourceType, resourceId, key, value, ref arrKeys))
            {
                m_lastErrorString = m_vmOperation.GetLastErrorString();
                return false;
            }

            // keys[i] and values[i] come from the same pair, so the two lists stay aligned and of
            // equal length.
            keys = arrKeys.Select(kv => kv.Key).ToList();
            values = arrKeys.Select(kv => kv.Value).ToList();

            return true;
        }

        /// <summary>
        /// This function starts the given vm.
        /// </summary>
        /// <param name="strVMName"></param>
        /// <param name="strVMGuid"></param>
        /// <param name="strRegion"></param>
        /// <returns></returns>
        public bool PowerOnVM(string strVMName, string strVMGuid, string strRegion)
        {
            bool powerOn = false;

            powerOn = m_vmOperation.PowerOnVM(strVMName, strVMGuid, strRegion);
            if (!powerOn)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return powerOn;
        }

        /// <summary>
        /// This function stops the given vm.
        /// </summary>
        /// <param name="strVMName"></param>
        /// <param name="strVMGuid"></param>
        /// <param name="strRegion"></param>
        /// <returns></returns>
        public bool PowerOffVM(string strVMName, string strVMGuid, string strRegion)
        {
            bool powerOff = false;

            try
            {
                powerOff = m_vmOperation.PowerOffVM(strVMName, strVMGuid, strRegion);
            }
            catch (Exception)   // InstanceOperations.PowerOffVM throws for its inner callers; its reason is kept
            {
            }
            // If PowerOffVM threw, powerOff is still false, so the message comes from the
            // operation's own last error.
            if (!powerOff)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return powerOff;
        }

        /// <summary>
        /// This function reboot's given vm.
        /// </summary>
        /// <param name="strVMName"></param>
        /// <param name="strVMGuid"></param>
        /// <param name="strRegion"></param>
        /// <returns></returns>
        public bool RebootVM(string strVMName, string strVMGuid, string strRegion)
        {
            bool reboot = false;

            reboot = m_vmOperation.RebootVM(strVMName, strVMGuid, strRegion);
            if (!reboot)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return reboot;
        }

        /// <summary>
        /// Delete the given VM permanently.
        /// </summary>
        /// <param name="strVMName"></param>
        /// <param name="strVMGuid"></param>
        /// <param name="strRegion"></param>
        /// <param name="deleteTerminationProtectedVM">Delete VM even if termination is enabled</param>
        /// <param name="waitForTermination">Wait and confirm the VM termination</param>
        /// <returns></returns>
        public bool DeleteVM(string strVMName, string strVMGuid, string strRegion, bool deleteTerminationProtectedVM, bool waitForTermination = false)
        {
            bool delete = false;

            delete = m_vmOperation.DeleteVM(strVMName, strVMGuid, strRegion, deleteTerminationProtectedVM, waitForTermination);
            if (!delete)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return delete;
        }

        /// <summary>
        /// This function gets the password for the vm.
        /// </summary>
        /// <param name="strVMName"></param>
        /// <param name="strVMGuid"></param>
        /// <param name="strRsaPrivateKey"></param>
        /// <param name="strPassword"></param>
        /// <returns></returns>
        public bool GetPassword(string strVMName, string strVMGuid, string strRsaPrivateKey, ref string strPassword)
        {
            bool bRet = false;

            try
            {
                string pwd = m_vmOperation.GetPassword(strVMName, strVMGuid, strRsaPrivateKey);
                // An empty password still counts as success: the method returns true with
                // strPassword set to "" and the error string set. False comes only from an
                // exception, and then strPassword is left unchanged.
                if (string.IsNullOrEmpty(pwd))
                {
                    m_lastErrorString = "Password not decrypted";
                    strPassword = "";
                }
                else
                {
                    strPassword = pwd;
                }

                bRet = true;
            }
            catch (Exception exp)
            {
                m_lastErrorString = exp.Message;
            }

            return bRet;
        }


        /// <summary>
        /// This function creates a new vm.
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public bool CreateVirtualMachine(ref SVMInfoLib vm, ref string errorStr, bool createPublicIp, ref string newUuid, ref string guestUserPassword)
        {
            bool createInst = false;

            createInst = m_vmOperation.CreateVirtualMachine(ref vm, ref errorStr, createPublicIp);
            if (!createInst)
            {
                m_lastErrorString = m_vmOperation.GetLastErrorString();
            }
            else
            {
                // The outputs are written only on success. On failure newUuid and
                // guestUserPassword keep the caller's values.
                newUuid = vm.strUuid;
                // Null and empty passwords both become "".
                if (!string.IsNullOrEmpty(vm.strPassword))
                    guestUserPassword = vm.strPassword;
                else
                    guestUserPassword = "";
            }

            return createInst;
        }

        public bool EditVirtualMachine(ref SVMInfoLib vm, ref string errorStr, ref string newUuid)
        {
            bool modifyInst = false;

            modifyInst = m_vmOperation.EditVirtualMachine(ref vm, ref errorStr);
            if (!modifyInst)
            {
                m_lastErrorString = m_vmOperation.GetLastErrorString();
            }
            else
            {
                // newUuid is written only on success.
                newUuid = vm.strUuid;
            }

            return modifyInst;
        }
        /// <summary>
        /// This function creates a new volume from a snapshot.
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <param name="zone"></param>
        /// <param name="volName"></param>
        /// <param name="volId"></param>
        /// <returns></returns>
        public bool CreateVolume(string snapshotId, string zone, string volName, string volType, int volIOPs, long sizeInBytes, bool encrypted, string kmsKeyId, ref string volId, bool waitForCompletion, List<string> keysList, List<string> valuesList, string outpostARN)
        {
            // Creates a volume from snapshotId and tags it from the key/value lists through
            // PopulateTagList. volId is filled by the operation.
            bool createVolume = false;

            // Starts empty. PopulateTagList only appends to it and sets the resource type.
            var tags = new TagSpecification();

            PopulateTagList(keysList, valuesList, ref tags);

            // An empty spec becomes null, so no TagSpecifications are sent when every key was
            // missing or reserved.
            createVolume = m_vmOperation.CreateVolume(snapshotId, zone, volName, volType, volIOPs, sizeInBytes, encrypted, kmsKeyId, ref volId, waitForCompletion, tags.Tags.Count > 0 ? new List<TagSpecification>() { tags } : null, outpostARN);
            if (!createVolume)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return createVolume;
        }

        /// <summary>
        /// This call creates Empty EBS disk using VMHardDisk structure instead of passing arguments. Added as coding standard to number of parameters passed to CreateVolume
        ///  will help to avoid duplication after having CreateVolume with more no of parameters to accommodate more functionality.
        /// </summary>
        /// <param name="vmHardDisk"></param>
        /// <param name="newVolId"></param>
        /// <param name="waitForCompletion"></param>
        /// <returns></returns>
        public bool CreateVolumeByDiskInfo(VMHardDisk vmHardDisk, ref string newVolId, bool waitForCompletion, string outpostARN)
        {
            // vmHardDisk is passed by ref, so the new volume id is read from it after the call.
            bool result = m_vmOperation.CreateVolume(ref vmHardDisk, waitForCompletion, outpostARN);

            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();
            else
                newVolId = vmHardDisk.volumeId;

            return result;
        }

        /// <summary>
        /// This function populates the tagspecification.
        /// </summary>
        /// <param name="keysList"></param>
        /// <param name="valuesList"></param>
        /// <param name="tagSpecifications"></param>
        public void PopulateTagList(List<string> keysList, List<string> valuesList, ref TagSpecification tagSpecifications)
        {
            // Builds a volume TagSpecification from parallel key and value lists. Keys and values
            // are paired by index, and keys with the reserved "aws:" prefix are logged and
            // skipped.
            string functionName = "PopulateTagList";

            // The resource type is set before the empty check, so even an empty spec is typed as
            // Volume. CreateVolume still drops a spec with no tags.
            tagSpecifications.ResourceType = Amazon.EC2.ResourceType.Volume;
            
            // A null or empty key list leaves Tags untouched. valuesList is not checked here: a
            // null valuesList with non-empty keys makes Zip throw ArgumentNullException.
            if (keysList == null || keysList.Count == 0)
                return;
            // Zip stops at the shorter list, so extra keys or values are dropped without notice.
            // For keys {a, b, c} and values {1, 2}, only a=1 and b=2 are added.
            var sourceKeys = keysList.Zip(valuesList, (k, v) => new { k, v });
            foreach (var arg in sourceKeys)
            {
                // StartsWith(string) is case-sensitive, so "AWS:x" is not treated as reserved and
                // is sent as a tag. A null key throws NullReferenceException here.
                if (arg.k.StartsWith(reservedKeyStartsWith))
                {
                    m_logger.Debug(functionName, "Ignore reserved tag key : [{0}], value : [{1}]", arg.k, arg.v);
                    continue;
                }

                // Repeated keys are added as separate tags. Nothing here removes duplicates.
                Amazon.EC2.Model.Tag tag = new Amazon.EC2.Model.Tag(arg.k, arg.v);
                tagSpecifications.Tags.Add(tag);
            }
        }

        /// <summary>
        /// This function attaches given volume as os volume
        /// </summary>
        /// <param name="volumeId">Id of volume needs to be attached</param>
        /// <param name="toVmId">Target VM ID where to attach the volume</param>
        /// <param name="hostName">Name of the instance.</param>
        /// <param name="bDeleteOnTermination">Tells whether to delete disk(s) on termination or not.</param>
        /// <param name="deviceName">The device name to attach <Optional></param>
        /// <param name="bAllDeviceOccupied">Out param that tells whether all device list is used or not</param>
        /// <param name="waitForCompletion">Wait and ensure the disk attach status as in-use</param>
        /// <returns>true => SUCCESS; FALSE => FAILED</returns>
        public bool AttachAsOSVolume(string volumeId, string toVmId, string hostName, bool bDeleteOnTermination, string deviceName, out bool bAllDeviceOccupied, bool waitForCompletion)
        {
            bAllDeviceOccupied = false;
            string functionName = "AmazonSDKWrapper::AttachOSVolume";
            // selecting OS device name since this volume part of marketplace AMI
            VMHardDisk disk = new VMHardDisk();
            disk.srcDiskInfo = new NewDiskInfo();
            disk.srcDiskInfo.hdId = volumeId;
            // Used when deviceName is null or empty.
            disk.deviceName = String.IsNullOrEmpty(deviceName) ? "/dev/sda1" : deviceName;
            disk.bDeleteOnTermination = bDeleteOnTermination;
            m_logger.Debug(functionName, "Selected device slot for attach : {0} ", disk.deviceName);

            // A single attempt with no fallback device. The occupied flag from the operation is
            // discarded, bAllDeviceOccupied stays false, and the operation error is not copied.
            bool bDeviceOccupied = false;
            return m_vmOperation.AttachVolume(toVmId, disk, waitForCompletion, ref bDeviceOccupied);
        }

        /// <summary>
        /// This function attaches given volume
        /// </summary>
        /// <param name="volumeId">Id of volume needs to be attached</param>
        /// <param name="toVmId">Target VM ID where to attach the volume</param>
        /// <param name="hostName">Name of the instance.</param>
        /// <param name="bDeleteOnTermination">Tells whether to delete disk(s) on termination or not.</param>
        /// <param name="deviceName">The device name to attach <Optional></param>
        /// <param name="bAllDeviceOccupied">Out param that tells whether all device list is used or not</param>
        /// <param name="waitForCompletion">Wait and ensure the disk attach status as in-use</param>
        /// <returns>true => SUCCESS; FALSE => FAILED</returns>
        public bool AttachVolume(string volumeId, string toVmId, string hostName, bool bDeleteOnTermination, string deviceName, out bool bAllDeviceOccupied, bool waitForCompletion)
        {
            // Attaches an existing, unattached volume to an instance and picks a usable device
            // name when the caller gives none or gives one that cannot be used. bAllDeviceOccupied
            // is true only when no free device name could be found.
            string functionName = "AmazonSDKWrapper::AttachVolume";
            bAllDeviceOccupied = false;

            string regionName = "";
            // hostName is read as a zone name. The region derived from it scopes the volume
            // lookup, and the method stops with its own message if the region cannot be found.
            if (!GetRegionFromZone(hostName, out regionName))
            {
                m_lastErrorString = "Failed to get region from zone [" + hostName + "]";
                m_logger.Error(functionName, m_lastErrorString);
                return false;
            }

            VMHardDisk hardDisk = new VMHardDisk();
            bool volNotFound = false;
            // GetDiskInfoForDisk has already copied the compute error into m_lastErrorString. The
            // next line replaces it with a message that names the volume and region.
            if (!GetDiskInfoForDisk(volumeId, regionName, ref hardDisk, ref volNotFound))
            {
                m_lastErrorString = "Failed to get volume info for volume [" + volumeId + "] in region [" + regionName + "]";
                m_logger.Error(functionName, m_lastErrorString);
                return false;
            }

            // A non-empty instanceId means the volume is already attached somewhere. The attach is
            // refused here rather than sent to EC2.
            if (!String.IsNullOrEmpty(hardDisk.instanceId))
            {
                m_lastErrorString = "Volume [" + volumeId + "] is already attached to instance [" + hardDisk.instanceId + "]";
                m_logger.Error(functionName, m_lastErrorString);
                return false;
            }

            // Only the source volume id, device name and delete-on-termination flag are set on
            // this descriptor before the attach call.
            VMHardDisk disk = new VMHardDisk();
            disk.srcDiskInfo = new NewDiskInfo();
            disk.srcDiskInfo.hdId = volumeId;

            SVMInfoLib vmInfo = new SVMInfoLib();
            // Both hard-disk and OS info are requested. The disk list is used for device-name
            // collisions, and the guest OS name for the Windows/Linux naming check.
            if (!m_amazonCompute.GetVMInfoForVM("", toVmId, hostName, "", (ulong)(VMInfoFlags.E_ADD_HARD_DISK_INFO | VMInfoFlags.E_ADD_OS_INFO), 0, ref vmInfo))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }

            // Default device will get used if none provided.
            bool shouldFindNextFreeDevice = true;
            // A caller-supplied device name is kept only if three checks pass. No disk of the
            // instance may already use it, it may not be an OS-disk name, and it must match the
            // guest OS family. If any check fails, the method falls back to a free device name.
            if (!string.IsNullOrEmpty(deviceName))
            {
                m_logger.Debug(functionName, "Device name {0} ", deviceName);
                disk.deviceName = deviceName;

                shouldFindNextFreeDevice = false;

                // Based on customer input device might be used already by given instance
                // Find the device not used by any provided instance.
                foreach (var diskInInstance in vmInfo.hardDisks)
                {
                        // Exact, case-sensitive string compare against each attached disk's device
                        // name.
                        if (diskInInstance.deviceName == deviceName)
                        {
                            m_logger.Debug(functionName, "Device name {0} is already used by volume {1}, will find free deivce . ", deviceName, diskInInstance.volumeId);
                            shouldFindNextFreeDevice = true;
                            break;
                        }
                }

                if (!shouldFindNextFreeDevice)
                {
                    // Also make sure, given device is probable device. else find next probable device.
                    m_logger.Debug(functionName, "Guest OS [{0}]", vmInfo.strGuestOSName);
                    bool isWindowsInst = AmazonUtils.IsWindowsVM(vmInfo.strGuestOSName);
                    DeviceNameType type = AmazonUtils.GetDeviceNameType(deviceName);

                    // Names of the OS-disk type are not reused for a data disk. The method
                    // switches to a free device instead.
                    if (type == DeviceNameType.OS)
                    {
                        m_logger.Debug(functionName, "Device name [{0}] is of OS disk. will find free device name", deviceName);
                        shouldFindNextFreeDevice = true;
                    }
                    // The two branches below only log. Every other combination of guest OS and
                    // name type sets the fallback flag in the final else.
                    if (isWindowsInst && type == DeviceNameType.WINDOWS)
                    {
                        m_logger.Debug(functionName, "Instance [{0}] is windows VM, device name [{1}] is of windows", toVmId, deviceName);
                    }
                    else if (!isWindowsInst && type == DeviceNameType.LINUX)
                    {
                        m_logger.Debug(functionName, "Instance [{0}] is Linux VM, device name [{1}] is of linux", toVmId, deviceName);
                    }
                    else
                    {
                        m_logger.Debug(functionName, "Instance [{0}] is [{1}] VM, device name [{2}] is of [{3}]. Will find free device name,", toVmId, (isWindowsInst ? OSType.Windows : OSType.Linux), deviceName, type.ToString());
                        shouldFindNextFreeDevice = true;
                    }
                }
            }

            // Up to two attach attempts. The first uses the chosen device name. A second runs only
            // when the operation reports the slot occupied, and it always takes a name from
            // GetFreeDeviceName. Any other failure ends the loop after one try.
            int count = 0;
            bool bRet = false;
            do
            {
                // Reset on every pass so a value from the first attempt cannot steer the second.
                bool bDeviceOccupied = false;

                count++;

                // On the second pass the name is recomputed from the same vmInfo. vmInfo is not
                // refreshed between passes, so the helper sees the same disk list both times.
                if (shouldFindNextFreeDevice)
                    disk.deviceName = GetFreeDeviceName(vmInfo, out bAllDeviceOccupied);

                disk.bDeleteOnTermination = bDeleteOnTermination;
                
                // An empty name means GetFreeDeviceName found no slot. The method returns here, so
                // this message is not replaced by the operation error that is copied after the
                // loop.
                if (String.IsNullOrEmpty(disk.deviceName))
                {
                    m_lastErrorString = "All devices [f - z] are occupied. We can't attach any more disks now.";
                    bAllDeviceOccupied = true;
                    return false;
                }

                m_logger.Debug(functionName, "Selected device slot for attach : {0} ", disk.deviceName);
                
                // Targets the instance id that the VM lookup resolved (vmInfo.strUuid), not the
                // raw toVmId argument.
                bRet = m_vmOperation.AttachVolume(vmInfo.strUuid, disk, waitForCompletion, ref bDeviceOccupied);
                if (bRet)
                {
                    break;
                }
                else if ( bDeviceOccupied )
                { 
                    // The log line below points to instance-store volumes as a likely holder of
                    // the slot. The volume list in vmInfo does not show those, which is why the
                    // caller's name or the first free name can still collide.
                    shouldFindNextFreeDevice = true;
                    m_logger.Debug(functionName, "Selected device slot : {0} is occupied. May be by Instance store volumes. Will find free device in the range [f-z].", disk.deviceName);
                }
                else
                {
                    // Failures that do not report an occupied slot are final. A retry would send
                    // the same inputs again.
                    break;
                }
            } while (count < 2);
            
            // On failure the operation's error replaces any earlier message. A success leaves
            // m_lastErrorString as it was.
            if (!bRet)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return bRet;
        }

        public string GetFreeDeviceName(SVMInfoLib svmInfoLib, out bool bAllDeviceOccupied)
        {
            // Null and empty both mean no free slot. The result is normalized to "" with the flag
            // set, and on success the flag is cleared.
            string devicename = m_amazonUtils.GetDeviceName(svmInfoLib);
            if (String.IsNullOrEmpty(devicename))
            {
                m_lastErrorString = m_amazonUtils.m_lastErrorString;
                bAllDeviceOccupied = true;
                devicename = "";
            }
            else
                bAllDeviceOccupied = false;

            return devicename;
        }

        /// <summary>
        /// This function detaches the given volume.
        /// </summary>
        /// <param name="volumeId"></param>
        /// <param name="forceDetach"></param>
        /// <returns></returns>
        public bool DetachVolume(string volumeId, bool forceDetach, bool waitforCompletion)
        {
            bool detach = false;

            detach = m_vmOperation.DetachVolume(volumeId, forceDetach, waitforCompletion);
            if (!detach)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return detach;
        }

        /// <summary>
        /// This function delete's the given volume.
        /// </summary>
        /// <param name="volumeId"></param>
        /// <returns></returns>
        public bool DeleteVolume(string volumeId, bool waitForCompletion)
        {
            bool delete = false;

            delete = m_vmOperation.DeleteVolume(volumeId, waitForCompletion);
            if (!delete)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return delete;
        }

        /// <summary>
        /// This function creates a snapshot.
        /// </summary>
        /// <param name="strVolumeGUID"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="snapshotId"></param>
        /// <returns></returns>
        public bool CreateSnapshot(
            string strVolumeGUID,
            string name,
            string description,
            ref string snapshotId,
            bool waitForCompletion
        )
        {
            bool result = m_vmOperation.CreateSnapshot(strVolumeGUID, name, description, ref snapshotId, waitForCompletion);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// <summary>
        /// This function deletes the given snapshot.
        /// </summary>
        /// <param name="strSnapshotId"></param>
        /// <returns></returns>
        public bool DeleteSnapshot(string strSnapshotId, string strRegion)
        {
            // Passes 0 as the hours argument, where DeleteExpiredSnapshot passes the caller's age.
            bool result = m_vmOperation.DeleteSnapshot(strSnapshotId, strRegion, 0);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// Delete snapshot once it's been there for nHours
        public bool DeleteExpiredSnapshot(string strSnapshotId, int hours)
        {
            // The region is passed as an empty string together with the caller's age in hours.
            bool result = m_vmOperation.DeleteSnapshot(strSnapshotId, "", hours);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        public bool CopySnapshot(string snapshotId, string sourceRegion, string destRegion, bool encrypted, string kmsKeyId, ref string destSnapshotId)
        {
            bool result = m_vmOperation.CopySnapshot(snapshotId, sourceRegion, destRegion, encrypted, kmsKeyId, ref destSnapshotId);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        public bool GetSnapshotInfo(string snapshotId, string region, ref SSnapInfoLib snapInfo)
        {
            bool result = m_amazonCompute.GetSnapshotInfo(snapshotId, region, ref snapInfo);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function get's all the custom AMI's of the given owner.
        /// </summary>
        /// <param name="imageIds"></param>
        /// <param name="region"></param>
        /// <returns></returns>
        public bool GetcustomAMIlist(ref List<SVMInfoLib> imageIds, string region)
        {
            // In EC2 image queries the owner "self" selects images owned by the calling account.
            // The error string is not copied on failure.
            List<string> ownerList = new List<string>() { "self" };
            return m_vmOperation.GetAMIlistforOwnerList(ref imageIds, ownerList, region);
        }


        /// <summary>
        /// Restore machine
        /// </summary>
        /// <param name="vmInfoLib">This include basic VM properties</param>
        /// <param name="detachOSDisk">Flag indicate whether to detach OS disk</param>
        /// <param name="TagsDict"></param>
        /// <returns></returns>
        public bool RestoreVM(ref SVMInfoLib vmInfoLib, bool detachOSDisk, ref Dictionary<string, string> TagsDict, bool useExistingVM)
        {
            bool bRet = true;


            // Cleared first so a message from an earlier call is not read as this restore's error.
            m_lastErrorString = "";

            // useExistingVM selects the operation that restores into an existing instance.
            // Otherwise RestoreVM builds a new one.
            if (useExistingVM)
                bRet = m_vmOperation.RestoreToExistingVM(ref vmInfoLib, detachOSDisk, TagsDict);
            else
                bRet = m_vmOperation.RestoreVM(ref vmInfoLib, detachOSDisk, TagsDict);

            // Copied whether or not the restore succeeded. After a success it holds whatever the
            // operation left behind, possibly an empty string.
            m_lastErrorString = m_vmOperation.GetLastErrorString();
            return bRet;
        }

        /// <summary>
        /// Restore machine
        /// </summary>
        /// <param name="vmInfoLib">This include basic VM properties</param>
        /// <param name="restoreOSDisk">Flag indicate whether to restore OS disk</param>
        /// <param name="keysList">Tag list to add on volumes</param>
        /// <param name="valuesList">Tag list to add on volumes</param>
        /// <param name="vmId">new VM ID on success</param>
        /// <param name="useExistingVM">tells whether to attach into existing VM, or to create new one</param>
        /// <returns></returns>
        public bool RestoreVirtualMachine(ref SVMInfoLib vmInfoLib, bool restoreOSDisk, List<string> keysList, List<string> valuesList, ref string vmId, bool useExistingVM)
        {
            // Keys and values are paired by index, and extras in the longer list are dropped.
            // ToDictionary throws ArgumentException on a repeated key and nothing here catches it.
            // A null list throws ArgumentNullException from Zip.
            var sourceKeys = keysList.Zip(valuesList, (k, v) => new { k, v });

            var TagsDict = sourceKeys.ToDictionary(x => x.k, x => x.v);

            bool result = RestoreVM(ref vmInfoLib, restoreOSDisk, ref TagsDict, useExistingVM);

            // vmId is written only on success. On failure it keeps the value the caller passed.
            if (result)
                vmId = vmInfoLib.strUuid;

            return result;
        }


        /// <summary>
        /// This function validates the status of instance. It will invoke status validation task and return task id. Client has to call IsInstanceValidationtaskCompleted for getting result of validation
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public bool ValidateInstanceStatus(string instanceId)
        {
            bool validationInvoked = false;

            validationInvoked = m_vmOperation.ValidateInstanceStatus(instanceId);
            if (!validationInvoked)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return validationInvoked;
        }

        /// <summary>
        /// This function checks status of status validation task
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="taskSuccess"></param>
        /// <returns></returns>
        public bool IsInstanceValidationtaskCompleted(string instanceId, ref bool taskSuccess)
        {
            bool taskCompleted = false;

            taskCompleted = m_vmOperation.IsInstanceValidationtaskCompleted(instanceId, ref taskSuccess);
            // The return value says whether the task finished, not whether it passed. The error is
            // copied only for a finished task that failed.
            if (taskCompleted && (!taskSuccess))
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return taskCompleted;
        }

        public bool GetUserInfo(ref SUserInfoLib userInfo, string userName = "")
        {
            bool result = m_amazonCompute.GetUserInfo(ref userInfo, userName);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        public bool CheckPermissions(List<string> actionNames, ref bool permissionCheckSuccess)
        {
            bool result = m_amazonCompute.CheckPermissions(actionNames, ref permissionCheckSuccess);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        public bool GetAccountId(ref string accountId)
        {
            bool result = m_amazonCompute.GetAccountId(ref accountId);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        public bool GetCanonicalId(ref string canonicalId)
        {
            bool result = m_amazonCompute.GetCanonicalId(ref canonicalId);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        public string GetAwsArnPartition()
        {
            // Reads from m_connection, so this needs a prior SetWebProxy or connect.
            return m_connection.GetAwsArnPartition();
        }

        public bool GenerateAssumeRoleSessionCredentials(string roleArn, out string accessKeyID, out string secretAccessKey, out string sessionToken)
        {
            bool result = m_amazonCompute.GenerateAssumeRoleSessionCredentials(roleArn, out accessKeyID, out secretAccessKey, out sessionToken);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function deletes Network interface.
        /// </summary>
        /// <param name="networkInterfaceId">Network interface ID to delete</param>
        /// <returns>true if deleted else false</returns>
        public bool DeleteNetworkInterface(string networkInterfaceId)
        {
            bool delete = false;

            delete = m_vmOperation.DeleteNetworkInterface(networkInterfaceId);
            if (!delete)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return delete;
        }

        /// <summary>
        /// This function detaches network interface from instance
        /// </summary>
        /// <param name="networkInterfaceId">Network interface ID to detach</param>
        /// <param name="force">true - forceful detach, false - normal detach</param>
        /// <returns>true if detached else false</returns>
        public bool DetachNetworkInterface(string networkInterfaceId, bool force)
        {
            bool bret = false;

            bret = m_vmOperation.DetachNetworkInterface(networkInterfaceId, force);
            if (!bret)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return bret;
        }

        /// <summary>
        /// This function modifies network attachment status of network interface attached to an instance
        /// </summary>
        /// <param name="networkInterfaceId">Network interface ID to modify network interface</param>
        /// <param name="deleteOnTermination">true - true if deteletOnTermination must be set, false - otherwise</param>
        /// <returns>true if modified else false</returns>
        public bool ModifyNetworkInterface(string networkInterfaceId, bool deleteOnTermination)
        {
            bool bret = false;

            bret = m_vmOperation.ModifyNetworkInterface(networkInterfaceId, deleteOnTermination);
            if (!bret)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return bret;
        }

        /// <summary>
        /// This function modifies the volume type and iops to higher value.
        /// </summary>
        /// <param name="volumeId">volume id of virtual disk.</param>
        /// <param name="region">region name.</param>
        /// <param name="volumeType">target volume type. e.g. io1, gp2, st1, sc1, standard</param>
        /// <param name="volumeIops">Target iops. This is used when target volume type is io1</param>
        /// <returns></returns>
        public bool ModifyVolume(string volumeId, string region, string volumeType, int volumeIops)
        {
            bool result = m_vmOperation.ModifyVolume(volumeId, region, volumeType, volumeIops);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// <summary>
        /// This function get status of volume modify task.
        /// </summary>
        /// <param name="volumeId"></param>
        /// <param name="region"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool GetVolumeModifyTaskInfo(string volumeId, string region, ref string status)
        {
            bool result = m_amazonCompute.GetVolumeModifyTaskInfo(volumeId, region, ref status);
            if (!result)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return result;
        }

        /// <summary>
        /// This function returns AMI list for given tags. These AMIs can be used to restore volumes into target-ic.
        /// </summary>
        /// <param name="keysList"></param>
        /// <param name="valuesList"></param>
        /// <param name="amiList"></param>
        /// <returns></returns>
        public bool GetAMIListForTags(List<string> keysList, List<string> valuesList, out List<string> amiList)
        {
            Dictionary<string, string> arrKeys = new Dictionary<string, string>();

            // Same pairing rules as RestoreVirtualMachine: entries beyond the shorter list are
            // dropped, and a repeated key makes ToDictionary throw.
            var sourceKeys = keysList.Zip(valuesList, (k, v) => new { k, v });
            arrKeys = sourceKeys.ToDictionary(x => x.k, x => x.v);

            // The compute error is not copied into m_lastErrorString on this path.
            return m_amazonCompute.GetAMIList(arrKeys, out amiList);
        }

        /// <summary>
        /// This function saves a screenshot of the given instance to the given file.
        /// </summary>
        /// <param name="strInstanceID">Source Instance id</param>
        /// <param name="strFilePathToSaveTo">Full path where the screenshot shall be saved.</param>
        /// <returns></returns>
        public bool SaveInstanceScreenshot(string strInstanceID, string strFilePathToSaveTo)
        {
            bool result = m_vmOperation.SaveInstanceScreenshot(strInstanceID, strFilePathToSaveTo);
            if (!result)
                m_lastErrorString = m_vmOperation.GetLastErrorString();

            return result;
        }

        /// <summary>
        /// This function logs the console's output.
        /// It can be used to find actual boot failure issues like wrong ssh configuration
        /// Or boot timeout/failure etc.
        /// </summary>
        public bool LogConsoleOutput(string strInstanceID)
        {
            return m_vmOperation.LogConsoleOutput(strInstanceID);
        }

        /// <summary>
        /// This function imports the volumes are part of image and creates amis. User can mount this ami.
        /// </summary>
        /// <param name="vm">Specifies all the details of vm. Note that the SVMInfoLib should be populated with all the details.</param>
        /// <param name="taskId">[OUT parameter - returns import task Id</param>
        /// <param name="importAllDisks">This parameter specifies whether to import all the disks in an image or not.</param>
        /// <returns></returns>
        public bool ImportImage(
            SVMInfoLib vm,
            ref string taskId,
            bool importAllDisks
        )
        {
            if (!m_importTask.ImportImage(vm, ref taskId, importAllDisks))
            {
                m_lastErrorString = m_importTask.m_lastErrorString;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function imports snapshot.
        /// </summary>
        /// <param name="disk">Underlying disk of volume</param>
        /// <param name="taskId">[OUT parameter] - returns task id</param>
        /// <returns></returns>
        public bool ImportSnapshot(VMHardDisk disk, ref string taskId)
        {
            if (!m_importTask.ImportSnapshot(disk, ref taskId))
            {
                m_lastErrorString = m_importTask.m_lastErrorString;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function checks whether the import task is completed or not
        /// </summary>
        /// <param name="taskName">Task Name</param>
        /// <param name="importTaskId">Import task Id returned by ImportImage funtcion</param>
        /// <param name="taskSucceeded">[OUT parameter - Returns true if the import task had succeeded</param>
        /// <param name="amiId">[OUT parameter] - ami id</param>
        /// <param name="snapshotIds">[OUT parameter] - snapshots id</param>
        /// <returns></returns>
        public bool IsImportTaskCompleted(
            string taskName,
            string importTaskId,
            ref bool taskSucceeded,
            ref string amiId,
            ref Dictionary<string, string> snapshotIds
        )
        {
            // True means the helper reports the task completed, and the outcome is in
            // taskSucceeded, with the error copied when it failed. False is passed through without
            // copying any error.
            if(m_importTask.IsImportTaskCompleted(taskName, importTaskId, ref taskSucceeded, ref amiId, ref snapshotIds) )
            {
                if(!taskSucceeded)
                {
                    m_lastErrorString = m_importTask.m_lastErrorString;
                    return true;
                }
                    
                return true;
            }

            return false;
        }

        /// <summary>
        /// This function cancels the import task.
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public bool CancelImportTask(string taskId)
        {
            if(!m_importTask.CancelImportTask(taskId))
            {
                m_lastErrorString = m_importTask.m_lastErrorString;
                return false;
            }

            return true;
        }

        // RDS Operations

        /// <summary>
        /// This function returns all the db instances in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, string region, SDBInstanceFilterLib dBInstanceFilter)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDBInstanceInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue, region, dBInstanceFilter)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }

        /// <summary>
        /// This function returns DB instances from cache
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SDBInstanceInfoLib> GetDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetDBInstanceInfoList(nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function deletes DB snapshot.
        /// </summary>
        /// <param name="snapshotIdentifier"></param>
        /// <returns></returns>
        public bool DeleteDBInstanceSnapshot(string region, string snapshotIdentifier)
        {
            bool deleted = false;

            if (!(deleted = m_amazonCompute.DeleteDBInstanceSnapshot(region, snapshotIdentifier)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return deleted;
        }

        /// <summary>
        /// This function returns all the db instances in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDBSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string snapshotIdentifier)
        {
            int nSnapshots = 0;

            if ((nSnapshots = m_amazonCompute.RefreshDBSnapshotInfoList(nBasicPropFlags, nExPropFlags, region, snapshotIdentifier)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function returns all the db instances in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDBSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nSnapshots = 0;

            if ((nSnapshots = m_amazonCompute.RefreshDBSnapshotInfoList(nBasicPropFlags, nExPropFlags, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function returns DB snapshots from cache
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SDBSnapshotInfoLib> GetDBSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetDBSnapshotInfoList(nBasicPropFlags, nExPropFlags);
        }

        //RDS Cluster Operations

        /// <summary>
        /// This function returns all the db instances in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName">Tag key if to filter DB Clusters</param>
        /// <param name="tagValue">Tag value if to filter DB Clusters</param>
        /// <param name="dBInstanceFilter">Filter object like excludeProtected, excludeOutpost</param>
        /// /// <param name="regionName">Region to find db clusters</param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDBClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, SDBInstanceFilterLib dBInstanceFilter, string regionName)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDBClusterInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue, dBInstanceFilter, regionName)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }

        /// <summary>
        /// This function returns DB clusters from cache
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SRDSClusterInfoLib> GetRDSClusterInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetRDSClusterInfoList(nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function deletes DB instance snapshot.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="snapshotIdentifier"></param>
        /// <returns></returns>
        public bool DeleteDBClusterSnapshot(string region, string snapshotIdentifier)
        {
            bool deleted = false;

            if (!(deleted = m_amazonCompute.DeleteDBClusterSnapshot(region, snapshotIdentifier)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return deleted;
        }

        /// <summary>
        /// This function refreshes the DB instance snapshots cache and returns n/w of DB snapshots in our cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <param name="region"></param>
        /// <param name="snapshotIdentifier"></param>
        /// <returns>Returns -1 in case of failure. Else returns number of snapshots in cache</returns>
        public int RefreshDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, string region, string snapshotIdentifier)
        {
            int nSnapshots = 0;
            if ((nSnapshots = m_amazonCompute.RefreshDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue, region, snapshotIdentifier)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function refreshes the DB instance snapshots cache and returns n/w of DB snapshots in our cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <returns>Returns -1 in case of failure. Else returns number of snapshots in cache</returns>
        public int RefreshDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            int nSnapshots = 0;

            if ((nSnapshots = m_amazonCompute.RefreshDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function returns the count of DB snapshots on a cache and returns DB snapshot from cache
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>Returns -1 in case of error. Else returns number of DB snapshots in cache</returns>
        public int RefreshDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nSnapshots = 0;

            if ((nSnapshots = m_amazonCompute.RefreshDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, "", "", "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function returns DB snapshots from cache
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public List<SRDSClusterSnapshotInfoLib> GetDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_amazonCompute.GetRDSClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// This function copies snapshot.
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="sDBCopyDBSnapshotRequestLib"></param>
        /// <returns></returns>
        public bool CopyDBSnapshot(string regionName, SDBCopyDBSnapshotRequestLib sDBCopyDBSnapshotRequestLib)
        {
            bool done = false;

            if (!(done = m_amazonCompute.CopyDBSnapshot(regionName, sDBCopyDBSnapshotRequestLib)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        /// <summary>
        /// This function copies a given DB cluster snapshot from a source AWS Region to a destination AWS Region.
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="sDBCopyDBClusterSnapshotRequestLib"></param>
        /// <returns></returns>
        public bool CopyDBClusterSnapshot(string regionName, SDBCopyDBClusterSnapshotRequestLib sDBCopyDBClusterSnapshotRequestLib)
        {
            bool done = false;

            if (!(done = m_amazonCompute.CopyDBClusterSnapshot(regionName, sDBCopyDBClusterSnapshotRequestLib)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        /// <summary>
        /// This function modifies attribute of db cluster snapshot like restore attribute.
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="sDBModifyDBClusterSnapshotAttributeRequestLib"></param>
        /// <returns></returns>
        public bool ModifyDBClusterSnapshotAttribute(string regionName, SDBModifyDBClusterSnapshotAttributeRequestLib sDBModifyDBClusterSnapshotAttributeRequestLib)
        {
            bool done = false;

            if (!(done = m_amazonCompute.ModifyDBClusterSnapshotAttribute(regionName, sDBModifyDBClusterSnapshotAttributeRequestLib)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        /// <summary>
        /// This function modifies attribute of db snapshot like restore attribute.
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="sDBModifyDBSnapshotAttributeRequestLib"></param>
        /// <returns></returns>
        public bool ModifyDBSnapshotAttribute(string regionName, SDBModifyDBSnapshotAttributeRequestLib sDBModifyDBSnapshotAttributeRequestLib)
        {
            bool done = false;

            if (!(done = m_amazonCompute.ModifyDBSnapshotAttribute(regionName, sDBModifyDBSnapshotAttributeRequestLib)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        /// <summary>
        /// This function creates db instance
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="sDBCreateDBInstanceRequestLib"></param>
        /// <returns></returns>
        public bool CreateDBInstance(string regionName, SDBCreateDBInstanceRequestLib sDBCreateDBInstanceRequestLib)
        {
            bool done = false;

            if (!(done = m_amazonCompute.CreateDBInstance(regionName, sDBCreateDBInstanceRequestLib)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        /// <summary>
        /// This function restores db instance from db snapshot
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="sDBRestoreDBInstanceFromDBSnapshotRequestLib"></param>
        /// <returns></returns>
        public bool RestoreDBSnapshot(string regionName, SDBRestoreDBInstanceFromDBSnapshotRequestLib sDBRestoreDBInstanceFromDBSnapshotRequestLib)
        {
            bool done = false;

            if (!(done = m_amazonCompute.RestoreDBSnapshot(regionName, sDBRestoreDBInstanceFromDBSnapshotRequestLib)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        /// <summary>
        /// This function creates db cluster from snapshots
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="sDBRestoreDBClusterFromSnapshotRequestLib"></param>
        /// <returns></returns>
        public bool RestoreDBClusterSnapshot(string regionName, SDBRestoreDBClusterFromSnapshotRequestLib sDBRestoreDBClusterFromSnapshotRequestLib)
        {
            bool done = false;

            if (!(done = m_amazonCompute.RestoreDBClusterSnapshot(regionName, sDBRestoreDBClusterFromSnapshotRequestLib)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        public bool CreateIsolatedSubnet(string subnetTagName, string vpcId, ref string subnetId, ref string subnetCidr, string hostName)
        {
            if (!m_amazonCompute.CreateIsolatedSubnet(subnetTagName, vpcId, ref subnetId, ref subnetCidr, hostName))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }

            return true;
        }
        public bool DeleteIsolatedSubnet(string subnetId)
        {
            if (!m_amazonCompute.DeleteIsolatedSubnet(subnetId))
            {
                m_lastErrorString = m_amazonCompute.m_lastErrorString;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function upload and execute the PS script on remote instance using SSM RunCommand service.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="outputBucket"></param>
        /// <param name="outputBucketPrefix"></param>
        /// <param name="instanceId"></param>
        /// <param name="psScriptPath"></param>
        /// <param name="commandId"></param>
        /// <param name="errorMsg"></param>
        /// <returns>true => Success; false => failure</returns>
        public bool RunRemoteS3Script(string region, string outputBucket, string outputBucketPrefix, string instanceId, string psScriptPath, string inputParam, ref string commandId, ref string errorMsg)
        {
            // Errors come back through errorMsg. m_lastErrorString is not touched by this or the
            // other guest-command forwarders below.
            return m_vmOperation.launchS3ScriptRemote(region, outputBucket, outputBucketPrefix, instanceId, psScriptPath, inputParam, ref commandId, ref errorMsg);
        }

        /// <summary>
        /// This function updates the SSM agent on remote instance using SSM RunCommand service.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="outputBucket"></param>
        /// <param name="outputBucketPrefix"></param>
        /// <param name="instanceId"></param>
        /// <param name="commandId"></param>
        /// <param name="errorMsg"></param>
        /// <returns>true => Success; false => failure</returns>
        public bool UpdateSSMAgent(string region, string outputBucket, string outputBucketPrefix, string instanceId, ref string commandId, ref string errorMsg)
        {
            return m_vmOperation.updateSSMAgent(region, outputBucket, outputBucketPrefix, instanceId, ref commandId, ref errorMsg);
        }

        /// <summary>
        /// This function executes the given script on remote host and once again downloads the same file from S3.
        /// </summary>
        /// <param name="region">Bucket region name</param>
        /// <param name="outputBucket">Bucket name</param>
        /// <param name="outputBucketPrefix">Bucket output prefix name</param>
        /// <param name="bucketKeyFilePath">Remote script file key path</param>
        /// <param name="instanceId">Instance id</param>
        /// <param name="localFilePath">Local file path</param>
        /// <param name="isUnixInstance">is Smart VM unix instance?</param>
        /// <param name="commandId">[OUT param] command id</param>
        /// <returns>true -> API success; false -> API failed</returns>
        public bool DownloadS3FileOnGuest(string region, string outputBucket, string outputBucketPrefix, string bucketKeyFilePath, string instanceId, string localFilePath, bool isUnixInstance, ref string commandId)
        {
            bool bRet = false;
            string errorMsg = "";

            // The operation takes isUnixInstance before localFilePath, the reverse of this
            // method's parameter order.
            bRet = m_vmOperation.DownloadS3FileOnGuest(region, outputBucket, outputBucketPrefix, bucketKeyFilePath, instanceId, isUnixInstance, localFilePath, ref commandId, ref errorMsg);
            // Always copied, so an empty errorMsg after a success clears the previous last error.
            m_lastErrorString = errorMsg;

            return bRet;

        }

        /// <summary>
        /// This function executes the given script on instance host and uploads the result to s3 bucket.
        /// </summary>
        /// <param name="region">Bucket region name</param>
        /// <param name="outputBucket">Bucket name</param>
        /// <param name="outputBucketPrefix">Bucket output prefix name</param>
        /// <param name="bucketKeyFilePath">Remote script file key path</param>
        /// <param name="instanceId">Instance id</param>
        /// <param name="localFilePath">Local file path</param>
        /// <param name="commandId">[OUT param] command id</param>
        /// <param name="errorMsg">[OUT param] error;if any else empty string</param>
        /// <returns>true -> API success; false -> API failed</returns>
        public bool UploadS3FileFromGuest(string region, string outputBucket, string outputBucketPrefix, string bucketKeyFilePath, string instanceId, string localFilePath, ref string commandId, ref string errorMsg)
        {
            return m_vmOperation.UploadS3FileFromGuest(region, outputBucket, outputBucketPrefix, bucketKeyFilePath, instanceId, localFilePath, ref commandId, ref errorMsg);
        }

        /// <summary>
        /// This function executes the given program on guest instance
        /// </summary>
        /// <param name="region"></param>
        /// <param name="outputBucket"></param>
        /// <param name="outputBucketPrefix"></param>
        /// <param name="instanceId"></param>
        /// <param name="toolCommand"></param>
        /// <param name="workingDirectory"></param>
        /// <param name="commandId"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public bool RunApplicationOnGuest(string region, string outputBucket, string outputBucketPrefix, string instanceId, string toolCommand, string workingDirectory, ref string commandId, ref string errorMsg)
        {
            return m_vmOperation.RunApplicationOnGuest(region, outputBucket, outputBucketPrefix, instanceId, toolCommand, workingDirectory, ref commandId, ref errorMsg);
        }

        public bool RunScriptOnGuest(string region, string outBucket, string outBucketPrefix, string instanceId, string command, string workingDir, ref string commandId, ref string errorMsg, bool isGuestUnix)
        {
            return m_vmOperation.RunScriptOnGuest(region, outBucket, outBucketPrefix, instanceId, command, workingDir, ref commandId, ref errorMsg, isGuestUnix);
        }

        /// <summary>
        /// This function check status of given command.
        /// </summary>
        /// <param name="commandId"></param>
        /// <returns>false if not complete. Else true</returns>
        public bool isCommandComplete(string region, string commandId, ref string status, ref bool isCommandSuccess)
        {
            return m_vmOperation.isCommandComplete(region, commandId, ref status, ref isCommandSuccess);
        }

        /// <summary>
        /// This function cancels already requested command.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="commandId"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public bool CancelCommand(string region, string commandId, ref string errorMsg)
        {
            return m_vmOperation.CancelCommand(region, commandId, ref errorMsg);
        }

        /// <summary>
        /// This function checks if instance can run commands through SSM
        /// </summary>
        /// <param name="region"></param>
        /// <param name="instance"></param>
        /// <returns>true if instance can run commands, false otherwise.</returns>
        public bool CanInstanceRunCommands(string region, string instance)
        {
            // Goes through the connection's SSM wrapper, not InstanceOperations.
            if (!m_connection.m_SSMWrapper.CanInstanceRunCommands(region, instance))
            {
                m_lastErrorString = m_connection.m_SSMWrapper.m_lastErrorString;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function downloads the  script output & error from S3 to local
        /// </summary>
        /// <remarks>
        /// Output file name format will be
        /// {Prefix}/RunCommandDir/{CommandID}/{HostID}/awsrunPowerShellScript/0.awsrunPowerShellScript/stdout
        /// and
        /// {Prefix}/RunCommandDir/{CommandID}/{HostID}/awsrunPowerShellScript/0.awsrunPowerShellScript/stderr
        /// </remarks>
        /// <param name="bucket">S3 bucket where output will be stored.
        /// Note: This is same bucket used to launch command.</param>
        /// <param name="region">S3 region. This is same region where EC2 instance belongs to.</param>
        /// <param name="keyPrefix">Existing prefix</param>
        /// <param name="instanceid">Instance ID</param>
        /// <param name="commandID">command ID</param>
        /// <param name="stdOut">Script console outputs</param>
        /// <param name="stdErr">Script console errors</param>
        /// <returns></returns>
        public bool GetRunCommandResult(string bucket, string region, string keyPrefix, string instanceid, string commandID, out string stdOut, out string stdErr)
        {
            stdOut=stdErr="";
            string functionName = "AmazonSDKWrapper::GetRunCommandResult";

            // get all files and check whether requested files is exists or not.
            string firstFileName = keyPrefix + "/RunCommandDir/" + commandID + "/" + instanceid + "/" + "awsrunPowerShellScript/0.awsrunPowerShellScript/";
            List<S3ObjectInfoLib> commandFiles = new List<S3ObjectInfoLib>();
            // An empty listing is treated like a failed one. The error string is set here rather
            // than taken from S3Operations.
            if (!m_s3Operation.GetNextLevelObjects(bucket, region, firstFileName, true, ref commandFiles) || commandFiles.Count == 0)
            {
                m_logger.Error(functionName, "Cannot find output/error files under {0}", firstFileName);
                m_lastErrorString = "Cannot find output/error files under " + firstFileName;
                return false;
            }

            // Only objects named exactly "stdout" or "stderr" are read; others are skipped. If one
            // of them is missing, its output stays "" and the method still returns true.
            foreach( var s3Object in commandFiles)
            {
                string fileName = firstFileName + s3Object.name;

                if (s3Object.name == "stdout")
                {
                    // A failed read returns false at once. Text already read into the other output
                    // is kept.
                    if (!ReadBucketFileToString(bucket, region, fileName, s3Object.size, out stdOut))
                        return false;
                }
                else if (s3Object.name == "stderr")
                {
                    if (!ReadBucketFileToString(bucket, region, fileName, s3Object.size, out  stdErr))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads a whole S3 object into a string. The buffer is sized from the listed size, and the
        /// size is cast to int for the read, so the object must be smaller than int.MaxValue bytes.
        /// </summary>
        private bool ReadBucketFileToString(string bucket, string region, string key, long size, out string result)
        {
            result = "";
            // A zero-size object gives an empty buffer and therefore an empty result.
            byte[] buff = new Byte[size];

            if (!m_s3Operation.GetFileToBuffer(bucket, region, key, ref buff, (int)size))
            {
                m_lastErrorString = m_s3Operation.GetlastErrorString();
                return false;
            }

            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD rather than throwing.
            result = System.Text.Encoding.UTF8.GetString(buff);
            return true;
        }

        /// <summary>
        /// This function returns region based on ZoneName.
        /// </summary>
        /// <param name="zoneName"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool GetRegionFromZone(string zoneName, out string regionName)
        {
            // The compute error is not copied here. AttachVolume calls this with its hostName
            // argument as the zone.
            return m_amazonCompute.GetRegionFromZone(zoneName, out regionName);
        }


        // Dynamo DB Operations

        /// <summary>
        /// This function returns all the Dynamo DB tablesin tge specified in config file and filtered by region.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDynamoTableInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            int nTables = 0;

            if ((nTables = m_amazonCompute.RefreshDynamoTableInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nTables;
        }

        /// <summary>
        /// This function returns all the Dynamo DB tables in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDynamoTableInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            int nTables = 0;

            if ((nTables = m_amazonCompute.RefreshDynamoTableInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nTables;
        }

        /// <summary>
        /// This function returns all the Dynamo DB tables in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDynamoTableInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nTables = 0;

            if ((nTables = m_amazonCompute.RefreshDynamoTableInfoList(nBasicPropFlags, nExPropFlags, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nTables;
        }


        /// <summary>
        /// This function returns Dynamo DB tables from cache
        /// </summary>
        /// <returns></returns>
        public List<SDynamoTableInfoLib> GetDynamoTableInfoList()
        {
            return m_amazonCompute.GetDynamoTableInfoList();
        }

        /// <summary>
        /// This function returns all the docdb instances in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDocDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDocDBInstanceInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }

        /// <summary>
        /// This function returns all the docdb instances in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDocDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDocDBInstanceInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }


        /// <summary>
        /// This function returns all the docdb instances in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDocDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDocDBInstanceInfoList(nBasicPropFlags, nExPropFlags, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }

        /// <summary>
        /// This function returns Doc DB from cache
        /// </summary>
        /// <returns></returns>
        public List<SDocDBInstanceInfoLib> GetDocDBInstanceInfoList()
        {
            return m_amazonCompute.GetDocDBInstanceInfoList();
        }

        /// <summary>
        /// This function returns Doc DB Cluster from cache
        /// </summary>
        /// <returns></returns>
        public List<SDocDBClusterInfoLib> GetDocDBClusterInfoList()
        {
            return m_amazonCompute.GetDocDBClusterInfoList();
        }

        /// <summary>
        /// This function returns all the doc db db clusters in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDocDBClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDocDBClusterInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }

        /// <summary>
        /// This function returns all the doc db db clusters in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDocDBClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDocDBClusterInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }


        /// <summary>
        /// This function returns all the doc db db clusters in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshDocDBClusterInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nInstances = 0;

            if ((nInstances = m_amazonCompute.RefreshDocDBClusterInfoList(nBasicPropFlags, nExPropFlags, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nInstances;
        }

        /// <summary>
        /// This function deletes DB instance snapshot.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="snapshotIdentifier"></param>
        /// <returns></returns>
        public bool DeleteDocDBClusterSnapshot(string region, string snapshotIdentifier)
        {
            bool deleted = false;

            if (!(deleted = m_amazonCompute.DeleteDocDBClusterSnapshot(region, snapshotIdentifier)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return deleted;
        }

        /// <summary>
        /// This function refreshes the DB instance snapshots cache and returns n/w of DB snapshots in our cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <param name="region"></param>
        /// <param name="snapshotIdentifier"></param>
        /// <returns>Returns -1 in case of failure. Else returns number of snapshots in cache</returns>
        public int RefreshDocDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue, string snapshotIdentifier)
        {
            int nSnapshots = 0;
            if ((nSnapshots = m_amazonCompute.RefreshDocDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue, snapshotIdentifier)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function refreshes the DB instance snapshots cache and returns n/w of DB snapshots in our cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="region"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <returns>Returns -1 in case of failure. Else returns number of snapshots in cache</returns>
        public int RefreshDocDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            int nSnapshots = 0;

            if ((nSnapshots = m_amazonCompute.RefreshDocDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue, "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function refreshes the DB instance snapshots cache and returns n/w of DB snapshots in our cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <returns>Returns -1 in case of failure. Else returns number of snapshots in cache</returns>
        public int RefreshDocDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            int nSnapshots = 0;

            if ((nSnapshots = m_amazonCompute.RefreshDocDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function returns the count of DB snapshots on a cache and returns DB snapshot from cache
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>Returns -1 in case of error. Else returns number of DB snapshots in cache</returns>
        public int RefreshDocDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nSnapshots = 0;

            if ((nSnapshots = m_amazonCompute.RefreshDocDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function returns DB snapshots from cache
        /// </summary>
        /// <returns></returns>
        public List<SDocDBClusterSnapshotInfoLib> GetDocDBClusterSnapshotInfoList()
        {
            return m_amazonCompute.GetDocDBSnapShotInfoList();
        }

        /// <summary>
        /// This function returns all the redshift clusters in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshRedshiftClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            int nClusters = 0;

            if ((nClusters = m_amazonCompute.RefreshRedshiftClusterInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nClusters;
        }

        /// <summary>
        /// This function returns all the redshift clusters in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshRedshiftClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            int nClusters = 0;

            if ((nClusters = m_amazonCompute.RefreshRedshiftClusterInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nClusters;
        }


        /// <summary>
        /// This function returns all the redshift clusters in the region specified in config file.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>in case of error, returns -1.</returns>
        public int RefreshRedshiftClusterInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nClusters = 0;

            if ((nClusters = m_amazonCompute.RefreshRedshiftClusterInfoList(nBasicPropFlags, nExPropFlags, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nClusters;
        }

        /// <summary>
        /// This function returns all the redshift clusters from the cache and caller must call Refresh .. API before getting list to assume latest cache - i.e reduced chance of out of date info
        /// </summary>
        /// <returns>Returns List of redshift cluster objects.</returns>
        public List<SRedshiftClusterInfoLib> GetRedshiftClusterInfoList()
        {
            return m_amazonCompute.GetRedshiftClusterInfoList();
        }

        /// <summary>
        /// This function deletes DB instance snapshot.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="snapshotIdentifier"></param>
        /// <returns></returns>
        public bool DeleteRedshiftClusterSnapshot(string region, string snapshotIdentifier)
        {
            bool deleted = false;

            if (!(deleted = m_amazonCompute.DeleteRedshiftClusterSnapshots(region, snapshotIdentifier)))
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return deleted;
        }

        /// <summary>
        /// This function refreshes the redshift snapshots cache and returns n/w of snapshots in cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <param name="region"></param>
        /// <returns>Returns negative value in case of failure. Else returns number of snapshots in cache.</returns>
        public int RefreshRedshiftClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            int nSnapshots = 0;
            

            // The doc comment speaks of any negative value, but only -1 triggers copying the
            // error. Any other negative value is returned without a message.
            if ((nSnapshots = m_amazonCompute.RefreshRedshiftClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue, "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function refreshes the redshift snapshots cache and returns n/w of snapshots in cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <returns>Returns negative value in case of failure. Else returns number of snapshots in cache.</returns>
        public int RefreshRedshiftClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            int nSnapshots = 0;
            if ((nSnapshots = m_amazonCompute.RefreshRedshiftClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, tagName, tagValue)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function refreshes the redshift snapshots cache and returns n/w of snapshots in cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns>Returns negative value in case of failure. Else returns number of snapshots in cache.</returns>
        public int RefreshRedshiftClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            int nSnapshots = 0;
            if ((nSnapshots = m_amazonCompute.RefreshRedshiftClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, "", "")) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function refreshes the redshift snapshots cache and returns n/w of snapshots in cache.
        /// </summary>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="tagName"></param>
        /// <param name="tagValue"></param>
        /// <param name="region"></param>
        /// <param name="snapshotIdentifier"></param>
        /// <returns>Returns negative value in case of failure. Else returns number of snapshots in cache.</returns>
        public int RefreshRedshiftClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue, string snapshotIdentifier)
        {
            int nSnapshots = 0;
            if ((nSnapshots = m_amazonCompute.RefreshRedshiftClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, region, tagName, tagValue, snapshotIdentifier)) == -1)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return nSnapshots;
        }

        /// <summary>
        /// This function returns redshift snapshots from cache
        /// </summary>
        /// <returns></returns>
        public List<SRedshiftClusterSnapshotInfoLib> GetRedshiftClusterSnapshotInfoList()
        {
            return m_amazonCompute.GetRedshiftClusterSnapshotInfoList();
        }

        public bool IsLastErrorAccessDenied()
        {
            // A case-sensitive substring test on the stored message. It reflects the most recent
            // call that wrote the string, which may not be the most recent call made.
            return m_lastErrorString.Contains("AccessDeniedException");
        }
        //EBS Snapshot Library Operations

        public List<SSnapshotBlockInfoLib> ListAllSnapshotBlocks(string snapshotid, string region, out int blockSize, out long volumeSize)
        {
            List<SSnapshotBlockInfoLib> result = m_amazonCompute.ListAllSnapshotBlocks(snapshotid, region, out blockSize, out volumeSize);

            // Copied even on success, so the string mirrors the compute helper's state after every
            // call.
            m_lastErrorString = m_amazonCompute.m_lastErrorString;
            return result;
        }

        public List<SSnapshotBlockInfoLib> ListChangedSnapshotBlocks(string firstSnapshotId, string secondSnapshotId, string region, out int blockSize, out long volumeSize)
        {
            List<SSnapshotBlockInfoLib> result = m_amazonCompute.ListChangedSnapshotBlocks(firstSnapshotId, secondSnapshotId, region, out blockSize, out volumeSize);

            // Copied unconditionally, as in ListAllSnapshotBlocks.
            m_lastErrorString = m_amazonCompute.m_lastErrorString;
            return result;
        }

        public bool GetBlockFromSnapshot(string snapshotId, string region, long index, string token, ref byte[] buffer)
        {
            bool done = m_amazonCompute.GetBlockFromSnapshot(snapshotId, region, index, token, ref buffer);
            if (!done)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        public bool ReadFromSnapshot(string snapshotId, string region, long offset, long length, ref byte[] buffer)
        {
            bool done = m_amazonCompute.ReadFromSnapshot(snapshotId, region, offset, length, ref buffer);
            if (!done)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        public bool FillSnapshotAccessInfo(string snapshotId, string region)
        {
            bool done = m_amazonCompute.FillSnapshotAccessInfo(snapshotId, region);
            if (!done)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        public bool ClearSnapshotAccessInfo(string snapshotId)
        {
            // The compute error is not copied on this path.
            return m_amazonCompute.ClearSnapshotAccessInfo(snapshotId);
        }

        public bool StartSnapshot(string region, long size, ref string snapshotId)
        {
            bool done = m_amazonCompute.StartSnapshot(region, size, ref snapshotId);
            if (!done)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        public bool PutSnapshotBlock(string snapshotId, string region, int index, System.IO.Stream data, int dataLength, string checkSum)
        {
            bool done = m_amazonCompute.PutSnapshotBlock(snapshotId, region, index, data, dataLength, checkSum);
            if (!done)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }

        public bool CompleteSnapshot(string snapshotId, string region, int changedCount)
        {
            bool done = m_amazonCompute.CompleteSnapshot(snapshotId, region, changedCount);
            if (!done)
                m_lastErrorString = m_amazonCompute.m_lastErrorString;

            return done;
        }
    }

}
