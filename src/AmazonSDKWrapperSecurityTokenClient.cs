/*
 * Builds AWS Security Token Service clients whose endpoint URL is formed from the region name, and
 * uses them to read the caller's identity, decode authorization messages and obtain temporary
 * credentials by assuming a role. connect makes one client per configured region, using the proxy
 * settings from setProxy at that moment. SetServiceURL selects one client as current and records
 * its region. GetAccountId, GetCallerIdentityArn and DecodeAuthorizationMessage run on that
 * current client, so SetServiceURL must succeed first. The instance
 * GenerateAssumeRoleSessionCredentials reuses only the recorded region and builds a fresh client
 * signed with instance-profile credentials, while the static members take their settings from a
 * separate options object and need no instance.
 */
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using CVVSWrapperLibManaged;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AmazonSDKWrapper
{
    public class AmazonSDKWrapperSecurityTokenClient
    {
        /// <summary>
        /// Regions for which connect builds a client.
        /// </summary>
        List<Amazon.RegionEndpoint> m_allRegionEndPoints = null;
        /// <summary>
        /// Set by DecodeAuthorizationMessage to the exception message when decoding fails.
        /// </summary>
        public string m_lastErrorString { get; private set; }
        AWSCredentials m_credentials = null;
        string m_proxyHost = null;
        string m_proxyUserName = null;
        string m_proxyPassword = null;
        /// <summary>
        /// Zero leaves the proxy port unset.
        /// </summary>
        int m_proxyPort = 0;

        /// <summary>
        /// Current client; it is null until SetServiceURL succeeds.
        /// </summary>
        AmazonSecurityTokenServiceClient secTokenClient = null;
        /// <summary>
        /// Region of the current client. GenerateAssumeRoleSessionCredentials returns false while
        /// this is null or empty.
        /// </summary>
        string secTokenClientRegion = null;
        Dictionary<string, AmazonSecurityTokenServiceClient> secTokenClients = new Dictionary<string, AmazonSecurityTokenServiceClient>();
        EvDebugWrapper m_logger = null;
        /// <summary>
        /// Parts of the endpoint URL built by GetSTSEndPoint; region names containing "cn-" get the
        /// .com.cn suffix instead of .com.
        /// </summary>
        const string m_stsPrefix = "https://sts.";
        const string m_stsSuffix = ".amazonaws.com";
        const string m_stsChinaSuffix = ".amazonaws.com.cn";


        public AmazonSDKWrapperSecurityTokenClient(AWSCredentials credentials, List<Amazon.RegionEndpoint> allRegionEndPoints, EvDebugWrapper logger )
        {
            m_allRegionEndPoints = allRegionEndPoints;
            m_logger = logger;
            m_credentials = credentials;
        }
      
        public void setProxy(string proxyHost, int proxyPort, String proxyUserName, String proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_proxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }
       

        public bool connect()
        {
            foreach (Amazon.RegionEndpoint endPoint in m_allRegionEndPoints)
            {
                // Each region's config gets an explicit service URL built from its SystemName
                // rather than a RegionEndpoint.
                AmazonSecurityTokenServiceConfig config = GetSTSClientConfig(endPoint.SystemName);

                AmazonSecurityTokenServiceClient client = null;
                if (m_credentials == null)
                {
                    client = new AmazonSecurityTokenServiceClient(config);
                }
                else
                {
                    client = new AmazonSecurityTokenServiceClient(m_credentials, config);
                }
                // Stored by SystemName, replacing any client from an earlier connect.
                secTokenClients[endPoint.SystemName.ToString()] = client;

            }
            return true;
        }

        AmazonSecurityTokenServiceConfig GetSTSClientConfig(string regionName)
        {
            String fname = "AmazonSDKWrapperSecurityTokenClient::GetSTSClientConfig";
            AmazonSecurityTokenServiceConfig secTokenConfig = new AmazonSecurityTokenServiceConfig();
            secTokenConfig.ServiceURL = String.IsNullOrEmpty(secTokenConfig.ServiceURL) ? GetSTSEndPoint(regionName) : secTokenConfig.ServiceURL;
            m_logger.DebugLvl(fname, 5, "sts region {0}", secTokenConfig.ServiceURL);
            // Proxy credentials need both user name and password, and a port of 0 keeps the
            // default.
            if (!string.IsNullOrEmpty(m_proxyHost))
            {
                secTokenConfig.ProxyHost = m_proxyHost;
                if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                    secTokenConfig.ProxyCredentials = new System.Net.NetworkCredential(m_proxyUserName, m_proxyPassword);
                if (m_proxyPort != 0)
                    secTokenConfig.ProxyPort = m_proxyPort;
            }
            return secTokenConfig;
        }

        /// <summary>
        /// Builds the config the same way as the instance overload, but takes the region and proxy
        /// from the options object, so the static assume-role path needs no connect.
        /// </summary>
        static AmazonSecurityTokenServiceConfig GetSTSClientConfig(CvAssumeRoleAWSCredentialsOptions assumeRoleOptions, EvDebugWrapper logger)
        {
            String fname = "AmazonSDKWrapperSecurityTokenClient::GetSTSClientConfig";
            AmazonSecurityTokenServiceConfig secTokenConfig = new AmazonSecurityTokenServiceConfig();
            secTokenConfig.ServiceURL = String.IsNullOrEmpty(secTokenConfig.ServiceURL) ? GetSTSEndPoint(assumeRoleOptions.Region) : secTokenConfig.ServiceURL;
            logger.DebugLvl(fname, 1, "STS endpoint: {0}", secTokenConfig.ServiceURL);
            if (!string.IsNullOrEmpty(assumeRoleOptions.ProxyServer))
            {
                secTokenConfig.ProxyHost = assumeRoleOptions.ProxyServer;
                if (assumeRoleOptions.ProxyPort != 0)
                    secTokenConfig.ProxyPort = assumeRoleOptions.ProxyPort;
                if (!string.IsNullOrEmpty(assumeRoleOptions.ProxyUserName) && !string.IsNullOrEmpty(assumeRoleOptions.ProxyPassword))
                    secTokenConfig.ProxyCredentials = new System.Net.NetworkCredential(assumeRoleOptions.ProxyUserName, assumeRoleOptions.ProxyPassword);
            }
            return secTokenConfig;
        }

        static string GetSTSEndPoint(string regionName)
        {
            string stsendPoint = "";
            if (regionName.Contains("cn-"))
            {
                stsendPoint = m_stsPrefix + regionName + m_stsChinaSuffix;
            }
            else
            {
                stsendPoint = m_stsPrefix + regionName + m_stsSuffix;
            }
            return stsendPoint;
        }

        public bool SetServiceURL(string regionName)
        {
            // The name can be rewritten through the ref parameter, and the rewritten value is what
            // gets stored as the current region.
            AmazonConnection.GetRegionEndPoint(ref regionName);

            if (!secTokenClients.ContainsKey(regionName))
                return false;

            secTokenClient = secTokenClients[regionName];
            secTokenClientRegion = regionName;
            return true;
        }

        public AmazonSecurityTokenServiceClient GetSecurityTokenClient()
        {
            return secTokenClient;
        }

        public AmazonSecurityTokenServiceClient GetSecurityTokenClient(string regionName)
        {
            // A region with no client throws KeyNotFoundException.
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return secTokenClients[regionName];
        }


        /// <summary>
        /// Runs on the current client without a catch, so a missing SetServiceURL or a service
        /// error surfaces as an exception.
        /// </summary>
        public string GetAccountId()
        {
            var request = new GetCallerIdentityRequest();
            var response = GetSecurityTokenClient().GetCallerIdentity(request);
            return response.Account;
        }


        /// <summary>
        /// Sends the same request as GetAccountId but returns the ARN of the calling identity
        /// instead of the account.
        /// </summary>
        public string GetCallerIdentityArn()
        {
            var request = new GetCallerIdentityRequest();
            var response = GetSecurityTokenClient().GetCallerIdentity(request);
            return response.Arn;
        }

        public bool GenerateAssumeRoleSessionCredentials(string roleArn, out string accessKeyID, out string secretAccessKey, out string sessionToken)
        {
            String fname = "AmazonSDKWrapperSecurityTokenClient::GenerateAssumeRoleSessionCredentials";
            // The outputs are empty strings on the false path. Exceptions from AssumeRole are not
            // caught and reach the caller.
            sessionToken = secretAccessKey = accessKeyID = "";
            if (string.IsNullOrEmpty(secTokenClientRegion))
            {
                m_logger.Error(fname, "STS client region is empty");
                return false;
            }
            AmazonSecurityTokenServiceConfig secTokenConfig = GetSTSClientConfig(secTokenClientRegion);
            // The STS call is signed with instance profile credentials, not the ones given to the
            // constructor. A new client is built on every call, using the current region's URL and
            // the current proxy fields.
            var instanceProfileCreds = new InstanceProfileAWSCredentials();
            var stsClient = new AmazonSecurityTokenServiceClient(instanceProfileCreds, secTokenConfig);
            var request = new AssumeRoleRequest();
            request.RoleArn = roleArn;
            // Every session from this path uses the same fixed session name.
            request.RoleSessionName = "CV_VSA_DirectRead";
            // An external id is added only when AmazonUtils returns a non-empty one.
            var assumeRoleExternalId = AmazonUtils.GetSTSAssumeRoleExternalId();
            if (!string.IsNullOrEmpty(assumeRoleExternalId))
            {
                m_logger.Debug(fname, "Using external id [{0}] to assume role: [{1}]", assumeRoleExternalId, roleArn);
                request.ExternalId = assumeRoleExternalId;
            }
            var response = stsClient.AssumeRole(request);

            accessKeyID = response.Credentials.AccessKeyId;
            secretAccessKey = response.Credentials.SecretAccessKey;
            sessionToken = response.Credentials.SessionToken;
            return true;
        }

        /// <summary>
        /// Signs AssumeRole with the given source credentials and returns the whole Credentials
        /// object from the response. Nothing is caught, so service errors reach the caller.
        /// </summary>
        public static Credentials GenerateAssumeRoleSessionCredentials(AWSCredentials sourceCredentials, String roleArn, String roleSessionName,
           CvAssumeRoleAWSCredentialsOptions assumeRoleOptions, EvDebugWrapper logger)
        {
            String fname = "AmazonSDKWrapperSecurityTokenClient::GenerateAssumeRoleSessionCredentials";
            AmazonSecurityTokenServiceConfig secTokenConfig = GetSTSClientConfig(assumeRoleOptions, logger);
            var stsClient = new AmazonSecurityTokenServiceClient(sourceCredentials, secTokenConfig);
            var request = new AssumeRoleRequest();
            request.RoleArn = roleArn;
            request.RoleSessionName = roleSessionName;
            var assumeRoleExternalId = AmazonUtils.GetSTSAssumeRoleExternalId();
            if (!string.IsNullOrEmpty(assumeRoleExternalId))
            {
                logger.Debug(fname, "Using external id [{0}] to assume role: [{1}]", assumeRoleExternalId, roleArn);
                request.ExternalId = assumeRoleExternalId;
            }
            var response = stsClient.AssumeRole(request);

            return response.Credentials;           
        }


        public bool DecodeAuthorizationMessage(string strEncodedErrorMessage, out string strDecodedAuthorizationMessage)
        {
            String fname = "DecodeAuthorizationMessage";
            strDecodedAuthorizationMessage = "";
            DecodeAuthorizationMessageRequest request = new DecodeAuthorizationMessageRequest();
            request.EncodedMessage = strEncodedErrorMessage;

            try
            {
                // A null current client throws inside the try, so a missing SetServiceURL ends as
                // false, with the message in m_lastErrorString.
                DecodeAuthorizationMessageResponse response = GetSecurityTokenClient().DecodeAuthorizationMessage(request);
                strDecodedAuthorizationMessage = response.DecodedMessage;
                return true;
            }
            catch (Exception ex)
            {
                m_logger.Error(fname, "Exception: [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
        }

    }
}
