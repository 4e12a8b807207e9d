/*
 * Declares the enums and public-field structs that describe cloud resources, host and inventory
 * data, and database requests, plus small enumerator wrappers over their lists. None of the
 * structs has logic. A struct is a value type, so copying one copies its fields, but any List it
 * holds is still the same list object shared by both copies. Lists of nested structs build trees:
 * a datacenter holds hosts that hold VMs, an inventory node holds its children, and a Redshift
 * cluster holds parameter groups that hold parameter statuses. Each enumerator class has a static
 * factory that captures the enumerator of a List or Dictionary, then steps through it with
 * MoveNext and reads the current item.
 */
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.IdentityManagement;
using Amazon.IdentityManagement.Model;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.Runtime;
using Amazon.RDS;
using Amazon.RDS.Model;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.SimpleSystemsManagement;
using Amazon.DocDB;
using Amazon.DocDB.Model;
using Amazon.Redshift;
using Amazon.Redshift.Model;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;


namespace AmazonSDKWrapper
{
    /// <summary>
    /// Every value is set explicitly in steps of 16, from 0 to 80, so reordering the members
    /// changes no number. Casting any other integer to this enum, such as 8, gives an unnamed value
    /// rather than an error, so a switch over it needs a default branch.
    /// </summary>
    public enum AmazonInstancePowerState
    {
        Cloning = 0,
        Running = 16,
        Shuttingdown = 32,
        Expired = 48,
        Stopping = 64,
        Stopped = 80
    }

    /// <summary>
    /// The values run from 0 to 3 and are written in hex. NONE is 3 rather than 0, so
    /// default(DeviceNameType) and a zeroed field read as OS, not NONE.
    /// </summary>
    public enum DeviceNameType
    {
        OS = 0x00,
        WINDOWS = 0x01,
        LINUX = 0x02,
        NONE = 0x03
    }

    /// <summary>
    /// Numbering starts at 1 and later members count up implicitly: AMAZON_DYNAMO_DB is 2,
    /// AMAZON_DOC_DB is 3 and AMAZON_REDSHIFT is 4. No member is 0, so a default or zeroed value
    /// matches no name. Inserting a member anywhere but the end shifts the numbers of the members
    /// after it.
    /// </summary>
    public enum CloudInfoCloudType
    {
        AMAZON_RDS = 0x01,
        AMAZON_DYNAMO_DB,
        AMAZON_DOC_DB,
        AMAZON_REDSHIFT,
    }

    /// <summary>
    /// Numbering starts at 1, so default(EHostCredentialsType), which is 0, has no name and fails
    /// an Enum.IsDefined check.
    /// </summary>
    public enum EHostCredentialsType
    {
        HostCredentialsType_default = 1,
        HostCredentialsType_vCloud = 2,
        HostCredentialsType_webProxy = 3
    }

    /// <summary>
    /// Only Unknown has an explicit number, and each later member takes the previous value plus
    /// one. For example, Root is 1, VM is 8, Datastore is 9, TypesFolder is 16, Tag is 24 and
    /// Organization is 29. Adding or removing a member anywhere but the end renumbers every member
    /// after it, which changes the meaning of any value already stored or sent as a number. The
    /// blank lines only group the members and have no effect on the values.
    /// </summary>
    public enum EInventoryTypeLib
    {
        Unknown = 0,
        Root,
        Datacenter,
        Folder,
        Cluster,
        Host,
        ResourcePool,

        VApp,
        VM,

        Datastore,
        DatastoreCluster,

        ClusterSharedVolumes,
        LocalDisk,
        ClusterDisk,

        FileServer,
        SMBShare,

        TypesFolder,
        VMFolder,
        ServerFolder,
        TemplateFolder,
        StorageRepositoryFOlder,
        VAppFolder,
        DataCenterFolder,
        ClusterFolder,

        Tag,
        TagCategory,
        ProtectionDomain,
        ConsistencyGroup,
        InstanceSize,
        Organization
    }

    /// <summary>
    /// Both ids are null in a default instance, so an unset pair looks the same as one whose
    /// strings were never filled.
    /// </summary>
    public struct NewDiskInfo
    {
        public string snapId;
        public string hdId;
    }

    /// <summary>
    /// size is 64-bit, so objects larger than Int32.MaxValue bytes (about 2 GiB) still fit. An
    /// unset modifiedTime reads as DateTime.MinValue.
    /// </summary>
    public struct S3ObjectInfoLib
    {
        public String name;
        public DateTime modifiedTime;
        public Int64 size;
        public Boolean isFolder;
        public String owner;
    }

    /// <summary>
    /// An unset bucketCreationTime reads as DateTime.MinValue, and both strings start as null.
    /// </summary>
    public struct SBucketInfoLib
    {
        public string strBucketName;
        public DateTime bucketCreationTime;
        public string bucketRegion;
    }

    /// <summary>
    /// CopyTags is a plain bool, so an instance that never sets it carries false, which cannot be
    /// told apart from an explicit false. Tags stays null until a list is assigned, and copying the
    /// struct shares that list.
    /// </summary>
    public struct SDBCopyDBClusterSnapshotRequestLib
    {
        public bool CopyTags;
        public string KmsKeyId;
        public string OptionGroupName;
        public string PreSignedUrl;
        public string SourceDbClusterSnapshotId;
        public string SourceRegion;
        public List<STagInfoLib> Tags;
        public string TargetCustomAvailabilityZone;
        public string TargetDbClusterSnapshotId;
    }

    /// <summary>
    /// Same shape as the cluster-snapshot copy request, but the source and target are instance
    /// snapshot ids. The same defaults hold: false, null and no tag list.
    /// </summary>
    public struct SDBCopyDBSnapshotRequestLib
    {
        public bool CopyTags;
        public string KmsKeyId;
        public string OptionGroupName;
        public string PreSignedUrl;
        public string SourceDbSnapshotId;
        public string SourceRegion;
        public List<STagInfoLib> Tags;
        public string TargetCustomAvailabilityZone;
        public string TargetDbSnapshotId;
    }

    /// <summary>
    /// AllocatedStorage, Iops, MaxAllocatedStorage, Port and PromotionTier are non-nullable ints,
    /// so an unset field reads 0 and cannot be told apart from an explicit zero. The same holds for
    /// the bools, which read false. Every List field stays null until assigned, and a copy of the
    /// struct shares those lists.
    /// </summary>
    public struct SDBCreateDBInstanceRequestLib
    {
        public int AllocatedStorage;
        public bool AutoMinorVersionUpgrade;
        public string AvailabilityZone;
        public bool CopyTagsToSnapshot;
        public string DBClusterIdentifier;
        public string DBInstanceClass;
        public string DBInstanceIdentifier;
        public string DBName;
        public string DBParameterGroupName;
        public List<string> DBSecurityGroups;
        public string DBSubnetGroupName;
        public bool DeletionProtection;
        public string Domain;
        public string DomainIAMRoleName;
        public bool EnableIAMDatabaseAuthentication;
        public bool EnablePerformanceInsights;
        public string Engine;
        public string EngineVersion;
        public int Iops;
        public string KmsKeyId;
        public string LicenseModel;
        public string MasterUsername;
        public string MasterUserPassword;
        public int MaxAllocatedStorage;
        public bool MultiAZ;
        public string OptionGroupName;
        public int Port;
        public List<SDBProcessorFeaturesLib> ProcessorFeatures;
        public int PromotionTier;
        public bool PubliclyAccessible;
        public bool StorageEncrypted;
        public string StorageType;
        public List<STagInfoLib> Tags;
        public string Timezone;
        public List<string> VpcSecurityGroupIds;
    }

    /// <summary>
    /// SDBEngineInvalid is an alias for None, and both are 0. Enum.Parse accepts either name, but
    /// ToString on 0 may return either one. Compare these values by number, not by name. The
    /// default value is None.
    /// </summary>
    public enum SDBEngineLib
    {
        None = 0,
        SDBEngineInvalid = None,
        PostgreSQL = 1,
        AuroraPostgreSQL = 2,
        MySQL = 3,
        AuroraMySQL = 4,
        MariaDB = 5
    }

    /// <summary>
    /// Invalid aliases None at 0, and the other modes are numbered 1 to 5 explicitly. As with the
    /// engine enum, compare by value, because either name may come back for 0.
    /// </summary>
    public enum SDBEngineModeLib
    {
        None = 0,
        Invalid = None,
        Provisioned = 1,
        Serverless = 2,
        Parallelquery = 3,
        Global = 4,
        Multimaster = 5
    }

    /// <summary>
    /// The two time fields read as DateTime.MinValue when unset. The security-group and
    /// subnet-group fields are single strings, so each holds one value rather than a list. Port is
    /// declared as Int32, which is the same type as int.
    /// </summary>
    public struct SDBInstanceInfoLib
    {
        public string dbName;
        public string dbInstanceIdentifier;
        public string dbInstanceStatus;
        public string endPoint;
        public string engine;
        public string engineVersion;
        public string availabilityZone;
        public bool isMultAZ;
        public string regionName;
        public string dbSecurityGroup;
        public string vpcSecurityGroup;
        public string dbSubnetGroup;
        public Int32 Port;
        public int allocatedStorage;
        public bool autoMinorVersionUpgrade;
        public int backupRetentionPeriod;
        public string characterSetName;
        public string dBInstanceClass;
        public DateTime instanceCreateTime;
        public int iops;
        public DateTime latestRestorableTime;
        public string licenseModel;
        public string masterUsername;
        public string preferredBackupWindow;
        public string preferredMaintenanceWindow;
        public bool publiclyAccessible;
        public string readReplicaSourceDBInstanceIdentifier;
        public string secondaryAvailabilityZone;
        public string DBClusterIdentifier;
    }

    /// <summary>
    /// Values to add and values to remove are kept in separate lists. Either list may be null in a
    /// default instance, so code that reads them must check for null before iterating.
    /// </summary>
    public struct SDBModifyDBClusterSnapshotAttributeRequestLib
    {
        public string AttributeName;
        public string DBClusterSnapshotIdentifier;
        public List<string> ValuesToAdd;
        public List<string> ValuesToRemove;
    }

    /// <summary>
    /// Same shape as the cluster-snapshot attribute request, keyed by an instance snapshot
    /// identifier instead.
    /// </summary>
    public struct SDBModifyDBSnapshotAttributeRequestLib
    {
        public string AttributeName;
        public string DBSnapshotIdentifier;
        public List<string> ValuesToAdd;
        public List<string> ValuesToRemove;
    }

    /// <summary>
    /// Both Name and Value are strings, so even a numeric feature value is carried as text.
    /// </summary>
    public struct SDBProcessorFeaturesLib
    {
        public string Name;
        public string Value;
    }

    /// <summary>
    /// EngineMode is typed as SDBEngineModeLib, whose default is None (0), so an instance that
    /// never sets it carries None. Engine and EngineVersion stay free-form strings. Port reads 0
    /// when unset.
    /// </summary>
    public struct SDBRestoreDBClusterFromSnapshotRequestLib
    {
        public List<string> AvailabilityZones;
        public bool CopyTagsToSnapshot;
        public string DatabaseName;
        public string DBClusterIdentifier;
        public string DBClusterParameterGroupName;
        public string DBSubnetGroupName;
        public bool DeletionProtection;
        public string Domain;
        public string DomainIAMRoleName;
        public List<string> EnableCloudwatchLogsExports;
        public bool EnableIAMDatabaseAuthentication;
        public string Engine;
        public SDBEngineModeLib EngineMode;
        public string EngineVersion;
        public string KmsKeyId;
        public string OptionGroupName;
        public int Port;
        public string SnapshotIdentifier;
        public List<STagInfoLib> Tags;
        public List<string> VpcSecurityGroupIds;
    }

    /// <summary>
    /// Iops and Port read 0 when unset, and every bool reads false. Both
    /// UseDefaultProcessorFeatures and a ProcessorFeatures list are present, so a caller can set
    /// either one independently. EngineMode defaults to SDBEngineModeLib.None.
    /// </summary>
    public struct SDBRestoreDBInstanceFromDBSnapshotRequestLib
    {
        public bool AutoMinorVersionUpgrade;
        public string AvailabilityZone;
        public bool CopyTagsToSnapshot;
        public string DBInstanceClass;
        public string DBInstanceIdentifier;
        public string DBName;
        public string DBParameterGroupName;
        public string DBSnapshotIdentifier;
        public string DBSubnetGroupName;
        public bool DeletionProtection;
        public string Domain;
        public string DomainIAMRoleName;
        public List<string> EnableCloudwatchLogsExports;
        public bool EnableIAMDatabaseAuthentication;
        public string Engine;
        public SDBEngineModeLib EngineMode;
        public int Iops;
        public bool MultiAZ;
        public string LicenseModel;
        public string OptionGroupName;
        public int Port;
        public List<SDBProcessorFeaturesLib> ProcessorFeatures;
        public bool PubliclyAccessible;
        public string StorageType;
        public List<STagInfoLib> Tags;
        public string TdeCredentialArn;
        public string TdeCredentialPassword;
        public bool UseDefaultProcessorFeatures;
        public List<string> VpcSecurityGroupIds;
    }

    /// <summary>
    /// PercentProgress is an int here. Both DateTime fields read as DateTime.MinValue until filled.
    /// </summary>
    public struct SDBSnapshotInfoLib
    {
        public int AllocatedStorage;
        public string AvailabilityZone;
        public string DBInstanceIdentifier;
        public string DBSnapshotIdentifier;
        public bool Encrypted;
        public string Engine;
        public string EngineVersion;
        public DateTime InstanceCreateTime;
        public int Iops;
        public string KmsKeyId;
        public string LicenseModel;
        public string MasterUsername;
        public string OptionGroupName;
        public int PercentProgress;
        public int Port;
        public DateTime SnapshotCreateTime;
        public string SnapshotType;
        public string SourceDBSnapshotIdentifier;
        public string SourceRegion;
        public string Status;
        public string StorageType;
        public string TdeCredentialArn;
        public string VpcId;
    }

    /// <summary>
    /// The lists hold structs by value. An element read from a list is a copy, so setting a field
    /// on it changes only the copy; to update an entry, write the modified struct back into the
    /// list at its index. Every list is null in a default instance.
    /// </summary>
    public struct SDataCenterInfoLib
    {
        public string strName;
        public string strMoRef;
        public List<SKeyPairInfoLib> keyPairList;
        public List<SSecurityGroupInfoLib> securityGroupList;
        public List<SVMInfoLib> vmInfoList;
        public List<SHostInfoLib> hostInfoList;
    }

    /// <summary>
    /// Sizes are 64-bit byte counts. For example, a 2 TiB disk is 2,199,023,255,552 bytes, far
    /// beyond Int32.MaxValue. The n-prefixed fields are Int32 rather than bool, so they can hold
    /// any integer.
    /// </summary>
    public struct SDiskLib
    {
        public string strFileName;
        public string strParentFileName;

        public Int64 llMaxSizeInBytes;
        public Int64 llCurrSizeInBytes;

        public Int32 nSplit;
        public Int32 nFlat;
        public Int32 nRawDeviceMap;
        public Int32 nRDMCompatMode;
        public Int32 nIndependentMode;
        public Int32 nPersistentMode;

        // device info
        public string strUUID;
        public string strChangeId;
        public Int32 nDeviceKey;
        public string strControllerType;
        public Int32 nControllerBusNumber;
        public Int32 nUnitNumber;
        public Int32 nDatastoreType;
        public string strDataStoreName;
        public Int32 nDeviceType;
    }

    /// <summary>
    /// PercentProgress is text in this struct, while the snapshot structs keep it as an int.
    /// DBClusterMembers and AssociatedRoles are lists of nested structs and start as null.
    /// LatestRestorableTime, EarliestRestorableTime and ClusterCreateTime read as DateTime.MinValue
    /// when unset.
    /// </summary>
    public struct SDocDBClusterInfoLib
    {
        public string Status;
        public string ReaderEndpoint;
        public string PreferredMaintenanceWindow;
        public string PreferredBackupWindow;
        public int Port;
        public string PercentProgress;
        public bool MultiAZ;
        public string MasterUsername;
        public DateTime LatestRestorableTime;
        public string KmsKeyId;
        public string HostedZoneId;
        public string EngineVersion;
        public bool StorageEncrypted;
        public string Engine;
        public List<string> EnabledCloudwatchLogsExports;
        public DateTime EarliestRestorableTime;
        public string DBSubnetGroup;
        public string DbClusterResourceId;
        public string DBClusterParameterGroup;
        public List<SDocDBClusterMemberInfoLib> DBClusterMembers;
        public string DBClusterIdentifier;
        public string DBClusterArn;
        public DateTime ClusterCreateTime;
        public int BackupRetentionPeriod;
        public List<string> AvailabilityZones;
        public List<SDocDBClusterRoleInfoLib> AssociatedRoles;
        public string Endpoint;
        public string VpcSecurityGroup;
        public string region;
    }

    /// <summary>
    /// PromotionTier reads 0 and IsClusterWriter reads false when unset, so a default member cannot
    /// be told apart from a real reader at tier 0.
    /// </summary>
    public struct SDocDBClusterMemberInfoLib
    {
        public string DBClusterParameterGroupStatus;
        public string DBInstanceIdentifier;
        public bool IsClusterWriter;
        public int PromotionTier;
    }

    public struct SDocDBClusterRoleInfoLib
    {
        public string RoleArn;
        public string Status;
    }

    /// <summary>
    /// Unlike the cluster info struct, PercentProgress is an int here. AvailabilityZones is a list
    /// that starts as null.
    /// </summary>
    public struct SDocDBClusterSnapshotInfoLib
    {
        public string Status;
        public string SourceDBClusterSnapshotArn;
        public string SnapshotType;
        public DateTime SnapshotCreateTime;
        public int Port;
        public int PercentProgress;
        public string MasterUsername;
        public string KmsKeyId;
        public string EngineVersion;
        public string Engine;
        public string DBClusterSnapshotIdentifier;
        public string DBClusterSnapshotArn;
        public string DBClusterIdentifier;
        public DateTime ClusterCreateTime;
        public List<string> AvailabilityZones;
        public bool StorageEncrypted;
        public string VpcId;
    }

    /// <summary>
    /// PendingModifiedValues is a nested struct, not a reference, so it is always present. A
    /// default one has all zeros and nulls, and no null check can show whether any change is
    /// pending. StatusInfos and EnabledCloudwatchLogsExports are lists that start as null.
    /// </summary>
    public struct SDocDBInstanceInfoLib
    {
        public List<SDocDBInstanceStatusInfoLib> StatusInfos;
        public bool PubliclyAccessible;
        public int PromotionTier;
        public string PreferredMaintenanceWindow;
        public string PreferredBackupWindow;
        public SDocDBPendingModifiedValuesLib PendingModifiedValues;
        public DateTime LatestRestorableTime;
        public string KmsKeyId;
        public DateTime InstanceCreateTime;
        public string EngineVersion;
        public string Engine;
        public string Endpoint;
        public List<string> EnabledCloudwatchLogsExports;
        public string DBSubnetGroup;
        public string DbiResourceId;
        public string DBInstanceStatus;
        public string DBInstanceIdentifier;
        public string DBInstanceClass;
        public string DBInstanceArn;
        public string DBClusterIdentifier;
        public int BackupRetentionPeriod;
        public string AvailabilityZone;
        public bool AutoMinorVersionUpgrade;
        public bool StorageEncrypted;
        public string VpcSecurityGroup;
        public string region;
    }

    /// <summary>
    /// Normal is a plain bool, so an unset entry reads false.
    /// </summary>
    public struct SDocDBInstanceStatusInfoLib
    {
        public string Message;
        public bool Normal;
        public string Status;
        public string StatusType;
    }

    /// <summary>
    /// The two log-type lists are independent, and either may be null.
    /// </summary>
    public struct SDocDBPendingCloudwatchLogsExportsInfoLib
    {
        public List<string> LogTypesToDisable;
        public List<string> LogTypesToEnable;
    }

    /// <summary>
    /// PendingCloudwatchLogsExports is itself a struct holding two lists, making three levels of
    /// nesting under SDocDBInstanceInfoLib. Its numeric fields read 0 when no value is set.
    /// </summary>
    public struct SDocDBPendingModifiedValuesLib
    {
        public int AllocatedStorage;
        public int BackupRetentionPeriod;
        public string CACertificateIdentifier;
        public string DBInstanceClass;
        public string DBInstanceIdentifier;
        public string DBSubnetGroupName;
        public string EngineVersion;
        public int Iops;
        public string LicenseModel;
        public string MasterUserPassword;
        public bool MultiAZ;
        public SDocDBPendingCloudwatchLogsExportsInfoLib PendingCloudwatchLogsExports;
        public int Port;
        public string StorageType;
    }

    /// <summary>
    /// tableSize and itemCount are 64-bit, so counts above Int32.MaxValue fit. createdTime reads as
    /// DateTime.MinValue when unset.
    /// </summary>
    public struct SDynamoTableInfoLib
    {
        public string region;
        public string tableName;
        public string tableId;
        public string tableArn;
        public Int64 tableSize;
        public Int64 itemCount;
        public DateTime createdTime;
    }

    /// <summary>
    /// type is a plain int, and password is a plain string field that is copied along with the
    /// struct.
    /// </summary>
    public struct SHostCredentialsLib
    {
        public string vcName;
        public string hostName;
        public string userName;
        public string password;
        public int type;
    }

    /// <summary>
    /// Five list fields start as null and must be assigned before items are added. connectionState
    /// and numVMAndTemplates are plain ints that read 0 when unset.
    /// </summary>
    public struct SHostInfoLib
    {
        public string strMoRef;
        public string strHostName;
        public string strHostDatacenter;
        public string strHostDatacenterMoRef;

        public List<SVMInfoLib> vmInfoList;
        public List<SBucketInfoLib> bucketInfoList;
        public List<VMNetworkInfoLib> vmNetworkInfoLib;
        public List<SKeyPairInfoLib> keyPairList;
        public List<SRoleInfoLib> roleInfoList;

        public string strVMFolderPath;

        public string strResourcePool;

        public int connectionState;
        public int numVMAndTemplates;
        public string manufacturer;
        public string model;
    }

    /// <summary>
    /// Memory is counted in megabytes as an int. For example, 16 GiB is stored as 16384.
    /// </summary>
    public struct SInstanceTypeInfoLib
    {
        public string name;
        public string uuid;
        public int noOfCpu;
        public int memoryInMB;
    }

    /// <summary>
    /// A node nests itself through children. A struct cannot hold a field of its own type, but a
    /// List of that type is a reference, so the tree's depth is limited only by how deep the lists
    /// are nested. Copying a node shares its children list with the copy, and a leaf may have a
    /// null list rather than an empty one.
    /// </summary>
    public struct SInventoryInfoLib
    {
        public string strName;
        public string strGUID;          // uuid or moref
        public EInventoryTypeLib type;    // inventory type class

        public int flags;

        public List<SInventoryInfoLib> children;
    }

    /// <summary>
    /// rsaPrivateKey is a plain string field, so every copy of this struct refers to the same key
    /// text.
    /// </summary>
    public struct SKeyPairInfoLib
    {
        public string strName;
        public string strId;
        public string rsaPrivateKey;
    }

    /// <summary>
    /// The backtrack counters and window are 64-bit longs. EarliestBacktrackTime,
    /// EarliestRestorableTime, LatestRestorableTime and ClusterCreateTime read as DateTime.MinValue
    /// when unset. PercentProgress is text, as in the DocumentDB cluster struct.
    /// </summary>
    public struct SRDSClusterInfoLib
    {
        public string Endpoint;
        public string Engine;
        public string EngineMode;
        public string EngineVersion;
        public string HostedZoneId;
        public bool HttpEndpointEnabled;
        public bool IAMDatabaseAuthenticationEnabled;
        public string KmsKeyId;
        public DateTime LatestRestorableTime;
        public List<string> EnabledCloudwatchLogsExports;
        public string MasterUsername;
        public string PercentProgress;
        public int Port;
        public string PreferredBackupWindow;
        public string PreferredMaintenanceWindow;
        public string ReaderEndpoint;
        public List<string> ReadReplicaIdentifiers;
        public string ReplicationSourceIdentifier;
        public string Status;
        public bool MultiAZ;
        public bool StorageEncrypted;
        public DateTime EarliestRestorableTime;
        public bool DeletionProtection;
        public int AllocatedStorage;
        public List<string> AvailabilityZones;
        public long BacktrackConsumedChangeRecords;
        public long BacktrackWindow;
        public int BackupRetentionPeriod;
        public int Capacity;
        public string CharacterSetName;
        public string CloneGroupId;
        public DateTime EarliestBacktrackTime;
        public DateTime ClusterCreateTime;
        public List<string> CustomEndpoints;
        public string DatabaseName;
        public string DBClusterArn;
        public string DBClusterIdentifier;
        public string DBClusterParameterGroup;
        public string DbClusterResourceId;
        public string DBSubnetGroup;
        public bool CopyTagsToSnapshot;
        public string Region;
    }

    /// <summary>
    /// PercentProgress and AllocatedStorage are ints here, and AvailabilityZones starts as null.
    /// </summary>
    public struct SRDSClusterSnapshotInfoLib
    {
        public string Status;
        public string SourceDBClusterSnapshotArn;
        public string SnapshotType;
        public DateTime SnapshotCreateTime;
        public int Port;
        public int PercentProgress;
        public string MasterUsername;
        public string LicenseModel;
        public bool StorageEncrypted;
        public string KmsKeyId;
        public string EngineVersion;
        public string Engine;
        public string DBClusterSnapshotIdentifier;
        public string DBClusterSnapshotArn;
        public string DBClusterIdentifier;
        public DateTime ClusterCreateTime;
        public List<string> AvailabilityZones;
        public int AllocatedStorage;
        public bool IAMDatabaseAuthenticationEnabled;
        public string VpcId;
    }

    public struct SRedshiftClusterIamRoleInfoLib
    {
        public string ApplyStatus;
        public string IamRoleArn;
    }

    /// <summary>
    /// ClusterNodes and ClusterParameterGroups are lists of nested structs. Each parameter group
    /// holds its own list of parameter statuses, so the data goes three levels deep.
    /// ElasticResizeNumberOfNodeOptions is a string rather than a list of counts.
    /// </summary>
    public struct SRedshiftClusterInfoLib
    {
        public string KmsKeyId;
        public string MaintenanceTrackName;
        public int ManualSnapshotRetentionPeriod;
        public string MasterUsername;
        public string ModifyStatus;
        public string NodeType;
        public bool EnhancedVpcRouting;
        public int NumberOfNodes;
        public string PreferredMaintenanceWindow;
        public bool PubliclyAccessible;
        public string SnapshotScheduleIdentifier;
        public string SnapshotScheduleState;
        public bool Encrypted;
        public string ElasticResizeNumberOfNodeOptions;
        public bool AllowVersionUpgrade;
        public int AutomatedSnapshotRetentionPeriod;
        public string AvailabilityZone;
        public string ClusterAvailabilityStatus;
        public DateTime ClusterCreateTime;
        public string ClusterIdentifier;
        public List<SRedshiftClusterNodeInfoLib> ClusterNodes;
        public List<SRedshiftClusterParameterGroupStatusInfoLib> ClusterParameterGroups;
        public string ClusterPublicKey;
        public string ClusterRevisionNumber;
        public string ClusterStatus;
        public string ClusterSubnetGroupName;
        public string ClusterVersion;
        public string DBName;
        public string VpcId;
        public string VpcSecurityGroup;
        public string region;
    }

    public struct SRedshiftClusterNodeInfoLib
    {
        public string NodeRole;
        public string PrivateIPAddress;
        public string PublicIPAddress;
    }

    /// <summary>
    /// ClusterParameterStatusList starts as null and belongs to this one group entry.
    /// </summary>
    public struct SRedshiftClusterParameterGroupStatusInfoLib
    {
        public List<SRedshiftClusterParameterStatusInfoLib> ClusterParameterStatusList;
        public string ParameterApplyStatus;
        public string ParameterGroupName;
    }

    public struct SRedshiftClusterParameterStatusInfoLib
    {
        public string ParameterApplyErrorDescription;
        public string ParameterApplyStatus;
        public string ParameterName;
    }

    public struct SRedshiftClusterSecurityGroupMembershipInfoLib
    {
        public string ClusterSecurityGroupName;
        public string Status;
    }

    /// <summary>
    /// RetentionPeriod is a long, while ManualSnapshotRetentionPeriod is an int.
    /// </summary>
    public struct SRedshiftClusterSnapshotCopyStatusInfoLib
    {
        public string DestinationRegion;
        public int ManualSnapshotRetentionPeriod;
        public long RetentionPeriod;
        public string SnapshotCopyGrantName;
    }

    /// <summary>
    /// Backup sizes and rates are doubles in megabytes, and durations are longs in seconds. For
    /// example, 1536 MB over 120 seconds gives a rate of 12.8 MB per second. The DateTime fields
    /// read as DateTime.MinValue when unset.
    /// </summary>
    public struct SRedshiftClusterSnapshotInfoLib
    {
        public string Status;
        public string SourceRegion;
        public string SnapshotType;
        public DateTime SnapshotRetentionStartTime;
        public string SnapshotIdentifier;
        public DateTime SnapshotCreateTime;
        public int Port;
        public string OwnerAccount;
        public int NumberOfNodes;
        public string NodeType;
        public string MasterUsername;
        public int ManualSnapshotRetentionPeriod;
        public int ManualSnapshotRemainingDays;
        public string MaintenanceTrackName;
        public string KmsKeyId;
        public double ActualIncrementalBackupSizeInMegaBytes;
        public string AvailabilityZone;
        public double BackupProgressInMegaBytes;
        public DateTime ClusterCreateTime;
        public string ClusterIdentifier;
        public double TotalBackupSizeInMegaBytes;
        public string ClusterVersion;
        public string DBName;
        public long ElapsedTimeInSeconds;
        public bool Encrypted;
        public bool EncryptedWithHSM;
        public bool EnhancedVpcRouting;
        public long EstimatedSecondsToCompletion;
        public double CurrentBackupRateInMegaBytesPerSecond;
        public string VpcId;
    }

    /// <summary>
    /// Transferred and total data are whole megabytes as longs, while the current rate is a double.
    /// </summary>
    public struct SRedshiftDataTransferProgressInfoLib
    {
        public double CurrentRateInMegaBytesPerSecond;
        public long DataTransferredInMegaBytes;
        public long ElapsedTimeInSeconds;
        public long EstimatedTimeToCompletionInSeconds;
        public string Status;
        public long TotalDataInMegaBytes;
    }

    public struct SRedshiftDeferredMaintenanceWindowInfoLib
    {
        public DateTime DeferMaintenanceEndTime;
        public string DeferMaintenanceIdentifier;
        public DateTime DeferMaintenanceStartTime;
    }

    public struct SRedshiftElasticIpStatusInfoLib
    {
        public string ElasticIp;
        public string Status;
    }

    public struct SRedshiftEndpointInfoLib
    {
        public string Address;
        public int Port;
    }

    public struct SRedshiftHsmStatusInfoLib
    {
        public string HsmClientCertificateIdentifier;
        public string HsmConfigurationIdentifier;
        public string Status;
    }

    /// <summary>
    /// The numeric fields read 0 and the bools read false when unset. MasterUserPassword is a plain
    /// string field.
    /// </summary>
    public struct SRedshiftPendingModifiedValuesInfoLib
    {
        public int AutomatedSnapshotRetentionPeriod;
        public string ClusterIdentifier;
        public string ClusterType;
        public string ClusterVersion;
        public string EncryptionType;
        public bool EnhancedVpcRouting;
        public string MaintenanceTrackName;
        public string MasterUserPassword;
        public string NodeType;
        public int NumberOfNodes;
        public bool PubliclyAccessible;
    }

    public struct SRedshiftResizeInfoLib
    {
        public bool AllowCancelResize;
        public string ResizeType;
    }

    /// <summary>
    /// Progress and snapshot size are whole megabytes, so their ratio gives the fraction restored.
    /// For example, 512 of 2048 MB is 25 percent.
    /// </summary>
    public struct SRedshiftRestoreStatusInfoLib
    {
        public double CurrentRestoreRateInMegaBytesPerSecond;
        public long ElapsedTimeInSeconds;
        public long EstimatedTimeToCompletionInSeconds;
        public long ProgressInMegaBytes;
        public long SnapshotSizeInMegaBytes;
        public string Status;
    }

    public struct SRedshiftVpcSecurityGroupMembershipInfoLib
    {
        public string Status;
        public string VpcSecurityGroupId;
    }

    public struct SRoleInfoLib
    {
        public string strId;
        public string strName;
    }

    public struct SSecurityGroupInfoLib
    {
        public string strName;
        public string strID;
    }

    /// <summary>
    /// Size is a whole number of gigabytes as an int. bEncrypted and strEncryptKey are separate
    /// fields, and nothing in the struct ties one to the other.
    /// </summary>
    public struct SSnapInfoLib
    {
        public string snapshotId;
        public string volumeId;
        public int sizeInGB;
        public string name;
        public string description;
        public string state;
        public DateTime createTime;
        public bool bEncrypted;
        public string strEncryptKey;
    }

    /// <summary>
    /// index is 64-bit. Each entry carries both token and previoustoken, so the two can be compared
    /// entry by entry without keeping another list.
    /// </summary>
    public struct SSnapshotBlockInfoLib
    {
        public Int64 index;
        public string token;
        public string previoustoken;
    }

    /// <summary>
    /// Nothing here keeps keys unique, so a List of these can hold the same Key twice.
    /// </summary>
    public struct STagInfoLib
    {
        public string Key;
        public string Value;
    }

    /// <summary>
    /// createdTime reads as DateTime.MinValue when unset.
    /// </summary>
    public struct SUserInfoLib
    {
        public string userName;
        public string userId;
        public string path;
        public DateTime createdTime;
    }

    /// <summary>
    /// Wraps a List enumerator so the list can be walked one step at a time through separate calls.
    /// The protocol is: call GetEnumerator once, then MoveNext until it returns false, reading
    /// Current after each true result.
    /// </summary>
    public class SDocDBClusterMemberInfoLibListEnumerator
    {
        /// <summary>
        /// List&lt;T&gt;.Enumerator is a mutable struct kept in a non-readonly field, so MoveNext
        /// advances this stored copy. Copying the field out and stepping the copy would leave this
        /// field unchanged.
        /// </summary>
        private List<SDocDBClusterMemberInfoLib>.Enumerator enumerator;
        /// <summary>
        /// Calling this with a null list throws a NullReferenceException. If the list is changed
        /// after this call, the next MoveNext throws an InvalidOperationException.
        /// </summary>
        private static SDocDBClusterMemberInfoLibListEnumerator GetEnumerator(List<SDocDBClusterMemberInfoLib> lst) { SDocDBClusterMemberInfoLibListEnumerator c = new SDocDBClusterMemberInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        /// <summary>
        /// Returns false once it passes the last item, and for an empty list on the very first
        /// call.
        /// </summary>
        private bool MoveNext() { return enumerator.MoveNext(); }
        /// <summary>
        /// Before the first MoveNext, or after MoveNext returns false, this yields a default struct
        /// rather than throwing.
        /// </summary>
        private SDocDBClusterMemberInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Same factory, step and read pattern over a list of DocumentDB cluster roles, with the same
    /// rules on null lists and changes during enumeration.
    /// </summary>
    public class SDocDBClusterRoleInfoLibListEnumerator
    {
        private List<SDocDBClusterRoleInfoLib>.Enumerator enumerator;
        private static SDocDBClusterRoleInfoLibListEnumerator GetEnumerator(List<SDocDBClusterRoleInfoLib> lst) { SDocDBClusterRoleInfoLibListEnumerator c = new SDocDBClusterRoleInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private SDocDBClusterRoleInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Same pattern over Redshift cluster nodes.
    /// </summary>
    public class SRedshiftClusterNodeInfoLibListEnumerator
    {
        private List<SRedshiftClusterNodeInfoLib>.Enumerator enumerator;
        private static SRedshiftClusterNodeInfoLibListEnumerator GetEnumerator(List<SRedshiftClusterNodeInfoLib> lst) { SRedshiftClusterNodeInfoLibListEnumerator c = new SRedshiftClusterNodeInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private SRedshiftClusterNodeInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Same pattern over Redshift cluster info entries.
    /// </summary>
    public class SRedshiftClusterInfoLibListEnumerator
    {
        private List<SRedshiftClusterInfoLib>.Enumerator enumerator;
        private static SRedshiftClusterInfoLibListEnumerator GetEnumerator(List<SRedshiftClusterInfoLib> lst) { SRedshiftClusterInfoLibListEnumerator c = new SRedshiftClusterInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private SRedshiftClusterInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Same pattern over Redshift cluster snapshot entries.
    /// </summary>
    public class SRedshiftClusterSnapshotInfoLibListEnumerator
    {
        private List<SRedshiftClusterSnapshotInfoLib>.Enumerator enumerator;
        private static SRedshiftClusterSnapshotInfoLibListEnumerator GetEnumerator(List<SRedshiftClusterSnapshotInfoLib> lst) { SRedshiftClusterSnapshotInfoLibListEnumerator c = new SRedshiftClusterSnapshotInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private SRedshiftClusterSnapshotInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Same pattern over parameter group entries. Each entry's own parameter list is walked with
    /// the separate parameter-status enumerator below.
    /// </summary>
    public class SRedshiftClusterParameterGroupStatusInfoLibListEnumerator
    {
        private List<SRedshiftClusterParameterGroupStatusInfoLib>.Enumerator enumerator;
        private static SRedshiftClusterParameterGroupStatusInfoLibListEnumerator GetEnumerator(List<SRedshiftClusterParameterGroupStatusInfoLib> lst) { SRedshiftClusterParameterGroupStatusInfoLibListEnumerator c = new SRedshiftClusterParameterGroupStatusInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private SRedshiftClusterParameterGroupStatusInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Same pattern over the parameter statuses inside one parameter group.
    /// </summary>
    public class SRedshiftClusterParameterStatusInfoLibListEnumerator
    {
        private List<SRedshiftClusterParameterStatusInfoLib>.Enumerator enumerator;
        private static SRedshiftClusterParameterStatusInfoLibListEnumerator GetEnumerator(List<SRedshiftClusterParameterStatusInfoLib> lst) { SRedshiftClusterParameterStatusInfoLibListEnumerator c = new SRedshiftClusterParameterStatusInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private SRedshiftClusterParameterStatusInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Same pattern over a List of SVolumeEncryptionKeyInfoLib values.
    /// </summary>
    public class SVolumeEncryptionKeyInfoLibListEnumerator
    {
        private List<SVolumeEncryptionKeyInfoLib>.Enumerator enumerator;
        private static SVolumeEncryptionKeyInfoLibListEnumerator GetEnumerator(List<SVolumeEncryptionKeyInfoLib> lst) { SVolumeEncryptionKeyInfoLibListEnumerator c = new SVolumeEncryptionKeyInfoLibListEnumerator(); c.enumerator = lst.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private SVolumeEncryptionKeyInfoLib Current() { return enumerator.Current; }
    }

    /// <summary>
    /// Walks a long-to-string Dictionary in the dictionary's own enumeration order, which is not
    /// sorted by key. CurrentKey and CurrentValue both read the same current pair, so call them
    /// between the same two MoveNext calls. Changing the dictionary during the walk makes the next
    /// MoveNext throw an InvalidOperationException.
    /// </summary>
    public class LongToStringDictionaryEnumerator
    {
        private Dictionary<long, string>.Enumerator enumerator;
        private static LongToStringDictionaryEnumerator GetEnumerator(Dictionary<long, string> dictionary) { LongToStringDictionaryEnumerator c = new LongToStringDictionaryEnumerator(); c.enumerator = dictionary.GetEnumerator(); return c; }
        private bool MoveNext() { return enumerator.MoveNext(); }
        private long CurrentKey() { return enumerator.Current.Key; }
        private string CurrentValue() { return enumerator.Current.Value; }
    }
}
