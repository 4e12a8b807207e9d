/*
 * Keeps one Redshift client per configured region, built by Connect with shared credentials and
 * proxy settings. SetServiceURL picks the current client, which every describe, delete and tag
 * call uses. The describe methods page through results by Marker and return every item in one
 * response. ListClusters and ListClusterSnapshots can filter by tag: for each item they build an
 * ARN from the item, the region name last given to SetServiceURL and the account id, then fetch
 * its tags with GetTagList and keep the item when a tag matches. Failures in deleting snapshots or
 * reading tags are logged and turned into false or null.
 */
using Amazon;
using Amazon.Redshift;
using Amazon.Redshift.Model;
using Amazon.Runtime;
using CVVSWrapperLibManaged;
using System;
using System.Collections.Generic;
using System.Net;

namespace AmazonSDKWrapper
{
    /**
     * <summary>
     * The above class creates a wrapper class for the AWS Redshift client.
     * Class manages connections to Amazon Redshift.
     * </summary>
     * 
     */
    public class AmazonSDKWrapperRedshiftClient
    {
        /// <summary>
        /// Clients keyed by region system name, filled by Connect.
        /// </summary>
        Dictionary<string, Amazon.Redshift.IAmazonRedshift> m_RedshiftClients = new Dictionary<string, Amazon.Redshift.IAmazonRedshift>();
        /// <summary>
        /// Current client; it is null until SetServiceURL succeeds, and every call below that takes
        /// no region uses it.
        /// </summary>
        Amazon.Redshift.IAmazonRedshift m_RedshiftClient = null;
        List<RegionEndpoint> m_regionEndPointList = null;
        AWSCredentials m_credentials = null;
        String m_proxyHost = null;
        int m_ProxyPort = 0;
        string m_proxyUserName = null;
        string m_proxyPassword = null;

        /// <summary>
        /// Region name exactly as passed to SetServiceURL, before GetRegionEndPoint can rewrite it;
        /// used when building ARNs for tag lookups.
        /// </summary>
        private String m_region = null;

        EvDebugWrapper m_logger = null;

        public AmazonSDKWrapperRedshiftClient(AWSCredentials credentials, List<RegionEndpoint> regionEndPointList, EvDebugWrapper logger)
        {
            m_regionEndPointList = regionEndPointList;
            m_logger = logger;
            m_credentials = credentials;
        }

        /// <summary>
        /// Only stores the values; they apply to clients created by the next Connect call.
        /// </summary>
        public void SetProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_ProxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }


        /**
         * <summary>
         * Connect method establishes the connection for the defined regions in regionEndPointList variable.
         * </summary>
         * 
         */
        public bool Connect()
        {
            // Rebuilds every region's client and replaces entries with the same key. Proxy host,
            // proxy credentials (which need both user name and password) and a non-zero port are
            // applied only when set.
            foreach (RegionEndpoint regionEndPoint in m_regionEndPointList)
            {
                AmazonRedshiftConfig config = new AmazonRedshiftConfig { RegionEndpoint = regionEndPoint };
                if (!string.IsNullOrEmpty(m_proxyHost))
                {
                    config.ProxyHost = m_proxyHost;
                    if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                        config.ProxyCredentials = new NetworkCredential(m_proxyUserName, m_proxyPassword);
                    if (m_ProxyPort != 0)
                        config.ProxyPort = m_ProxyPort;
                }

                IAmazonRedshift redshiftClient = null;
                if (m_credentials == null)
                {
                    redshiftClient = new AmazonRedshiftClient(config);
                }
                else
                {
                    redshiftClient = new AmazonRedshiftClient(m_credentials, config);
                }
                m_RedshiftClients[regionEndPoint.SystemName.ToString()] = redshiftClient;
            }
            return true;
        }

        public bool SetServiceURL(string regionName)
        {
            // m_region is set before the lookup, so it changes even when false is returned and the
            // current client stays as it was.
            m_region = regionName;
            AmazonConnection.GetRegionEndPoint(ref regionName);
            if (!m_RedshiftClients.ContainsKey(regionName))
                return false;
            m_RedshiftClient = m_RedshiftClients[regionName];
            return true;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a region without a client, instead of returning false.
        /// </summary>
        public IAmazonRedshift GetRedshiftClient(String regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return m_RedshiftClients[regionName];
        }

        public IAmazonRedshift GetRedshiftClient()
        {
            return m_RedshiftClient;
        }

        /**
        * <summary>
        * DescribeClusters method returns the clusters of the current region.
        * </summary>
        * 
        */
        public DescribeClustersResponse DescribeClusters()
        {
            DescribeClustersResponse response = null;            
            DescribeClustersRequest request = new DescribeClustersRequest();
            List<Cluster> clusters = new List<Cluster>();
            // Each page's Marker feeds the next request until none is returned; a null response
            // throws instead of ending the loop.
            do
            {
                response = m_RedshiftClient.DescribeClusters(request);
                if (response == null)
                    throw new NullReferenceException("DescribeClustersResponse is null");
                clusters.AddRange(response.Clusters);
                request.Marker = response.Marker;
            } while (!String.IsNullOrEmpty(request.Marker));
            // Returns the last page's response with its Clusters replaced by the merged list, so
            // any other fields come from that final page.
            response.Clusters = clusters;
            return response;
        }

        public List<Cluster> ListClusters(string tagName, string tagValue, string accountId)
        {
            String fnname = "AmazonSDKWrapperRedshiftClient::ListClusters";
            DescribeClustersResponse response = DescribeClusters();
            List<Cluster> filteredClusters = new List<Cluster>();

            // With no tag name nothing is filtered and no tag calls are made; tagValue and
            // accountId are then unused.
            if (String.IsNullOrEmpty(tagName))
                filteredClusters.AddRange(response.Clusters);
            else
            {
                m_logger.DebugLvl(fnname, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, String.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(fnname, 2, "Got AccountId {0}", accountId);
                foreach (var cluster in response.Clusters)
                {
                    String resourceName = AmazonUtils.BuildARN(cluster, m_region, accountId);
                    List<TaggedResource> listTagged = GetTagList(resourceName);
                    // GetTagList returns null on any error, so that cluster is left out and the
                    // listing goes on instead of stopping.
                    if (listTagged == null)
                    {
                        m_logger.DebugLvl(fnname, 2, "TagList returned null for Cluster {0}. Continue with next Cluster.", cluster.ClusterIdentifier);
                        continue;
                    }
                    bool match = false;
                    foreach (var tag in listTagged)
                    {
                        m_logger.DebugLvl(fnname, 5, "DBCluster {0}, TagName {1}, TagValue {2}",
                            cluster.ClusterIdentifier,
                            string.IsNullOrEmpty(tag.Tag.Key) ? "" : tag.Tag.Key, string.IsNullOrEmpty(tag.Tag.Value) ? "" : tag.Tag.Value);
                        // The key must match exactly. An empty tagValue accepts any value;
                        // otherwise the values must be equal. For example, with tagName Env and an
                        // empty tagValue, a cluster tagged Env=prod is kept, while tagValue test
                        // drops it.
                        if (tag.Tag.Key == tagName)
                        {
                            if (String.IsNullOrEmpty(tagValue) || tag.Tag.Value == tagValue)
                                match = true;
                        }
                    }
                    if (match)
                        filteredClusters.Add(cluster);
                }
            }
            return filteredClusters;
        }

        /**
        * <summary>
        * DeleteClusterSnapshots method deletes the snapshot with the given identifier in Redshift.
        * </summary>
        * 
        */
        public bool DeleteClusterSnapshots(string snapshotIdentifier)
        {
            String fnname = "AmazonSDKWrapperRedshiftClient::DeleteClusterSnapshots";
            try
            {
                DeleteClusterSnapshotRequest deleteClusterSnapshotRequest = new DeleteClusterSnapshotRequest();

                // An empty identifier throws inside the try and ends as false; a null identifier
                // fails on Length and also ends as false.
                if (snapshotIdentifier.Length > 0)
                    deleteClusterSnapshotRequest.SnapshotIdentifier = snapshotIdentifier;
                else
                    throw new ArgumentNullException("snapshotIdentifier is not specified");

                DeleteClusterSnapshotResponse response = m_RedshiftClient.DeleteClusterSnapshot(deleteClusterSnapshotRequest);

                if (response == null)
                    throw new NullReferenceException("DescribeClusterSnapshotResponse is null");
            }
            catch (System.Exception e)
            {
                m_logger.Debug(fnname, "Exception: {0}", e.ToString());
                return false;
            }
            return true;
        }
        /**
         * <summary>
         * DescribeClusterSnapshots method returns the snapshot information in Redshift.
         * </summary>
         * 
         */
        public DescribeClusterSnapshotsResponse DescribeClusterSnapshots(string snapshotIdentifier)
        {
            DescribeClusterSnapshotsResponse response = null;
            DescribeClusterSnapshotsRequest clusterSnapshotsRequest = new DescribeClusterSnapshotsRequest();

            // An empty identifier leaves the request unfiltered; a null one throws on Length, and
            // here nothing catches it.
            if (snapshotIdentifier.Length > 0)
            {
                clusterSnapshotsRequest.SnapshotIdentifier = snapshotIdentifier;
            }
            
            List<Snapshot> snapshots = new List<Snapshot>();
            do
            {
                // Same Marker paging as DescribeClusters; a null response throws.
                response = m_RedshiftClient.DescribeClusterSnapshots(clusterSnapshotsRequest);
                if (response == null)
                    throw new NullReferenceException("DescribeClusterSnapshotsResponse is null");
                snapshots.AddRange(response.Snapshots);
                clusterSnapshotsRequest.Marker = response.Marker;
            } while (!String.IsNullOrEmpty(clusterSnapshotsRequest.Marker));
            // As in DescribeClusters, the final page's response carries the merged list.
            response.Snapshots = snapshots;
            return response;
        }

        public List<Snapshot> ListClusterSnapshots(string tagName, string tagValue, string accountId, string snapshotIdentifier)
        {
            String fnname = "AmazonSDKWrapperRedshiftClient::ListDBClusterSnapshots";
            // The identifier narrows the describe call before any tag filtering is applied.
            DescribeClusterSnapshotsResponse response = DescribeClusterSnapshots(snapshotIdentifier);
            List<Snapshot> filteredClusterSnapshots = new List<Snapshot>();

            if (String.IsNullOrEmpty(tagName))
                filteredClusterSnapshots.AddRange(response.Snapshots);
            else
            {
                m_logger.DebugLvl(fnname, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, String.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(fnname, 2, "Got AccountId {0}", accountId);
                foreach (var snapshot in response.Snapshots)
                {
                    // The ARN uses m_region, so it depends on SetServiceURL having been called
                    // with the region that matches the current client.
                    String resourceName = AmazonUtils.BuildARN(snapshot, m_region, accountId);
                    List<TaggedResource> listTagged = GetTagList(resourceName);
                    if (listTagged == null)
                    {
                        m_logger.DebugLvl(fnname, 2, "TagList returned null for ClusterSnapshot {0}. Continue with next ClusterSnapshot.", snapshot.SnapshotIdentifier);
                        continue;
                    }
                    bool match = false;
                    foreach (var tag in listTagged)
                    {
                        m_logger.DebugLvl(fnname, 5, "ClusterSnapshot {0}, TagName {1}, TagValue {2}",
                            snapshot.SnapshotIdentifier,
                            string.IsNullOrEmpty(tag.Tag.Key) ? "" : tag.Tag.Key, string.IsNullOrEmpty(tag.Tag.Value) ? "" : tag.Tag.Value);
                        // Same rule as for clusters: exact key, and any value when tagValue is
                        // empty.
                        if (tag.Tag.Key == tagName)
                        {
                            if (String.IsNullOrEmpty(tagValue) || tag.Tag.Value == tagValue)
                                match = true;
                        }
                    }
                    if (match)
                        filteredClusterSnapshots.Add(snapshot);
                }
            }
            return filteredClusterSnapshots;
        }

        /**
         * <summary>
         * GetTagList method gets tagNames and tagValues from Redshift.
         * </summary>
         * 
         */
        public List<TaggedResource> GetTagList(string arn)
        {
            String fnname = "AmazonSDKWrapperRedshiftClient::GetTagList";
            DescribeTagsResponse response = null;
            try
            {
                // An empty ARN is rejected before any service call; the catch below handles that
                // exception like a service error, so the caller gets null.
                if (String.IsNullOrEmpty(arn))
                    throw new ArgumentNullException("resourceName", "resourceName can't be null or empty");
                DescribeTagsRequest request = new DescribeTagsRequest { ResourceName = arn };
                response = m_RedshiftClient.DescribeTags(request);
            }
            catch (System.Exception e)
            {
                m_logger.Debug(fnname, "Exception: {0}", e.ToString());
                response = null;
            }
            // Null means failure; a successful call returns the response's TaggedResources as they
            // came.
            if (response != null)
                return response.TaggedResources;
            return null;
        }
    }
}
