using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace AmazonSDKWrapper
{
    // Property flags of GetVMInfoForVM, valued as the matching VMInfoPropFlags.S_VM_PROP flags.
    [Flags]
    public enum VMInfoFlags : ulong
    {
        /// <summary>
        /// [Flags] combinations can only be told apart while each S_VM_PROP value used here is a
        /// distinct bit.
        /// </summary>
        E_ADD_OS_INFO = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_GUEST_INFO,
        E_ADD_HARD_DISK_INFO = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_DISK_LIST
    }

    /// <summary>
    /// Values are stored as plain ints in SVMInfoLib.poweredState, so a member's number must not
    /// change once it has been written there.
    /// </summary>
    public enum VMState
    {
        /*Power States
         *Stopped              - VM power is off
         *Running              - VM is running and has completed startup
         *Suspended            - VM was originally running but currently is suspended
         * 
         * Unknown States       - some kind of an error state or use this for something temporarily      
         * 
         * These states are unique to Amazon
         * Archived
         * Expired
         */
         Stopped = 0,
         /// <summary>
         /// Running is 1 and Expired is 5. Inserting a member in this group renumbers every state
         /// after it.
         /// </summary>
         Running,
         Suspended,
         Unknown,
         Archived,
         Expired,

        /*Transition States
         *Creating             - VM creation of task is still in progress
         *Cloning              - VM is in process of cloning
         *Creating_Snapshot    - A snapshot creation task is still active on the VM
         *Reverting_Snapshot   - A revert snapshot task is still active on the VM
         *Deleting_Snapshot    - A remove snapshot task is still active on the VM
         *Starting             - VM is half way to POWERED ON, task is still running
         *Stopping             - VM is half way to POWERED OFF, task is still running
         *Suspending           - VM is half way to SUSPEND, task is still running
         *Restarting           - VM restart task is still active on the VM
         *Deleting             - VM delete task is still active on the VM
         *Recovering           - VM recover from archive task is still active on the VM
         */
         Creating = 101,
         /// <summary>
         /// Numbering continues from Creating = 101, so Cloning is 102 and Recovering is 111. Every
         /// transition state is 101 or above, and every settled state is below 101.
         /// </summary>
         Cloning,
         Creating_Snapshot,
         Reverting_Snapshot,
         Deleting_Snapshot,
         Starting,
         Stopping,
         Suspending,
         Restarting,
         Deleting,
         Recovering,
    };

    public struct S_VM_PROPERTIES
    {
        public const int INVENTORY_INFO_FLAG_POWERED_ON = 0x01;
    };

    public struct SVMInfoLib
    {
        public string strName;
        public string strGuestOSName;           // Obsolete; not used by serverconsole
        public string strUuid;
        public string strInstanceUuid;
        public bool templateVM;                 // Always false for Amazon
        public string strDataCenterName;        // AWS Availability Zone
        public string hostName;                 // For Amazon's purposes, region
        public string imageId;
        public string strConfigFile;            // Obsolete; not used by serverconsole
        public string strPassword;

        /// <summary>
        /// In default(SVMInfoLib) these lists are null. Copying the struct copies only the
        /// references, so both copies share the same list objects.
        /// </summary>
        public List<VMHardDisk> hardDisks;
        public List<SDiskLib> diskList;
        public List<VMNetworkCardInfoLib> networkCards;

        public long numOfCPU;
        public long numDisks;
        public long memorySizeInMB;
        public long memoryResvInMB;             // Obsolete; not used by serverconsole
        public string firmware;                 // Obsolete; not used by serverconsole
        public int connectionState;             // Obsolete; not used by serverconsole -- hardcoded to Unknown
        public int poweredState;                // Casts to VMState
        public string bootTime;                 // In ISO 8601 date format, UTC
        public string ipAddress;
        public string dnsHostName;
        public string subnetId;

        public string vpcId;                        // VPC ID
        public bool bParavirtual;					// kernel type

        public List<SKeyPairInfoLib> keyPairList;
        public List<SSecurityGroupInfoLib> securityGroupList;
        public string instanceType;
        public string rdpClient;
        public string operatingSystem;              // Obsolete; not used by serverconsole
        public string userDataScript;               // Obsolete; not used by serverconsole
        public bool bTerminationProtected;
        public string iamRole;                      // EC2 IAM Role
        public bool bOptimizationEnabled;
        public int bSSMagentStatus;
    };

    public struct SVolumeEncryptionKeyInfoLib
    {
        public string strKeyArn;
        public string strKeyName;
        public string state;
        public bool isDefaultKey;
    }

    public struct VMCpuInfo
    {
        public int cpuSpeed;        // Clock Rate of one physical CPU, in MHz
    };


    public struct VMHardDisk
    {
        public string label;
        public string summary;
        public long capacityInKb;               // VOLUME SIZE						
        public string diskFileName;
        public string deviceType;
        public string deviceName;               // Device Name e.g. "/dev/xvda"					
        public NewDiskInfo srcDiskInfo;

        public string volumeId;					// EC2 properties
        public string instanceId;
        public string snapshotId;
        public string availabilityZone;
        public string status;					// Volume status
        public bool bDeleteOnTermination;
        /// <summary>
        /// Left unassigned, this holds DateTime.MinValue with Kind Unspecified.
        /// </summary>
        public DateTime createTime;
        public string volumeType;
        public int iops;
        public bool bEncrypted;					// Volume encryption status
        public string kmsKeyId;
        /// <summary>
        /// This list is null until assigned, and copies of a VMHardDisk share the same list object.
        /// </summary>
        public List<SSnapInfoLib> snapInfoList;
        public bool bIsOSDisk;

        public string bucketName;
        public string diskFileKey;
    }

    public struct VMNetworkCardInfoLib
    {
        public string Description; // Description "Primary network interface"
        /// <summary>
        /// This list is null in a default instance, and copies of the struct share it.
        /// </summary>
        public List<SSecurityGroupInfoLib> SecurityGroups; // security groups attached to the virtual machine
        public string MacAddress; // "0a:c0:cc:29:bc:f6"
        public string NetworkInterfaceId; // "eni-6c3d6505"
        public string NetworkInterfaceLabel; // "Network interface eni-e90ce382" 
        public string PrivateIpAddress; // "172.30.1.150"
        public string Status; // "in-use"
        public string SubnetId; // "subnet-eec495cd"
        public string VpcId; // "vpc-ed4bd598"
        public int deviceIndex;
    };

    public struct SubnetInfoLib
    {
        public string subnetId;
        public string subnetName;
        public string status;
        public string networkAddress;
        public string mask;
        public List<VMNetworkCardInfoLib> networkInterfaces;
    }

    public struct VMNetworkInfoLib
    {
        public string vpcId;
        public string vpcName;
        public Boolean isDefault;
        public List<SubnetInfoLib> subnets;
        public List<SSecurityGroupInfoLib> securityGroups;
    }

    public struct VMOptionValue
    {
        public string key;      // Key/option id
        public string value;    // Option value
    }
}
