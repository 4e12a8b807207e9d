/*
 * Builds a set of AWS service clients that share one credential object, one proxy setting and one
 * list of region endpoints. A caller may first call SetWebProxy, then calls Connect. Connect
 * resolves the credentials (instance profile, assumed role, or access/secret key) and the region
 * list, taken from a stored AmazonRegion value or else from the region argument. It then creates
 * each service wrapper in turn, pointing each at the same default region, and caches the
 * availability zones of every region through the EC2 wrapper. Static helpers check region names
 * against the SDK's region table and read instance metadata over HTTP, while the Override methods
 * later retarget one wrapper at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Net;

using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.S3;
using Amazon.Runtime;
using Amazon.IdentityManagement;
using Amazon.SimpleSystemsManagement;
using Amazon.RDS;
using Amazon.KeyManagementService;
using Amazon.DynamoDBv2;
using Amazon.DocDB;
using Amazon.Redshift;

using CVVSWrapperLibManaged;

namespace AmazonSDKWrapper
{
    public class AmazonConnection
    {
        /// <summary>
        /// Static, so it is shared by every instance and by the static helpers; each constructor
        /// call replaces it with the newest logger.
        /// </summary>
        static EvDebugWrapper m_logger;

        /// <summary>
        /// Regions every wrapper works over, filled during ValidateCredentials; in the "default"
        /// and empty-region cases GetRegionListForConnect replaces this list with a new one through
        /// its ref parameter.
        /// </summary>
        List<RegionEndpoint> m_regEndpointList = new List<RegionEndpoint>();
        /// <summary>
        /// Null until ValidateCredentials picks one of its three authentication modes;
        /// GetAuthenticationPrincipalArn branches on its runtime type.
        /// </summary>
        AWSCredentials m_credentials = null;

        string m_proxyServer;
        string m_proxyUsername;
        string m_proxyPassword;
        /// <summary>
        /// Zero means no port has been set; SetWebProxy may overwrite it with a port parsed from
        /// the server string.
        /// </summary>
        int    m_proxyPort;

        /// <summary>
        /// GetRegionListForConnect gives all eleven default-region properties the same value; they
        /// differ only after one of the Override methods has run.
        /// </summary>
        public string m_defaultEC2Region { get; private set; }
        public string m_defaultS3Region { get; private set; }
        public string m_defaultRDSRegion { get; private set; }
        public string m_defaultDynamoRegion { get; private set; }
        public string m_defaultDocDBRegion { get; private set; }
        public string m_defaultRedshiftRegion { get; private set; }
        public string m_defaultIMRegion { get; private set; }
        public string m_defaultSSMRegion { get; private set; }
        public string m_defaultSecurityRegion { get; private set; }
        public string m_defaultKeyManagementRegion { get; private set; }
        public string m_defaultEBSRegion { get; private set; }

        /// <summary>
        /// Set for credential, region and unsupported-service failures but not when a wrapper's
        /// connect fails, and the shown code never clears it, so it can still hold a message from
        /// an earlier call.
        /// </summary>
        public string m_lastErrorString { get; private set; }

        /// <summary>
        /// Each wrapper is assigned before its connect call, so when Connect returns false the
        /// wrappers already created stay assigned, including the one that failed.
        /// </summary>
        public AmazonSDKWrapperClient               m_EC2Wrapper { get; private set; }
        public AmazonSDKWrapperS3Client             m_S3Wrapper { get; private set; }
        public AmazonSDKWrapperRDSClient            m_RDSWrapper { get; private set; }
        public AmazonSDKWrapperIMClient             m_IMWrapper { get; private set; }
        public AmazonSDKWrapperSSMClient            m_SSMWrapper { get; private set; }
        public AmazonSDKWrapperSecurityTokenClient  m_SecurityTokenWrapper { get; private set; }
        public AmazonSDKWrapperKeyManagementClient  m_KeyManagementWrapper { get; private set; }
        public AmazonSDKWrapperDynamoClient         m_dynamoWrapper { get; private set; }
        public AmazonSDKWrapperDocumentDBClient     m_DocDBWrapper { get; private set; }
        public AmazonSDKWrapperRedshiftClient       m_redShiftWrapper { get; private set; }
        public AmazonSDKWrapperBlockSnapshotClient  m_EBSClientWrapper { get; private set; }

        public AmazonConnection(EvDebugWrapper logger)
        {
            // Stored in the static field, so the static helpers log through the logger of the most
            // recently built connection.
            m_logger = logger;
            m_proxyPort = 0;
            // Process-wide SDK setting that makes collection properties in responses start as
            // empty collections instead of null.
            Amazon.AWSConfigs.InitializeCollections = true;
        }

        public void SetWebProxy(string proxyServer, string proxyUsername, string proxyPassword, int proxyPort)
        {
            m_proxyServer   = proxyServer;
            m_proxyUsername = proxyUsername;
            m_proxyPassword = proxyPassword;
            m_proxyPort     = proxyPort;

            if (m_proxyServer.Contains("://"))
                m_proxyServer = m_proxyServer.Substring(m_proxyServer.IndexOf("://") + 3);
            // Split always returns at least one element, so the server is always replaced by the
            // text before the first colon.
            string[] tmpPs = m_proxyServer.Split(':');
            if (tmpPs.Count() >= 1)
                m_proxyServer = tmpPs[0];
            // int.Parse throws when the text after the colon is not a number.
            if (tmpPs.Count() >= 2)
                m_proxyPort = int.Parse(tmpPs[1]);
        }

        /// <summary>
        /// Name of the stored setting that, when present, fixes a single region and overrides
        /// whatever region list the caller passes.
        /// </summary>
        const string AmazonRegion = "AmazonRegion";
        /// <summary>
        /// Name of the stored setting that can override the 10000 ms metadata request timeout.
        /// </summary>
        const string AmazonInstaneMetadataTimeout = "nAmazonInstanceMetadataTimeOut";
        /// <summary>
        /// Sentinel region argument meaning "all regions the credentials can use", which is handled
        /// the same way as an empty argument.
        /// </summary>
        const string DefaultRegionUrl = "default";

        const string AWS_ROLE_ARN_PREFIX = "arn:aws:iam";
        const string AWS_ROLE_ARN_CN_PREFIX = "arn:aws-cn:iam";
        /// <summary>
        /// Three prefixes are needed because "arn:aws-cn:iam" and "arn:aws-us-gov:iam" do not
        /// contain "arn:aws:iam" as a substring.
        /// </summary>
        const string AWS_ROLE_ARN_US_GOV_PREFIX = "arn:aws-us-gov:iam";

        /// <summary>
        /// Sets m_credentials and then the region list and default regions. It must run before any
        /// wrapper is built, because the "default" region lookup itself needs m_credentials. The
        /// mode depends only on the keys. Both keys empty selects the instance profile. An
        /// accessKey containing a role ARN prefix assumes that role, and secretKey is then ignored.
        /// Anything else, including an empty accessKey with a non-empty secretKey, uses
        /// BasicAWSCredentials.
        /// </summary>
        public bool ValidateCredentials(string regionUrl, string accessKey, string secretKey)
        {
            string strFunction = "AmazonConnection::ValidateCredentials";

            if (string.IsNullOrEmpty(accessKey) && string.IsNullOrEmpty(secretKey))
            {
                m_logger.Debug(strFunction, "IAM Authentication.");
                string instanceId = "";
                // The bool result is ignored; an empty instanceId is the only sign that the
                // metadata service could not be reached.
                GetLocalInstanceId(ref instanceId);
                if (string.IsNullOrEmpty(instanceId))
                {
                    m_logger.Error(strFunction, "Unable to connect to AWS Instance metadata :  http://169.254.169.254/latest/meta-data/");
                    m_lastErrorString = "IAM role authentication type is supported only for VSA proxy in AWS. Please select AWS proxy that has access to AWS instance metadata: http://169.254.169.254/latest/meta-data/ or use access/secret key authentication type for non-AWS proxy.";
                    return false;
                }
                string iamRole = "";
                // An empty body or a failed request both count as no role being attached.
                GetAssociatedIAMRole(ref iamRole);
                if (string.IsNullOrEmpty(iamRole))
                {
                    m_lastErrorString = "IAM role is not associated with the selected AWS proxy. To use IAM role authentication type, please associate IAM role to AWS proxy.";
                    return false;
                }
                m_credentials = new InstanceProfileAWSCredentials();
            }
            else if (!string.IsNullOrEmpty(accessKey) &&
                     (accessKey.Contains(AWS_ROLE_ARN_PREFIX) ||
                      accessKey.Contains(AWS_ROLE_ARN_CN_PREFIX) ||
                      accessKey.Contains(AWS_ROLE_ARN_US_GOV_PREFIX)))
            {
                m_logger.Debug(strFunction, "Assume role [{0}]", accessKey);
                try
                {
                    // The assumed-role client needs one region and the same proxy settings as the
                    // wrappers, so they are copied here before any wrapper exists.
                    var options = new CvAssumeRoleAWSCredentialsOptions();
                    options.Region = GetRegionForConnect(regionUrl);
                    options.ProxyServer = m_proxyServer;
                    options.ProxyPort = m_proxyPort;
                    options.ProxyUserName = m_proxyUsername;
                    options.ProxyPassword = m_proxyPassword;
                    m_credentials = new CvAssumeRoleAWSCredentials(
                        new InstanceProfileAWSCredentials(),
                        accessKey,
                        "CV_VSA",
                        options,
                        m_logger);
                    // Fetches the credentials right away so that a bad role ARN or a missing trust
                    // fails here, with the exception message kept in m_lastErrorString, instead of
                    // failing later inside a wrapper.
                    m_credentials.GetCredentials();
                }
                catch (Exception e)
                {
                    m_logger.Error(strFunction, "Unable to get assumed credentials [{0}]", e.ToString());
                    m_lastErrorString = e.Message;
                    return false;
                }
            }
            else
            {
                m_logger.Debug(strFunction, "Access/Secret key Authentication.");
                // No call is made with these keys here; wrong keys only show up when a wrapper
                // connects.
                m_credentials = new BasicAWSCredentials(accessKey, secretKey);
            }

            if (!GetRegionListForConnect(regionUrl, ref m_regEndpointList))
                return false;

            return true;
        }

        
        /// <summary>
        /// Builds the seven base wrappers in a fixed order and stops at the first connect failure.
        /// EC2 has to come first because getAvailabilityZones, called at the end, queries through
        /// m_EC2Wrapper. SetServiceURL's result is ignored here, unlike in the Override methods.
        /// </summary>
        public bool Connect(string regionUrl, string accessKey, string secretKey)
        {
            string strFunction = "AmazonConnection::Connect";

            if (!string.IsNullOrEmpty(m_proxyServer))
                m_logger.Debug(strFunction, " Proxy : {0} Port : {1} username : {2} ", m_proxyServer, m_proxyPort, m_proxyUsername);

            // Runs before ValidateCredentials because that step may already make network calls,
            // such as metadata requests or fetching assumed-role credentials.
            CVVSWrapperUtils.SetSecurityProtocol("AmazonSecurityProtocol");

            if (!ValidateCredentials(regionUrl, accessKey, secretKey))
                return false;
            
            m_EC2Wrapper = new AmazonSDKWrapperClient(m_credentials, m_regEndpointList, m_logger);
            m_EC2Wrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
            
            if (!m_EC2Wrapper.connect())
                return false;

            m_EC2Wrapper.SetServiceURL(m_defaultEC2Region);

            m_S3Wrapper = new AmazonSDKWrapperS3Client(m_credentials, m_regEndpointList, m_logger);
            m_S3Wrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
            if (!m_S3Wrapper.connect())
                return false;
            m_S3Wrapper.SetServiceURL(m_defaultS3Region);
 
            // Unlike the other wrappers, this one is not given the logger.
            m_IMWrapper = new AmazonSDKWrapperIMClient(m_credentials, m_regEndpointList);
            m_IMWrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
            if (!m_IMWrapper.connect())
                return false;
            m_IMWrapper.SetServiceURL(m_defaultIMRegion);

            m_SSMWrapper = new AmazonSDKWrapperSSMClient(m_credentials, m_regEndpointList, m_logger);
            m_SSMWrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
            if (!m_SSMWrapper.connect())
                return false;
            m_SSMWrapper.SetServiceURL(m_defaultSSMRegion);

            m_SecurityTokenWrapper = new AmazonSDKWrapperSecurityTokenClient(m_credentials, m_regEndpointList, m_logger);
            m_SecurityTokenWrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
            if (!m_SecurityTokenWrapper.connect())
                return false;
            m_SecurityTokenWrapper.SetServiceURL(m_defaultSecurityRegion);

            m_KeyManagementWrapper = new AmazonSDKWrapperKeyManagementClient(m_credentials, m_regEndpointList, m_logger);
            m_KeyManagementWrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
            if (!m_KeyManagementWrapper.connect())
                return false;
            m_KeyManagementWrapper.SetServiceURL(m_defaultKeyManagementRegion);

            m_EBSClientWrapper = new AmazonSDKWrapperBlockSnapshotClient(m_credentials, m_regEndpointList, m_logger);
            m_EBSClientWrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
            if (!m_EBSClientWrapper.connect())
                return false;
            m_EBSClientWrapper.SetServiceURL(m_defaultEBSRegion);

            // Get Availability zone list
            m_availabilityZones = getAvailabilityZones();
            return true;
        }

        // Overloaded for connecting to RDS as well
        // CloudService is there for defining particular service type setting like AWSRDS, AWSDynamo
        public bool Connect(string region, string accessKey, string secretKey, int cloudService)
        {
            // An unsupported service value is rejected before the base Connect runs, so no network
            // calls are made for it.
            if (cloudService != (int)VMAwsDiscoveryCloudService.AWSRDS &&
                cloudService != (int)VMAwsDiscoveryCloudService.AWSDynamoDB &&
                cloudService != (int)VMAwsDiscoveryCloudService.AWSDocDB &&
                cloudService != (int)VMAwsDiscoveryCloudService.AWSRedshift)
            {
                m_lastErrorString = "Cloud service [" + cloudService + "] is not supported.";
                return false;
            }

            // The base wrappers are always built first; on success exactly one extra wrapper is
            // added for the chosen service.
            if (!Connect(region, accessKey, secretKey))
                return false;

            if (cloudService == (int)VMAwsDiscoveryCloudService.AWSRDS)
            {
                m_RDSWrapper = new AmazonSDKWrapperRDSClient(m_credentials, m_regEndpointList, m_logger);
                m_RDSWrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
                if (!m_RDSWrapper.connect())
                    return false;
                m_RDSWrapper.SetServiceURL(m_defaultRDSRegion);
            }
            else if (cloudService == (int)VMAwsDiscoveryCloudService.AWSDynamoDB)
            {
                m_dynamoWrapper = new AmazonSDKWrapperDynamoClient(m_credentials, m_regEndpointList, m_logger);
                m_dynamoWrapper.setProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
                if (!m_dynamoWrapper.connect())
                    return false;
                m_dynamoWrapper.SetServiceURL(m_defaultDynamoRegion);
            }
            else if (cloudService == (int)VMAwsDiscoveryCloudService.AWSDocDB)
            {
                m_DocDBWrapper = new AmazonSDKWrapperDocumentDBClient(m_credentials, m_regEndpointList, m_logger);
                // The DocumentDB and Redshift wrappers use SetProxy and Connect with capital
                // letters, while the other wrappers use lower-case names.
                m_DocDBWrapper.SetProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
                if (!m_DocDBWrapper.Connect())
                    return false;
                m_DocDBWrapper.SetServiceURL(m_defaultDocDBRegion);
            }
            else if (cloudService == (int)VMAwsDiscoveryCloudService.AWSRedshift)
            {
                m_redShiftWrapper = new AmazonSDKWrapperRedshiftClient(m_credentials, m_regEndpointList, m_logger);
                m_redShiftWrapper.SetProxy(m_proxyServer, m_proxyPort, m_proxyUsername, m_proxyPassword);
                if (!m_redShiftWrapper.Connect())
                    return false;
                m_redShiftWrapper.SetServiceURL(m_defaultRedshiftRegion);
            }

            return true;
        }

        /// <summary>
        /// Empty until Connect finishes; on a failed Connect it keeps the zones from any earlier
        /// successful Connect.
        /// </summary>
        private List<AvailabilityZone> m_availabilityZones = new List<AvailabilityZone>();

        /// <summary>
        /// Returns the live list, not a copy, so changes made by the caller affect the regions
        /// later used by this connection.
        /// </summary>
        public List<RegionEndpoint> GetRegionEndpointList
        {
            get
            {
                return m_regEndpointList;
            }
        }
        public List<AvailabilityZone> GetAvailabilityZonesList
        {
            get
            {
                return m_availabilityZones;
            }
        }

        /// <summary>
        /// Queries every region in parallel and keeps only zones in the "available" state. A region
        /// that throws is logged and skipped, so the result may cover only some regions, and the
        /// order of zones across regions varies from run to run.
        /// </summary>
        private List<AvailabilityZone> getAvailabilityZones()
        {
            string strFunction = "AmazonConnection::getAvailabilityZones";
            // Get Availabilty zone list
            List <AvailabilityZone> allZones = new List<AvailabilityZone>();

            System.Threading.Tasks.Parallel.ForEach(m_regEndpointList, regEp =>
            {
                try
                {
                    List<AvailabilityZone> zones = m_EC2Wrapper.DescribeAvailabilityZones(regEp.SystemName, "available");
                    // We have added state condition here because currently we dont have an option to
                    // retrieve already existing state of the Zone otherwise it throws exception NoSuchEntity :
                    // AvailabilityZoneNotFound because some Availabilty zones are not available in each regions.
                    lock(allZones)
                        allZones.AddRange(zones);
                }
                catch (Exception e)
                {
                    m_logger.Error(strFunction, "Exception for region {0} : {1}", regEp.SystemName, e.ToString());
                }
            });

            return allZones;
        }

        /// <summary>
        /// Region precedence: a stored AmazonRegion value wins and gives exactly one endpoint, and
        /// an invalid stored value fails outright. Next comes a comma-separated regionUrl. Last,
        /// "default" or an empty argument sets the defaults to us-east-1 and asks
        /// getApplicableRegionEndPoints for the full list. Example: "US East (N. Virginia), bogus,
        /// eu-west-1" becomes [us-east-1, eu-west-1] with us-east-1 as the default. Duplicate names
        /// are not removed, so "us-east-1,us-east-1" adds the same endpoint twice.
        /// </summary>
        private bool GetRegionListForConnect(string regionUrl, ref List<RegionEndpoint> regEndpointList)
        {
            string strFunction = "AmazonConnection::GetRegionListForConnect";
            // Clearing first means a failed call leaves the list empty rather than holding regions
            // from an earlier connect.
            regEndpointList.Clear();

            CVPIWrapper CVPI = new CVPIWrapper();
            string regNamesCommaSeparated = CVPI.getRegistryValue(AmazonRegion, "");
            if (!string.IsNullOrEmpty(regNamesCommaSeparated))
            {
                m_logger.Debug(strFunction, "Amazon region given in registry is {0}", regNamesCommaSeparated);
                regNamesCommaSeparated = regNamesCommaSeparated.Trim();
                // Turns a display-name or ToString form into the system name so that the exact
                // system-name check below can match it.
                GetRegionEndPoint(ref regNamesCommaSeparated);
                if (!IsValidRegionEndPoint(regNamesCommaSeparated))
                {
                    var invalidErrMsg = "Region [" + regNamesCommaSeparated + "] is not valid. Specify a region name such as \"us-east-1\" or \"cn-north-1\".";
                    m_logger.Debug(strFunction, "{0}", invalidErrMsg);
                    m_lastErrorString = invalidErrMsg;
                    return false;
                }

                m_defaultEC2Region              = m_defaultS3Region = m_defaultRDSRegion = m_defaultIMRegion = m_defaultSSMRegion = m_defaultEBSRegion = m_defaultSecurityRegion = m_defaultKeyManagementRegion = m_defaultDynamoRegion = m_defaultDocDBRegion = m_defaultRedshiftRegion = regNamesCommaSeparated;
                // This cannot throw, because the name has just passed IsValidRegionEndPoint.
                regEndpointList.Add(GetRegionPointObject(m_defaultEC2Region));
            }
            else
            {
                if (!string.IsNullOrEmpty(regionUrl))
                {
                    m_logger.Debug(strFunction, "Amazon region list passed as region url is {0}", regionUrl);

                    if (regionUrl == DefaultRegionUrl)
                    {
                        m_defaultEC2Region = m_defaultS3Region = m_defaultRDSRegion = m_defaultIMRegion = m_defaultSSMRegion = m_defaultEBSRegion = m_defaultSecurityRegion = m_defaultKeyManagementRegion = m_defaultDynamoRegion = m_defaultDocDBRegion = m_defaultRedshiftRegion = RegionEndpoint.USEast1.SystemName.ToString();
                        // Replaces the caller's list object through the ref parameter. The lookup
                        // runs with us-east-1 as its starting region, using the credentials and
                        // proxy already set.
                        regEndpointList = AmazonSDKWrapperClient.getApplicableRegionEndPoints(m_credentials, m_proxyServer, m_proxyUsername, m_proxyPassword, m_proxyPort, m_defaultEC2Region);
                    }
                    else
                    {
                        string[] regNames = regionUrl.Split(',');
                        List<string> validRegions = new List<string>();

                        for (int i = 0; i < regNames.Length; i++)
                        {
                            regNames[i] = regNames[i].Trim();

                            GetRegionEndPoint(ref regNames[i]);

                            // Invalid names are dropped silently; the call fails only when none
                            // are valid.
                            if (IsValidRegionEndPoint(regNames[i]))
                                validRegions.Add(regNames[i]);

                        }

                        if (validRegions.Count() == 0)
                        {
                            // No valid regions
                            var invalidErrMsg = "Region [" + regionUrl + "] is not valid. Specify region names separated by commas, such as \"us-east-1,cn-north-1\".";
                            m_logger.Debug(strFunction, "{0}", invalidErrMsg);
                            m_lastErrorString = invalidErrMsg;
                            return false;
                        }

                        // The first valid name in input order becomes the default region for every
                        // service.
                        m_defaultEC2Region = m_defaultS3Region = m_defaultRDSRegion = m_defaultIMRegion = m_defaultSSMRegion = m_defaultEBSRegion = m_defaultSecurityRegion = m_defaultKeyManagementRegion = m_defaultDynamoRegion = m_defaultDocDBRegion = m_defaultRedshiftRegion = validRegions[0];
                        foreach (string validRegName in validRegions)
                        {
                            regEndpointList.Add(GetRegionPointObject(validRegName));
                            m_logger.Debug(strFunction, "Region endpoint added : {0}", validRegName);
                        }

                    }
                }
                else
                {
                    m_defaultEC2Region = m_defaultS3Region = m_defaultRDSRegion = m_defaultIMRegion = m_defaultSSMRegion = m_defaultEBSRegion = m_defaultSecurityRegion = m_defaultKeyManagementRegion = m_defaultDynamoRegion = m_defaultDocDBRegion = m_defaultRedshiftRegion = RegionEndpoint.USEast1.SystemName.ToString();

                    regEndpointList = AmazonSDKWrapperClient.getApplicableRegionEndPoints(m_credentials, m_proxyServer, m_proxyUsername, m_proxyPassword, m_proxyPort, m_defaultEC2Region);
                }
            }
            return true;
        }

        /// <summary>
        /// Picks the single region used by the assumed-role client before the region list exists.
        /// Unlike GetRegionListForConnect, an invalid stored value only logs an error and falls
        /// back to us-east-1. Example: "foo, eu-west-1" returns "eu-west-1", and "default" or an
        /// empty argument returns "us-east-1".
        /// </summary>
        private string GetRegionForConnect(string regionUrl)
        {
            string strFunction = "AmazonConnection::GetDefaultRegionForConnect";

            string regionEp = RegionEndpoint.USEast1.SystemName;

            CVPIWrapper CVPI = new CVPIWrapper();
            string regNamesCommaSeparated = CVPI.getRegistryValue(AmazonRegion, "");
            if (!string.IsNullOrEmpty(regNamesCommaSeparated))
            {
                m_logger.Debug(strFunction, "Read additional setting {0}: [{1}]", AmazonRegion, regNamesCommaSeparated);
                regNamesCommaSeparated = regNamesCommaSeparated.Trim();
                GetRegionEndPoint(ref regNamesCommaSeparated);
                if (IsValidRegionEndPoint(regNamesCommaSeparated))
                {
                    regionEp = regNamesCommaSeparated;
                }
                else
                {
                    m_logger.Error(strFunction, "Invalid region endpoint: [{0}]", regNamesCommaSeparated);
                }
            }
            else if (!string.IsNullOrEmpty(regionUrl) && regionUrl != DefaultRegionUrl)
            {
                string[] regNames = regionUrl.Split(',');
                foreach (var rawRegionName in regNames)
                {
                    var regionName = rawRegionName.Trim();
                    GetRegionEndPoint(ref regionName);
                    if (IsValidRegionEndPoint(regionName))
                    {
                        regionEp = regionName;
                        break;
                    }
                    m_logger.Error(strFunction, "Invalid region endpoint: [{0}]", regionName);
                }
            }
            m_logger.Debug(strFunction, "Region for connect: [{0}]", regionEp);
            return regionEp;
        }


        /// <summary>
        /// Requires a successful Connect, because m_EC2Wrapper is used without a null check. The
        /// default property changes only if the wrapper accepts the region.
        /// </summary>
        public bool OverrideDefaultEC2Region(string regionName)
        {
            if (!m_EC2Wrapper.SetServiceURL(regionName))
                return false;

            m_defaultEC2Region = regionName;

            return true;
        }

        public bool OverrideDefaultS3Region(string regionName)
        {
            if (!m_S3Wrapper.SetServiceURL(regionName))
                return false;

            m_defaultS3Region = regionName;

            return true;
        }

        public bool OverrideDefaultKMSRegion(string regionName)
        {
            if (!m_KeyManagementWrapper.SetServiceURL(regionName))
                return false;

            m_defaultKeyManagementRegion = regionName;

            return true;
        }

        public bool OverrideDefaultIMRegion(string regionName)
        {
            if (!m_IMWrapper.SetServiceURL(regionName))
                return false;

            m_defaultIMRegion = regionName;

            return true;
        }

        /// <summary>
        /// Returns true without changing anything when RDS was never connected. This lets callers
        /// retarget every service without knowing which optional ones exist; the Dynamo, DocDB and
        /// Redshift versions behave the same way.
        /// </summary>
        public bool OverrideDefaultRDSRegion(string regionName)
        {
            if (m_RDSWrapper == null)
                return true;

            if (!m_RDSWrapper.SetServiceURL(regionName))
                return false;

            m_defaultRDSRegion = regionName;

            return true;
        }

        public bool OverrideDefaultDynamoRegion(string regionName)
        {
            if (m_dynamoWrapper == null)
                return true;

            if (!m_dynamoWrapper.SetServiceURL(regionName))
                return false;

            m_defaultDynamoRegion = regionName;

            return true;
        }

        public bool OverrideDefaultDocDBRegion(string regionName)
        {
            if (m_DocDBWrapper == null)
                return true;

            if (!m_DocDBWrapper.SetServiceURL(regionName))
                return false;

            m_defaultDocDBRegion = regionName;

            return true;
        }

        public bool OverrideDefaultRedshiftRegion(string regionName)
        {
            if (m_redShiftWrapper == null)
                return true;

            if (!m_redShiftWrapper.SetServiceURL(regionName))
                return false;

            m_defaultRedshiftRegion = regionName;

            return true;
        }


        /// <summary>
        /// Accepts a system name, a display name or the ToString form, and returns the first match
        /// in SDK order. An unknown name is logged and raises an Exception, so callers validate
        /// names first.
        /// </summary>
        public static RegionEndpoint GetRegionPointObject(string regionName)
        {
            string strFunction = "AmazonConnection::GetRegionEndpointFromRegDict";

            foreach (RegionEndpoint ep in RegionEndpoint.EnumerableAllRegions)
            {
                if (regionName == ep.ToString() || regionName == ep.SystemName || regionName == ep.DisplayName)
                {
                    return ep;
                }
            }

            var strError = "Region Name specified is not valid [" + regionName + "]";
            m_logger.Debug(strFunction, "{0}", strError);
            
            throw new Exception(strError);
        }

        /// <summary>
        /// Exact, case-sensitive match on the system name only: "us-east-1" passes, while
        /// "US-EAST-1" and display names fail until GetRegionEndPoint has converted them.
        /// </summary>
        public static bool IsValidRegionEndPoint(string regionName)
        {
            foreach (RegionEndpoint ep in RegionEndpoint.EnumerableAllRegions)
            {
                if (regionName  == ep.SystemName.ToString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Converts a display name or the ToString form into the system name, for example "US East
        /// (N. Virginia)" into "us-east-1". Any other input, including a name that is already a
        /// system name or an unknown one, is left unchanged.
        /// </summary>
        public static void GetRegionEndPoint(ref string regionName)
        {
            foreach (RegionEndpoint ep in RegionEndpoint.EnumerableAllRegions)
            {
                if (regionName == ep.ToString() || regionName == ep.DisplayName)
                {
                    regionName = ep.SystemName;
                    break;
                }
            }
        }

        /// <summary>
        /// regionEP is reset to empty before any check, so a false result always leaves it empty.
        /// The search covers only zones cached by the last Connect.
        /// </summary>
        public bool GetRegionFromZone(string zoneName, ref string regionEP)
        {
            regionEP = "";
            if (string.IsNullOrEmpty(zoneName))
                return false;

            foreach (AvailabilityZone zone in GetAvailabilityZonesList)
            {
                if (zone.ZoneName == zoneName)
                {
                    regionEP = zone.RegionName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts a system name or ToString form into the display name; input that matches
        /// nothing is left as it was.
        /// </summary>
        public static void GetRegionDisplayName(ref string regionDisplayName)
        {
            List<string> regionList = new List<string>();
            foreach (RegionEndpoint ep in RegionEndpoint.EnumerableAllRegions)
            {
                regionList.Add(ep.DisplayName);

                if (regionDisplayName == ep.ToString() || regionDisplayName == ep.SystemName)
                {
                    regionDisplayName = ep.DisplayName;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false when the metadata request fails; ValidateCredentials ignores the result
        /// and checks for an empty id instead.
        /// </summary>
        public static bool GetLocalInstanceId(ref string instanceId)
        {
            return GetInstanceMetadata("instance-id", ref instanceId);
        }

        public static void GetAssociatedIAMRole(ref string iamRole)
        {
            // The result is ignored, so on failure iamRole keeps whatever value the caller passed
            // in, which is empty at both call sites.
            GetInstanceMetadata("iam/security-credentials/", ref iamRole);
        }

        /// <summary>
        /// value is assigned only after the whole body has been read, so on any exception it keeps
        /// its old value and false is returned. The exception is logged at debug level 2 only, and
        /// through ?. so that a null static logger does not throw.
        /// </summary>
        public static bool GetInstanceMetadata(string property, ref string value)
        {
            string strFunction = "AmazonConnection::GetInstanceMetadata";

            try
            {
                // TrimEnd stops a double slash when the SDK's endpoint ends in "/"; property is
                // appended as given, including any trailing slash.
                string urlStr = Amazon.Util.EC2InstanceMetadata.ServiceEndpoint.TrimEnd('/') + "/latest/meta-data/" + property;
                HttpWebRequest httpWebReq = (HttpWebRequest)HttpWebRequest.Create(urlStr);
                // An empty WebProxy has no address, so the request goes straight to the metadata
                // endpoint instead of through any system or configured proxy.
                httpWebReq.Proxy = new WebProxy();
                // improved performance by setting timeout to 10sec             
                CVPIWrapper CVPI = new CVPIWrapper();
                int timeOut = 10000;
                // Passed by ref, so 10000 ms remains the timeout unless the stored setting
                // supplies another value.
                CVPI.getRegistryValue(AmazonInstaneMetadataTimeout, ref timeOut);
                httpWebReq.Timeout = timeOut;
                m_logger?.DebugLvl(strFunction, 2, "Get instance metadata time out {0}", timeOut);
                using (var httpWebRes = (HttpWebResponse)httpWebReq.GetResponse())
                {
                    using (var httpStream = httpWebRes.GetResponseStream())
                    {
                        using (StreamReader inputStramReader = new StreamReader(httpStream, Encoding.UTF8))
                            value = inputStramReader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger?.DebugLvl(strFunction, 2, "Exception - {0}", ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Removes exactly one trailing character from the zone name, so "us-east-1a" gives
        /// "us-east-1". A failed request or empty body returns false and leaves region unchanged.
        /// </summary>
        public static bool GetLocalInstanceRegion(ref string region)
        {
            string zoneHasRegion = "";
            if (GetInstanceMetadata("placement/availability-zone", ref zoneHasRegion))
            {
                if (!string.IsNullOrEmpty(zoneHasRegion))
                {
                    //It is valid and region is the availbility zone's minues last postion characater
                    region = zoneHasRegion.Substring(0, zoneHasRegion.Length - 1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds "arn:&lt;partition&gt;:iam::&lt;account&gt;:role/&lt;role name&gt;", with the
        /// partition taken from the instance's own region and the account from the security-token
        /// wrapper, so Connect must have succeeded first. If the metadata calls fail, the role name
        /// and region stay empty but an ARN string is still returned.
        /// </summary>
        public string GetAssociatedIAMRoleArn()
        {
            string roleName = "";
            GetAssociatedIAMRole(ref roleName);

            string regionEP = "";
            GetLocalInstanceRegion(ref regionEP);

            string roleArn = string.Format("arn:{0}:iam::{1}:role/{2}",
                AmazonUtils.GetAwsPartitionForRegion(regionEP),
                m_SecurityTokenWrapper.GetAccountId(),
                roleName);
            return roleArn;
        }

        /// <summary>
        /// Checks are ordered by credential type: an assumed role returns its role ARN, basic keys
        /// ask the security-token service for the caller's ARN, and anything else, including
        /// instance-profile or null credentials, is resolved from instance metadata.
        /// </summary>
        public string GetAuthenticationPrincipalArn()
        {
            var assumeRoleCredentials = m_credentials as CvAssumeRoleAWSCredentials;
            if (assumeRoleCredentials != null)
            {
                return assumeRoleCredentials.GetRoleArn();
            }
            else if (m_credentials is BasicAWSCredentials)
            {
                return m_SecurityTokenWrapper.GetCallerIdentityArn();
            }
            return GetAssociatedIAMRoleArn();
        }

        public string GetAwsArnPartition()
        {
            // The partition follows the EC2 default region, so OverrideDefaultEC2Region can change
            // the result.
            return AmazonUtils.GetAwsPartitionForRegion(m_defaultEC2Region);
        }
    }
}
