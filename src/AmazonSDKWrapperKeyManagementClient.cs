/*
 * Holds one AWS Key Management Service client per configured region and runs key operations
 * against them. The constructor stores credentials, the region list and a logger. setProxy must
 * come before connect, because connect reads the proxy fields once while it builds each region's
 * client, which it stores in a dictionary keyed by the region's SystemName. SetServiceURL then
 * picks one of those clients as the current client, which DescribeEncryptionKey uses when no
 * region is given. The other operations look up the client for the region they are passed, so
 * connect must have run first.
 */
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using CVVSWrapperLibManaged;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AmazonSDKWrapper
{
    public class AmazonSDKWrapperKeyManagementClient
    {
        /// <summary>
        /// Regions for which connect builds a client; only connect reads this list.
        /// </summary>
        List<Amazon.RegionEndpoint> m_allRegionEndPoints = null;

        public string m_lastErrorString { get; private set; }
        /// <summary>
        /// When null, connect builds clients without explicit credentials, so the SDK's own
        /// credential lookup applies.
        /// </summary>
        Amazon.Runtime.AWSCredentials m_credentials = null;
        EvDebugWrapper m_logger = null;
        string m_proxyHost = null;
        string m_proxyUserName = null;
        string m_proxyPassword = null;
        /// <summary>
        /// Zero means no port is set on the client config, so the SDK default stays in place.
        /// </summary>
        int m_proxyPort = 0;

        /// <summary>
        /// Current client chosen by SetServiceURL; it stays null until a call to SetServiceURL
        /// succeeds.
        /// </summary>
        AmazonKeyManagementServiceClient keyManagementClient = null;
        /// <summary>
        /// Maps a region SystemName such as "us-east-1" to its client. connect overwrites entries,
        /// so calling it twice replaces the client for every listed region.
        /// </summary>
        Dictionary<string, AmazonKeyManagementServiceClient> keyManagementClients = new Dictionary<string, AmazonKeyManagementServiceClient>();

        public AmazonSDKWrapperKeyManagementClient(Amazon.Runtime.AWSCredentials credentials, List<Amazon.RegionEndpoint> allRegionEndPoints, EvDebugWrapper logger )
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
                var config = new AmazonKeyManagementServiceConfig();
                config.RegionEndpoint = endPoint;
                // Proxy settings apply only when a host is set. Proxy credentials need both user
                // name and password, and a port of 0 leaves the port unset.
                if (!string.IsNullOrEmpty(m_proxyHost))
                {
                    config.ProxyHost = m_proxyHost;
                    if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                        config.ProxyCredentials = new System.Net.NetworkCredential(m_proxyUserName, m_proxyPassword);
                    if (m_proxyPort != 0)
                        config.ProxyPort = m_proxyPort;
                }
                AmazonKeyManagementServiceClient client = null;
                if (m_credentials == null)
                {
                    client = new AmazonKeyManagementServiceClient(config);
                }
                else
                {
                    client = new AmazonKeyManagementServiceClient(m_credentials, config);
                }

                keyManagementClients[endPoint.SystemName.ToString()] = client;
            }
            return true;
        }

        public bool SetServiceURL(string regionName)
        {
            
            // GetRegionEndPoint can rewrite regionName through the ref parameter, so the lookup
            // uses its result rather than the caller's string.
            AmazonConnection.GetRegionEndPoint(ref regionName);

            // An unknown region, or one asked for before connect, returns false and leaves the
            // current client unchanged.
            if (!keyManagementClients.ContainsKey(regionName))
                return false;

            keyManagementClient = keyManagementClients[regionName];
            return true;
        }

        public AmazonKeyManagementServiceClient GetKeyManagementClient(string region)
        {
            // Uses the region string as the key without passing it through GetRegionEndPoint, so
            // it must match a SystemName exactly. A missing key throws KeyNotFoundException.
            return keyManagementClients[region];
        }
        public AmazonKeyManagementServiceClient GetKeyManagementClient()
        {
            return keyManagementClient;
        }
       

        // Creates a key and key alias.
        // The default is that key is for encrypt/decrypt usage
        public KeyMetadata CreateEncryptionKey(String region, string keyAlias)
        {
            var keyRequest = new CreateKeyRequest();
            // KMS generates the key material itself. The alias is also written as a tag key with
            // an empty value.
            keyRequest.Origin = OriginType.AWS_KMS;
            var tag = new Tag();
            tag.TagKey = keyAlias;
            tag.TagValue = "";        // Willing to accept any key value, so keeping it blank 
            keyRequest.Tags.Add(tag);
            var keyResponse = GetKeyManagementClient(region).CreateKey(keyRequest);

            // The alias is bound to the new key's id from the CreateKey response. If CreateAlias
            // throws, the key already created remains without the alias and the exception reaches
            // the caller.
            var aliasRequest = new CreateAliasRequest();
            aliasRequest.AliasName = keyAlias;
            aliasRequest.TargetKeyId = keyResponse.KeyMetadata.KeyId;
            var aliasResponse = GetKeyManagementClient(region).CreateAlias(aliasRequest);
            return keyResponse.KeyMetadata;
        }

        // Verify if there is a grant to the principal for encrypt/decrypt usage 
        // If no grant exists, grant is created
        public bool CreateEncryptionKeyGrant(string region, string keyId, string principal)
        {
            // The four operations a grant must cover before the principal counts as able to
            // encrypt and decrypt with the key.
            var operationsList = new List<string> () { "Decrypt", "Encrypt", "ReEncryptFrom", "ReEncryptTo" };
            var listGrantReq = new ListGrantsRequest();
            listGrantReq.KeyId = keyId;
            var listGrantResp = GetKeyManagementClient(region).ListGrants(listGrantReq);
            foreach (var grant in listGrantResp.Grants)
            {
                if (grant.GranteePrincipal == principal)
                {
                    // Counts how many of the four required operations the grant holds. A grant
                    // with only Encrypt and Decrypt gives 2, not 4, so it does not match and the
                    // search goes on.
                    if (grant.Operations.Intersect(operationsList).Count() == operationsList.Count)
                    {
                        return true; // Grant exists for same principal and with encrypt/decrypt capability
                    }
                }
            }
            // No grant to this principal covers all four operations, so a new grant with all of
            // them is created.
            var grantReq = new CreateGrantRequest();
            grantReq.GranteePrincipal = principal;
            grantReq.KeyId = keyId;
            grantReq.Operations = operationsList;
            var grantResp = GetKeyManagementClient(region).CreateGrant(grantReq);
            // DescribeKey is sent with the new grant token and its response is discarded; in KMS a
            // grant token lets a request use a grant before the grant has propagated.
            var descKeyReq = new DescribeKeyRequest();
            descKeyReq.KeyId = keyId;
            descKeyReq.GrantTokens = new List<string>();
            descKeyReq.GrantTokens.Add(grantResp.GrantToken);
            GetKeyManagementClient(region).DescribeKey(descKeyReq);
            return true;
        }

        // Lists matching encryption key
        public KeyMetadata DescribeEncryptionKey(string region, string keyAliasOrKeyId)
        {
            var request = new DescribeKeyRequest();
            request.KeyId = keyAliasOrKeyId;
            DescribeKeyResponse response;
            // An empty region falls back to the current client from SetServiceURL, which is null
            // if that call never succeeded.
            if (string.IsNullOrEmpty(region))
                response = keyManagementClient.DescribeKey(request);
            else
                response = GetKeyManagementClient(region).DescribeKey(request);
            return response.KeyMetadata;
        }

        // List all encryption keys available to the user
        public List<AliasListEntry> ListEncryptionKeyAliases(string region)
        {
            string fname = "AmazonSDKWrapperKeyManagementClient::ListEncryptionKeyAliases";
            ListAliasesRequest aliasesRequest = new ListAliasesRequest();
            ListAliasesResponse aliasesResponse = null;
            // Null is returned both for an empty region and for a null response, so callers cannot
            // tell these cases apart by the result.
            if (string.IsNullOrEmpty(region))
            {
                m_logger.Debug(fname, "Region provided is empty");
                return null;
            }
            // SDK exceptions from ListAliases are not caught and reach the caller.
            aliasesResponse = GetKeyManagementClient(region).ListAliases(aliasesRequest);
            if (aliasesResponse == null)
            {
                m_logger.Debug(fname, "Response is null");
                return null;
            }
            return aliasesResponse.Aliases;
        }
    }
}
