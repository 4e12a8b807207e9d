// Stands in for the NuGet package AWSSDK.RDS (Amazon.RDS, Amazon.RDS.Model): only the members the library calls,
// plus the model properties AmazonCompute maps into SDBInstanceInfoLib, SDBSnapshotInfoLib, SRDSCluster*InfoLib.
using System;
using System.Collections.Generic;
using System.Net;
using Amazon.QueryProtocol;
using Amazon.RDS.Model;
using Amazon.Runtime;

namespace Amazon.RDS
{
    public class AmazonRDSConfig : QueryClientConfig
    {
        public AmazonRDSConfig() : base("RDS", "rds", "rds", "2014-10-31", ListMembers) { }
        internal static readonly Dictionary<string, string> ListMembers = new Dictionary<string, string> {
            ["Filters"] = "Filter", ["Values"] = "Value", ["Tags"] = "Tag", ["VpcSecurityGroupIds"] = "VpcSecurityGroupId",
            ["ValuesToAdd"] = "AttributeValue", ["ValuesToRemove"] = "AttributeValue" };
    }

    public class AmazonRDSException : AmazonServiceException
    {
        public AmazonRDSException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode) { }
    }

    /// <summary>
    /// Declares only fourteen synchronous operations, unlike the real IAmazonRDS, which also
    /// exposes the service's other operations and their async variants, so code written against the
    /// real interface may call members this stub does not have.
    /// </summary>
    public interface IAmazonRDS : IAmazonService, IDisposable
    {
        DescribeDBInstancesResponse DescribeDBInstances(DescribeDBInstancesRequest request);
        DescribeDBClustersResponse DescribeDBClusters(DescribeDBClustersRequest request);
        DeleteDBClusterSnapshotResponse DeleteDBClusterSnapshot(DeleteDBClusterSnapshotRequest request);
        DescribeDBClusterSnapshotsResponse DescribeDBClusterSnapshots(DescribeDBClusterSnapshotsRequest request);
        DeleteDBSnapshotResponse DeleteDBSnapshot(DeleteDBSnapshotRequest request);
        DescribeDBSnapshotsResponse DescribeDBSnapshots(DescribeDBSnapshotsRequest request);
        ListTagsForResourceResponse ListTagsForResource(ListTagsForResourceRequest request);
        CopyDBSnapshotResponse CopyDBSnapshot(CopyDBSnapshotRequest request);
        CopyDBClusterSnapshotResponse CopyDBClusterSnapshot(CopyDBClusterSnapshotRequest request);
        ModifyDBSnapshotAttributeResponse ModifyDBSnapshotAttribute(ModifyDBSnapshotAttributeRequest request);
        ModifyDBClusterSnapshotAttributeResponse ModifyDBClusterSnapshotAttribute(ModifyDBClusterSnapshotAttributeRequest request);
        RestoreDBInstanceFromDBSnapshotResponse RestoreDBInstanceFromDBSnapshot(RestoreDBInstanceFromDBSnapshotRequest request);
        RestoreDBClusterFromSnapshotResponse RestoreDBClusterFromSnapshot(RestoreDBClusterFromSnapshotRequest request);
        CreateDBInstanceResponse CreateDBInstance(CreateDBInstanceRequest request);
    }

    public class AmazonRDSClient : QueryServiceClient<AmazonRDSException>, IAmazonRDS
    {
        public AmazonRDSClient(AmazonRDSConfig config) : base(config) { }
        public AmazonRDSClient(AWSCredentials credentials, AmazonRDSConfig config) : base(credentials, config) { }

        public DescribeDBInstancesResponse DescribeDBInstances(DescribeDBInstancesRequest r) => Call<DescribeDBInstancesResponse>(r);
        public DescribeDBClustersResponse DescribeDBClusters(DescribeDBClustersRequest r) => Call<DescribeDBClustersResponse>(r);
        public DeleteDBClusterSnapshotResponse DeleteDBClusterSnapshot(DeleteDBClusterSnapshotRequest r) => Call<DeleteDBClusterSnapshotResponse>(r);
        public DescribeDBClusterSnapshotsResponse DescribeDBClusterSnapshots(DescribeDBClusterSnapshotsRequest r) => Call<DescribeDBClusterSnapshotsResponse>(r);
        public DeleteDBSnapshotResponse DeleteDBSnapshot(DeleteDBSnapshotRequest r) => Call<DeleteDBSnapshotResponse>(r);
        public DescribeDBSnapshotsResponse DescribeDBSnapshots(DescribeDBSnapshotsRequest r) => Call<DescribeDBSnapshotsResponse>(r);
        public ListTagsForResourceResponse ListTagsForResource(ListTagsForResourceRequest r) => Call<ListTagsForResourceResponse>(r);
        public CopyDBSnapshotResponse CopyDBSnapshot(CopyDBSnapshotRequest r)
            => Call<CopyDBSnapshotResponse>(r, CrossRegionParameters(r, r.SourceRegion, r.PreSignedUrl));
        public CopyDBClusterSnapshotResponse CopyDBClusterSnapshot(CopyDBClusterSnapshotRequest r)
            => Call<CopyDBClusterSnapshotResponse>(r, CrossRegionParameters(r, r.SourceRegion, r.PreSignedUrl));
        public ModifyDBSnapshotAttributeResponse ModifyDBSnapshotAttribute(ModifyDBSnapshotAttributeRequest r) => Call<ModifyDBSnapshotAttributeResponse>(r);
        public ModifyDBClusterSnapshotAttributeResponse ModifyDBClusterSnapshotAttribute(ModifyDBClusterSnapshotAttributeRequest r) => Call<ModifyDBClusterSnapshotAttributeResponse>(r);
        public RestoreDBInstanceFromDBSnapshotResponse RestoreDBInstanceFromDBSnapshot(RestoreDBInstanceFromDBSnapshotRequest r) => Call<RestoreDBInstanceFromDBSnapshotResponse>(r);
        public RestoreDBClusterFromSnapshotResponse RestoreDBClusterFromSnapshot(RestoreDBClusterFromSnapshotRequest r) => Call<RestoreDBClusterFromSnapshotResponse>(r);
        public CreateDBInstanceResponse CreateDBInstance(CreateDBInstanceRequest r) => Call<CreateDBInstanceResponse>(r);
    }
}

namespace Amazon.RDS.Model
{
    // ---- shared model ----
    public class Filter { public string Name { get; set; } public List<string> Values { get; set; } = new List<string>(); }
    public class Tag { public string Key { get; set; } public string Value { get; set; } }
    public class Endpoint { public string Address { get; set; } public int Port { get; set; } }
    public class DBSecurityGroupMembership { public string DBSecurityGroupName { get; set; } }
    public class VpcSecurityGroupMembership { public string VpcSecurityGroupId { get; set; } }
    public class DBSubnetGroup
    {
        public string DBSubnetGroupName { get; set; }
    }

    public class DBInstance
    {
        public string DBInstanceIdentifier { get; set; } public string DBInstanceClass { get; set; }
        public string DBInstanceStatus { get; set; } public string DBName { get; set; } public string DBClusterIdentifier { get; set; }
        public string Engine { get; set; } public string EngineVersion { get; set; } public Endpoint Endpoint { get; set; }
        public string AvailabilityZone { get; set; } public string SecondaryAvailabilityZone { get; set; } public bool MultiAZ { get; set; }
        public List<DBSecurityGroupMembership> DBSecurityGroups { get; set; } = new List<DBSecurityGroupMembership>();
        public List<VpcSecurityGroupMembership> VpcSecurityGroups { get; set; } = new List<VpcSecurityGroupMembership>();
        public DBSubnetGroup DBSubnetGroup { get; set; }
        public int AllocatedStorage { get; set; } public int Iops { get; set; }
        public bool AutoMinorVersionUpgrade { get; set; } public int BackupRetentionPeriod { get; set; } public string CharacterSetName { get; set; }
        public DateTime InstanceCreateTime { get; set; } public DateTime LatestRestorableTime { get; set; }
        public string LicenseModel { get; set; } public string MasterUsername { get; set; }
        public string PreferredBackupWindow { get; set; } public string PreferredMaintenanceWindow { get; set; }
        public bool PubliclyAccessible { get; set; } public string ReadReplicaSourceDBInstanceIdentifier { get; set; }
    }

    public class DBSnapshot
    {
        public string DBSnapshotIdentifier { get; set; } public string DBInstanceIdentifier { get; set; }
        public int AllocatedStorage { get; set; } public string AvailabilityZone { get; set; } public bool Encrypted { get; set; }
        public string Engine { get; set; } public string EngineVersion { get; set; } public DateTime InstanceCreateTime { get; set; }
        public int Iops { get; set; } public string KmsKeyId { get; set; } public string LicenseModel { get; set; }
        public string MasterUsername { get; set; } public string OptionGroupName { get; set; } public int PercentProgress { get; set; }
        public int Port { get; set; } public DateTime SnapshotCreateTime { get; set; } public string SnapshotType { get; set; }
        public string SourceDBSnapshotIdentifier { get; set; } public string SourceRegion { get; set; } public string Status { get; set; }
        public string StorageType { get; set; } public string TdeCredentialArn { get; set; } public string VpcId { get; set; }
    }

    public class DBCluster
    {
        public string DBClusterIdentifier { get; set; } public string DBClusterArn { get; set; } public string DbClusterResourceId { get; set; }
        public string Engine { get; set; } public string EngineMode { get; set; } public string EngineVersion { get; set; }
        public string Endpoint { get; set; } public string ReaderEndpoint { get; set; } public List<string> CustomEndpoints { get; set; } = new List<string>();
        public string HostedZoneId { get; set; } public int Port { get; set; } public string Status { get; set; } public string PercentProgress { get; set; }
        public bool HttpEndpointEnabled { get; set; } public bool IAMDatabaseAuthenticationEnabled { get; set; }
        public string KmsKeyId { get; set; } public bool StorageEncrypted { get; set; } public bool MultiAZ { get; set; }
        public bool DeletionProtection { get; set; } public bool CopyTagsToSnapshot { get; set; } public int AllocatedStorage { get; set; }
        public DateTime LatestRestorableTime { get; set; } public DateTime EarliestRestorableTime { get; set; }
        public DateTime EarliestBacktrackTime { get; set; } public DateTime ClusterCreateTime { get; set; }
        public long BacktrackConsumedChangeRecords { get; set; } public long BacktrackWindow { get; set; }
        public int BackupRetentionPeriod { get; set; } public int Capacity { get; set; }
        public List<string> EnabledCloudwatchLogsExports { get; set; } = new List<string>();
        public string MasterUsername { get; set; } public string PreferredBackupWindow { get; set; } public string PreferredMaintenanceWindow { get; set; }
        public List<string> ReadReplicaIdentifiers { get; set; } = new List<string>(); public string ReplicationSourceIdentifier { get; set; }
        public List<string> AvailabilityZones { get; set; } = new List<string>();
        public string CharacterSetName { get; set; } public string CloneGroupId { get; set; } public string DatabaseName { get; set; }
        public string DBClusterParameterGroup { get; set; } public string DBSubnetGroup { get; set; }
    }

    public class DBClusterSnapshot
    {
        public string DBClusterSnapshotIdentifier { get; set; } public string DBClusterSnapshotArn { get; set; } public string DBClusterIdentifier { get; set; }
        public string Status { get; set; } public string SourceDBClusterSnapshotArn { get; set; } public string SnapshotType { get; set; }
        public DateTime SnapshotCreateTime { get; set; } public DateTime ClusterCreateTime { get; set; } public int Port { get; set; }
        public int PercentProgress { get; set; } public string MasterUsername { get; set; } public string LicenseModel { get; set; }
        public bool StorageEncrypted { get; set; } public string KmsKeyId { get; set; } public string Engine { get; set; } public string EngineVersion { get; set; }
        public List<string> AvailabilityZones { get; set; } = new List<string>(); public int AllocatedStorage { get; set; }
        public bool IAMDatabaseAuthenticationEnabled { get; set; } public string VpcId { get; set; }
    }

    // ---- requests and responses ----
    public class DescribeDBInstancesRequest : QueryRequest
    {
        public string Marker { get => Get<string>(); set => Set(value); }
        public List<Filter> Filters { get => GetList<Filter>(); set => Set(value); }
    }
    public class DescribeDBInstancesResponse : AmazonWebServiceResponse
    { public List<DBInstance> DBInstances { get; set; } = new List<DBInstance>(); public string Marker { get; set; } }

    public class DescribeDBClustersRequest : QueryRequest
    {
        public string Marker { get => Get<string>(); set => Set(value); }
        public List<Filter> Filters { get => GetList<Filter>(); set => Set(value); }
    }
    public class DescribeDBClustersResponse : AmazonWebServiceResponse
    { public List<DBCluster> DBClusters { get; set; } = new List<DBCluster>(); public string Marker { get; set; } }

    public class DeleteDBClusterSnapshotRequest : QueryRequest
    { public string DBClusterSnapshotIdentifier { get => Get<string>(); set => Set(value); } }
    /// <summary>
    /// Empty in this stub, unlike the real DeleteDBClusterSnapshotResponse, which carries the
    /// deleted DBClusterSnapshot; code that reads that property gets nothing here.
    /// </summary>
    public class DeleteDBClusterSnapshotResponse : AmazonWebServiceResponse { }

    /// <summary>
    /// Carries only the snapshot identifier and Marker, whereas the real request also takes
    /// DBClusterIdentifier, Filters, MaxRecords, SnapshotType and the IncludeShared and
    /// IncludePublic flags, so page size and those filters cannot be set through this stub.
    /// </summary>
    public class DescribeDBClusterSnapshotsRequest : QueryRequest
    {
        public string DBClusterSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string Marker { get => Get<string>(); set => Set(value); }
    }
    public class DescribeDBClusterSnapshotsResponse : AmazonWebServiceResponse
    { public List<DBClusterSnapshot> DBClusterSnapshots { get; set; } = new List<DBClusterSnapshot>(); public string Marker { get; set; } }

    public class DeleteDBSnapshotRequest : QueryRequest
    { public string DBSnapshotIdentifier { get => Get<string>(); set => Set(value); } }
    /// <summary>
    /// Empty in this stub, unlike the real DeleteDBSnapshotResponse, which carries the deleted
    /// DBSnapshot.
    /// </summary>
    public class DeleteDBSnapshotResponse : AmazonWebServiceResponse { }

    /// <summary>
    /// Carries only the snapshot identifier and Marker, whereas the real request also takes
    /// DBInstanceIdentifier, Filters, MaxRecords, SnapshotType and the IncludeShared and
    /// IncludePublic flags.
    /// </summary>
    public class DescribeDBSnapshotsRequest : QueryRequest
    {
        public string DBSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string Marker { get => Get<string>(); set => Set(value); }
    }
    public class DescribeDBSnapshotsResponse : AmazonWebServiceResponse
    { public List<DBSnapshot> DBSnapshots { get; set; } = new List<DBSnapshot>(); public string Marker { get; set; } }

    public class ListTagsForResourceRequest : QueryRequest
    { public string ResourceName { get => Get<string>(); set => Set(value); } }
    public class ListTagsForResourceResponse : AmazonWebServiceResponse { public List<Tag> TagList { get; set; } = new List<Tag>(); }

    public class CopyDBSnapshotRequest : QueryRequest
    {
        public string SourceDBSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string TargetDBSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string KmsKeyId { get => Get<string>(); set => Set(value); }
        public string OptionGroupName { get => Get<string>(); set => Set(value); }
        public string PreSignedUrl { get => Get<string>(); set => Set(value); }
        public bool CopyTags { get => Get<bool>(); set => Set(value); }
        /// <summary>Not sent: turned into PreSignedUrl and DestinationRegion.</summary>
        public string SourceRegion { get; set; }
    }
    /// <summary>
    /// Empty in this stub, unlike the real CopyDBSnapshotResponse, which returns the new copy as a
    /// DBSnapshot; callers here cannot read the copy's status from the response.
    /// </summary>
    public class CopyDBSnapshotResponse : AmazonWebServiceResponse { }

    public class CopyDBClusterSnapshotRequest : QueryRequest
    {
        public string SourceDBClusterSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string TargetDBClusterSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string KmsKeyId { get => Get<string>(); set => Set(value); }
        public string PreSignedUrl { get => Get<string>(); set => Set(value); }
        public bool CopyTags { get => Get<bool>(); set => Set(value); }
        /// <summary>Not sent: turned into PreSignedUrl and DestinationRegion.</summary>
        public string SourceRegion { get; set; }
    }
    /// <summary>
    /// Empty in this stub, unlike the real CopyDBClusterSnapshotResponse, which returns the new
    /// copy as a DBClusterSnapshot.
    /// </summary>
    public class CopyDBClusterSnapshotResponse : AmazonWebServiceResponse { }

    public class ModifyDBSnapshotAttributeRequest : QueryRequest
    {
        public string DBSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string AttributeName { get => Get<string>(); set => Set(value); }
        public List<string> ValuesToAdd { get => GetList<string>(); set => Set(value); }
        public List<string> ValuesToRemove { get => GetList<string>(); set => Set(value); }
    }
    /// <summary>
    /// Empty in this stub, unlike the real ModifyDBSnapshotAttributeResponse, which returns the
    /// resulting attribute values in DBSnapshotAttributesResult.
    /// </summary>
    public class ModifyDBSnapshotAttributeResponse : AmazonWebServiceResponse { }

    public class ModifyDBClusterSnapshotAttributeRequest : QueryRequest
    {
        public string DBClusterSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string AttributeName { get => Get<string>(); set => Set(value); }
        public List<string> ValuesToAdd { get => GetList<string>(); set => Set(value); }
        public List<string> ValuesToRemove { get => GetList<string>(); set => Set(value); }
    }
    /// <summary>
    /// Empty in this stub, unlike the real ModifyDBClusterSnapshotAttributeResponse, which returns
    /// the resulting attribute values in DBClusterSnapshotAttributesResult.
    /// </summary>
    public class ModifyDBClusterSnapshotAttributeResponse : AmazonWebServiceResponse
    { }

    public class RestoreDBInstanceFromDBSnapshotRequest : QueryRequest
    {
        public string DBSnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string DBInstanceIdentifier { get => Get<string>(); set => Set(value); }
        public string AvailabilityZone { get => Get<string>(); set => Set(value); }
        public string DBInstanceClass { get => Get<string>(); set => Set(value); }
        public string DBName { get => Get<string>(); set => Set(value); }
        public string DBParameterGroupName { get => Get<string>(); set => Set(value); }
        public string DBSubnetGroupName { get => Get<string>(); set => Set(value); }
        public string Domain { get => Get<string>(); set => Set(value); }
        public string DomainIAMRoleName { get => Get<string>(); set => Set(value); }
        public string Engine { get => Get<string>(); set => Set(value); }
        public string LicenseModel { get => Get<string>(); set => Set(value); }
        public string OptionGroupName { get => Get<string>(); set => Set(value); }
        public string StorageType { get => Get<string>(); set => Set(value); }
        public bool AutoMinorVersionUpgrade { get => Get<bool>(); set => Set(value); }
        public bool CopyTagsToSnapshot { get => Get<bool>(); set => Set(value); }
        public bool DeletionProtection { get => Get<bool>(); set => Set(value); }
        public bool EnableIAMDatabaseAuthentication { get => Get<bool>(); set => Set(value); }
        public bool MultiAZ { get => Get<bool>(); set => Set(value); }
        public bool PubliclyAccessible { get => Get<bool>(); set => Set(value); }
        public int Iops { get => Get<int>(); set => Set(value); }
        public int Port { get => Get<int>(); set => Set(value); }
        public List<Tag> Tags { get => GetList<Tag>(); set => Set(value); }
        public List<string> VpcSecurityGroupIds { get => GetList<string>(); set => Set(value); }
    }
    /// <summary>
    /// Empty in this stub, unlike the real RestoreDBInstanceFromDBSnapshotResponse, which returns
    /// the new instance as a DBInstance; its identifier and status must be fetched with
    /// DescribeDBInstances instead.
    /// </summary>
    public class RestoreDBInstanceFromDBSnapshotResponse : AmazonWebServiceResponse { }

    public class RestoreDBClusterFromSnapshotRequest : QueryRequest
    {
        public string SnapshotIdentifier { get => Get<string>(); set => Set(value); }
        public string DBClusterIdentifier { get => Get<string>(); set => Set(value); }
        public string DatabaseName { get => Get<string>(); set => Set(value); }
        public string DBClusterParameterGroupName { get => Get<string>(); set => Set(value); }
        public string DBSubnetGroupName { get => Get<string>(); set => Set(value); }
        public string Engine { get => Get<string>(); set => Set(value); }
        public string EngineMode { get => Get<string>(); set => Set(value); }
        public string EngineVersion { get => Get<string>(); set => Set(value); }
        public string OptionGroupName { get => Get<string>(); set => Set(value); }
        public bool CopyTagsToSnapshot { get => Get<bool>(); set => Set(value); }
        public bool DeletionProtection { get => Get<bool>(); set => Set(value); }
        public bool EnableIAMDatabaseAuthentication { get => Get<bool>(); set => Set(value); }
        public int Port { get => Get<int>(); set => Set(value); }
        public List<Tag> Tags { get => GetList<Tag>(); set => Set(value); }
        public List<string> VpcSecurityGroupIds { get => GetList<string>(); set => Set(value); }
    }
    /// <summary>
    /// Empty in this stub, unlike the real RestoreDBClusterFromSnapshotResponse, which returns the
    /// new cluster as a DBCluster; use DescribeDBClusters to see it.
    /// </summary>
    public class RestoreDBClusterFromSnapshotResponse : AmazonWebServiceResponse { }

    public class CreateDBInstanceRequest : QueryRequest
    {
        public string DBInstanceIdentifier { get => Get<string>(); set => Set(value); }
        public string DBClusterIdentifier { get => Get<string>(); set => Set(value); }
        public string AvailabilityZone { get => Get<string>(); set => Set(value); }
        public string DBInstanceClass { get => Get<string>(); set => Set(value); }
        public string DBName { get => Get<string>(); set => Set(value); }
        public string DBParameterGroupName { get => Get<string>(); set => Set(value); }
        public string DBSubnetGroupName { get => Get<string>(); set => Set(value); }
        public string Domain { get => Get<string>(); set => Set(value); }
        public string DomainIAMRoleName { get => Get<string>(); set => Set(value); }
        public string Engine { get => Get<string>(); set => Set(value); }
        public string LicenseModel { get => Get<string>(); set => Set(value); }
        public string OptionGroupName { get => Get<string>(); set => Set(value); }
        public string StorageType { get => Get<string>(); set => Set(value); }
        public bool AutoMinorVersionUpgrade { get => Get<bool>(); set => Set(value); }
        public bool CopyTagsToSnapshot { get => Get<bool>(); set => Set(value); }
        public bool DeletionProtection { get => Get<bool>(); set => Set(value); }
        public bool EnableIAMDatabaseAuthentication { get => Get<bool>(); set => Set(value); }
        public bool MultiAZ { get => Get<bool>(); set => Set(value); }
        public bool PubliclyAccessible { get => Get<bool>(); set => Set(value); }
        public int Iops { get => Get<int>(); set => Set(value); }
        public int Port { get => Get<int>(); set => Set(value); }
        public List<Tag> Tags { get => GetList<Tag>(); set => Set(value); }
        public List<string> VpcSecurityGroupIds { get => GetList<string>(); set => Set(value); }
    }
    /// <summary>
    /// Empty in this stub, unlike the real CreateDBInstanceResponse, which returns the created
    /// instance as a DBInstance.
    /// </summary>
    public class CreateDBInstanceResponse : AmazonWebServiceResponse { }
}
