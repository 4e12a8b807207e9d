/*
 * Wraps the AWS SDK DynamoDB client so that one client exists per configured region and one of
 * them is picked as the current client. The constructor stores credentials, the region list and
 * the logger, and setProxy stores optional proxy settings. connect then builds a client for every
 * region in the list and keys it by region system name. SetServiceURL picks the current client,
 * and ListTables, DescribeTable and GetTagList send their requests through it, so connect and then
 * SetServiceURL must run before those calls.
 */
using CVVSWrapperLibManaged;
using System;
using System.Collections.Generic;
using Amazon;
using Amazon.Runtime;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using System.Net;

namespace AmazonSDKWrapper
{
    public class AmazonSDKWrapperDynamoClient
    {
        /// <summary>
        /// Current client chosen by SetServiceURL; stays null until a region lookup succeeds.
        /// </summary>
        private IAmazonDynamoDB m_client;
        /// <summary>
        /// Region clients keyed by RegionEndpoint.SystemName, filled by connect.
        /// </summary>
        private Dictionary<string, IAmazonDynamoDB> m_DynamoClients = new Dictionary<string, IAmazonDynamoDB>();
        private List<RegionEndpoint> m_regionEndPointList = null;
        private AWSCredentials m_credentials = null;
        private string m_proxyHost = null;
        private int m_ProxyPort = 0;
        private string m_proxyUserName = null;
        private string m_proxyPassword = null;
        /// <summary>
        /// Region name exactly as the caller passed it to SetServiceURL, used later when building
        /// table ARNs for tag filtering.
        /// </summary>
        private string m_region = null;
        EvDebugWrapper m_logger = null;
        public AmazonSDKWrapperDynamoClient(AWSCredentials credentials, List<RegionEndpoint> regionEndPointList, EvDebugWrapper logger)
        {
            m_regionEndPointList = regionEndPointList;
            m_logger = logger;
            m_credentials = credentials;
        }
        /// <summary>
        /// Only stores the values, so it must be called before connect to have any effect on the
        /// clients.
        /// </summary>
        public void setProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_ProxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }
        /// <summary>
        /// If a region appears twice in the list, the later client replaces the earlier one under
        /// the same key. The method returns true whenever the loop finishes.
        /// </summary>
        public bool connect()
        {
            foreach (RegionEndpoint region in m_regionEndPointList)
            {
                AmazonDynamoDBConfig DynamoDBConfig = new AmazonDynamoDBConfig();
                DynamoDBConfig.RegionEndpoint = region;

                // Proxy settings apply only when a host is given. Credentials are set only when
                // both user name and password are non-empty, and the port only when it is
                // non-zero.
                if (!string.IsNullOrEmpty(m_proxyHost))
                {
                    DynamoDBConfig.ProxyHost = m_proxyHost;
                    if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                        DynamoDBConfig.ProxyCredentials = new NetworkCredential(m_proxyUserName, m_proxyPassword);

                    if (m_ProxyPort != 0)
                        DynamoDBConfig.ProxyPort = m_ProxyPort;
                }

                IAmazonDynamoDB client = null;
                // With no explicit credentials, the SDK's default credential lookup is used.
                if (m_credentials == null)
                {
                    client = new AmazonDynamoDBClient(DynamoDBConfig);
                }
                else
                {
                    client = new AmazonDynamoDBClient(m_credentials, DynamoDBConfig);
                }
                m_DynamoClients[region.SystemName.ToString()] = client;
            }
            return true;
        }
        public bool SetServiceURL(string regionName)
        {
            m_region = regionName;
            // regionName is passed by ref, so the lookup below uses the possibly rewritten name,
            // while m_region keeps the caller's form.
            AmazonConnection.GetRegionEndPoint(ref regionName);
            // An unknown region returns false and leaves the previous current client in place.
            if (!m_DynamoClients.ContainsKey(regionName)) return false;
            m_client = m_DynamoClients[regionName];
            return true;
        }

        public IAmazonDynamoDB GetDynamoDBClient(string regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            // The indexer throws KeyNotFoundException for a region that connect did not create,
            // unlike SetServiceURL, which returns false.
            return m_DynamoClients[regionName];
        }

        public IAmazonDynamoDB GetDynamoDBClient()
        {
            return m_client;
        }
        public List<string> ListTables()
        {
            return ListTables(null, null, null);
        }
        /// <summary>
        /// Pages through the table list 100 names at a time. When tagName is empty every name is
        /// kept. Otherwise each table's tags are fetched by ARN, and the table is kept if any tag
        /// has that key and, when tagValue is given, that value.
        /// </summary>
        public List<string> ListTables(string tagName, string tagValue, string accountId)
        {
            List<string> tableNames = new List<string>();
            string lastTableNameEncountered = null;
            do
            {
                ListTablesRequest listTablesRequest = new ListTablesRequest()
                {
                    Limit = 100,
                    ExclusiveStartTableName = lastTableNameEncountered
                };

                ListTablesResponse listTablesResponse = m_client.ListTables(listTablesRequest);
                if (string.IsNullOrEmpty(tagName))
                    tableNames.AddRange(listTablesResponse.TableNames);
                else
                {
                    foreach (string tableName in listTablesResponse.TableNames)
                    {
                        bool tagFound = false;
                        string resourceArn = AmazonUtils.BuildARN(tableName, m_region, accountId);
                        List<Amazon.DynamoDBv2.Model.Tag> tagList = GetTagList(resourceArn);
                        // Tables whose tags could not be read are skipped instead of failing the
                        // whole listing.
                        if (tagList == null)
                            continue;

                        foreach (Amazon.DynamoDBv2.Model.Tag tag in tagList)
                        {
                            if (tag.Key == tagName)
                            {
                                if (string.IsNullOrEmpty(tagValue) || tag.Value == tagValue)
                                    tagFound = true;
                            }
                        }
                        if (tagFound)
                            tableNames.Add(tableName);
                    }
                }
                // A null LastEvaluatedTableName means the last page has been read. Otherwise the
                // next request starts after this name.
                lastTableNameEncountered = listTablesResponse.LastEvaluatedTableName;
            } while (lastTableNameEncountered != null);

            return tableNames;
        }
        public TableDescription DescribeTable(string tableName)
        {
            DescribeTableRequest request = new DescribeTableRequest() { TableName = tableName };
            DescribeTableResponse describeTableResponse = m_client.DescribeTable(request);

            if (describeTableResponse != null)
                return describeTableResponse.Table;

            return null;
        }

        /// <summary>
        /// Returns null rather than throwing when the ARN is empty or the request fails, because
        /// any exception is caught below.
        /// </summary>
        public List<Tag> GetTagList(string arn)
        {
            ListTagsOfResourceResponse listTagsResponse = null;
            try
            {
                if (string.IsNullOrEmpty(arn))
                    throw new ArgumentNullException("resourceName", "resourceName can't be null or empty");

                ListTagsOfResourceRequest request = new ListTagsOfResourceRequest();
                request.ResourceArn = arn;

                listTagsResponse = m_client.ListTagsOfResource(request);
            }
            catch (Exception) {
                listTagsResponse = null; 
            }

            if (listTagsResponse != null)
                return listTagsResponse.Tags;
            return null;
        }
    }
}
