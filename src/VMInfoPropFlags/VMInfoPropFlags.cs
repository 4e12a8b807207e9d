// Common VM/ESX properties flags
// For Host Server targets as defined by the system variable CFG_SERVER_TYPE in A2VConfig

namespace VMInfoPropFlags
{
    public struct S_VM_PROP
    {
        /// <summary>
        /// Zero requests no properties.
        /// </summary>
        public const ulong MIN_VM_PROPS = 0;
        /// <summary>
        /// This also sets the special bits, so requesting everything includes GX backup VMs and
        /// public templates.
        /// </summary>
        public const ulong VM_PROP_ALL = 0xFFFFFFFFFFFFFFFFL;
        /// <summary>
        /// The five group masks never overlap and together cover all 64 bits: VM bits 0-15, host
        /// 16-31, datastore 32-43, other 44-55, special 56-63. A new flag must sit inside its
        /// group's range, or that group's mask will not select it.
        /// </summary>
        public const ulong VM_PROP_ALL_VM = 0xFFFFL;			// All VM related property flags
        public const ulong VM_PROP_ALL_HOST = 0xFFFF0000;		// All Host related property flags
        public const ulong VM_PROP_ALL_DS = 0xFFF00000000;		// All datastore related property flags
        public const ulong VM_PROP_ALL_OTHER = 0xFFF00000000000;		// All other property flags
        public const ulong VM_PROP_ALL_SPECIAL = 0xFF00000000000000;		// Special flags

        /// <summary>
        /// VM flags use bits 0-13, so 0x4000 and 0x8000 are still free inside VM_PROP_ALL_VM.
        /// </summary>
        public const ulong VM_PROP_VM_HOST_INFO = 0x0001;
        public const ulong VM_PROP_VM_GUEST_INFO = 0x0002;		// Guest OS basic info
        public const ulong VM_PROP_VM_CFG_FILE = 0x0004;
        public const ulong VM_PROP_VM_SNAPSHOT_LIST = 0x0008;   // Snapshot Tree
        public const ulong VM_PROP_VM_DISK_LIST = 0x0010;
        public const ulong VM_PROP_VM_NW_LIST = 0x0020;
        public const ulong VM_PROP_VM_HOSTDATACENTER = 0x0040;          // Populate m_strHostName and m_strDataCenterName fields
        public const ulong VM_PROP_VM_REPLICATION_INFO = 0x0080;        // Replication Info
        public const ulong VM_PROP_VM_DISK_LIST_ADVANCED = 0x0100;      // Populate the hardDisk.m_strSummary
        public const ulong VM_PROP_VM_STUB_STATE = 0x0200;              // Return the stub state if the VM is a stub VM
        public const ulong VM_PROP_VM_DS_FILE_LIST = 0x0400;            // Return the datastore path of all VM files
        public const ulong VM_PROP_VM_POWER_OFF_TIME = 0x0800;          // Populate the power off time in m_nPowerOffTimestamp
        public const ulong VM_PROP_VM_OWNER_INFO = 0x1000;              // Populate owner name and ID in m_debugStr
        public const ulong VM_PROP_VM_ATTRIBUTES = 0x2000;              // Populate extra config properties
        /// <summary>
        /// Host flags start at bit 23, within the host mask.
        /// </summary>
        public const ulong VM_PROP_HOST_KEY_PAIR_LIST = 0x800000;       // Return host key pair list
        public const ulong VM_PROP_HOST_RP_VM_LIST = 0x1000000;         // Return list of VM names under this resource pool (List<VMInventory> m_listVirtMach)
        public const ulong VM_PROP_HOST_DS_LIST = 0x2000000;
        public const ulong VM_PROP_HOST_NW_LIST = 0x4000000;
        public const ulong VM_PROP_HOST_ADAP_INFO = 0x8000000;
        public const ulong VM_PROP_HOST_RSC_POOL_INFO = 0x10000000;
        public const ulong VM_PROP_HOST_VM_LIST = 0x20000000;
        public const ulong VM_PROP_HOST_REPLICATION_INFO = 0x40000000;
        public const ulong VM_PROP_HOST_NW_ADAP_INFO = 0x80000000;
        public const ulong VM_PROP_DS_EXTENT_LIST = 0x100000000;
        public const ulong VM_PROP_DS_ALL_VMS = 0x200000000;    // List all VMs including orphans and snapshots under datastore
        public const ulong VM_PROP_DS_VM_LIST = 0x400000000;    // List VMs registered under datastore
        public const ulong VM_PROP_VAPP_VM_LIST = 0x100000000000;
        public const ulong VM_PROP_DATACENTER_CLUSTER_LIST = 0x1000000000000;
        public const ulong VM_PROP_DATACENTER_DS_LIST = 0x2000000000000;
        public const ulong VM_PROP_CLUSTER_VM_LIST = 0x10000000000000;
        public const ulong VM_PROP_CLUSTER_HOST_LIST = 0x20000000000000;
        /// <summary>
        /// The special bits widen what is listed rather than naming a property.
        /// </summary>
        public const ulong VM_PROP_INCLUDE_GX_BACKUP = 0x8000000000000000;     // If specified, include hidden/protected GX backup VMs
        public const ulong VM_PROP_INCLUDE_PUBLIC_TEMPLATES = 0x4000000000000000;
    };
}
