// Stands in for the NuGet package AWSSDK.Redshift (Amazon.Redshift, Amazon.Redshift.Model): only the members the library calls,
// plus the model properties AmazonCompute maps into SRedshiftClusterInfoLib, SRedshiftCluster*InfoLib, SRedshiftClusterSnapshotInfoLib.
// No NetworkInterface type here: AmazonUtils uses EC2's unqualified.
using System;
using System.Collections.Generic;
using System.Net;
using Amazon.QueryProtocol;
using Amazon.Redshift.Model;
using Amazon.Runtime;

namespace Amazon.Redshift
{
    public class AmazonRedshiftConfig : QueryClientConfig
    {
        public AmazonRedshiftConfig() : base("Redshift", "redshift", "redshift", "2012-12-01", null) { }
    }

    public class AmazonRedshiftException : AmazonServiceException
    {
        public AmazonRedshiftException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode) { }
    }

    public interface IAmazonRedshift : IAmazonService, IDisposable
    {
        DescribeClustersResponse DescribeClusters(DescribeClustersRequest request);
        DeleteClusterSnapshotResponse DeleteClusterSnapshot(DeleteClusterSnapshotRequest request);
        DescribeClusterSnapshotsResponse DescribeClusterSnapshots(DescribeClusterSnapshotsRequest request);
        DescribeTagsResponse DescribeTags(DescribeTagsRequest request);
    }

    public class AmazonRedshiftClient : QueryServiceClient<AmazonRedshiftException>, IAmazonRedshift
    {
        public AmazonRedshiftClient(AmazonRedshiftConfig config) : base(config) { }
        public AmazonRedshiftClient(AWSCredentials credentials, AmazonRedshiftConfig config) : base(credentials, config) { }

        public DescribeClustersResponse DescribeClusters(DescribeClustersRequest r) => Call<DescribeClustersResponse>(r);
        public DeleteClusterSnapshotResponse DeleteClusterSnapshot(DeleteClusterSnapshotRequest r) => Call<DeleteClusterSnapshotResponse>(r);
        public DescribeClusterSnapshotsResponse DescribeClusterSnapshots(DescribeClusterSnapshotsRequest r) => Call<DescribeClusterSnapshotsResponse>(r);
        public DescribeTagsResponse DescribeTags(DescribeTagsRequest r) => Call<DescribeTagsResponse>(r);
    }
}

namespace Amazon.Redshift.Model
{
    // ---- model ----
    public class Tag { public string Key { get; set; } public string Value { get; set; } }
    /// <summary>
    /// This stub's TaggedResource holds only the tag, while the SDK's class also carries
    /// ResourceName and ResourceType.
    /// </summary>
    public class TaggedResource { public Tag Tag { get; set; } }
    public class ClusterNode { public string NodeRole { get; set; } public string PrivateIPAddress { get; set; } public string PublicIPAddress { get; set; } }
    public class ClusterParameterStatus
    { public string ParameterName { get; set; } public string ParameterApplyStatus { get; set; } public string ParameterApplyErrorDescription { get; set; } }
    public class ClusterParameterGroupStatus
    {
        public string ParameterGroupName { get; set; } public string ParameterApplyStatus { get; set; }
        public List<ClusterParameterStatus> ClusterParameterStatusList { get; set; } = new List<ClusterParameterStatus>();
    }
    public class VpcSecurityGroupMembership { public string VpcSecurityGroupId { get; set; } }

    public class Cluster
    {
        public string ClusterIdentifier { get; set; } public string ClusterStatus { get; set; } public string ClusterAvailabilityStatus { get; set; }
        public string ModifyStatus { get; set; } public string NodeType { get; set; } public int NumberOfNodes { get; set; }
        public string MasterUsername { get; set; } public string DBName { get; set; }
        public DateTime ClusterCreateTime { get; set; } public int AutomatedSnapshotRetentionPeriod { get; set; } public int ManualSnapshotRetentionPeriod { get; set; }
        public string AvailabilityZone { get; set; } public string PreferredMaintenanceWindow { get; set; } public string MaintenanceTrackName { get; set; }
        public string ClusterVersion { get; set; } public string ClusterRevisionNumber { get; set; } public bool AllowVersionUpgrade { get; set; }
        public bool PubliclyAccessible { get; set; } public bool Encrypted { get; set; } public string KmsKeyId { get; set; } public bool EnhancedVpcRouting { get; set; }
        public string ClusterPublicKey { get; set; } public string ClusterSubnetGroupName { get; set; } public string VpcId { get; set; }
        public string ElasticResizeNumberOfNodeOptions { get; set; } public string SnapshotScheduleIdentifier { get; set; } public string SnapshotScheduleState { get; set; }
        public List<ClusterNode> ClusterNodes { get; set; } = new List<ClusterNode>();
        public List<ClusterParameterGroupStatus> ClusterParameterGroups { get; set; } = new List<ClusterParameterGroupStatus>();
        public List<VpcSecurityGroupMembership> VpcSecurityGroups { get; set; } = new List<VpcSecurityGroupMembership>();
    }

    public class Snapshot
    {
        public string SnapshotIdentifier { get; set; } public string ClusterIdentifier { get; set; } public string Status { get; set; }
        public string SnapshotType { get; set; } public DateTime SnapshotCreateTime { get; set; } public DateTime SnapshotRetentionStartTime { get; set; }
        public DateTime ClusterCreateTime { get; set; } public string SourceRegion { get; set; } public int Port { get; set; } public string OwnerAccount { get; set; }
        public int NumberOfNodes { get; set; } public string NodeType { get; set; } public string MasterUsername { get; set; }
        public int ManualSnapshotRetentionPeriod { get; set; } public int ManualSnapshotRemainingDays { get; set; } public string MaintenanceTrackName { get; set; }
        public string KmsKeyId { get; set; } public string AvailabilityZone { get; set; } public string ClusterVersion { get; set; } public string DBName { get; set; }
        public double ActualIncrementalBackupSizeInMegaBytes { get; set; } public double BackupProgressInMegaBytes { get; set; }
        public double TotalBackupSizeInMegaBytes { get; set; } public double CurrentBackupRateInMegaBytesPerSecond { get; set; }
        public long ElapsedTimeInSeconds { get; set; } public long EstimatedSecondsToCompletion { get; set; }
        public bool Encrypted { get; set; } public bool EncryptedWithHSM { get; set; } public bool EnhancedVpcRouting { get; set; } public string VpcId { get; set; }
    }

    // ---- requests and responses ----
    public class DescribeClustersRequest : QueryRequest
    {
        /// <summary>
        /// Only Marker can be set on this stub request, while the SDK's DescribeClustersRequest
        /// also takes ClusterIdentifier, MaxRecords and tag key and value filters.
        /// </summary>
        public string Marker { get => Get<string>(); set => Set(value); }
    }
    public class DescribeClustersResponse : AmazonWebServiceResponse
    { public List<Cluster> Clusters { get; set; } = new List<Cluster>(); public string Marker { get; set; } }

    public class DeleteClusterSnapshotRequest : QueryRequest
    { public string SnapshotIdentifier { get => Get<string>(); set => Set(value); } }
    public class DeleteClusterSnapshotResponse : AmazonWebServiceResponse { }

    /// <summary>
    /// The SDK's request also filters by ClusterIdentifier, SnapshotType, StartTime, EndTime and
    /// tags, and takes MaxRecords; this stub accepts only SnapshotIdentifier and Marker.
    /// </summary>
    public class DescribeClusterSnapshotsRequest : QueryRequest
    {
        public string SnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string Marker { get => Get<string>(); set => Set(value); }
    }
    public class DescribeClusterSnapshotsResponse : AmazonWebServiceResponse
    { public List<Snapshot> Snapshots { get; set; } = new List<Snapshot>(); public string Marker { get; set; } }

    /// <summary>
    /// The SDK's DescribeTagsRequest also has ResourceType, TagKeys, TagValues, MaxRecords and
    /// Marker, and its response returns a Marker for paging; this stub sends only ResourceName and
    /// its response has no Marker.
    /// </summary>
    public class DescribeTagsRequest : QueryRequest
    { public string ResourceName { get => Get<string>(); set => Set(value); } }
    public class DescribeTagsResponse : AmazonWebServiceResponse
    { public List<TaggedResource> TaggedResources { get; set; } = new List<TaggedResource>(); }
}
