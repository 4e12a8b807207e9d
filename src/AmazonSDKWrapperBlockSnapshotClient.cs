using Amazon;
using Amazon.EBS;
using Amazon.EBS.Model;
using Amazon.Runtime;
using System.Net;
using System.Collections.Concurrent;
using System.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CVVSWrapperLibManaged;

namespace AmazonSDKWrapper
{
    /// <summary>
    /// Wraps the EBS direct block APIs for several regions at once. connect() builds one
    /// AmazonEBSClient per region. The class also keeps per-snapshot caches of block tokens and
    /// block sizes, so parallel reads can find a block's token locally instead of listing the
    /// snapshot again for every block.
    /// </summary>
    public class AmazonSDKWrapperBlockSnapshotClient
    {
        private List<RegionEndpoint> m_allRegionEndPoints;
        /// <summary>
        /// Keyed by RegionEndpoint.SystemName and filled only by connect(), so every lookup by
        /// region fails until connect() has run for that region.
        /// </summary>
        private Dictionary<string, AmazonEBSClient> m_EBSClients = new Dictionary<string, AmazonEBSClient>();
        /// <summary>
        /// The client chosen by the last successful SetServiceURL. It stays null until then, and
        /// GetEBSClient() returns it as it is.
        /// </summary>
        private AmazonEBSClient m_EBSClient = null;
        private AWSCredentials m_credentials = null;
        private EvDebugWrapper m_logger = null;
        string m_proxyHost = null;
        int m_ProxyPort = 0;
        string m_proxyUserName = null;
        string m_proxyPassword = null;

        // Keep a cache of all the block tokens
        // Snapshot ID is the key for this to allow for
        // multiple snapshots to be accessed at the same time
        // The second level is for each snapshot. The key of the inner
        // cache is the block number and the associated value is the token.
        ConcurrentDictionary<string, Dictionary<long, string>> m_tokenCache = new ConcurrentDictionary<string, Dictionary<long, string>>();

        //track all the block sizes of each snapshot.
        ConcurrentDictionary<string, long> m_blockSizeCache = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// Only stores its arguments; no client exists until connect(). With null credentials,
        /// connect() builds clients without explicit credentials and the SDK resolves them itself.
        /// </summary>
        public AmazonSDKWrapperBlockSnapshotClient(AWSCredentials credentials, List<RegionEndpoint> regionEndPointList, EvDebugWrapper logger)
        {
            m_allRegionEndPoints = regionEndPointList;
            m_logger = logger;
            m_credentials = credentials;
        }

        /// <summary>
        /// Sets the current EBS client to a specific regional endpoint
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool SetServiceURL(string regionName)
        {
            // regionName is passed by ref and may be rewritten here. The lookup below uses the
            // rewritten value, which has to match a SystemName key stored by connect().
            AmazonConnection.GetRegionEndPoint(ref regionName);

            // An unknown region returns false and leaves the previously selected client in place.
            if (!m_EBSClients.ContainsKey(regionName))
                return false;

            m_EBSClient = m_EBSClients[regionName];
            return true;
        }

        /// <summary>
        /// Initializes an EBS client for each regional endpoint
        /// </summary>
        /// <returns></returns>  
        public bool connect()
        {
            // The proxy fields are read here, so setProxy has to run before connect() to take
            // effect. A region listed twice replaces the earlier client under the same key.
            foreach (RegionEndpoint region in m_allRegionEndPoints)
            {
                AmazonEBSConfig ebsConfig = new AmazonEBSConfig { RegionEndpoint = region };
                if (!string.IsNullOrEmpty(m_proxyHost))
                {
                    ebsConfig.ProxyHost = m_proxyHost;
                    // Proxy credentials are attached only when both user name and password are
                    // non-empty; one without the other sends none.
                    if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                        ebsConfig.ProxyCredentials = new NetworkCredential(m_proxyUserName, m_proxyPassword);

                    // A port of 0 means "not given" and leaves the SDK's proxy port as it is.
                    if (m_ProxyPort != 0)
                        ebsConfig.ProxyPort = m_ProxyPort;
                }

                AmazonEBSClient ebsClient = null;

                // Without explicit credentials the client falls back to the SDK's own credential
                // lookup.
                if (m_credentials == null)
                {
                    ebsClient = new AmazonEBSClient(ebsConfig);
                }
                else
                {
                    ebsClient = new AmazonEBSClient(m_credentials, ebsConfig);
                }

                // Every request from this client passes through the User-Agent rewrite below.
                ebsClient.BeforeRequestEvent += EBSClient_BeforeRequestEvent;

                // Later lookups through GetRegionEndPoint must produce exactly this SystemName
                // string, e.g. "us-east-1".
                m_EBSClients[region.SystemName.ToString()] = ebsClient;
            }

            // Always true; a failure while building a client surfaces as an exception instead.
            return true;
        }

        /// <summary>
        /// Prefixes a fixed set of product tokens to the User-Agent the SDK has already built,
        /// keeping the SDK's value after the comma. Requests of another event type, or without that
        /// header, are left unchanged.
        /// </summary>
        void EBSClient_BeforeRequestEvent(object sender, RequestEventArgs e)
        {
            if (e is WebServiceRequestEventArgs)
            {
                WebServiceRequestEventArgs wsRequestEvent = e as WebServiceRequestEventArgs;
                string userAgent = "";
                // The new value is only computed inside the loop and the header is changed after
                // it, because modifying the dictionary while enumerating it would throw.
                foreach (KeyValuePair<string, string> headers in wsRequestEvent.Headers)
                {
                    if (headers.Key == "User-Agent")
                        userAgent = "APN/1.0 CALTANO/1.1 CVRF/2.0, " + headers.Value;
                }
                if (!String.IsNullOrEmpty(userAgent))
                {
                    // Remove comes before Add because Add throws on a key that is still present;
                    // together they replace the value.
                    wsRequestEvent.Headers.Remove("User-Agent");
                    wsRequestEvent.Headers.Add("User-Agent", userAgent);
                }
            }
        }

        /// <summary>
        /// Only stores the settings; they apply to the clients built by the next connect().
        /// </summary>
        public void setProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_ProxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }

        /// <summary>
        /// Throws KeyNotFoundException when connect() built no client for the region.
        /// </summary>
        public Amazon.EBS.AmazonEBSClient GetEBSClient(string regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return m_EBSClients[regionName];
        }

        /// <summary>
        /// Null until SetServiceURL has succeeded.
        /// </summary>
        public Amazon.EBS.AmazonEBSClient GetEBSClient()
        {
            return m_EBSClient;
        }

        /// <summary>
        /// Returns a list of blocks in a snapshot for which a block was written. This
        /// ignores blocks that were zeroed out
        /// </summary>
        /// <param name="snapshotId">Snapshot to use to list blocks from</param>
        /// <param name="region">Region where the snapshot is located</param>
        /// <param name="blockSize">Return the snapshot block size (static for the snaphshot)</param>
        /// <returns></returns>
        public List<Block> ListSnapshotBlocks(string snapshotId, string region, out int blockSize, out long volumeSize)
        {
            // Pages through the listing until the service stops returning a NextToken. Block and
            // volume size come from the first page; a different value on a later page is only
            // logged, and the first value is kept. Example: pages of 1000, 1000 and 200 blocks
            // give one list of 2200 blocks.
            string funcname = "ListSnapshotBlocks";

            List<Block> blocks = new List<Block>();
            // Empty means "first page"; a token is only sent once a previous page supplied one.
            string nextToken = "";

            blockSize = 0;
            volumeSize = 0;

            while (true)
            {
                Amazon.EBS.Model.ListSnapshotBlocksRequest req = new ListSnapshotBlocksRequest();
                req.SnapshotId = snapshotId;
                if (!String.IsNullOrEmpty(nextToken))
                    req.NextToken = nextToken;

                // Throws before any request when no client exists for region.
                ListSnapshotBlocksResponse resp = GetEBSClient(region).ListSnapshotBlocks(req);

                // A zero carried over from an earlier page counts as "not yet known", so the first
                // non-zero size reported wins.
                if (blockSize == 0)
                    blockSize = resp.BlockSize;
                else if (blockSize  != resp.BlockSize)
                    m_logger.Error(funcname, "Block size is inconsistent {0} & {1}", blockSize, resp.BlockSize);

                if (volumeSize == 0)
                    volumeSize = resp.VolumeSize;
                else if (volumeSize != resp.VolumeSize)
                    m_logger.Error(funcname, "Volume size is inconsistent {0} & {1}", volumeSize, resp.VolumeSize);

                // Only an empty page without a NextToken ends the loop; an empty page that still
                // carries a token keeps paging.
                if (!resp.Blocks.Any() && String.IsNullOrEmpty(resp.NextToken))
                {
                    break;
                }

                foreach (Block block in resp.Blocks)
                    blocks.Add(block);

                // The last page is recognised by a missing NextToken, not by an empty block list.
                if (String.IsNullOrEmpty(resp.NextToken))
                {
                    break;
                }

                nextToken = resp.NextToken;
            }

            return blocks;
        }


        /// <summary>
        /// Return a list of changed blocks by comparing two snapshots
        /// </summary>
        /// <param name="firstSnapshotId">Older snapshot ID</param>
        /// <param name="secondSnapshotId">Newer snapshot ID</param>
        /// <param name="region">Region where the snapshots are. Both snapshots should
        /// be in the same region</param>
        /// <param name="blockSize"></param>
        /// <returns></returns>
        public List<ChangedBlock> ListChangedBlocks(string firstSnapshotId, string secondSnapshotId, string region, out int blockSize, out long volumeSize)
        {
            // Same paging and size rules as ListSnapshotBlocks, but only blocks that differ
            // between the two snapshots are returned. Both snapshots are read through the client
            // of the one region given.
            string funcname = "ListChangedBlocks";

            List<ChangedBlock> blocks = new List<ChangedBlock>();
            string nextToken = "";

            blockSize = 0;
            volumeSize = 0;

            while (true)
            {
                Amazon.EBS.Model.ListChangedBlocksRequest req = new ListChangedBlocksRequest();
                req.FirstSnapshotId = firstSnapshotId;
                req.SecondSnapshotId = secondSnapshotId;
                if (!String.IsNullOrEmpty(nextToken))
                    req.NextToken = nextToken;

                ListChangedBlocksResponse resp = GetEBSClient(region).ListChangedBlocks(req);

                if (blockSize == 0)
                    blockSize = resp.BlockSize;
                else if (blockSize != resp.BlockSize)
                    m_logger.Error(funcname, "Block size is inconsistent {0} & {1}", blockSize, resp.BlockSize);

                if (volumeSize == 0)
                    volumeSize = resp.VolumeSize;
                else if (volumeSize != resp.VolumeSize)
                    m_logger.Error(funcname, "Volume size is inconsistent {0} & {1}", volumeSize, resp.VolumeSize);

                // As in ListSnapshotBlocks, an empty page with a NextToken keeps paging.
                if (!resp.ChangedBlocks.Any() && String.IsNullOrEmpty(resp.NextToken))
                {
                    break;
                }

                foreach (ChangedBlock block in resp.ChangedBlocks)
                    blocks.Add(block);

                if (String.IsNullOrEmpty(resp.NextToken))
                {
                    break;
                }

                nextToken = resp.NextToken;
            }

            return blocks;
        }

        /// <summary>
        /// Get the data from a block. This is used to restore a snapshot
        /// to a different region than the one that was backed up
        /// </summary>
        /// <param name="snapshotId">Snapshot ID where the block is located</param>
        /// <param name="region">Region to fetch the block from</param>
        /// <param name="index">Block number to fetch</param>
        /// <param name="token">Token of the block. This is to prevent from incorrect blocks
        /// being requested. Returned from ListSnapshotBlocks</param>
        /// <returns></returns>
        public GetSnapshotBlockResponse GetBlockFromSnapshot(string snapshotId, string region, long index, string token)
        {
            // The token has to come from a listing of this same snapshot and index, e.g. via
            // GetSnapshotBlockToken after FillSnapshotAccessInfo. The response carries the block
            // data as a stream for the caller to read.
            GetSnapshotBlockRequest req = new GetSnapshotBlockRequest();
            req.SnapshotId = snapshotId;
            req.BlockIndex = (int)index;
            req.BlockToken = token;

            return GetEBSClient(region).GetSnapshotBlock(req);
        }

        /// <summary>
        /// Get the snapshot block size from the internal cache
        /// This cache is populated by FillSnapshotAccessInfo
        /// A better way to do this is to call ListSnapshotBlocks before doing reads on this API
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <returns></returns>
        public long GetSnapshotBlockSize(string snapshotId)
        {
            // Returns 0 when the snapshot has no cached size, so callers treat 0 as "not loaded"
            // rather than as a block size.
            long blockSize = 0;

            m_blockSizeCache.TryGetValue(snapshotId, out blockSize);

            return blockSize;
        }

        /// <summary>
        /// Set the snapshot block size in the internal cache
        /// Note this cache should be set just prior to reading/writing to a snapshot
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <returns></returns>
        public void SetSnapshotBlockSize(string snapshotId, long blockSize)
        {
            // Overwrites any size already cached for the snapshot.
            m_blockSizeCache[snapshotId] = blockSize;
        }


        /// <summary>
        /// Get the block token for a particular snapshot. The cache should have been
        /// filled using FillSnapshotAccessInfo. This avoids using ListSnapshotBlock too much.
        /// In case we need to parallelize the reads (or restores), we need to call
        /// ListSnapshotBlock too often and get throttled out by Amazon.
        /// </summary>
        /// <param name="snapshotId">Snapshot ID where the block is located</param>
        /// <param name="index">Block index on the snapshot to search for</param>
        /// <returns></returns>
        public string GetSnapshotBlockToken(string snapshotId, long index)
        {
            // There are three outcomes. The result is the cached token, "" when the snapshot was
            // never loaded, or null when the snapshot is loaded but has no entry for index,
            // because a failed TryGetValue writes null into token. Test the result with
            // string.IsNullOrEmpty.
            String token = "";

            if (m_tokenCache.ContainsKey(snapshotId))
            {
                m_tokenCache[snapshotId].TryGetValue(index, out token);
            }

            return token;
        }


        /// <summary>
        /// Load already fetched block tokens into memory. This can be used if 
        /// block tokens need to be fetched once only during reads. Calling
        /// "GetSnapshotBlockToken" will avoid extra calls to AWS and avoid
        /// getting throttled during parallel reads (or restores)
        /// </summary>
        /// <param name="snapshotId">Snapshot ID to fetch the block entries for</param>
        /// <param name="region">Region where the snapshot is</param>
        /// <returns></returns>
        public bool FillSnapshotAccessInfo(string snapshotId, string region)
        {
            // Lists every block of the snapshot once, which may take several paged calls, then
            // replaces the cached tokens and block size for it. Blocks never written are not
            // listed, so they have no token afterwards. Always returns true; listing errors
            // propagate as exceptions.
            int blockSize = 0;
            long volumeSize;
            List<Block> blocks = ListSnapshotBlocks(snapshotId, region, out blockSize, out volumeSize); ;
            FillCache(snapshotId, blocks, blockSize);
            return true;
        }


        /// <summary>
        /// Clear the cached block tokens for a snapshot. To be called after the restore is
        /// complete
        /// </summary>
        /// <param name="snapshotId">Snapshot ID to clear</param>
        /// <returns></returns>
        public bool ClearSnapshotAccessInfo(string snapshotId)
        {
            string funcname = "ClearSnapshotAccessInfo";

            Dictionary<long, string> blockToken = null;
            // A missing entry is only logged, and the block size is still removed below. Clearing
            // a snapshot that was never filled logs two errors and still returns true.
            if (!m_tokenCache.TryRemove(snapshotId, out blockToken))
                m_logger.Error(funcname, "Failed to remove block tokens for snapshot: [{0}]", snapshotId);

            //remove the cached block size
            long blockSize = 0;
            if (!m_blockSizeCache.TryRemove(snapshotId, out blockSize))
                m_logger.Error(funcname, "Failed to remove block size for snapshot: [{0}]", snapshotId);

            return true;
        }

        /// <summary>
        /// Fill the block token cache for a given snapshot. To be called after
        /// fetching the block token manually
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="blocks">List of blocks from ListSnapshotBlocks</param>
        private void FillCache(string snapshotId, List<Block> blocks, long blockSize)
        {
            // A fresh inner dictionary replaces any earlier one, so tokens from a previous fill
            // never survive a refill. Readers can see it empty until the loop below has finished.
            m_tokenCache[snapshotId] = new Dictionary<long, string>();

            // The block size is cached before the tokens are added.
            SetSnapshotBlockSize(snapshotId, blockSize);

            // GetTotalMemory(false) does not force a collection, so the logged byte count is only
            // an estimate. It can even be negative if a collection ran in between.
            long start = GC.GetTotalMemory(false);
            Stopwatch sw = new Stopwatch();
            sw.Start();

            foreach (Block block in blocks)
            {
                // If the list holds the same BlockIndex twice, the later token wins.
                m_tokenCache[snapshotId][block.BlockIndex] = block.BlockToken;
            }

            sw.Stop();
            long end = GC.GetTotalMemory(false);

            m_logger.debug("FillTokenCache took {0} to add {1} entries {2} bytes used", sw.Elapsed, m_tokenCache[snapshotId].Count, end - start);
        }

        /// <summary>
        /// Starts a new, empty snapshot of the given volume size. Its id from the response is what
        /// PutSnapshotBlock and CompleteSnapshot need.
        /// </summary>
        public StartSnapshotResponse StartSnapshot(string region, long size)
        {
            StartSnapshotRequest req = new StartSnapshotRequest();
            req.VolumeSize = size;

            return GetEBSClient(region).StartSnapshot(req);
        }

        /// <summary>
        /// The algorithm is fixed to SHA256, so checkSum must be the SHA-256 of exactly the
        /// dataLength bytes that data supplies. index is the block's position in the new snapshot.
        /// </summary>
        public PutSnapshotBlockResponse PutSnapshotBlock(string snapshotId, string region, int index, Stream data, int dataLength, string checkSum)
        {
            PutSnapshotBlockRequest req = new PutSnapshotBlockRequest();
            req.SnapshotId = snapshotId;
            req.BlockIndex = index;
            req.BlockData = data;
            req.Checksum = checkSum;
            req.ChecksumAlgorithm = ChecksumAlgorithm.SHA256;
            req.DataLength = dataLength;

            return GetEBSClient(region).PutSnapshotBlock(req);
        }

        /// <summary>
        /// changedCount is sent as ChangedBlocksCount and stands for the number of blocks written
        /// with PutSnapshotBlock for this snapshot.
        /// </summary>
        public CompleteSnapshotResponse CompleteSnapshot(string snapshotId, string region, int changedCount)
        {
            CompleteSnapshotRequest req = new CompleteSnapshotRequest();
            req.SnapshotId = snapshotId;
            req.ChangedBlocksCount = changedCount;

            return GetEBSClient(region).CompleteSnapshot(req);
        }
    }
}
