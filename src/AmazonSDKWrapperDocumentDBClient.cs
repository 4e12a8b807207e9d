/*
 * Wraps Amazon DocumentDB calls over a fixed list of regions. A caller builds it with credentials,
 * regions and a logger, may call SetProxy, then Connect, which creates one client per region.
 * SetServiceURL then picks the current client, and every describe, list, delete and tag call uses
 * that client. Describe calls follow the Marker to fetch all pages and merge them into the last
 * response. The List methods can keep only resources carrying a given tag, which costs one tag
 * lookup per resource.
 */
using System;
using System.Collections.Generic;
using Amazon;
using Amazon.DocDB;
using Amazon.DocDB.Model;
using Amazon.Runtime;
using CVVSWrapperLibManaged;

namespace AmazonSDKWrapper
{
    public class AmazonSDKWrapperDocumentDBClient
    {
        /// <summary>
        /// One client per region, keyed by RegionEndpoint.SystemName. Only Connect fills it, so any
        /// lookup made before Connect finds nothing.
        /// </summary>
        private Dictionary<string, IAmazonDocDB> m_DocDBClients = new Dictionary<string, IAmazonDocDB>();
        /// <summary>
        /// The client chosen by SetServiceURL. It stays null until then, and every describe, list,
        /// delete and tag method calls it, so SetServiceURL must succeed first.
        /// </summary>
        private IAmazonDocDB m_DocDBClient = null;
        private List<RegionEndpoint> m_regionEndPointList = null;
        private AWSCredentials m_credentials = null;
        /// <summary>
        /// The proxy settings are read only in Connect, so a SetProxy call after Connect does not
        /// change clients that already exist.
        /// </summary>
        string m_proxyHost = null;
        int m_ProxyPort = 0;
        string m_proxyUserName = null;
        string m_proxyPassword = null;
        /// <summary>
        /// Holds the region name as the caller passed it, before GetRegionEndPoint gets a chance to
        /// change its by-ref copy.
        /// </summary>
        private string m_region = null;
        private EvDebugWrapper m_logger = null;

        public AmazonSDKWrapperDocumentDBClient(AWSCredentials credentials, List<RegionEndpoint> regionEndPointList, EvDebugWrapper logger)
        {
            m_regionEndPointList = regionEndPointList;
            m_logger = logger;
            m_credentials = credentials;
        }

        /// <summary>
        /// Only stores the values. Call it before Connect so the clients pick them up.
        /// </summary>
        public void SetProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_ProxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }

        /// <summary>
        /// Builds one client for each configured region. A proxy host is applied only when it is
        /// non-empty. Proxy credentials are added only when both the user name and the password are
        /// non-empty, and the port only when it is nonzero, otherwise the SDK default is kept. With
        /// null credentials the SDK's default credential lookup is used. Calling it again replaces
        /// the client under each key.
        /// </summary>
        public bool Connect()
        {
            foreach (RegionEndpoint regionEndPoint in m_regionEndPointList)
            {
                AmazonDocDBConfig amazonDocDBConfig = new AmazonDocDBConfig() { RegionEndpoint = regionEndPoint };
                if (!string.IsNullOrEmpty(m_proxyHost))
                {
                    amazonDocDBConfig.ProxyHost = m_proxyHost;
                    if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                        amazonDocDBConfig.ProxyCredentials = new System.Net.NetworkCredential(m_proxyUserName, m_proxyPassword);

                    if (m_ProxyPort != 0)
                        amazonDocDBConfig.ProxyPort = m_ProxyPort;
                }

                IAmazonDocDB docDBClient = null;
                if (m_credentials == null)
                {
                    docDBClient = new AmazonDocDBClient(amazonDocDBConfig);
                }
                else
                {
                    docDBClient = new AmazonDocDBClient(m_credentials, amazonDocDBConfig);
                }

                // A key such as "us-east-1". SetServiceURL and GetDocDBClient must resolve names
                // to this same form or their lookups miss.
                m_DocDBClients[regionEndPoint.SystemName.ToString()] = docDBClient;
            }

            return true;
        }


        /// <summary>
        /// Returns false when no client exists for the region, and the current client is then left
        /// as it was.
        /// </summary>
        public bool SetServiceURL(string regionName)
        {
            m_region = regionName;
            // The name is passed by ref, and the value that may come back changed is the one used
            // as the dictionary key.
            AmazonConnection.GetRegionEndPoint(ref regionName);

            if (!m_DocDBClients.ContainsKey(regionName))
                return false;

            m_DocDBClient = m_DocDBClients[regionName];
            return true;
        }

        /// <summary>
        /// Unlike SetServiceURL, this indexes the dictionary directly, so an unknown region throws
        /// KeyNotFoundException instead of returning false.
        /// </summary>
        public IAmazonDocDB GetDocDBClient(string regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return m_DocDBClients[regionName];
        }

        public IAmazonDocDB GetDocDBClient()
        {
            return m_DocDBClient;
        }

        /// <summary>
        /// Deletes one snapshot through the current client. Any exception, including the one raised
        /// for an empty identifier, is logged at debug level and turned into a false return.
        /// </summary>
        public bool DeleteDBClusterSnapshots(string snapshotIdentifier)
        {
            string funcname = "AmazonSDKWrapperDocumentDBClient::DeleteDBClusterSnapshots";
            try
            {
                DeleteDBClusterSnapshotResponse response = null;

                DeleteDBClusterSnapshotRequest request = new DeleteDBClusterSnapshotRequest();
                // An empty identifier is refused here. The throw is caught below, so the caller
                // only sees false.
                if (snapshotIdentifier.Length > 0)
                {
                    request.DBClusterSnapshotIdentifier = snapshotIdentifier;
                }
                else
                    throw new NullReferenceException("snapshotIdentifier is null");

                response = m_DocDBClient.DeleteDBClusterSnapshot(request);

                if (response == null)
                    throw new NullReferenceException("DescribeDBClusterSnapshotsResponse is null");

            }
            catch (Exception ex)
            {
                m_logger.Debug(funcname, "Exception: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets every DocumentDB-engine cluster in the current region. Each page's Marker is fed
        /// back into the request until it comes back empty. For example, pages of 100, 100 and 30
        /// give 230 clusters, and the loop ends when the third page has no Marker.
        /// </summary>
        public DescribeDBClustersResponse DescribeDBClusters()
        {
            DescribeDBClustersRequest request = new DescribeDBClustersRequest();
            // Restricts the results to clusters whose engine is docdb.
            request.Filters.Add(new Filter { Name = "engine", Values = new List<string> { "docdb" } });
            DescribeDBClustersResponse response = null;
            List<DBCluster> dbClusters = new List<DBCluster>();
            do
            {
                response = m_DocDBClient.DescribeDBClusters(request);

                if (response == null)
                    throw new NullReferenceException("DescribeDBClustersResponse is null");
                dbClusters.AddRange(response.DBClusters);
                request.Marker = response.Marker;
            } while (!string.IsNullOrEmpty(request.Marker));
            // The returned object is the last page's response, with its cluster list replaced by
            // the merged list from all pages.
            response.DBClusters = dbClusters;
            return response;
        }

        /// <summary>
        /// With an empty tagName every cluster is returned. Otherwise a cluster is kept when any of
        /// its tags has a key exactly equal to tagName and either tagValue is empty or the values
        /// are equal. accountId is used only in logging.
        /// </summary>
        public List<DBCluster> ListDBClusters(string tagName, string tagValue, string accountId)
        {
            string funcname = "AmazonSDKWrapperDocumentDBClient::ListDBClusters";

            DescribeDBClustersResponse response = DescribeDBClusters();
            List<DBCluster> docdbClusterList = new List<DBCluster>();

            if (string.IsNullOrEmpty(tagName))
                docdbClusterList.AddRange(response.DBClusters);
            else
            {
                m_logger.DebugLvl(funcname, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, string.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(funcname, 2, "Got AccountId {0}", accountId);

                foreach (DBCluster docdbCluster in response.DBClusters)
                {
                    Boolean tagFound = false;

                    // This makes one ListTagsForResource call per cluster, so the number of calls
                    // grows with the number of clusters.
                    List<Tag> tagList = GetTagList(docdbCluster.DBClusterArn);
                    // Null means the tag lookup failed, and the cluster is left out of the result
                    // instead of failing the whole listing.
                    if (tagList == null)
                    {
                        m_logger.DebugLvl(funcname, 2, "TagList returned null for DBInstance {0}. Continue with next DBCluster.", docdbCluster.DBClusterIdentifier);
                        continue;
                    }

                    foreach (Tag tag in tagList)
                    {
                        m_logger.DebugLvl(funcname, 5, "DBCluster {0}, TagName {1}, TagValue {2}", docdbCluster.DBClusterIdentifier, string.IsNullOrEmpty(tag.Key) ? "" : tag.Key, string.IsNullOrEmpty(tag.Value) ? "" : tag.Value);
                        if (tag.Key == tagName)
                        {
                            // For example, tagName "env" with an empty tagValue matches any "env"
                            // tag, while tagValue "prod" needs env=prod. The comparison is
                            // case-sensitive.
                            if (string.IsNullOrEmpty(tagValue) || tag.Value == tagValue)
                                tagFound = true;
                        }
                    }

                    if (tagFound)
                        docdbClusterList.Add(docdbCluster);

                } // for loop
            }

            return docdbClusterList;
        }

        /// <summary>
        /// An empty identifier leaves the filter unset, so all snapshots visible to the current
        /// client are returned. Paging and merging work as in DescribeDBClusters.
        /// </summary>
        public DescribeDBClusterSnapshotsResponse DescribeDBClusterSnapshots(string snapshotIdentifier)
        {
            DescribeDBClusterSnapshotsRequest request = new DescribeDBClusterSnapshotsRequest();
            if (snapshotIdentifier.Length > 0)
            {
                request.DBClusterSnapshotIdentifier = snapshotIdentifier;
            }
            DescribeDBClusterSnapshotsResponse response = null;
            List<DBClusterSnapshot> dbClusterSnapshots = new List<DBClusterSnapshot>();
            do
            {
                response = m_DocDBClient.DescribeDBClusterSnapshots(request);

                if (response == null)
                    throw new NullReferenceException("DescribeDBClusterSnapshotsResponse is null");
                dbClusterSnapshots.AddRange(response.DBClusterSnapshots);
                request.Marker = response.Marker;
            } while (!string.IsNullOrEmpty(request.Marker));
            response.DBClusterSnapshots = dbClusterSnapshots;
            return response;
        }

        /// <summary>
        /// Applies the same tag matching as ListDBClusters, here to the snapshots returned for
        /// snapshotIdentifier.
        /// </summary>
        public List<DBClusterSnapshot> ListDBClusterSnapshots(string tagName, string tagValue, string accountId, string snapshotIdentifier)
        {
            string funcname = "AmazonSDKWrapperDocumentDBClient::ListDBClusterSnapshots";

            DescribeDBClusterSnapshotsResponse response = DescribeDBClusterSnapshots(snapshotIdentifier);
            List<DBClusterSnapshot> docdbClusterSnapshotList = new List<DBClusterSnapshot>();

            if (string.IsNullOrEmpty(tagName))
                docdbClusterSnapshotList.AddRange(response.DBClusterSnapshots);
            else
            {
                m_logger.DebugLvl(funcname, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, string.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(funcname, 2, "Got AccountId {0}", accountId);

                foreach (DBClusterSnapshot docdbClusterSnapshot in response.DBClusterSnapshots)
                {
                    Boolean tagFound = false;

                    // A snapshot whose tags cannot be read is skipped through the null check
                    // below.
                    List<Tag> tagList = GetTagList(docdbClusterSnapshot.DBClusterSnapshotArn);
                    if (tagList == null)
                    {
                        m_logger.DebugLvl(funcname, 2, "TagList returned null for DBClusterSnapshot {0}. Continue with next DBClusterSnapshot.", docdbClusterSnapshot.DBClusterSnapshotIdentifier);
                        continue;
                    }

                    foreach (Tag tag in tagList)
                    {
                        m_logger.DebugLvl(funcname, 5, "DBClusterSnapshot {0}, TagName {1}, TagValue {2}", docdbClusterSnapshot.DBClusterSnapshotIdentifier, string.IsNullOrEmpty(tag.Key) ? "" : tag.Key, string.IsNullOrEmpty(tag.Value) ? "" : tag.Value);
                        if (tag.Key == tagName)
                        {
                            if (string.IsNullOrEmpty(tagValue) || tag.Value == tagValue)
                                tagFound = true;
                        }
                    }

                    if (tagFound)
                        docdbClusterSnapshotList.Add(docdbClusterSnapshot);

                } // for loop
            }

            return docdbClusterSnapshotList;
        }

        /// <summary>
        /// Passes null tag arguments, which turns filtering off and returns every docdb instance.
        /// </summary>
        public List<DBInstance> ListDBInstances(string accountId)
        {
            return ListDBInstances(null, null, accountId);
        }

        public List<DBCluster> ListDBClusters(string accountId)
        {
            return ListDBClusters(null, null, accountId);
        }

        /// <summary>
        /// Passes an empty identifier, so snapshots are neither narrowed to one ID nor filtered by
        /// tag.
        /// </summary>
        public List<DBClusterSnapshot> ListDBClusterSnapshots(string accountId)
        {
            return ListDBClusterSnapshots(null, null, accountId, "");
        }

        /// <summary>
        /// Pages through the docdb instances the same way as DescribeDBClusters, then applies the
        /// same tag matching as the other List methods.
        /// </summary>
        public List<DBInstance> ListDBInstances(string tagName, string tagValue, string accountId)
        {
            string funcname = "AmazonSDKWrapperDocumentDBClient::ListDBInstances";

            Amazon.DocDB.Model.DescribeDBInstancesRequest req = new Amazon.DocDB.Model.DescribeDBInstancesRequest();
            req.Filters.Add(new Filter { Name = "engine", Values = new List<string> { "docdb" } });
            Amazon.DocDB.Model.DescribeDBInstancesResponse resp = null;
            List<DBInstance> dbInstances = new List<DBInstance>();
            do
            {
                resp = m_DocDBClient.DescribeDBInstances(req);
                dbInstances.AddRange(resp.DBInstances);
                req.Marker = resp.Marker;
            } while (!string.IsNullOrEmpty(req.Marker));
            // The merged instance list is written back onto the last page's response before the
            // filtering below reads it.
            resp.DBInstances = dbInstances;
            List<DBInstance> docdbInstanceList = new List<DBInstance>();

            if (string.IsNullOrEmpty(tagName))
                docdbInstanceList.AddRange(resp.DBInstances);
            else
            {
                m_logger.DebugLvl(funcname, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, string.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(funcname, 2, "Got AccountId {0}", accountId);

                foreach (DBInstance docdbInstance in resp.DBInstances)
                {
                    Boolean tagFound = false;

                    List<Tag> tagList = GetTagList(docdbInstance.DBInstanceArn);
                    if (tagList == null)
                    {
                        m_logger.DebugLvl(funcname, 2, "TagList returned null for DBInstance {0}. Continue with next DBInstance.", docdbInstance.DBInstanceIdentifier);
                        continue;
                    }

                    foreach (Tag tag in tagList)
                    {
                        m_logger.DebugLvl(funcname, 5, "DBInstance {0}, TagName {1}, TagValue {2}", docdbInstance.DBInstanceIdentifier, string.IsNullOrEmpty(tag.Key) ? "" : tag.Key, string.IsNullOrEmpty(tag.Value) ? "" : tag.Value);
                        if (tag.Key == tagName)
                        {
                            if (string.IsNullOrEmpty(tagValue) || tag.Value == tagValue)
                                tagFound = true;
                        }
                    }

                    if (tagFound)
                        docdbInstanceList.Add(docdbInstance);

                } // for loop
            }

            return docdbInstanceList;
        }

        /// <summary>
        /// Returns the resource's tags, or null when the ARN is empty or the service call throws.
        /// The exception is logged at debug level only, and callers treat null as "skip this
        /// resource".
        /// </summary>
        public List<Tag> GetTagList(string arn)
        {
            string funcname = "AmazonSDKWrapperDocumentDBClient::GetTagList";

            ListTagsForResourceResponse response = null;
            try
            {
                // The empty ARN is rejected before any request is sent. The catch below turns this
                // into a null return.
                if (string.IsNullOrEmpty(arn))
                    throw new ArgumentNullException("resourceName", "resourceName can't be null or empty");

                Amazon.DocDB.Model.ListTagsForResourceRequest req;
                req = new Amazon.DocDB.Model.ListTagsForResourceRequest();
                req.ResourceName = arn;

                response = m_DocDBClient.ListTagsForResource(req);
            }
            catch (Exception ex)
            {
                m_logger.Debug(funcname, "Exception: {0}", ex.ToString());
                response = null;
            }

            if (response != null)
                return response.TagList;
            else
                return null;
        }
    }
}
