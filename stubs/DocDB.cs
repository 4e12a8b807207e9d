// Stands in for the NuGet package AWSSDK.DocDB (Amazon.DocDB, Amazon.DocDB.Model): only the members the library calls,
// plus the model properties AmazonCompute maps into SDocDBClusterInfoLib, SDocDBClusterSnapshotInfoLib, SDocDBInstanceInfoLib.
using System;
using System.Collections.Generic;
using System.Net;
using Amazon.DocDB.Model;
using Amazon.QueryProtocol;
using Amazon.Runtime;

namespace Amazon.DocDB
{
    /// <summary>DocDB is served by the RDS endpoint and signing name, with the RDS API version.</summary>
    public class AmazonDocDBConfig : QueryClientConfig
    {
        public AmazonDocDBConfig() : base("DocDB", "rds", "rds", "2014-10-31", new Dictionary<string, string> { ["Filters"] = "Filter", ["Values"] = "Value" }) { }
    }

    public class AmazonDocDBException : AmazonServiceException
    {
        public AmazonDocDBException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode) { }
    }

    public interface IAmazonDocDB : IAmazonService, IDisposable
    {
        DeleteDBClusterSnapshotResponse DeleteDBClusterSnapshot(DeleteDBClusterSnapshotRequest request);
        DescribeDBClustersResponse DescribeDBClusters(DescribeDBClustersRequest request);
        DescribeDBClusterSnapshotsResponse DescribeDBClusterSnapshots(DescribeDBClusterSnapshotsRequest request);
        DescribeDBInstancesResponse DescribeDBInstances(DescribeDBInstancesRequest request);
        ListTagsForResourceResponse ListTagsForResource(ListTagsForResourceRequest request);
    }

    public class AmazonDocDBClient : QueryServiceClient<AmazonDocDBException>, IAmazonDocDB
    {
        public AmazonDocDBClient(AmazonDocDBConfig config) : base(config) { }
        public AmazonDocDBClient(AWSCredentials credentials, AmazonDocDBConfig config) : base(credentials, config) { }

        public DeleteDBClusterSnapshotResponse DeleteDBClusterSnapshot(DeleteDBClusterSnapshotRequest r) => Call<DeleteDBClusterSnapshotResponse>(r);
        public DescribeDBClustersResponse DescribeDBClusters(DescribeDBClustersRequest r) => Call<DescribeDBClustersResponse>(r);
        public DescribeDBClusterSnapshotsResponse DescribeDBClusterSnapshots(DescribeDBClusterSnapshotsRequest r) => Call<DescribeDBClusterSnapshotsResponse>(r);
        public DescribeDBInstancesResponse DescribeDBInstances(DescribeDBInstancesRequest r) => Call<DescribeDBInstancesResponse>(r);
        public ListTagsForResourceResponse ListTagsForResource(ListTagsForResourceRequest r) => Call<ListTagsForResourceResponse>(r);
    }
}

namespace Amazon.DocDB.Model
{
    // ---- model ----
    public class Filter { public string Name { get; set; } public List<string> Values { get; set; } = new List<string>(); }
    public class Tag { public string Key { get; set; } public string Value { get; set; } }
    /// <summary>
    /// Only Address here; the real Endpoint also has Port and HostedZoneId.
    /// </summary>
    public class Endpoint { public string Address { get; set; } }
    public class VpcSecurityGroupMembership { public string VpcSecurityGroupId { get; set; } }
    /// <summary>
    /// Only the name here; the real DBSubnetGroup also has VpcId, Subnets and SubnetGroupStatus.
    /// </summary>
    public class DBSubnetGroup
    {
        public string DBSubnetGroupName { get; set; }
    }
    public class DBClusterMember
    {
        public string DBInstanceIdentifier { get; set; } public bool IsClusterWriter { get; set; }
        public string DBClusterParameterGroupStatus { get; set; } public int PromotionTier { get; set; }
    }
    public class DBClusterRole { public string RoleArn { get; set; } public string Status { get; set; } }
    public class DBInstanceStatusInfo
    { public string StatusType { get; set; } public bool Normal { get; set; } public string Status { get; set; } public string Message { get; set; } }
    public class PendingCloudwatchLogsExports
    {
        public List<string> LogTypesToEnable { get; set; } = new List<string>();
        public List<string> LogTypesToDisable { get; set; } = new List<string>();
    }
    public class PendingModifiedValues
    {
        public int AllocatedStorage { get; set; } public int BackupRetentionPeriod { get; set; } public string CACertificateIdentifier { get; set; }
        public string DBInstanceClass { get; set; } public string DBInstanceIdentifier { get; set; } public string DBSubnetGroupName { get; set; }
        public string EngineVersion { get; set; } public int Iops { get; set; } public string LicenseModel { get; set; }
        public string MasterUserPassword { get; set; } public bool MultiAZ { get; set; } public int Port { get; set; } public string StorageType { get; set; }
        public PendingCloudwatchLogsExports PendingCloudwatchLogsExports { get; set; }
    }

    public class DBCluster
    {
        public string DBClusterIdentifier { get; set; } public string DBClusterArn { get; set; } public string DbClusterResourceId { get; set; }
        public string Status { get; set; } public string PercentProgress { get; set; } public string Endpoint { get; set; } public string ReaderEndpoint { get; set; }
        public string HostedZoneId { get; set; } public int Port { get; set; } public bool MultiAZ { get; set; }
        public string Engine { get; set; } public string EngineVersion { get; set; } public string MasterUsername { get; set; }
        public string PreferredBackupWindow { get; set; } public string PreferredMaintenanceWindow { get; set; } public int BackupRetentionPeriod { get; set; }
        public DateTime LatestRestorableTime { get; set; } public DateTime EarliestRestorableTime { get; set; } public DateTime ClusterCreateTime { get; set; }
        public string KmsKeyId { get; set; } public bool StorageEncrypted { get; set; }
        public List<string> EnabledCloudwatchLogsExports { get; set; } = new List<string>();
        public string DBSubnetGroup { get; set; } public string DBClusterParameterGroup { get; set; }
        public List<DBClusterMember> DBClusterMembers { get; set; } = new List<DBClusterMember>();
        public List<string> AvailabilityZones { get; set; } = new List<string>();
        public List<DBClusterRole> AssociatedRoles { get; set; } = new List<DBClusterRole>();
        public List<VpcSecurityGroupMembership> VpcSecurityGroups { get; set; } = new List<VpcSecurityGroupMembership>();
    }

    public class DBClusterSnapshot
    {
        public string DBClusterSnapshotIdentifier { get; set; } public string DBClusterSnapshotArn { get; set; } public string DBClusterIdentifier { get; set; }
        public string Status { get; set; } public string SourceDBClusterSnapshotArn { get; set; } public string SnapshotType { get; set; }
        public DateTime SnapshotCreateTime { get; set; } public DateTime ClusterCreateTime { get; set; } public int Port { get; set; }
        public int PercentProgress { get; set; } public string MasterUsername { get; set; } public string KmsKeyId { get; set; }
        public string Engine { get; set; } public string EngineVersion { get; set; } public bool StorageEncrypted { get; set; } public string VpcId { get; set; }
        public List<string> AvailabilityZones { get; set; } = new List<string>();
    }

    public class DBInstance
    {
        public string DBInstanceIdentifier { get; set; } public string DBInstanceArn { get; set; } public string DBInstanceClass { get; set; }
        public string DBInstanceStatus { get; set; } public string DbiResourceId { get; set; } public string DBClusterIdentifier { get; set; }
        public string Engine { get; set; } public string EngineVersion { get; set; } public Endpoint Endpoint { get; set; }
        public string AvailabilityZone { get; set; } public bool AutoMinorVersionUpgrade { get; set; } public bool PubliclyAccessible { get; set; }
        public int PromotionTier { get; set; } public int BackupRetentionPeriod { get; set; }
        public string PreferredBackupWindow { get; set; } public string PreferredMaintenanceWindow { get; set; }
        public DateTime InstanceCreateTime { get; set; } public DateTime LatestRestorableTime { get; set; }
        public string KmsKeyId { get; set; } public bool StorageEncrypted { get; set; }
        public List<string> EnabledCloudwatchLogsExports { get; set; } = new List<string>();
        public DBSubnetGroup DBSubnetGroup { get; set; } public PendingModifiedValues PendingModifiedValues { get; set; }
        public List<DBInstanceStatusInfo> StatusInfos { get; set; } = new List<DBInstanceStatusInfo>();
        public List<VpcSecurityGroupMembership> VpcSecurityGroups { get; set; } = new List<VpcSecurityGroupMembership>();
    }

    // ---- requests and responses ----
    public class DeleteDBClusterSnapshotRequest : QueryRequest
    { public string DBClusterSnapshotIdentifier { get => Get<string>(); set => Set(value); } }
    /// <summary>
    /// This stub's response has no fields, while the real response also returns the deleted
    /// DBClusterSnapshot.
    /// </summary>
    public class DeleteDBClusterSnapshotResponse : AmazonWebServiceResponse { }

    /// <summary>
    /// This stub has no MaxRecords or DBClusterIdentifier, unlike the real request.
    /// </summary>
    public class DescribeDBClustersRequest : QueryRequest
    {
        public string Marker { get => Get<string>(); set => Set(value); }
        public List<Filter> Filters { get => GetList<Filter>(); set => Set(value); }
    }
    public class DescribeDBClustersResponse : AmazonWebServiceResponse
    { public List<DBCluster> DBClusters { get; set; } = new List<DBCluster>(); public string Marker { get; set; } }

    /// <summary>
    /// The real request also takes DBClusterIdentifier, SnapshotType and MaxRecords.
    /// </summary>
    public class DescribeDBClusterSnapshotsRequest : QueryRequest
    {
        public string DBClusterSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string Marker { get => Get<string>(); set => Set(value); }
    }
    public class DescribeDBClusterSnapshotsResponse : AmazonWebServiceResponse
    { public List<DBClusterSnapshot> DBClusterSnapshots { get; set; } = new List<DBClusterSnapshot>(); public string Marker { get; set; } }

    /// <summary>
    /// This stub has no MaxRecords or DBInstanceIdentifier, unlike the real request.
    /// </summary>
    public class DescribeDBInstancesRequest : QueryRequest
    {
        public string Marker { get => Get<string>(); set => Set(value); }
        public List<Filter> Filters { get => GetList<Filter>(); set => Set(value); }
    }
    public class DescribeDBInstancesResponse : AmazonWebServiceResponse
    { public List<DBInstance> DBInstances { get; set; } = new List<DBInstance>(); public string Marker { get; set; } }

    public class ListTagsForResourceRequest : QueryRequest
    { public string ResourceName { get => Get<string>(); set => Set(value); } }
    public class ListTagsForResourceResponse : AmazonWebServiceResponse { public List<Tag> TagList { get; set; } = new List<Tag>(); }
}
