/*
 * Supplies AWS credentials obtained by assuming a role, refreshed automatically through the SDK's
 * RefreshingAWSCredentials base. The options class carries the region and proxy settings. These
 * are passed along with the source credentials, role ARN and session name to
 * AmazonSDKWrapperSecurityTokenClient each time the base class asks for new credentials.
 */
using CVVSWrapperLibManaged;
using System;
using Amazon.SecurityToken.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;

namespace AmazonSDKWrapper
{
    /// <summary>
    /// Options passed unchanged to the security token call on every refresh.
    /// </summary>
    public class CvAssumeRoleAWSCredentialsOptions
    {
        public string Region;
        public string ProxyServer;
        public int ProxyPort;
        public string ProxyUserName;
        public string ProxyPassword;
    }

    /// <summary>
    /// The base class calls GenerateNewCredentials whenever the cached credentials are missing or
    /// within PreemptExpiryTime of expiring.
    /// </summary>
    class CvAssumeRoleAWSCredentials : RefreshingAWSCredentials
    {
        // how long before actual expiry new credentials are generated
        private static int PRE_EMPT_EXPIRY_TIME_IN_MINUTES = 5;

        private AWSCredentials m_sourceCredentials = null;
        private string m_roleArn = null;
        private string m_roleSessionName = null;
        private CvAssumeRoleAWSCredentialsOptions m_assumeRoleOptions = null;
        private EvDebugWrapper m_logger = null;

        public CvAssumeRoleAWSCredentials(AWSCredentials sourceCredentials,
                                            String roleArn,
                                            String roleSessionName,
                                            CvAssumeRoleAWSCredentialsOptions assumeRoleOptions,
                                            EvDebugWrapper logger)
        {
            // Only the options are checked here. The other arguments are stored as given.
            if (assumeRoleOptions == null)
            {
                throw new ArgumentNullException("assumeRoleOptions");
            }

            m_sourceCredentials = sourceCredentials;
            m_roleArn = roleArn;
            m_roleSessionName = roleSessionName;
            m_assumeRoleOptions = assumeRoleOptions;
            m_logger = logger;

            // refresh the credentials a little earlier than they expire
            PreemptExpiryTime = new TimeSpan(0, PRE_EMPT_EXPIRY_TIME_IN_MINUTES, 0);
        }

        public string GetRoleArn()
        {
            return m_roleArn;
        }

        protected override CredentialsRefreshState GenerateNewCredentials()
        {
            String METHOD = "CvAssumeRoleAWSCredentials::GenerateNewCredentials";

            Credentials newComputedCreds = AmazonSDKWrapperSecurityTokenClient.GenerateAssumeRoleSessionCredentials(m_sourceCredentials,
                                                                                                                    m_roleArn,
                                                                                                                    m_roleSessionName,
                                                                                                                    m_assumeRoleOptions,
                                                                                                                    m_logger);

            m_logger.DebugLvl(METHOD, 3, "Generated new credentials for Role: [{0}] SessionName: [{1}] AccessKeyID: [{2}] Expiration: [{3}]", m_roleArn, m_roleSessionName, newComputedCreds.AccessKeyId, newComputedCreds.Expiration.ToString());

            // A missing expiration is turned into default(DateTime) by GetValueOrDefault.
            return new CredentialsRefreshState(newComputedCreds.GetCredentials(), newComputedCreds.Expiration.GetValueOrDefault());
        }
    }
}
