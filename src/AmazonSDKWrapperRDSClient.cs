/*
 * Wraps the AWS SDK RDS client so one object can serve several regions. connect builds one client
 * per configured region endpoint, and SetServiceURL picks the active one. Every describe, list,
 * copy, modify, restore, create and delete call then goes to that selected client. Describe calls
 * follow pagination markers and merge all pages into one response, and list calls add optional tag
 * filtering by fetching each resource's tags. Calls that change resources catch every exception,
 * store its text in m_lastErrorString and return false, while describe calls let failures
 * propagate. The required call order is constructor, optional setProxy, connect, then
 * SetServiceURL.
 */
using Amazon;
using Amazon.RDS;
using Amazon.RDS.Model;
using Amazon.Runtime;
using CVVSWrapperLibManaged;
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class AmazonSDKWrapperRDSClient
    {
        // State
        public string m_lastErrorString;
        /// <summary>
        /// Per-region clients built by connect, keyed by the region's SystemName string. A region
        /// that appears twice in the endpoint list replaces its earlier entry.
        /// </summary>
        Dictionary<String, IAmazonRDS> m_RDSClients = new Dictionary<String, IAmazonRDS>();
        /// <summary>
        /// The client every operation uses, with no null check. It stays null until SetServiceURL
        /// finds a matching region, so calls made before that hit a null reference.
        /// </summary>
        IAmazonRDS m_RDSClient = null;
        List<RegionEndpoint> m_regionEndPointList = null;
        /// <summary>
        /// Read only in connect. When it is null, connect builds clients from the config alone and
        /// the SDK resolves credentials through its default lookup.
        /// </summary>
        AWSCredentials m_credentials = null;
        /// <summary>
        /// The proxy settings are copied into client configs only while connect runs. Changing them
        /// afterwards does not affect clients that already exist.
        /// </summary>
        string m_proxyHost = null;
        int    m_ProxyPort = 0;
        string m_proxyUserName = null;
        string m_proxyPassword = null;
        /// <summary>
        /// Region name exactly as passed to SetServiceURL, before any translation. ListDBInstances
        /// uses it to build instance ARNs, and ListDBSnapshots logs it.
        /// </summary>
        string m_region = null;
        private EvDebugWrapper m_logger = null;

        /// <summary>
        /// Stores the references only. No client exists until connect is called.
        /// </summary>
        public AmazonSDKWrapperRDSClient(
            AWSCredentials credentials,
            List<RegionEndpoint> regionEndPointList,
            EvDebugWrapper logger)
        {
            m_regionEndPointList = regionEndPointList;
            m_logger = logger;
            m_credentials = credentials;
        }

        /// <summary>
        /// Only records the values. Call it before connect, because connect is the only place they
        /// reach a client config.
        /// </summary>
        public void setProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_ProxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }

        /// <summary>
        /// Builds a fresh client for each region in m_regionEndPointList, overwriting any earlier
        /// client under the same key. It returns true whenever the loop finishes; an exception from
        /// client construction propagates instead of returning false. A null region list throws
        /// from the foreach.
        /// </summary>
        public bool connect()
        {
            foreach (var region in m_regionEndPointList)
            {            
                var config = new AmazonRDSConfig();
                config.RegionEndpoint = region;
                // The proxy is applied only when a host is given. For example, a host with port 0
                // and no password yields a proxy on the config's default port with no credentials.
                if (!String.IsNullOrEmpty(m_proxyHost))
                {
                    config.ProxyHost = m_proxyHost;
                    // Proxy credentials need both a user name and a password. A user name given
                    // alone is ignored.
                    if (!String.IsNullOrEmpty(m_proxyUserName) && !String.IsNullOrEmpty(m_proxyPassword))
                        config.ProxyCredentials = new NetworkCredential(m_proxyUserName, m_proxyPassword);
                    if (m_ProxyPort != 0)
                        config.ProxyPort = m_ProxyPort;
                }
                IAmazonRDS RDSClient = null;
                // Without explicit credentials, the client is built from the config only.
                if (m_credentials == null)
                {
                    RDSClient = new AmazonRDSClient(config);
                }
                else {                
                    RDSClient = new AmazonRDSClient(m_credentials, config);
                }
                // This key has to match the names that SetServiceURL and GetRDSClient look up
                // after GetRegionEndPoint has run.
                m_RDSClients[region.SystemName.ToString()] = RDSClient;
            }
            return true;
        }

        /// <summary>
        /// Selects the active client for later calls. m_region is updated even when the lookup
        /// fails. On failure the previously selected client stays active and false is returned.
        /// </summary>
        public bool SetServiceURL(string regionName)
        {
            m_region = regionName;
            // regionName is passed by ref. The lookup below therefore uses whatever value
            // GetRegionEndPoint leaves in it, not necessarily the caller's original string.
            AmazonConnection.GetRegionEndPoint(ref regionName);
            if (!m_RDSClients.ContainsKey(regionName))
                return false;
            m_RDSClient = m_RDSClients[regionName];
            return true;
        }

        /// <summary>
        /// Applies the same name translation as SetServiceURL but leaves the selection unchanged.
        /// An unknown region throws KeyNotFoundException from the dictionary indexer rather than
        /// returning false or null.
        /// </summary>
        public IAmazonRDS GetRDSClient(string regionName) {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return m_RDSClients[regionName];
        }
        /// <summary>
        /// Returns the currently selected client, or null before any successful SetServiceURL.
        /// </summary>
        public IAmazonRDS GetRDSClient()
        {
            return m_RDSClient;
        }

        /// <summary>
        /// Lists every DB instance in the selected region across all pages, with no filters. A null
        /// merged result is turned into a NullReferenceException.
        /// </summary>
        public DescribeDBInstancesResponse DescribeInstances()
        {
            DescribeDBInstancesResponse response = null;
            response = DescribeDBInstances();
            if (response == null)
                throw new NullReferenceException("DescribeDBInstancesResponse is null");
            return response;
        }

        /// <summary>
        /// Pages through DescribeDBInstances by feeding each response's Marker into the next
        /// request. It stops when the marker is empty or a response is null. For example, pages of
        /// 100, 100 and 37 instances give one response holding 237. When at least one instance was
        /// collected, a new response carrying only the merged list is returned, so Marker and the
        /// other fields are dropped. When none was collected, the last raw response is returned,
        /// and that may be null.
        /// </summary>
        private DescribeDBInstancesResponse DescribeDBInstances(DescribeDBInstancesRequest req = null)
        {
            string methodName = "AmazonSDKWrapperRDSClient::DescribeDBInstances";
            DescribeDBInstancesResponse response = null;
            List<DBInstance> DBInstances = new List<DBInstance>();

            // The same request object is reused on every round. A caller-supplied request is left
            // holding the final marker.
            if (req == null)
                req = new DescribeDBInstancesRequest();
            String marker = null;
            do
            {
                // The first round sends a null marker, which asks for the first page.
                req.Marker = marker;
                response = m_RDSClient.DescribeDBInstances(req);

                // A null response ends the loop through the while condition, and the pages
                // collected so far are kept.
                if (response != null)
                {
                    if (response.DBInstances != null)
                        DBInstances.AddRange(response.DBInstances);
                    marker = response.Marker;
                    // Logs each page's size and marker at level 5, printing NULL for the marker
                    // once the last page is reached.
                    if (response.DBInstances == null)
                        m_logger.DebugLvl(methodName, 5, "Received API response with [0] instances. Marker {0}", marker == null ? "NULL" : marker);
                    else
                        m_logger.DebugLvl(methodName, 5, "Received API response with {0} instances. Marker {1}", response.DBInstances.Count, marker == null ? "NULL" : marker);
                }
            } while (!String.IsNullOrEmpty(marker) && response != null);

            // The response is rebuilt only when something was collected. An empty region returns
            // the service's own response, whose instance list may be empty.
            if (DBInstances.Count > 0)
            {
                m_logger.DebugLvl(methodName, 5, "Total number of instances {0}", DBInstances.Count);
                response = new DescribeDBInstancesResponse();
                response.DBInstances = DBInstances;
            }
            return response;
        }

        /// <summary>
        /// Maps the engine enum to the engine string used in RDS filters and in comparisons with
        /// DBCluster.Engine. Any other value, including SDBEngineInvalid, maps to an empty string,
        /// which callers turn into an ArgumentNullException.
        /// </summary>
        string GetDBEngineName(SDBEngineLib dBEngineType)
        {
            string dBEngineName;
            switch (dBEngineType) {
                case SDBEngineLib.PostgreSQL:
                    dBEngineName = "postgres";
                    break;
                case SDBEngineLib.MySQL:
                    dBEngineName = "mysql";
                    break;
                case SDBEngineLib.AuroraPostgreSQL:
                    dBEngineName = "aurora-postgresql";
                    break;
                case SDBEngineLib.AuroraMySQL:
                    dBEngineName = "aurora-mysql";
                    break;
                case SDBEngineLib.MariaDB:
                    dBEngineName = "mariadb";
                    break;
                default:
                    dBEngineName = "";
                    break;
            }
            return dBEngineName;
        }

        /// <summary>
        /// Maps the engine-mode enum to the EngineMode string that RDS reports and accepts.
        /// Unmapped values give an empty string. DescribeDBCluster rejects that result, while
        /// RestoreDBClusterSnapshot only skips the Invalid value before calling here.
        /// </summary>
        string GetDBEngineMode(SDBEngineModeLib dBEngineMode)
        {
            string dBEngineModeValue;
            switch (dBEngineMode)
            {
                case SDBEngineModeLib.Global:
                    dBEngineModeValue = "global";
                    break;
                case SDBEngineModeLib.Multimaster:
                    dBEngineModeValue = "multimaster";
                    break;
                case SDBEngineModeLib.Parallelquery:
                    dBEngineModeValue = "parallelquery";
                    break;
                case SDBEngineModeLib.Provisioned:
                    dBEngineModeValue = "provisioned";
                    break;
                case SDBEngineModeLib.Serverless:
                    dBEngineModeValue = "serverless";
                    break;
                default:
                    dBEngineModeValue = "";
                    break;
            }
            return dBEngineModeValue;
        }

        /// <summary>
        /// Filtering here happens on the service side: identifiers and engine become RDS request
        /// filters. DescribeDBCluster instead filters engine locally. A disabled filter ignores its
        /// contents and lists everything.
        /// </summary>
        public DescribeDBInstancesResponse DescribeInstances(SDBInstanceFilterLib dBInstanceFilter)
        {
            DescribeDBInstancesResponse response = null;

            if (dBInstanceFilter.Enabled)
            {
                var filterRequest = new DescribeDBInstancesRequest();
                // All identifiers go into a single db-instance-id filter as multiple values, so an
                // instance matching any one of them is returned. An empty list adds no identifier
                // filter.
                if (dBInstanceFilter.DBIdentifierList.Count() > 0)
                {
                    var filter = new Amazon.RDS.Model.Filter();
                    filter.Name = "db-instance-id";
                    foreach (var DBIdentifier in dBInstanceFilter.DBIdentifierList)
                    {
                        filter.Values.Add(DBIdentifier);
                    }
                    filterRequest.Filters.Add(filter);

                }
                // SDBEngineInvalid means no engine filter. Any other value that GetDBEngineName
                // cannot map throws here, before any request is sent, and nothing in this method
                // catches it.
                if (dBInstanceFilter.DBEngineType != SDBEngineLib.SDBEngineInvalid)
                {
                    var DBEngineFilter = new Amazon.RDS.Model.Filter();
                    var dBEngineName = GetDBEngineName(dBInstanceFilter.DBEngineType);
                    if (String.IsNullOrEmpty(dBEngineName))
                        throw new ArgumentNullException("Unknown engine type");
                    DBEngineFilter.Name = "engine";
                    DBEngineFilter.Values.Add(dBEngineName);
                    filterRequest.Filters.Add(DBEngineFilter);
                }
                // Both filters, when present, are sent together in one request, so a returned
                // instance has to satisfy each of them.
                response = DescribeDBInstances(filterRequest);
            }
            else {
                response = DescribeDBInstances();
            }

            // Null can only come back when no page arrived and nothing was collected. It is
            // reported as an exception rather than returned.
            if(response == null)
                throw new NullReferenceException("DescribeDBInstancesResponse is null");
            return response;
        }

        /// <summary>
        /// Convenience overload that passes a newly constructed filter object.
        /// </summary>
        public DescribeDBClustersResponse DescribeDBCluster()
        {
            return DescribeDBCluster(new SDBInstanceFilterLib());
        }

        /// <summary>
        /// Only identifiers are sent to RDS as a filter; engine and engine mode are applied
        /// afterwards by removing clusters from the merged list. For example, with engine
        /// AuroraMySQL and mode Serverless, a cluster survives only if it passes the engine test
        /// and its EngineMode equals serverless.
        /// </summary>
        public DescribeDBClustersResponse DescribeDBCluster(SDBInstanceFilterLib dBInstanceFilter)
        {
            DescribeDBClustersResponse response = null;
            DescribeDBClustersRequest request = new DescribeDBClustersRequest();
            response = m_RDSClient.DescribeDBClusters(new DescribeDBClustersRequest());
            if (dBInstanceFilter.Enabled)
            {
                // Identifiers become one db-cluster-id filter, with one value per identifier.
                if (dBInstanceFilter.DBIdentifierList.Count() > 0)
                {
                    var filter = new Amazon.RDS.Model.Filter();
                    filter.Name = "db-cluster-id";
                    foreach (var DBIdentifier in dBInstanceFilter.DBIdentifierList)
                    {
                        filter.Values.Add(DBIdentifier);
                    }
                    request.Filters.Add(filter);

                }

                // Pages through the results and merges them. The request object is shared, so its
                // Marker is left at the final value.
                response = DescribeDBClusters(request);
                if (response != null && dBInstanceFilter.DBEngineType != SDBEngineLib.SDBEngineInvalid)
                {
                    var dBEngineName = GetDBEngineName(dBInstanceFilter.DBEngineType);
                    if (String.IsNullOrEmpty(dBEngineName))
                        throw new ArgumentNullException("Unknown engine type");
                    // Drops clusters whose Engine differs from the mapped name. For AuroraMySQL, a
                    // cluster is also kept when its EngineVersion contains mysql_aurora, even if
                    // its Engine is not aurora-mysql.
                    response.DBClusters.RemoveAll(dbcluster =>
                    {
                        if (dbcluster.Engine.Equals(dBEngineName))
                            return false;
                        else if (dBInstanceFilter.DBEngineType == SDBEngineLib.AuroraMySQL && dbcluster.EngineVersion.Contains("mysql_aurora"))
                            return false;
                        return true;
                    });
                }

                // The engine-mode check runs after the engine pass, so a kept cluster meets both.
                // String.Equals compares exactly and is case-sensitive.
                if(response != null && dBInstanceFilter.DBEngineMode != SDBEngineModeLib.Invalid)
                {
                    var dBEngineMode = GetDBEngineMode(dBInstanceFilter.DBEngineMode);
                    if (String.IsNullOrEmpty(dBEngineMode))
                        throw new ArgumentNullException("Unknown engine mode");
                    response.DBClusters.RemoveAll(dbcluster =>
                    {
                        if (dbcluster.EngineMode.Equals(dBEngineMode))
                            return false;
                        return true;
                    });
                }
            }

            else {
                // With the filter disabled, the request carries no filters, so every cluster in
                // the region is returned.
                response = DescribeDBClusters(request);
            }

            // DescribeDBClusters returns null when any page is null, and that case is raised as an
            // exception here.
            if (response == null)
                throw new NullReferenceException("DescribeDBClustersResponse is null");
            return response;
        }

        /// <summary>
        /// Follows Marker pagination on the caller's request object and merges DBClusters from
        /// every page into the last page's response. A null page on any round discards everything
        /// collected and returns null. For example, pages of 100 and 5 clusters return the second
        /// response with its DBClusters replaced by all 105.
        /// </summary>
        private DescribeDBClustersResponse DescribeDBClusters(DescribeDBClustersRequest request)
        {
            List<DBCluster> DBClusters = new List<DBCluster>();
            DescribeDBClustersResponse response = null;
            do
            {
                response = m_RDSClient.DescribeDBClusters(request);
                if (response == null)
                    return null;
                DBClusters.AddRange(response.DBClusters);
                // Copying the marker into the request both asks for the next page and drives the
                // loop test.
                request.Marker = response.Marker;
            } while (!String.IsNullOrEmpty(request.Marker));
            response.DBClusters = DBClusters;
            return response;
        }

        /// <summary>
        /// Lists every cluster with no tag filter. accountId is passed along but used only for
        /// logging.
        /// </summary>
        public List<DBCluster> ListDBClusters(String accountId)
        {
            return ListDBClusters(null, null, accountId);
        }

        public List<DBCluster> ListDBClusters(String tagName, String tagValue, String accountId)
        {
            return ListDBClusters(tagName, tagValue, accountId, new SDBInstanceFilterLib());
        }

        /// <summary>
        /// Gets clusters through DescribeDBCluster and, when tagName is given, keeps only clusters
        /// that carry that tag. A tag matches when its key equals tagName exactly and either
        /// tagValue is empty or the value equals it. For example, tagName env with an empty
        /// tagValue keeps both env=prod and env=test. Each cluster costs one ListTagsForResource
        /// call, using the ARN from the response.
        /// </summary>
        public List<DBCluster> ListDBClusters(String tagName, String tagValue, String accountId, SDBInstanceFilterLib dBInstanceFilter)
        {
            String methodName = "AmazonSDKWrapperRDSClient::ListDBClusters";
            var response = DescribeDBCluster(dBInstanceFilter);

            var DBClusters = new List<DBCluster>();

            if (String.IsNullOrEmpty(tagName))
            {
                DBClusters.AddRange(response.DBClusters);
            }
            else {
                m_logger.DebugLvl(methodName, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, String.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(methodName, 2, "Got AccountId {0}", accountId);

                foreach (var DBCluster in response.DBClusters)
                {
                    Boolean tagFound = false;

                    m_logger.DebugLvl(methodName, 5, "Got arn {0} for DBCluster {1}", DBCluster.DBClusterArn, DBCluster.DBClusterIdentifier);
                    var tagList = GetTagList(DBCluster.DBClusterArn);

                    // A null tag list means GetTagList failed or the ARN was empty. That cluster
                    // is left out of the result, and the rest of the listing continues.
                    if (tagList == null)
                    {
                        m_logger.DebugLvl(methodName, 2, "TagList returned null for DBCluster {0}. Continue with next DBCluster.", DBCluster.DBClusterIdentifier);
                        continue;
                    }

                    // Every tag is scanned even after a match, and once tagFound is set nothing
                    // resets it.
                    foreach (var tag in tagList)
                    {
                        m_logger.DebugLvl(methodName, 5, "DBCluster {0}, TagName {1}, TagValue {2}", DBCluster.DBClusterIdentifier, String.IsNullOrEmpty(tag.Key) ? "" : tag.Key,
                            String.IsNullOrEmpty(tag.Value) ? "" : tag.Value);

                        if (tag.Key == tagName)
                        {
                            if (String.IsNullOrEmpty(tagValue) || tag.Value == tagValue)
                                tagFound = true;
                        }
                    }
                    if (tagFound)
                    {
                        DBClusters.Add(DBCluster);
                    }
                }
            }
            // Without a tag name, the result is a new list holding the full described set.
            return DBClusters;
        }

        /// <summary>
        /// Deletes one cluster snapshot and reports the outcome as a bool. An empty identifier
        /// throws inside the try, and a null one fails on Length. Both cases end in false with
        /// m_lastErrorString set.
        /// </summary>
        public bool DeleteDBClusterSnapshots(String snapshotIdentifier)
        {
            String methodName = "AmazonSDKWrapperRDSClient::DeleteDBClusterSnapshots";

            try {
                DeleteDBClusterSnapshotResponse response = null;
                DeleteDBClusterSnapshotRequest request = new DeleteDBClusterSnapshotRequest();
                if (snapshotIdentifier.Length > 0)
                {
                    request.DBClusterSnapshotIdentifier = snapshotIdentifier;
                }
                else {
                    throw new NullReferenceException("snapshotIdentifier is null");
                }

                // true only means RDS returned a response without throwing.
                response = m_RDSClient.DeleteDBClusterSnapshot(request);
                if (response == null)
                    throw new NullReferenceException("DescribeDBClusterSnapshotsResponse is null");

            }
            catch (Exception ex) {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// An empty identifier lists every cluster snapshot in the region, while a non-empty one
        /// narrows the result to that snapshot. A null identifier throws from Length, because
        /// nothing in this method catches exceptions.
        /// </summary>
        public DescribeDBClusterSnapshotsResponse DescribeDBClusterSnapshots(String snapshotIdentifier)
        {
            DescribeDBClusterSnapshotsResponse response = null;
            DescribeDBClusterSnapshotsRequest request = new DescribeDBClusterSnapshotsRequest();
            if (snapshotIdentifier.Length > 0)
            {
                request.DBClusterSnapshotIdentifier = snapshotIdentifier;
            }

            List<DBClusterSnapshot> DBClusterSnapshots = new List<DBClusterSnapshot>();
            // Pages are merged as in DescribeDBClusters, except that a null page throws instead of
            // returning null. The last page's response carries the merged list.
            do
            {
                response = m_RDSClient.DescribeDBClusterSnapshots(request);
                if (response == null)
                    throw new NullReferenceException("DescribeDBClusterSnapshotsResponse is null");
                DBClusterSnapshots.AddRange(response.DBClusterSnapshots);
                request.Marker = response.Marker;
            } while (!String.IsNullOrEmpty(request.Marker));
            response.DBClusterSnapshots = DBClusterSnapshots;
            return response;
        }

        /// <summary>
        /// Passes an empty identifier and no tag name, so every cluster snapshot in the region is
        /// returned.
        /// </summary>
        public List<DBClusterSnapshot> ListDBClusterSnapshots(String accountId)
        {
            return ListDBClusterSnapshots(null, null, accountId,"");
        }

        /// <summary>
        /// Applies the same tag rule as ListDBClusters, but to snapshots: one tag lookup per
        /// snapshot ARN, an exact key match, and an empty tagValue accepting any value.
        /// snapshotIdentifier narrows the description before tag filtering starts.
        /// </summary>
        public List<DBClusterSnapshot> ListDBClusterSnapshots(String tagName, String tagValue, String accountId, String snapshotIdentifier)
        {
            String methodName = "AmazonSDKWrapperRDSClient::ListDBClusterSnapshots";
            var response = DescribeDBClusterSnapshots(snapshotIdentifier);

            var DBClusterSnapshots = new List<DBClusterSnapshot>();

            if (String.IsNullOrEmpty(tagName))
            {
                DBClusterSnapshots.AddRange(response.DBClusterSnapshots);
            }
            else {
                m_logger.DebugLvl(methodName, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, String.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(methodName, 2, "Got AccountId {0}", accountId);

                foreach (var DBClusterSnapshot in response.DBClusterSnapshots)
                {
                    Boolean tagFound = false;

                    m_logger.DebugLvl(methodName, 5, "Got arn {0} for DBClusterSnapshot {1}", DBClusterSnapshot.DBClusterSnapshotArn, DBClusterSnapshot.DBClusterSnapshotIdentifier);
                    var tagList = GetTagList(DBClusterSnapshot.DBClusterSnapshotArn);

                    // Snapshots whose tags cannot be read are skipped, not returned.
                    if (tagList == null)
                    {
                        m_logger.DebugLvl(methodName, 2, "TagList returned null for DBClusterSnapshot {0}. Continue with next DBClusterSnapshot.", DBClusterSnapshot.DBClusterSnapshotIdentifier);
                        continue;
                    }

                    foreach (var tag in tagList)
                    {
                        m_logger.DebugLvl(methodName, 5, "DBClusterSnapshot {0}, TagName {1}, TagValue {2}", DBClusterSnapshot.DBClusterIdentifier, String.IsNullOrEmpty(tag.Key) ? "" : tag.Key,
                            String.IsNullOrEmpty(tag.Value) ? "" : tag.Value);

                        if (tag.Key == tagName)
                        {
                            if (String.IsNullOrEmpty(tagValue) || tag.Value == tagValue)
                                tagFound = true;
                        }
                    }
                    if (tagFound)
                    {
                        DBClusterSnapshots.Add(DBClusterSnapshot);
                    }
                }
            }
            return DBClusterSnapshots;
        }

        /// <summary>
        /// Deletes one instance snapshot. An empty identifier is not rejected before the call; the
        /// request is sent without an identifier, and any resulting exception is caught and turned
        /// into false.
        /// </summary>
        public bool DeleteDBSnapshots(String snapshotIdentifier)
        {
            String methodName = "AmazonSDKWrapperRDSClient::DeleteDBSnapshots";

            try {
                DeleteDBSnapshotRequest request = new DeleteDBSnapshotRequest();
                if (snapshotIdentifier.Length > 0)
                {
                    request.DBSnapshotIdentifier = snapshotIdentifier;
                }
                DeleteDBSnapshotResponse response = m_RDSClient.DeleteDBSnapshot(request);
                if (response == null)
                    throw new NullReferenceException("DescribeDBSnapshotsResponse is null");

            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// An empty identifier lists all instance snapshots in the region. Pages are merged into
        /// the last response, and a null page throws. A null identifier throws from Length.
        /// </summary>
        public DescribeDBSnapshotsResponse DescribeDBSnapshots(String snapshotIdentifier)
        {
            DescribeDBSnapshotsRequest request = new DescribeDBSnapshotsRequest();
            if (snapshotIdentifier.Length > 0)
            {
                request.DBSnapshotIdentifier = snapshotIdentifier;
            }
            DescribeDBSnapshotsResponse response = null;
            List<DBSnapshot> DBSnapshots = new List<DBSnapshot>();
            do
            {
                response = m_RDSClient.DescribeDBSnapshots(request);
                if (response == null)
                    throw new NullReferenceException("DescribeDBSnapshotsResponse is null");
                DBSnapshots.AddRange(response.DBSnapshots);
                request.Marker = response.Marker;
            } while (!String.IsNullOrEmpty(request.Marker));
            response.DBSnapshots = DBSnapshots;
            return response;
        }

        /// <summary>
        /// Unfiltered listing. accountId only matters for building ARNs, which is skipped when
        /// there is no tag name.
        /// </summary>
        public List<DBInstance> ListDBInstances(String accountId)
        {
            return ListDBInstances(null, null, accountId);
        }

        public List<DBInstance> ListDBInstances(String tagName, String tagValue, String accountId)
        {
            return ListDBInstances(tagName, tagValue, accountId, new SDBInstanceFilterLib());
        }

        /// <summary>
        /// Describes instances with the service-side filter, then applies the same tag rule used
        /// for clusters. Unlike clusters and snapshots, the ARN is built locally from the instance,
        /// m_region and accountId. The tag lookup therefore depends on SetServiceURL having stored
        /// the right region. A failed lookup returns null, and the instance is then dropped.
        /// </summary>
        public List<DBInstance> ListDBInstances(String tagName, String tagValue, String accountId, SDBInstanceFilterLib dBInstanceFilter)
        {
            String methodName = "AmazonSDKWrapperRDSClient::ListDBInstances";
            var response = DescribeInstances(dBInstanceFilter);

            var DBInstances = new List<DBInstance>();

            if (String.IsNullOrEmpty(tagName))
            {
                DBInstances.AddRange(response.DBInstances);
            }
            else {
                m_logger.DebugLvl(methodName, 2, "Filter based on tagName [{0}] and tagValue [{1}]", tagName, String.IsNullOrEmpty(tagValue) ? "" : tagValue);
                m_logger.DebugLvl(methodName, 2, "Got AccountId {0}", accountId);

                foreach (var DBInstance in response.DBInstances)
                {
                    Boolean tagFound = false;
                    
                    m_logger.DebugLvl(methodName, 5, "Call BuildARN for DBInstance {0}", DBInstance.DBInstanceIdentifier);
                    // Clusters and snapshots take their ARN from the response, but instances get
                    // theirs from AmazonUtils.BuildARN, using the current m_region.
                    var arn = AmazonUtils.BuildARN(DBInstance, m_region, accountId);
                    m_logger.DebugLvl(methodName, 5, "Got arn {0} for DBInstance {1}", arn, DBInstance.DBInstanceIdentifier);
                    var tagList = GetTagList(arn);

                    if(tagList == null)
                    {
                        m_logger.DebugLvl(methodName, 2, "TagList returned null for DBInstance {0}. Continue with next DBInstance.", DBInstance.DBInstanceIdentifier);
                        continue;
                    }

                    foreach (var tag in tagList)
                    {
                        m_logger.DebugLvl(methodName, 5, "DBInstance {0}, TagName {1}, TagValue {2}", DBInstance.DBInstanceIdentifier, String.IsNullOrEmpty(tag.Key) ? "" : tag.Key,
                            String.IsNullOrEmpty(tag.Value) ? "" : tag.Value);

                        // Keys are compared with ==, which is ordinal and case-sensitive. A key of
                        // Env does not match a tagName of env.
                        if (tag.Key == tagName)
                        {
                            if (String.IsNullOrEmpty(tagValue) || tag.Value == tagValue)
                                tagFound = true;
                        }
                    }
                    if (tagFound)
                    {
                        DBInstances.Add(DBInstance);
                    }
                }
            }
            return DBInstances;
        }

        /// <summary>
        /// Lists instance snapshots with no tag filtering, where an empty identifier means all.
        /// Each snapshot is logged at level 5 together with its SourceRegion.
        /// </summary>
        public List<DBSnapshot> ListDBSnapshots(String snapshotIdentifier)
        {
            String methodName = "AmazonSDKWrapperRDSClient::ListDBSnapshots";
            var response = DescribeDBSnapshots(snapshotIdentifier);

            var DBSnapshots = new List<DBSnapshot>();
            if (response != null && response.DBSnapshots != null)
            {
                DBSnapshots.AddRange(response.DBSnapshots);
                foreach (var DBSnapshot in response.DBSnapshots)
                {
                    m_logger.DebugLvl(methodName, 5, "Discovered DBSnapshot {0}, region {1}", DBSnapshot.DBSnapshotIdentifier, DBSnapshot.SourceRegion);
                }
            }
            else
                m_logger.DebugLvl(methodName, 2, "DescribeDBSnapshots returned null region {0}", m_region);
            return DBSnapshots;
        }

        /// <summary>
        /// Returns the tag list for one RDS resource ARN, or null on any failure. An empty ARN and
        /// SDK exceptions are both caught and logged. m_lastErrorString is left untouched, so
        /// callers treat null as "tags unknown" rather than as an error to report.
        /// </summary>
        public List<Tag> GetTagList(string arn)
        {
            String methodName = "AmazonSDKWrapperRDSClient::GetTagList";
            ListTagsForResourceResponse response = null;
            try
            {
                if (String.IsNullOrEmpty(arn))
                    throw new System.ArgumentNullException("resourceName", "resourceName can't be null or empty");

                var tagRequest = new ListTagsForResourceRequest();
                tagRequest.ResourceName = arn;
                response = m_RDSClient.ListTagsForResource(tagRequest);
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                response = null;
            }
            if (response != null)
                return response.TagList;
            else
                return null;
        }

        /// <summary>
        /// RDS service errors are stored as the error code, a colon and the message; for example,
        /// code X with message Y is stored as "X : Y". Any other exception stores just its message,
        /// or an empty string when there is no message.
        /// </summary>
        public void SetLastErrorFromException(Exception ex)
        {
            if (ex is AmazonRDSException)
            {
                AmazonRDSException rdsException = ex as AmazonRDSException;

                m_lastErrorString = rdsException.ErrorCode + " : " + rdsException.Message;
            }
            else {
                m_lastErrorString = String.IsNullOrEmpty(ex.Message) ? String.Empty : ex.Message;
            }
        }
        /// <summary>
        /// Copies an instance snapshot to a new identifier. Source and target identifiers are
        /// required and are checked before any call. Optional strings are set only when non-empty,
        /// so otherwise the request leaves them unset. CopyTags is always assigned, so whatever
        /// value the caller's object holds is sent.
        /// </summary>
        public bool CopyDBSnapshot(SDBCopyDBSnapshotRequestLib copyDBSnapshotRequestLib)
        {
            string methodName = "AmazonSDKWrapperRDSClient::CopyDBSnapshot";

            try
            {
                CopyDBSnapshotRequest request = new CopyDBSnapshotRequest();            
                // Validation failures throw only to reach the shared catch, which logs the
                // exception, records its message and returns false.
                if (String.IsNullOrEmpty(copyDBSnapshotRequestLib.SourceDbSnapshotId))
                {
                    throw new NullReferenceException("CopyDBSnapshot - SourceDbSnapshotId is not set");
                }
                if (String.IsNullOrEmpty(copyDBSnapshotRequestLib.TargetDbSnapshotId))
                {
                    throw new NullReferenceException("CopyDBSnapshot - TargetDbSnapshotId is not set");
                }
                request.SourceDBSnapshotIdentifier = copyDBSnapshotRequestLib.SourceDbSnapshotId;
                request.TargetDBSnapshotIdentifier = copyDBSnapshotRequestLib.TargetDbSnapshotId;
                if (!String.IsNullOrEmpty(copyDBSnapshotRequestLib.KmsKeyId))
                {
                    request.KmsKeyId = copyDBSnapshotRequestLib.KmsKeyId;
                }
                if (!String.IsNullOrEmpty(copyDBSnapshotRequestLib.OptionGroupName))
                {
                    request.OptionGroupName = copyDBSnapshotRequestLib.OptionGroupName;
                }
                if (!String.IsNullOrEmpty(copyDBSnapshotRequestLib.PreSignedUrl))
                {
                    request.PreSignedUrl = copyDBSnapshotRequestLib.PreSignedUrl;
                }
                if (!String.IsNullOrEmpty(copyDBSnapshotRequestLib.SourceRegion))
                {
                    request.SourceRegion = copyDBSnapshotRequestLib.SourceRegion;
                }
                request.CopyTags = copyDBSnapshotRequestLib.CopyTags;
                CopyDBSnapshotResponse response = m_RDSClient.CopyDBSnapshot(request);
                if (response == null)
                    throw new NullReferenceException("CopyDBSnapshot is null");
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the cluster-snapshot version of the same rules: required source and target
        /// identifiers, optional strings only when non-empty, and CopyTags always assigned. This
        /// request has no OptionGroupName.
        /// </summary>
        public bool CopyDBClusterSnapshot(SDBCopyDBClusterSnapshotRequestLib copyDBClusterSnapshotRequestLib)
        {
            string methodName = "AmazonSDKWrapperRDSClient::CopyDBClusterSnapshot";
            try
            {
                CopyDBClusterSnapshotRequest request = new CopyDBClusterSnapshotRequest();
                if (String.IsNullOrEmpty(copyDBClusterSnapshotRequestLib.SourceDbClusterSnapshotId))
                {
                    throw new NullReferenceException("CopyDBClusterSnapshot - SourceDbClusterSnapshotId is not set");
                }
                if (String.IsNullOrEmpty(copyDBClusterSnapshotRequestLib.TargetDbClusterSnapshotId))
                {
                    throw new NullReferenceException("CopyDBClusterSnapshot - TargetDbClusterSnapshotId is not set");
                }
                request.SourceDBClusterSnapshotIdentifier = copyDBClusterSnapshotRequestLib.SourceDbClusterSnapshotId;
                request.TargetDBClusterSnapshotIdentifier = copyDBClusterSnapshotRequestLib.TargetDbClusterSnapshotId;
                if (!String.IsNullOrEmpty(copyDBClusterSnapshotRequestLib.KmsKeyId))
                {
                    request.KmsKeyId = copyDBClusterSnapshotRequestLib.KmsKeyId;
                }
                if (!String.IsNullOrEmpty(copyDBClusterSnapshotRequestLib.PreSignedUrl))
                {
                    request.PreSignedUrl = copyDBClusterSnapshotRequestLib.PreSignedUrl;
                }
                if (!String.IsNullOrEmpty(copyDBClusterSnapshotRequestLib.SourceRegion))
                {
                    request.SourceRegion = copyDBClusterSnapshotRequestLib.SourceRegion;
                }
                request.CopyTags = copyDBClusterSnapshotRequestLib.CopyTags;
                CopyDBClusterSnapshotResponse response = m_RDSClient.CopyDBClusterSnapshot(request);
                if (response == null)
                    throw new NullReferenceException("CopyDBClusterSnapshotResponse is null");
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Changes one attribute of an instance snapshot. When no AttributeName is given it
        /// defaults to restore, the attribute RDS uses to share a manual snapshot with other
        /// accounts. In that case the add and remove values are account identifiers.
        /// </summary>
        public bool ModifyDBSnapshotAttribute(SDBModifyDBSnapshotAttributeRequestLib modifyDBSnapshotAttributeRequestLib)
        {
            string methodName = "AmazonSDKWrapperRDSClient::ModifyDBSnapshotAttribute";

            try
            {
                ModifyDBSnapshotAttributeRequest request = new ModifyDBSnapshotAttributeRequest();
                if (String.IsNullOrEmpty(modifyDBSnapshotAttributeRequestLib.DBSnapshotIdentifier))
                {
                    throw new NullReferenceException("ModifyDBSnapshotAttribute - DBSnapshotIdentifier is not set");
                }
                request.DBSnapshotIdentifier = modifyDBSnapshotAttributeRequestLib.DBSnapshotIdentifier;
                if (!String.IsNullOrEmpty(modifyDBSnapshotAttributeRequestLib.AttributeName))
                {
                    request.AttributeName = modifyDBSnapshotAttributeRequestLib.AttributeName;
                }
                else {
                    request.AttributeName = "restore";
                }
                // The add and remove lists are sent only when non-empty. Each is copied into a new
                // list, so later changes to the caller's list do not reach this request.
                if (modifyDBSnapshotAttributeRequestLib.ValuesToAdd.Count > 0)
                {
                    request.ValuesToAdd = new List<String>();
                    request.ValuesToAdd.AddRange(modifyDBSnapshotAttributeRequestLib.ValuesToAdd);
                }
                if (modifyDBSnapshotAttributeRequestLib.ValuesToRemove.Count > 0)
                {
                    request.ValuesToRemove = new List<String>();
                    request.ValuesToRemove.AddRange(modifyDBSnapshotAttributeRequestLib.ValuesToRemove);
                }
                ModifyDBSnapshotAttributeResponse response = m_RDSClient.ModifyDBSnapshotAttribute(request);
                if (response == null)
                    throw new NullReferenceException("ModifyDBSnapshotAttributeResponse is null");
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cluster-snapshot counterpart of ModifyDBSnapshotAttribute, with the same required
        /// identifier and the same restore default.
        /// </summary>
        public bool ModifyDBClusterSnapshotAttribute(SDBModifyDBClusterSnapshotAttributeRequestLib modifyDBClusterSnapshotAttributeRequestLib)
        {
            string methodName = "AmazonSDKWrapperRDSClient::ModifyDBClusterSnapshotAttribute";

            try
            {
                ModifyDBClusterSnapshotAttributeRequest request = new ModifyDBClusterSnapshotAttributeRequest();
                if (String.IsNullOrEmpty(modifyDBClusterSnapshotAttributeRequestLib.DBClusterSnapshotIdentifier))
                {
                    throw new NullReferenceException("ModifyDBClusterSnapshotAttribute - DBClusterSnapshotIdentifier is not set");
                }
                request.DBClusterSnapshotIdentifier = modifyDBClusterSnapshotAttributeRequestLib.DBClusterSnapshotIdentifier;
                if (!String.IsNullOrEmpty(modifyDBClusterSnapshotAttributeRequestLib.AttributeName))
                {
                    request.AttributeName = modifyDBClusterSnapshotAttributeRequestLib.AttributeName;
                }
                else {
                    request.AttributeName = "restore";
                }
                if (modifyDBClusterSnapshotAttributeRequestLib.ValuesToAdd.Count > 0)
                {
                    request.ValuesToAdd = new List<String>();
                    request.ValuesToAdd.AddRange(modifyDBClusterSnapshotAttributeRequestLib.ValuesToAdd);
                }
                if (modifyDBClusterSnapshotAttributeRequestLib.ValuesToRemove.Count > 0)
                {
                    request.ValuesToRemove = new List<String>();
                    request.ValuesToRemove = modifyDBClusterSnapshotAttributeRequestLib.ValuesToRemove;
                }
                ModifyDBClusterSnapshotAttributeResponse response = m_RDSClient.ModifyDBClusterSnapshotAttribute(request);
                if (response == null)
                    throw new NullReferenceException("ModifyDBClusterSnapshotAttributeResponse is null");
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a new DB instance from an instance snapshot. The snapshot and new instance
        /// identifiers are required. String options are sent only when non-empty, and Iops and Port
        /// only when positive.
        /// </summary>
        public bool RestoreDBSnapshot(SDBRestoreDBInstanceFromDBSnapshotRequestLib restoreDBInstanceFromDBSnapshotRequestLib)
        {
            string methodName = "AmazonSDKWrapperRDSClient::RestoreDBSnapshot";

            try
            {
                RestoreDBInstanceFromDBSnapshotRequest request = new RestoreDBInstanceFromDBSnapshotRequest();
                if (String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.DBSnapshotIdentifier))
                {
                    throw new NullReferenceException("RestoreDBSnapshot - DBSnapshotIdentifier is not set");
                }
                request.DBSnapshotIdentifier = restoreDBInstanceFromDBSnapshotRequestLib.DBSnapshotIdentifier;
                if (String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.DBInstanceIdentifier))
                {
                    throw new NullReferenceException("RestoreDBSnapshot - DBInstanceIdentifier is not set");
                }
                request.DBInstanceIdentifier = restoreDBInstanceFromDBSnapshotRequestLib.DBInstanceIdentifier;
                // Boolean flags like this one are always assigned, so the request carries an
                // explicit true or false rather than leaving the value unset.
                request.AutoMinorVersionUpgrade = restoreDBInstanceFromDBSnapshotRequestLib.AutoMinorVersionUpgrade;
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.AvailabilityZone))
                {
                    request.AvailabilityZone = restoreDBInstanceFromDBSnapshotRequestLib.AvailabilityZone;
                }
                request.CopyTagsToSnapshot = restoreDBInstanceFromDBSnapshotRequestLib.CopyTagsToSnapshot;
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.DBInstanceClass))
                {
                    request.DBInstanceClass = restoreDBInstanceFromDBSnapshotRequestLib.DBInstanceClass;
                }
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.DBName))
                {
                    request.DBName = restoreDBInstanceFromDBSnapshotRequestLib.DBName;
                }
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.DBParameterGroupName))
                {
                    request.DBParameterGroupName = restoreDBInstanceFromDBSnapshotRequestLib.DBParameterGroupName;
                }
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.DBSubnetGroupName))
                {
                    request.DBSubnetGroupName = restoreDBInstanceFromDBSnapshotRequestLib.DBSubnetGroupName;
                }
                request.DeletionProtection = restoreDBInstanceFromDBSnapshotRequestLib.DeletionProtection;
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.Domain))
                {
                    request.Domain = restoreDBInstanceFromDBSnapshotRequestLib.Domain;
                }
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.DomainIAMRoleName))
                {
                    request.DomainIAMRoleName = restoreDBInstanceFromDBSnapshotRequestLib.DomainIAMRoleName;
                }
                request.EnableIAMDatabaseAuthentication = restoreDBInstanceFromDBSnapshotRequestLib.EnableIAMDatabaseAuthentication;
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.Engine))
                {
                    request.Engine = restoreDBInstanceFromDBSnapshotRequestLib.Engine;
                }
                // Zero or negative Iops or Port values are treated as unset and left out of the
                // request.
                if (restoreDBInstanceFromDBSnapshotRequestLib.Iops > 0)
                {
                    request.Iops = restoreDBInstanceFromDBSnapshotRequestLib.Iops;
                }
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.LicenseModel))
                {
                    request.LicenseModel = restoreDBInstanceFromDBSnapshotRequestLib.LicenseModel;
                }
                request.MultiAZ = restoreDBInstanceFromDBSnapshotRequestLib.MultiAZ;
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.OptionGroupName))
                {
                    request.OptionGroupName = restoreDBInstanceFromDBSnapshotRequestLib.OptionGroupName;
                }
                if (restoreDBInstanceFromDBSnapshotRequestLib.Port > 0)
                {
                    request.Port = restoreDBInstanceFromDBSnapshotRequestLib.Port;
                }
                request.PubliclyAccessible = restoreDBInstanceFromDBSnapshotRequestLib.PubliclyAccessible;
                if (!String.IsNullOrEmpty(restoreDBInstanceFromDBSnapshotRequestLib.StorageType))
                {
                    request.StorageType = restoreDBInstanceFromDBSnapshotRequestLib.StorageType;
                }
                // Library tag records are converted one by one into SDK Tag objects. An empty list
                // leaves Tags unset.
                if (restoreDBInstanceFromDBSnapshotRequestLib.Tags.Count > 0)
                {                    
                    request.Tags = new List<Tag>();
                    foreach (STagInfoLib tagInfo in restoreDBInstanceFromDBSnapshotRequestLib.Tags)
                    {
                        Tag tag = new Tag { Key = tagInfo.Key, Value = tagInfo.Value };
                        request.Tags.Add(tag);
                    }
                }
                // Security group ids are copied into a new list, and only when there is at least
                // one.
                if (restoreDBInstanceFromDBSnapshotRequestLib.VpcSecurityGroupIds.Count > 0)
                {
                    request.VpcSecurityGroupIds = new List<String>();
                    request.VpcSecurityGroupIds.AddRange(restoreDBInstanceFromDBSnapshotRequestLib.VpcSecurityGroupIds);
                }
                RestoreDBInstanceFromDBSnapshotResponse response = m_RDSClient.RestoreDBInstanceFromDBSnapshot(request);
                if (response == null)
                    throw new NullReferenceException("RestoreDBInstanceFromDBSnapshotResponse is null");
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a new cluster from a snapshot, with the same required-identifier and
        /// optional-field rules as RestoreDBSnapshot. EngineMode is translated from the enum
        /// through GetDBEngineMode unless it is Invalid.
        /// </summary>
        public bool RestoreDBClusterSnapshot(SDBRestoreDBClusterFromSnapshotRequestLib restoreDBClusterFromSnapshotRequestLib)
        {
            string methodName = "AmazonSDKWrapperRDSClient::RestoreDBClusterSnapshot";

            try
            {
                RestoreDBClusterFromSnapshotRequest request = new RestoreDBClusterFromSnapshotRequest();
                if (String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.SnapshotIdentifier))
                {
                    throw new NullReferenceException("RestoreDBSnapshot - SnapshotIdentifier is not set");
                }
                request.SnapshotIdentifier = restoreDBClusterFromSnapshotRequestLib.SnapshotIdentifier;
                if (String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.DBClusterIdentifier))
                {
                    throw new NullReferenceException("RestoreDBSnapshot - DBClusterIdentifier is not set");
                }
                request.DBClusterIdentifier = restoreDBClusterFromSnapshotRequestLib.DBClusterIdentifier;              
                request.CopyTagsToSnapshot = restoreDBClusterFromSnapshotRequestLib.CopyTagsToSnapshot;                
                if (!String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.DatabaseName))
                {
                    request.DatabaseName = restoreDBClusterFromSnapshotRequestLib.DatabaseName;
                }
                if (!String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.DBClusterParameterGroupName))
                {
                    request.DBClusterParameterGroupName = restoreDBClusterFromSnapshotRequestLib.DBClusterParameterGroupName;
                }
                if (!String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.DBSubnetGroupName))
                {
                    request.DBSubnetGroupName = restoreDBClusterFromSnapshotRequestLib.DBSubnetGroupName;
                }
                request.DeletionProtection = restoreDBClusterFromSnapshotRequestLib.DeletionProtection;                
                request.EnableIAMDatabaseAuthentication = restoreDBClusterFromSnapshotRequestLib.EnableIAMDatabaseAuthentication;
                if (!String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.Engine))
                {
                    request.Engine = restoreDBClusterFromSnapshotRequestLib.Engine;
                }
                // Invalid means the engine mode is left out of the request.
                if (restoreDBClusterFromSnapshotRequestLib.EngineMode != SDBEngineModeLib.Invalid)
                {
                    request.EngineMode = GetDBEngineMode(restoreDBClusterFromSnapshotRequestLib.EngineMode);
                }
                if (!String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.EngineVersion))
                {
                    request.EngineVersion = restoreDBClusterFromSnapshotRequestLib.EngineVersion;
                }
                if (restoreDBClusterFromSnapshotRequestLib.Port > 0)
                {
                    request.Port = restoreDBClusterFromSnapshotRequestLib.Port;
                }
                if (!String.IsNullOrEmpty(restoreDBClusterFromSnapshotRequestLib.OptionGroupName))
                {
                    request.OptionGroupName = restoreDBClusterFromSnapshotRequestLib.OptionGroupName;
                }                
                if (restoreDBClusterFromSnapshotRequestLib.Tags.Count > 0)
                {
                    request.Tags = new List<Tag>();
                    foreach (STagInfoLib tagInfo in restoreDBClusterFromSnapshotRequestLib.Tags)
                    {
                        Tag tag = new Tag { Key = tagInfo.Key, Value = tagInfo.Value };
                        request.Tags.Add(tag);
                    }
                }
                if (restoreDBClusterFromSnapshotRequestLib.VpcSecurityGroupIds.Count > 0)
                {
                    request.VpcSecurityGroupIds = new List<String>();
                    request.VpcSecurityGroupIds.AddRange(restoreDBClusterFromSnapshotRequestLib.VpcSecurityGroupIds);
                }
                RestoreDBClusterFromSnapshotResponse response = m_RDSClient.RestoreDBClusterFromSnapshot(request);
                if (response == null)
                    throw new NullReferenceException("RestoreDBClusterFromSnapshotResponse is null");
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a new DB instance, and only DBInstanceIdentifier is checked before the call. Any
        /// other requirement the service imposes surfaces as an exception, which is caught below. A
        /// non-empty DBClusterIdentifier creates the instance as a member of that cluster.
        /// </summary>
        public bool CreateDBInstance(SDBCreateDBInstanceRequestLib createDBInstanceRequestLib)
        {
            string methodName = "AmazonSDKWrapperRDSClient::CreateDBInstance";

            try
            {
                CreateDBInstanceRequest request = new CreateDBInstanceRequest();                
                if (String.IsNullOrEmpty(createDBInstanceRequestLib.DBInstanceIdentifier))
                {
                    throw new NullReferenceException("CreateDBInstance - DBInstanceIdentifier is not set");
                }
                request.DBInstanceIdentifier = createDBInstanceRequestLib.DBInstanceIdentifier;
                request.AutoMinorVersionUpgrade = createDBInstanceRequestLib.AutoMinorVersionUpgrade;
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.DBClusterIdentifier))
                {
                    request.DBClusterIdentifier = createDBInstanceRequestLib.DBClusterIdentifier;
                }
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.AvailabilityZone))
                {
                    request.AvailabilityZone = createDBInstanceRequestLib.AvailabilityZone;
                }
                request.CopyTagsToSnapshot = createDBInstanceRequestLib.CopyTagsToSnapshot;
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.DBInstanceClass))
                {
                    request.DBInstanceClass = createDBInstanceRequestLib.DBInstanceClass;
                }
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.DBName))
                {
                    request.DBName = createDBInstanceRequestLib.DBName;
                }
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.DBParameterGroupName))
                {
                    request.DBParameterGroupName = createDBInstanceRequestLib.DBParameterGroupName;
                }
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.DBSubnetGroupName))
                {
                    request.DBSubnetGroupName = createDBInstanceRequestLib.DBSubnetGroupName;
                }
                request.DeletionProtection = createDBInstanceRequestLib.DeletionProtection;
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.Domain))
                {
                    request.Domain = createDBInstanceRequestLib.Domain;
                }
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.DomainIAMRoleName))
                {
                    request.DomainIAMRoleName = createDBInstanceRequestLib.DomainIAMRoleName;
                }
                request.EnableIAMDatabaseAuthentication = createDBInstanceRequestLib.EnableIAMDatabaseAuthentication;
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.Engine))
                {
                    request.Engine = createDBInstanceRequestLib.Engine;
                }
                if (createDBInstanceRequestLib.Iops > 0)
                {
                    request.Iops = createDBInstanceRequestLib.Iops;
                }
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.LicenseModel))
                {
                    request.LicenseModel = createDBInstanceRequestLib.LicenseModel;
                }
                request.MultiAZ = createDBInstanceRequestLib.MultiAZ;
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.OptionGroupName))
                {
                    request.OptionGroupName = createDBInstanceRequestLib.OptionGroupName;
                }
                if (createDBInstanceRequestLib.Port > 0)
                {
                    request.Port = createDBInstanceRequestLib.Port;
                }
                request.PubliclyAccessible = createDBInstanceRequestLib.PubliclyAccessible;
                if (!String.IsNullOrEmpty(createDBInstanceRequestLib.StorageType))
                {
                    request.StorageType = createDBInstanceRequestLib.StorageType;
                }
                // As in the restore methods, tags are converted to SDK Tag objects only when the
                // caller supplied at least one.
                if (createDBInstanceRequestLib.Tags.Count > 0)
                {
                    request.Tags = new List<Tag>();
                    foreach (STagInfoLib tagInfo in createDBInstanceRequestLib.Tags)
                    {
                        Tag tag = new Tag { Key = tagInfo.Key, Value = tagInfo.Value };
                        request.Tags.Add(tag);
                    }
                }
                if (createDBInstanceRequestLib.VpcSecurityGroupIds.Count > 0)
                {
                    request.VpcSecurityGroupIds = new List<String>();
                    request.VpcSecurityGroupIds.AddRange(createDBInstanceRequestLib.VpcSecurityGroupIds);
                }
                // As with the other calls that change resources, true only means a response came
                // back without throwing. Any failure returns false, with the message stored in
                // m_lastErrorString.
                CreateDBInstanceResponse response = m_RDSClient.CreateDBInstance(request);
                if (response == null)
                    throw new NullReferenceException("RestoreDBInstanceFromDBSnapshotResponse is null");
            }
            catch (Exception ex)
            {
                m_logger.Debug(methodName, "Exception: {0}", ex.ToString());
                SetLastErrorFromException(ex);
                return false;
            }
            return true;
        }
    }
}
