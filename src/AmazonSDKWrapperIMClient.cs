/*
 * Builds one IAM client per configured region and stores each under its region system name. All
 * clients share the same optional credentials and proxy settings. Callers set the proxy with
 * setProxy and then call connect to fill the map. After that, callers either pick a current client
 * with SetServiceURL for the calls that take no region, or pass a region name to the calls that
 * look a client up directly. Region names are passed by reference through
 * AmazonConnection.GetRegionEndPoint before each lookup, so the key used may differ from the name
 * given.
 */
using Amazon;
using Amazon.IdentityManagement;
using Amazon.IdentityManagement.Model;
using Amazon.Runtime;
using System;
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class AmazonSDKWrapperIMClient
    {
        public string m_lastErrorString { get; private set; }

        /// <summary>
        /// Regions for which connect creates a client; the caller's list is kept by reference, so
        /// changes made to it before connect are seen.
        /// </summary>
        List<RegionEndpoint> m_allRegionEndPoints;
        /// <summary>
        /// When null, clients are built from the config alone, so the SDK's default credential
        /// lookup applies.
        /// </summary>
        AWSCredentials m_credentials = null;
        string m_proxyHost = null;
        string m_proxyUserName = null;
        string m_proxyPassword = null;
        /// <summary>
        /// Zero means no port is set on the config, leaving the SDK default in place.
        /// </summary>
        int m_proxyPort = 0;

        /// <summary>
        /// Current client chosen by SetServiceURL; it stays null until that succeeds, and the
        /// parameterless GetIMClient, GetUserInfo and SimulatePrincipalPolicy all use it.
        /// </summary>
        AmazonIdentityManagementServiceClient imClient = null;
        Dictionary<string, AmazonIdentityManagementServiceClient> imClients = new Dictionary<string, AmazonIdentityManagementServiceClient>();

        public AmazonSDKWrapperIMClient(AWSCredentials credentials, List<RegionEndpoint> allRegionEndPoints)
        {
            m_allRegionEndPoints = allRegionEndPoints;
            m_credentials = credentials;
        }

        /// <summary>
        /// Only stores the values; they take effect on clients created by the next connect call, so
        /// call this first.
        /// </summary>
        public void setProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_proxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }

        /// <summary>
        /// Rebuilds a client for every listed region and replaces any entry with the same key. The
        /// proxy host applies only when non-empty, proxy credentials only when both user name and
        /// password are set, and the port only when non-zero. Returns true whenever the loop
        /// finishes; construction errors propagate.
        /// </summary>
        public bool connect()
        {
            foreach (RegionEndpoint regionEndPoint in m_allRegionEndPoints)
            {
                AmazonIdentityManagementServiceConfig config = new AmazonIdentityManagementServiceConfig { RegionEndpoint = regionEndPoint };
                if (!String.IsNullOrEmpty(m_proxyHost))
                {
                    config.ProxyHost = m_proxyHost;
                    if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                        config.ProxyCredentials = new System.Net.NetworkCredential(m_proxyUserName, m_proxyPassword);
                    if (m_proxyPort != 0)
                        config.ProxyPort = m_proxyPort;
                }
                AmazonIdentityManagementServiceClient client = null;
                if (m_credentials == null)
                {
                    client = new AmazonIdentityManagementServiceClient(config);
                }
                else
                {
                    client = new AmazonIdentityManagementServiceClient(m_credentials, config);
                }

                imClients[regionEndPoint.SystemName.ToString()] = client;
            }

            return true;
        }

        /// <summary>
        /// Returns false and leaves the current client unchanged when no client exists for the
        /// region, for example before connect has run.
        /// </summary>
        public bool SetServiceURL(String regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            if (!imClients.ContainsKey(regionName))
                return false;
            imClient = imClients[regionName];
            return true;
        }

        public AmazonIdentityManagementServiceClient GetIMClient()
        {
            return imClient;
        }

        /// <summary>
        /// Unlike SetServiceURL, an unknown region throws KeyNotFoundException from the dictionary
        /// indexer instead of returning false.
        /// </summary>
        public AmazonIdentityManagementServiceClient GetIMClient(String regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return imClients[regionName];
        }

        public List<Role> DescribeRoles(string region)
        {
            var client = GetIMClient(region);
            ListRolesRequest listRolesRequest = new ListRolesRequest();
            List<Role> roles = new List<Role>();
            ListRolesResponse rolesResponse;
            // Each ListRoles call returns one page, and its Marker is fed into the next request.
            // The loop stops when no marker comes back, so all pages end up in one list.
            do
            {
                rolesResponse = client.ListRoles(listRolesRequest);
                roles.AddRange(rolesResponse.Roles);
                listRolesRequest.Marker = rolesResponse.Marker;
            } while (!String.IsNullOrEmpty(rolesResponse.Marker));
            return roles;
        }

        public bool DoesRoleExist(string region, string roleName)
        {
            // Any failure, including a role that is missing, a region without a client or a
            // service error, yields false, so false does not separate absence from error.
            try
            {
                GetRoleRequest getRoleRequest = new GetRoleRequest();
                getRoleRequest.RoleName = roleName;
                var client = GetIMClient(region);
                GetRoleResponse getRoleResponse = client.GetRole(getRoleRequest);
                return getRoleResponse.Role.RoleName == roleName;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public List<InstanceProfile> DescribeInstanceProfiles(string region)
        {
            var client = GetIMClient(region);
            ListInstanceProfilesRequest listInstanceProfilesRequest = new ListInstanceProfilesRequest();
            List<InstanceProfile> profiles = new List<InstanceProfile>();
            ListInstanceProfilesResponse profilesResponse;
            // Uses the same Marker paging as DescribeRoles.
            do
            {
                profilesResponse = client.ListInstanceProfiles(listInstanceProfilesRequest);
                profiles.AddRange(profilesResponse.InstanceProfiles);
                listInstanceProfilesRequest.Marker = profilesResponse.Marker;
            } while (!String.IsNullOrEmpty(profilesResponse.Marker));
            return profiles;
        }

        public GetUserResponse GetUserInfo(string userName = "")
        {
            AmazonIdentityManagementServiceClient client = GetIMClient();
            GetUserRequest request = new GetUserRequest();

            // With no user name, UserName stays unset and IAM answers for the identity making the
            // request.
            if (!String.IsNullOrEmpty(userName))
                request.UserName = userName;

            return client.GetUser(request);
        }

        public SimulatePrincipalPolicyResponse SimulatePrincipalPolicy(List<string> actionNames, string policySourceArn)
        {
            SimulatePrincipalPolicyRequest request = new SimulatePrincipalPolicyRequest();
            request.ActionNames = actionNames;
            request.PolicySourceArn = policySourceArn;
            // Uses the client chosen by SetServiceURL rather than a region argument.
            AmazonIdentityManagementServiceClient client = GetIMClient();
            return client.SimulatePrincipalPolicy(request);
        }
    }
}
