/*
 * Turns AWS answers into the wrapper library's inventory structs, and runs EC2, KMS, IAM, STS, S3,
 * database and EBS direct calls through the service wrappers an AmazonConnection holds. Refresh
 * members query every connected region, or one service region, and replace a cached list as a
 * whole. The matching Get member returns that list as is, while single-item lookups query AWS
 * directly. EC2 steps tied to a region go through UseRegion, because the EC2 wrapper keeps a
 * single current client shared by every member. Database members reach their wrappers through
 * DatabaseWrapper, so the service must be connected first. Most members catch failures, log them,
 * keep the reason in m_lastErrorString and return false, -1 or an empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.DynamoDBv2.Model;
using Amazon.EBS.Model;
using Amazon.IdentityManagement.Model;
using Amazon.Redshift.Model;
using CVVSWrapperLibManaged;

using Instance = Amazon.EC2.Model.Instance;

namespace AmazonSDKWrapper
{
    /// <summary>
    /// EC2 and KMS inventory and operations behind CAmazonSDKWrapper; DC = region, host = availability zone.
    /// Methods of the EC2 wrapper that use its "current client" are called after SetServiceURL(region);
    /// the default EC2 region is restored in finally.
    /// </summary>
    public class AmazonCompute
    {
        /// <summary>
        /// Owns the service wrappers, the default regions and the region and zone lists. This class
        /// borrows them and never creates or replaces them.
        /// </summary>
        private AmazonConnection m_connection = null;
        /// <summary>
        /// Used only for CIDR arithmetic in the isolated-subnet code: the first address of a CIDR
        /// and the address a given offset past a start.
        /// </summary>
        private AmazonUtils m_amazonUtils = null;
        private EvDebugWrapper m_logger = null;

        /// <summary>
        /// Reason for the last failure, set by SetError or directly. IsMarketPlaceVolume,
        /// IsVolumeDefaultEncrypted, IsDefaultEncryptKey and the two block-listing members clear it
        /// on entry, so a false or empty result with an empty string means "no", not "failed".
        /// Other members leave an older reason in place when they succeed.
        /// </summary>
        public string m_lastErrorString = "";

        /// <summary>
        /// Caches filled by the Refresh members and handed out by reference from the Get members. A
        /// refresh assigns a new list instead of clearing the old one, so a list a caller already
        /// holds keeps its earlier contents. A failed refresh keeps the previous cache.
        /// </summary>
        private List<SDataCenterInfoLib> m_dcInfoList = new List<SDataCenterInfoLib>();
        private List<SHostInfoLib> m_hostInfoList = new List<SHostInfoLib>();
        private List<SVMInfoLib> m_vmInfoList = new List<SVMInfoLib>();
        private List<SDBInstanceInfoLib> m_dbInstanceInfoList = new List<SDBInstanceInfoLib>();
        private List<SDBSnapshotInfoLib> m_dbSnapshotInfoList = new List<SDBSnapshotInfoLib>();
        private List<SRDSClusterInfoLib> m_rdsClusterInfoList = new List<SRDSClusterInfoLib>();
        private List<SRDSClusterSnapshotInfoLib> m_rdsClusterSnapshotInfoList = new List<SRDSClusterSnapshotInfoLib>();
        private List<SDynamoTableInfoLib> m_dynamoTableInfoList = new List<SDynamoTableInfoLib>();
        private List<SDocDBInstanceInfoLib> m_docDBInstanceInfoList = new List<SDocDBInstanceInfoLib>();
        private List<SDocDBClusterInfoLib> m_docDBClusterInfoList = new List<SDocDBClusterInfoLib>();
        private List<SDocDBClusterSnapshotInfoLib> m_docDBSnapshotInfoList = new List<SDocDBClusterSnapshotInfoLib>();
        private List<SRedshiftClusterInfoLib> m_redshiftClusterInfoList = new List<SRedshiftClusterInfoLib>();
        private List<SRedshiftClusterSnapshotInfoLib> m_redshiftSnapshotInfoList = new List<SRedshiftClusterSnapshotInfoLib>();

        /// <summary>
        /// Parsed instance type data, loaded by the first LoadInstanceTypes call that succeeds and
        /// reused afterwards. It stays null after a failed load, so the next call tries the file
        /// again.
        /// </summary>
        private CAmazonInformationParser m_instanceTypeParser = null;

        /// <summary>
        /// Setting name passed to CVPIWrapper.getRegistryValue to find the instance type file. If
        /// the setting is absent, INSTANCE_TYPE_FILE in the assembly's directory is used.
        /// </summary>
        const string INSTANCE_TYPE_FILE_REG_KEY = "sAmazonInstanceTypeFile";
        const string INSTANCE_TYPE_FILE = "AmazonInstanceTypes.json";
        /// <summary>
        /// Alias of the AWS managed EBS key. IsDefaultEncryptKey resolves it to a key id for
        /// comparison, and GetVolumeEncryptionKeyList keeps it while skipping the other aliases
        /// that start with AWS_MANAGED_ALIAS_PREFIX.
        /// </summary>
        const string DEFAULT_EBS_KEY_ALIAS = "alias/aws/ebs";
        const string AWS_MANAGED_ALIAS_PREFIX = "alias/aws/";
        /// <summary>
        /// A /28 leaves 32 - 28 = 4 host bits, so each isolated subnet spans 16 addresses. The
        /// free-range search in CreateIsolatedSubnet moves through the VPC 16 addresses at a time.
        /// </summary>
        const int ISOLATED_SUBNET_PREFIX = 28;

        /// <summary>
        /// Only stores the references. Nothing is queried until a member is called, and the caches
        /// start empty, so Get members return empty lists before the first refresh.
        /// </summary>
        public AmazonCompute(AmazonConnection connection, AmazonUtils utils, EvDebugWrapper logger)
        {
            m_connection = connection;
            m_amazonUtils = utils;
            m_logger = logger;
        }

        /// <summary>
        /// Read from the connection on every use rather than copied, so these always reach the
        /// wrappers the connection currently holds.
        /// </summary>
        private AmazonSDKWrapperClient Ec2 { get { return m_connection.m_EC2Wrapper; } }
        private AmazonSDKWrapperKeyManagementClient Kms { get { return m_connection.m_KeyManagementWrapper; } }

        #region Inventory: regions, zones, instances

        /// <summary>
        /// Builds a data center for each connected region through BuildDataCenter, passing it S3
        /// buckets fetched once for all regions. Returns the count, or -1 with the reason. The flag
        /// arguments are accepted to match the facade's signature.
        /// </summary>
        public int RefreshDCInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::RefreshDCInfoList";
            try
            {
                List<SBucketInfoLib> buckets = GetBuckets();
                List<SDataCenterInfoLib> dcs = new List<SDataCenterInfoLib>();
                // BuildDataCenter switches the EC2 current client to each region in turn. That is
                // why finally must put the default region back, even when a region fails partway.
                foreach (RegionEndpoint ep in m_connection.GetRegionEndpointList)
                    dcs.Add(BuildDataCenter(ep.SystemName, buckets));

                // Assigned only after every region is built, so one failing region leaves the
                // whole previous cache in place instead of a partial list.
                m_dcInfoList = dcs;
                m_logger.Debug(methodName, "Cached {0} data centers", m_dcInfoList.Count);
                return m_dcInfoList.Count;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return -1;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Returns the list from the last successful RefreshDCInfoList. The list is not rebuilt
        /// here, and is empty if no refresh has succeeded yet.
        /// </summary>
        public List<SDataCenterInfoLib> GetDCInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_dcInfoList;
        }

        /// <summary>
        /// Builds one region's data center live, with its hosts, instances and networks, without
        /// reading or updating m_dcInfoList. An empty strRegionName means the default EC2 region,
        /// through UseRegion.
        /// </summary>
        public SDataCenterInfoLib GetDCInfoForDC(string strRegionName, ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::GetDCInfoForDC";
            try
            {
                return BuildDataCenter(strRegionName, GetBuckets());
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                // On failure the caller gets an empty SDataCenterInfoLib, and m_lastErrorString
                // tells it apart from a real region.
                return new SDataCenterInfoLib();
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Builds complete data centers for every region, exactly as RefreshDCInfoList does, but
        /// keeps only their hosts. It costs the same number of AWS calls and leaves m_dcInfoList
        /// untouched.
        /// </summary>
        public int RefreshHostInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::RefreshHostInfoList";
            try
            {
                List<SBucketInfoLib> buckets = GetBuckets();
                List<SHostInfoLib> hosts = new List<SHostInfoLib>();
                foreach (RegionEndpoint ep in m_connection.GetRegionEndpointList)
                    hosts.AddRange(BuildDataCenter(ep.SystemName, buckets).hostInfoList);

                m_hostInfoList = hosts;
                m_logger.Debug(methodName, "Cached {0} hosts", m_hostInfoList.Count);
                return m_hostInfoList.Count;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return -1;
            }
            finally
            {
                RestoreRegion();
            }
        }

        public List<SHostInfoLib> GetHostInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_hostInfoList;
        }

        /// <summary>
        /// Hosts are availability zones, so the zone name alone identifies the region. The whole
        /// region is then built and its matching host picked out.
        /// </summary>
        public SHostInfoLib GetHostInfoForHost(string strHostName, ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::GetHostInfoForHost";
            try
            {
                string region = "";
                // GetRegionFromZone fails for a zone missing from the connection's zone list, for
                // example a zone of a region that is not connected.
                if (!m_connection.GetRegionFromZone(strHostName, ref region))
                    throw new Exception("Failed to get region from zone [" + strHostName + "]");

                // First throws if the region's zone list has no host with this exact name. The
                // catch turns that into an empty SHostInfoLib.
                return BuildDataCenter(region, GetBuckets()).hostInfoList.First(host => host.strHostName == strHostName);
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return new SHostInfoLib();
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Lists the instances of every connected region into m_vmInfoList, without the key pair,
        /// network and host data that BuildDataCenter adds.
        /// </summary>
        public int RefreshVMInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::RefreshVMInfoList";
            try
            {
                List<SVMInfoLib> vms = new List<SVMInfoLib>();
                foreach (RegionEndpoint ep in m_connection.GetRegionEndpointList)
                {
                    // Must come before the calls below. DescribeInstances() takes no region and
                    // asks the current client, and ToVMInfoList reads volumes through that same
                    // client.
                    UseRegion(ep.SystemName);
                    vms.AddRange(ToVMInfoList(Ec2.DescribeInstances(), ep.SystemName));
                }

                m_vmInfoList = vms;
                m_logger.Debug(methodName, "Cached {0} instances", m_vmInfoList.Count);
                return m_vmInfoList.Count;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return -1;
            }
            finally
            {
                RestoreRegion();
            }
        }

        public List<SVMInfoLib> GetVMInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_vmInfoList;
        }

        /// <summary>
        /// Finds an instance by id (strVMGuid) or else by Name tag, in strRegion, else in the region of zone
        /// strHostName, else in every connected region. Returns false when it is not found or on error.
        /// </summary>
        public bool GetVMInfoForVM(string strVMName, string strVMGuid, string strHostName, string strRegion, ulong nBasicPropFlags,
                                   int nExPropFlags, ref SVMInfoLib vmInfo)
        {
            string methodName = "AmazonCompute::GetVMInfoForVM";
            List<SVMInfoLib> vms = null;
            // FindVMs has already logged and set m_lastErrorString when it returns false, so this
            // returns without setting any reason of its own.
            if (!FindVMs(strVMGuid, strVMName, strHostName, strRegion, true, ref vms))
                return false;

            // The message names the id when one was given, because the search used the id and
            // ignored the name.
            if (vms.Count == 0)
            {
                m_lastErrorString = "Instance [" + (String.IsNullOrEmpty(strVMGuid) ? strVMName : strVMGuid) + "] was not found.";
                m_logger.Error(methodName, m_lastErrorString);
                return false;
            }

            vmInfo = vms[0];
            return true;
        }

        /// <summary>
        /// Returns true whenever the search ran, even if nothing matched. vmExist tells whether
        /// anything matched, and vmInfoList gets every match: FindVMs is not told to stop at the
        /// first one. The region is left empty, so only strHostName's zone narrows the search, and
        /// without a known zone every connected region is searched.
        /// </summary>
        public bool DoesVMExist(string strInstUuid, string strVmName, string strHostName, ref bool vmExist, ref List<SVMInfoLib> vmInfoList)
        {
            List<SVMInfoLib> vms = null;
            if (!FindVMs(strInstUuid, strVmName, strHostName, "", false, ref vms))
                return false;

            vmInfoList = vms;
            vmExist = vms.Count > 0;
            return true;
        }

        /// <summary>
        /// Describes an AMI in the shape of an instance, so AMIs can be listed next to instances.
        /// strUuid and imageId both hold the AMI id, and only the image's EBS block device mappings
        /// become hard disks.
        /// </summary>
        public SVMInfoLib GetVMInfoFromAMISummary(Image image, string strRegion, ulong nBasicPropFlags, int nExPropFlags)
        {
            SVMInfoLib vm = NewVMInfo();
            vm.strName = image.Name;
            vm.strUuid = vm.imageId = image.ImageId;
            vm.strDataCenterName = strRegion;
            vm.strGuestOSName = GuestOSName(image.Platform, image.Architecture);
            vm.operatingSystem = image.PlatformDetails;
            vm.bParavirtual = image.VirtualizationType == VirtualizationType.Paravirtual;
            vm.firmware = image.BootMode?.Value;

            foreach (BlockDeviceMapping bdm in image.BlockDeviceMappings ?? new List<BlockDeviceMapping>())
            {
                // Mappings without Ebs, such as instance store volumes, have no size or snapshot
                // to report, so they produce no disk.
                if (bdm.Ebs == null)
                    continue;

                VMHardDisk hd = new VMHardDisk();
                hd.deviceName = bdm.DeviceName;
                hd.deviceType = DeviceType.Ebs.Value;
                // The root disk is the mapping whose device name equals the image's root device
                // name, for example "/dev/xvda".
                hd.bIsOSDisk = bdm.DeviceName == image.RootDeviceName;
                hd.snapshotId = bdm.Ebs.SnapshotId;
                // VolumeSize is in GiB. The cast to long comes before the multiplications, so they
                // run in 64 bits: 8 GiB gives 8 × 1024 × 1024 = 8,388,608 KB, and a missing size
                // gives 0.
                hd.capacityInKb = (long)bdm.Ebs.VolumeSize.GetValueOrDefault() * 1024 * 1024;
                hd.volumeType = bdm.Ebs.VolumeType?.Value;
                hd.iops = bdm.Ebs.Iops.GetValueOrDefault();
                hd.bEncrypted = bdm.Ebs.Encrypted == true;
                hd.kmsKeyId = bdm.Ebs.KmsKeyId;
                hd.bDeleteOnTermination = bdm.Ebs.DeleteOnTermination == true;
                hd.snapInfoList = new List<SSnapInfoLib>();
                vm.hardDisks.Add(hd);
            }
            vm.numDisks = vm.hardDisks.Count;
            return vm;
        }

        /// <summary>
        /// Instances carrying the tag key and value in one region ("" is the default EC2 region).
        /// On failure it returns an empty list with the reason set, and the finally block puts the
        /// default region back.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForTag(string tagRegion, string tagKey, string tagValue, ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::GetVMInfoListForTag";
            try
            {
                return GetTaggedVMs(tagRegion, tagKey, tagValue);
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return new List<SVMInfoLib>();
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// The same tagged instances as light inventory items without children. Only a Running
        /// instance gets INVENTORY_INFO_FLAG_POWERED_ON; every other state, Starting included, gets
        /// 0.
        /// </summary>
        public List<SInventoryInfoLib> GetInventoryInfoListForTag(string tagRegion, string tagKey, string tagValue, ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::GetInventoryInfoListForTag";
            try
            {
                return GetTaggedVMs(tagRegion, tagKey, tagValue).Select(vm => new SInventoryInfoLib
                {
                    strName = vm.strName,
                    strGUID = vm.strUuid,
                    type = EInventoryTypeLib.VM,
                    flags = vm.poweredState == (int)VMState.Running ? S_VM_PROPERTIES.INVENTORY_INFO_FLAG_POWERED_ON : 0,
                    children = new List<SInventoryInfoLib>()
                }).ToList();
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return new List<SInventoryInfoLib>();
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Instance types of a region as inventory items: the types its instances use and, with
        /// bShowAllInstanceTypes, every type of the instance type data as well.
        /// </summary>
        public List<SInventoryInfoLib> GetInstanceTypeInfoListForRegion(string strRegionName, ulong nBasicPropFlags, int nExPropFlags, bool bShowAllInstanceTypes)
        {
            string methodName = "AmazonCompute::GetInstanceTypeInfoListForRegion";
            try
            {
                // Takes the resolved name, so that IsListed compares against a concrete region
                // even when the caller passed "".
                strRegionName = UseRegion(strRegionName);
                // Only types of instances that are not terminated and are placed in this region
                // count. The list may repeat a type until Distinct below.
                List<string> types = Ec2.DescribeInstances().SelectMany(r => r.Instances)
                    .Where(i => IsListed(i, strRegionName)).Select(i => i.InstanceType.Value).ToList();

                if (bShowAllInstanceTypes)
                {
                    List<SInstanceTypeInfoLib> allTypes = new List<SInstanceTypeInfoLib>();
                    LoadInstanceTypes(strRegionName, ref allTypes);
                    allTypes.Sort(new SInstancetypeInfoLibComparer());
                    // Sorted catalog types come first and in-use types are appended. Distinct
                    // keeps the first copy of each, so the result follows catalog order, and
                    // in-use types missing from the catalog end up last.
                    types = allTypes.Select(t => t.name).Concat(types).ToList();
                }

                // Name and GUID are both the type name, for example "m5.large", so callers can
                // pass either back to GetVMInfoListForInstanceType.
                return types.Distinct().Select(type => new SInventoryInfoLib
                {
                    strName = type,
                    strGUID = type,
                    type = EInventoryTypeLib.InstanceSize,
                    children = new List<SInventoryInfoLib>()
                }).ToList();
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return new List<SInventoryInfoLib>();
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Instances of one instance type in one region, built with full VM details. Terminated
        /// instances and instances placed in other regions are filtered out by ToVMInfoList.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForInstanceType(string strRegionName, string strInstanceType, ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::GetVMInfoListForInstanceType";
            try
            {
                strRegionName = UseRegion(strRegionName);
                // The current client was set just above, which ToVMInfoList also needs for its
                // per-instance volume reads.
                return ToVMInfoList(Ec2.DescribeInstances(strInstanceType), strRegionName);
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return new List<SVMInfoLib>();
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Instance types of a region (name, vCPUs, memory) from the instance type data file: setting
        /// sAmazonInstanceTypeFile, by default AmazonInstanceTypes.json beside this assembly. bSorted sorts
        /// them by vCPUs, then memory.
        /// </summary>
        public bool GetAllInstanceTypeList(string strRegionName, ref List<SInstanceTypeInfoLib> instanceTypeList, bool bSorted,
                                           ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::GetAllInstanceTypeList";
            try
            {
                // A null list is replaced. A list the caller passes in is handed to
                // LoadInstanceTypes as it is.
                if (instanceTypeList == null)
                    instanceTypeList = new List<SInstanceTypeInfoLib>();

                // Reads the local instance type data and never the EC2 client, so no region switch
                // or restore is needed here. Loading the file can throw, which the catch reports
                // as false.
                LoadInstanceTypes(strRegionName, ref instanceTypeList);
                if (bSorted)
                    instanceTypeList.Sort(new SInstancetypeInfoLibComparer());

                m_logger.Debug(methodName, "{0} instance types in region [{1}]", instanceTypeList.Count, strRegionName);
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// Instance profiles of the account (strId = InstanceProfileId, strName = InstanceProfileName,
        /// the name an instance takes as iamRole).
        /// </summary>
        public bool GetRoleInfoForRegion(string region, ref List<SRoleInfoLib> roleInfoList, ulong nBasicPropFlags, int nExPropFlags)
        {
            string methodName = "AmazonCompute::GetRoleInfoForRegion";
            try
            {
                // Entries already in roleInfoList stay, so calling twice with the same list adds
                // every profile twice.
                if (roleInfoList == null)
                    roleInfoList = new List<SRoleInfoLib>();

                // The region is passed to the IAM wrapper as it is. BuildDataCenter calls this
                // once per region and treats a failure as "no roles", not as an error.
                foreach (var profile in m_connection.m_IMWrapper.DescribeInstanceProfiles(region))
                    roleInfoList.Add(new SRoleInfoLib { strId = profile.InstanceProfileId, strName = profile.InstanceProfileName });

                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// regionName is "" whenever the zone is unknown. No error is recorded here, so
        /// m_lastErrorString is unchanged on false.
        /// </summary>
        public bool GetRegionFromZone(string zoneName, out string regionName)
        {
            regionName = "";
            return m_connection.GetRegionFromZone(zoneName, ref regionName);
        }

        /// <summary>
        /// Looks the instance up by id in regionName, without switching the EC2 current client.
        /// </summary>
        public bool GetOutpostAccountARNForInstanceId(string instanceId, string regionName, ref string outpostARN)
        {
            string methodName = "AmazonCompute::GetOutpostAccountARNForInstanceId";
            try
            {
                Instance instance = Ec2.DescribeInstances(instanceId, regionName, true).SelectMany(r => r.Instances).FirstOrDefault();
                if (instance == null)
                    throw new Exception("Instance [" + instanceId + "] was not found.");

                // An instance not running on an Outpost has no OutpostArn, so the caller gets ""
                // with a true result.
                outpostARN = instance.OutpostArn ?? "";
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// The region is passed straight to the wrapper's subnet lookup. A subnet outside any
        /// Outpost yields "" and true, and an unknown id yields false.
        /// </summary>
        public bool GetOutpostAccountARNForSubnet(string subnetId, string regionName, ref string outpostARN)
        {
            string methodName = "AmazonCompute::GetOutpostAccountARNForSubnet";
            try
            {
                Subnet subnet = Ec2.DescribeSubnetWithsubNetId(subnetId, regionName).FirstOrDefault();
                if (subnet == null)
                    throw new Exception("Subnet [" + subnetId + "] was not found.");

                outpostARN = subnet.OutpostArn ?? "";
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        #endregion

        #region Volumes, snapshots, AMIs

        /// <summary>
        /// True if the volume carries a marketplace product code; false (m_lastErrorString "") if not, or on error.
        /// </summary>
        public bool IsMarketPlaceVolume(string volumeId, string region)
        {
            string methodName = "AmazonCompute::IsMarketPlaceVolume";
            m_lastErrorString = "";
            try
            {
                DescribeVolumeAttributeResponse response = Ec2.DescribeVolumeAttribute(volumeId, region, VolumeAttributeName.ProductCodes.Value);
                // A volume with no product codes, or with only other kinds of code, is not a
                // marketplace volume.
                return (response.ProductCodes ?? new List<ProductCode>()).Any(code => code.ProductCodeType == ProductCodeValues.Marketplace);
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// Fills hardDisk with the volume's details and the snapshots taken from it. volNotFound
        /// lets the caller tell an absent volume apart from other failures, since both return
        /// false.
        /// </summary>
        public bool GetDiskInfoForDisk(string strVolId, string strRegionName, ref VMHardDisk hardDisk, ref bool volNotFound)
        {
            string methodName = "AmazonCompute::GetDiskInfoForDisk";
            // Reset first, so it is true only when this call found the volume missing.
            volNotFound = false;
            try
            {
                strRegionName = UseRegion(strRegionName);
                List<Volume> volumes = Ec2.DescribeVolumesWithVolId(strVolId);
                // A missing volume can show up either as an empty answer or as an
                // InvalidVolume.NotFound error. Both paths set volNotFound.
                if (volumes.Count == 0)
                {
                    volNotFound = true;
                    m_lastErrorString = "Volume [" + strVolId + "] was not found in region [" + strRegionName + "].";
                    m_logger.Error(methodName, m_lastErrorString);
                    return false;
                }

                string rootDeviceName = null;
                // Only the first attachment is read. Its instance supplies the root device name,
                // and an unattached volume gets none, so ToHardDisk cannot mark it as the OS disk.
                string instanceId = volumes[0].Attachments?.FirstOrDefault()?.InstanceId;
                if (!String.IsNullOrEmpty(instanceId))
                    rootDeviceName = Ec2.DescribeInstances(instanceId, strRegionName, true).SelectMany(r => r.Instances).FirstOrDefault()?.RootDeviceName;

                // ToHardDisk starts with an empty snapshot list; the line below replaces it.
                hardDisk = ToHardDisk(volumes[0], rootDeviceName);
                // Every snapshot made from this volume, through the current client set by
                // UseRegion above.
                hardDisk.snapInfoList = Ec2.DescribeSnapshotsWithVol(strVolId).Select(ToSnapInfo).ToList();
                return true;
            }
            catch (AmazonEC2Exception e) when (e.ErrorCode == "InvalidVolume.NotFound")
            {
                // Only this error code lands here; any other EC2 error falls through to the
                // general catch, which leaves volNotFound false.
                volNotFound = true;
                SetError(methodName, e);
                return false;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Describes one snapshot in the given region ("" is the default region) and restores the
        /// default region afterwards. An unknown id becomes a not-found error with the region in
        /// the message.
        /// </summary>
        public bool GetSnapshotInfo(string snapshotId, string region, ref SSnapInfoLib snapInfo)
        {
            string methodName = "AmazonCompute::GetSnapshotInfo";
            try
            {
                region = UseRegion(region);
                Amazon.EC2.Model.Snapshot snapshot = Ec2.DescribeSnapshots(snapshotId).FirstOrDefault();
                if (snapshot == null)
                    throw new Exception("Snapshot [" + snapshotId + "] was not found in region [" + region + "].");

                snapInfo = ToSnapInfo(snapshot);
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// status is null when AWS returns no modification state. The region goes straight to the
        /// wrapper, so the current client is untouched.
        /// </summary>
        public bool GetVolumeModifyTaskInfo(string volumeId, string region, ref string status)
        {
            string methodName = "AmazonCompute::GetVolumeModifyTaskInfo";
            try
            {
                status = Ec2.DescribeVolModification(volumeId, region).ModificationState?.Value;
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// Adds the account to the snapshot's create-volume permissions. Like the other three
        /// sharing members, this one takes no region and sets none, and any exception becomes false
        /// with the reason set.
        /// </summary>
        public bool ShareSnapshot(string snapshotId, string accountId)
        {
            return ModifyPermission("AmazonCompute::ShareSnapshot", () => Ec2.ModifySnapshotAttribute(snapshotId, accountId, "ADD"));
        }

        public bool UnshareSnapshot(string snapshotId, string accountId)
        {
            return ModifyPermission("AmazonCompute::UnshareSnapshot", () => Ec2.ModifySnapshotAttribute(snapshotId, accountId, "REMOVE"));
        }

        public bool ShareAMI(string amiId, string accountId)
        {
            return ModifyPermission("AmazonCompute::ShareAMI", () => Ec2.ModifyImageAttribute(amiId, accountId, "ADD"));
        }

        public bool UnshareAMI(string amiId, string accountId)
        {
            return ModifyPermission("AmazonCompute::UnshareAMI", () => Ec2.ModifyImageAttribute(amiId, accountId, "REMOVE"));
        }

        /// <summary>
        /// Copies the AMI, with its name and description, from its region to every other connected region.
        /// </summary>
        public bool CopyAmiToAllRegions(string sourceAmiId, string sourceRegion)
        {
            string methodName = "AmazonCompute::CopyAmiToAllRegions";
            try
            {
                // Resolves "" to the default region. The resolved name is both the copy source and
                // the region to skip below.
                sourceRegion = UseRegion(sourceRegion);
                Image image = Ec2.DescribeImage(sourceAmiId, null, null, null, false);
                // The check is on an empty ImageId, not on null, so DescribeImage is expected to
                // return an empty Image when the id is unknown.
                if (String.IsNullOrEmpty(image.ImageId))
                    throw new Exception("AMI [" + sourceAmiId + "] was not found in region [" + sourceRegion + "].");

                List<string> failures = new List<string>();
                foreach (RegionEndpoint ep in m_connection.GetRegionEndpointList)
                {
                    // Copying into the region that already holds the AMI is skipped.
                    if (ep.SystemName == sourceRegion)
                        continue;
                    // Each region has its own try, so one failed copy does not stop the others.
                    // Copies that succeeded stay even when the result is false.
                    try
                    {
                        string amiId = Ec2.CopyAMI(sourceAmiId, sourceRegion, ep.SystemName, image.Name, image.Description);
                        m_logger.Debug(methodName, "AMI [{0}] copied to [{1}] in region [{2}]", sourceAmiId, amiId, ep.SystemName);
                    }
                    catch (Exception e)
                    {
                        m_logger.Error(methodName, "Failed to copy AMI [{0}] to region [{1}] - {2}", sourceAmiId, ep.SystemName, e.ToString());
                        failures.Add(ep.SystemName + ": " + e.Message);
                    }
                }

                // The reason lists each failed region with its message, for example "Failed to
                // copy AMI [id] to us-west-1: ...; eu-west-1: ...". SetError is not used here.
                if (failures.Count > 0)
                {
                    m_lastErrorString = "Failed to copy AMI [" + sourceAmiId + "] to " + String.Join("; ", failures);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Available AMIs of the account and of Amazon in a region, by name (optional, wildcards allowed) and
        /// OS type ("WINDOWS" or "LINUX"; any other value: both).
        /// </summary>
        public bool GetFilteredAmis(string region, string amiName, string osType, ref List<SVMInfoLib> amis)
        {
            string methodName = "AmazonCompute::GetFilteredAmis";
            try
            {
                // A list the caller passes in keeps its entries, and matches are appended after
                // them.
                if (amis == null)
                    amis = new List<SVMInfoLib>();

                region = UseRegion(region);
                // Compared without case, so "windows" and "Linux" also select. Any other value, ""
                // included, leaves both false and lists every platform.
                bool windows = String.Equals(osType, "WINDOWS", StringComparison.OrdinalIgnoreCase);
                bool linux = String.Equals(osType, "LINUX", StringComparison.OrdinalIgnoreCase);

                Dictionary<string, List<string>> filters = new Dictionary<string, List<string>>();
                filters.Add("state", new List<string>() { "available" });
                if (!String.IsNullOrEmpty(amiName))
                    filters.Add("name", new List<string>() { amiName });
                // EC2 can filter on platform "windows" itself. Linux is picked out client side in
                // the loop below.
                if (windows)
                    filters.Add("platform", new List<string>() { "windows" });

                // Only images owned by the account itself or by Amazon are listed, and only
                // available ones, through the state filter above.
                foreach (Image image in Ec2.DescribeImages(null, new List<string>() { "self", "amazon" }, null, filters, false))
                {
                    // Linux AMIs are those without a platform.
                    if (linux && image.Platform == PlatformValues.Windows)
                        continue;
                    amis.Add(GetVMInfoFromAMISummary(image, region, 0, 0));
                }
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Ids of the account's AMIs in the default region that carry all the given tags.
        /// </summary>
        public bool GetAMIList(Dictionary<string, string> tags, out List<string> amiList)
        {
            string methodName = "AmazonCompute::GetAMIList";
            amiList = new List<string>();
            try
            {
                // Each tag becomes a "tag:Key" filter with one value. EC2 requires all filters to
                // match, so an AMI must carry every tag. An empty dictionary means no tag filter:
                // every AMI of the account is listed. A null dictionary throws and is reported as
                // false.
                Dictionary<string, List<string>> filters = tags.ToDictionary(tag => "tag:" + tag.Key, tag => new List<string>() { tag.Value });
                // Runs on the current client, which outside other members is the default EC2
                // region.
                amiList = Ec2.DescribeImages(null, new List<string>() { "self" }, null, filters, false).Select(image => image.ImageId).ToList();
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        #endregion

        #region KMS

        /// <summary>
        /// Resolves a key id, ARN or alias to its ARN and state, such as "Enabled" or
        /// "PendingDeletion". keyArn and keyState are left unchanged on failure.
        /// </summary>
        public bool DescribeEncryptionKey(string region, string keyAliasOrKeyId, ref string keyArn, ref bool notFound, ref string keyState)
        {
            string methodName = "AmazonCompute::DescribeEncryptionKey";
            notFound = false;
            try
            {
                var key = Kms.DescribeEncryptionKey(region, keyAliasOrKeyId);
                keyArn = key.Arn;
                keyState = key.KeyState?.Value;
                return true;
            }
            catch (Amazon.KeyManagementService.Model.NotFoundException e)
            {
                // Set only when KMS reports that the key or alias does not exist, so callers can
                // create the key instead of failing.
                notFound = true;
                SetError(methodName, e);
                return false;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        public bool CreateEncryptionKey(string region, string keyAlias, ref string keyArn)
        {
            string methodName = "AmazonCompute::CreateEncryptionKey";
            try
            {
                // The wrapper gets the alias the new key should be reachable by. Only the ARN is
                // kept.
                keyArn = Kms.CreateEncryptionKey(region, keyAlias).Arn;
                m_logger.Debug(methodName, "Created key [{0}] with alias [{1}] in region [{2}]", keyArn, keyAlias, region);
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// Grants encrypt/decrypt on the key to a principal; the facade's argument "permission" is that principal.
        /// </summary>
        public bool CreateEncryptionKeyGrant(string region, string keyArn, string permission)
        {
            string methodName = "AmazonCompute::CreateEncryptionKeyGrant";
            try
            {
                // The wrapper's own false passes through as it is, without setting
                // m_lastErrorString. Only exceptions set a reason here.
                return Kms.CreateEncryptionKeyGrant(region, keyArn, permission);
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// True if the volume or snapshot is encrypted with the default EBS key (alias/aws/ebs);
        /// false (m_lastErrorString "") if not, or on error.
        /// </summary>
        public bool IsVolumeDefaultEncrypted(string volId, string region)
        {
            string methodName = "AmazonCompute::IsVolumeDefaultEncrypted";
            m_lastErrorString = "";
            try
            {
                region = UseRegion(region);
                bool encrypted;
                string kmsKeyId;
                // The kind of resource is chosen from the id's form, so one member serves both
                // snapshot ids and volume ids.
                if (AmazonUtils.GetResourceType(volId) == ResourceType.Snapshot)
                {
                    Amazon.EC2.Model.Snapshot snapshot = Ec2.DescribeSnapshots(volId).FirstOrDefault();
                    if (snapshot == null)
                        throw new Exception("Snapshot [" + volId + "] was not found in region [" + region + "].");
                    encrypted = snapshot.Encrypted == true;
                    kmsKeyId = snapshot.KmsKeyId;
                }
                else
                {
                    Volume volume = Ec2.DescribeVolumesWithVolId(volId).FirstOrDefault();
                    if (volume == null)
                        throw new Exception("Volume [" + volId + "] was not found in region [" + region + "].");
                    encrypted = volume.Encrypted == true;
                    kmsKeyId = volume.KmsKeyId;
                }

                // An unencrypted resource returns false without any KMS call. IsDefaultEncryptKey
                // clears m_lastErrorString and sets it on its own failure.
                return encrypted && IsDefaultEncryptKey(kmsKeyId, region);
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// True if the key (id, ARN or alias) is the AWS managed default key for EBS (alias/aws/ebs);
        /// false (m_lastErrorString "") if not, or on error.
        /// </summary>
        public bool IsDefaultEncryptKey(string kmsKeyId, string region)
        {
            string methodName = "AmazonCompute::IsDefaultEncryptKey";
            m_lastErrorString = "";
            try
            {
                // Both sides are resolved to key ids before comparing, so an alias, key id or ARN
                // that points at the default key matches. It costs two KMS calls per check.
                var key = Kms.DescribeEncryptionKey(region, kmsKeyId);
                var defaultKey = Kms.DescribeEncryptionKey(region, DEFAULT_EBS_KEY_ALIAS);
                return key.KeyId == defaultKey.KeyId;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// Keys that can encrypt volumes in a region: the symmetric keys of the aliases of the region, except
        /// the AWS managed keys of other services.
        /// </summary>
        public bool GetVolumeEncryptionKeyList(string region, ref List<SVolumeEncryptionKeyInfoLib> encryptionKeyList)
        {
            string methodName = "AmazonCompute::GetVolumeEncryptionKeyList";
            try
            {
                if (encryptionKeyList == null)
                    encryptionKeyList = new List<SVolumeEncryptionKeyInfoLib>();

                // A null answer is treated as a failure. An empty list simply gives no keys.
                var aliases = Kms.ListEncryptionKeyAliases(region);
                if (aliases == null)
                    throw new Exception("Failed to list the key aliases of region [" + region + "].");

                foreach (var alias in aliases)
                {
                    // Skips the managed keys of other services, such as alias/aws/s3, but keeps
                    // alias/aws/ebs.
                    if (alias.AliasName.StartsWith(AWS_MANAGED_ALIAS_PREFIX) && alias.AliasName != DEFAULT_EBS_KEY_ALIAS)
                        continue;

                    // Uses the target key id when the alias has one, and otherwise the alias name
                    // itself. A failure to describe any one key throws and fails the whole list.
                    var key = Kms.DescribeEncryptionKey(region, String.IsNullOrEmpty(alias.TargetKeyId) ? alias.AliasName : alias.TargetKeyId);
                    // Only symmetric keys are kept, so asymmetric and HMAC keys never appear in
                    // the list.
                    if (key.KeySpec != Amazon.KeyManagementService.KeySpec.SYMMETRIC_DEFAULT)
                        continue;

                    encryptionKeyList.Add(new SVolumeEncryptionKeyInfoLib
                    {
                        strKeyArn = key.Arn,
                        strKeyName = alias.AliasName,
                        state = key.KeyState?.Value,
                        isDefaultKey = alias.AliasName == DEFAULT_EBS_KEY_ALIAS
                    });
                }
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        #endregion

        #region Isolated subnet

        /// <summary>
        /// Creates a /28 subnet in the first free range of the VPC, in zone hostName, with a network ACL of its own
        /// that allows traffic only within the subnet.
        /// </summary>
        public bool CreateIsolatedSubnet(string subnetTagName, string vpcId, ref string subnetId, ref string subnetCidr, string hostName)
        {
            string methodName = "AmazonCompute::CreateIsolatedSubnet";
            try
            {
                string region = "";
                if (!m_connection.GetRegionFromZone(hostName, ref region))
                    throw new Exception("Failed to get region from zone [" + hostName + "]");
                // Every EC2 call below runs in the zone's region until finally restores the
                // default.
                UseRegion(region);

                Vpc vpc = Ec2.DescribeVPCsWithVpcId(vpcId).FirstOrDefault();
                if (vpc == null)
                    throw new Exception("VPC [" + vpcId + "] was not found in region [" + region + "].");

                // The VPC's first address is the base that candidate offsets are added to.
                string vpcStart = "";
                if (!m_amazonUtils.GetStartingSubnetAddress(vpc.CidrBlock, ref vpcStart))
                    throw new Exception("Invalid CIDR [" + vpc.CidrBlock + "] of VPC [" + vpcId + "]");

                // Every subnet of the VPC is listed, whatever its zone, because address ranges
                // must not overlap anywhere in the VPC.
                List<string> usedCidrs = Ec2.DescribeSubnetWithVpcId(vpcId).Select(s => s.CidrBlock).ToList();
                long size = CidrSize("/" + ISOLATED_SUBNET_PREFIX);
                string cidr = null;
                // Tries each 16-address block in turn while it still fits inside the VPC. A /16
                // VPC has 65,536 addresses, so up to 4,096 blocks. The first block that overlaps
                // no existing subnet wins, and cidr leaves the loop as soon as it is set.
                for (long offset = 0; cidr == null && offset + size <= CidrSize(vpc.CidrBlock); offset += size)
                {
                    string address = m_amazonUtils.GetNextIpAddress(vpcStart, (uint)offset);
                    if (!usedCidrs.Any(used => Overlaps(used, address, size)))
                        cidr = address + "/" + ISOLATED_SUBNET_PREFIX;
                }
                if (cidr == null)
                    throw new Exception("No free /" + ISOLATED_SUBNET_PREFIX + " range is left in VPC [" + vpcId + "] [" + vpc.CidrBlock + "]");

                // The subnet is created before its network ACL. If a later step fails, the subnet
                // stays and the method returns false.
                Subnet subnet = Ec2.CreateSubnet(subnetTagName, cidr, vpcId, hostName);
                subnetId = subnet.SubnetId;
                subnetCidr = cidr;
                m_logger.Debug(methodName, "Created subnet [{0}] [{1}] in VPC [{2}] zone [{3}]", subnetId, cidr, vpcId, hostName);

                // A new custom network ACL denies all traffic until rules are added, so the two
                // entries below make traffic within the subnet's CIDR the only traffic allowed.
                string naclId = Ec2.CreateNaclInVpc(vpcId, subnetTagName);
                // Rule 100 with protocol "-1" (all protocols) allows the subnet's own CIDR. The
                // two calls differ only in the direction flag.
                Ec2.CreateNaclEntry(naclId, "-1", cidr, false, "allow", 100);
                Ec2.CreateNaclEntry(naclId, "-1", cidr, true, "allow", 100);

                // Copied into a local because the lambdas below cannot capture subnetId, which is
                // a ref parameter.
                string createdSubnetId = subnetId;
                // A new subnet starts associated with the VPC's default network ACL. Its
                // association id is what ReplaceNaclAssociation needs to switch it.
                NetworkAclAssociation association = Ec2.DescribeNaclWithSubnetId(createdSubnetId)
                    .SelectMany(nacl => nacl.Associations).First(a => a.SubnetId == createdSubnetId);
                Ec2.ReplaceNaclAssociation(association.NetworkAclAssociationId, naclId);
                m_logger.Debug(methodName, "Subnet [{0}] associated with network ACL [{1}]", subnetId, naclId);
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Deletes the subnet and its own network ACL, in whichever connected region it is.
        /// </summary>
        public bool DeleteIsolatedSubnet(string subnetId)
        {
            string methodName = "AmazonCompute::DeleteIsolatedSubnet";
            try
            {
                // Probes each connected region in order and takes the first that knows the subnet.
                // A region whose lookup fails counts as not having it.
                string region = m_connection.GetRegionEndpointList.Select(ep => ep.SystemName).FirstOrDefault(r => SubnetExists(subnetId, r));
                if (region == null)
                    throw new Exception("Subnet [" + subnetId + "] was not found.");
                UseRegion(region);

                // Its own network ACL goes back to the VPC's default one before both are deleted.
                NetworkAcl ownAcl = Ec2.DescribeNaclWithSubnetId(subnetId).FirstOrDefault(n => n.IsDefault != true);
                // A subnet that is already on the default ACL needs no association change, and no
                // ACL is deleted afterwards.
                if (ownAcl != null)
                {
                    // The default ACL of the subnet's VPC is fetched with the region's client
                    // directly, filtered by VPC id and default = true. First throws if there is
                    // none.
                    DescribeNetworkAclsRequest request = new DescribeNetworkAclsRequest();
                    request.Filters = new List<Filter>() { new Filter("vpc-id", new List<string>() { ownAcl.VpcId }),
                                                           new Filter("default", new List<string>() { "true" }) };
                    NetworkAcl defaultAcl = Ec2.GetEC2Client(region).DescribeNetworkAcls(request).NetworkAcls.First();
                    Ec2.ReplaceNaclAssociation(ownAcl.Associations.First(a => a.SubnetId == subnetId).NetworkAclAssociationId, defaultAcl.NetworkAclId);
                }

                // The own ACL is deleted only after the subnet has moved off it and the subnet is
                // gone. EC2 refuses to delete a network ACL that is still associated with a
                // subnet.
                Ec2.DeleteSubnet(subnetId);
                if (ownAcl != null)
                    Ec2.DeleteNacl(ownAcl.NetworkAclId);

                m_logger.Debug(methodName, "Deleted subnet [{0}] in region [{1}]", subnetId, region);
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Logs the full exception and keeps only its message as the reason. For AWS service errors
        /// the error code goes in front, for example "InvalidVolume.NotFound : The volume ... does
        /// not exist."
        /// </summary>
        private void SetError(string methodName, Exception e)
        {
            m_logger.Error(methodName, "Exception - {0}", e.ToString());
            m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            if (e is AmazonServiceException && !String.IsNullOrEmpty(((AmazonServiceException)e).ErrorCode))
                m_lastErrorString = ((AmazonServiceException)e).ErrorCode + " : " + m_lastErrorString;
        }

        // Makes region ("" = default EC2 region) the EC2 wrapper's current client; returns its name.
        private string UseRegion(string region)
        {
            // "" and null both mean the connection's default EC2 region.
            if (String.IsNullOrEmpty(region))
                region = m_connection.m_defaultEC2Region;
            // A region that was not connected makes SetServiceURL fail. This throws instead, so
            // callers' catch blocks report it. Callers pair this with RestoreRegion in a finally
            // block.
            if (!Ec2.SetServiceURL(region))
                throw new Exception("Region [" + region + "] is not connected.");
            return region;
        }

        /// <summary>
        /// Puts the current client back to the default EC2 region. Its result is not checked, so it
        /// never throws from a finally block over the real error.
        /// </summary>
        private void RestoreRegion()
        {
            Ec2.SetServiceURL(m_connection.m_defaultEC2Region);
        }

        /// <summary>
        /// Shared try/catch for the four sharing members: true if the action ran without an
        /// exception, otherwise false with the reason set under methodName.
        /// </summary>
        private bool ModifyPermission(string methodName, Action modify)
        {
            try
            {
                modify();
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
        }

        /// <summary>
        /// Searches the chosen regions by id when guid is set, otherwise by name. Matches are built
        /// into full VM records. With firstOnly, the search stops after the first region that
        /// yields any match.
        /// </summary>
        private bool FindVMs(string guid, string name, string hostName, string region, bool firstOnly, ref List<SVMInfoLib> vms)
        {
            string methodName = "AmazonCompute::FindVMs";
            vms = new List<SVMInfoLib>();
            try
            {
                string zoneRegion = "";
                List<string> regions;
                // An explicit region wins. Next comes the region of zone hostName. An empty or
                // unknown hostName makes GetRegionFromZone fail, and then every connected region
                // is searched.
                if (!String.IsNullOrEmpty(region))
                    regions = new List<string>() { region };
                else if (m_connection.GetRegionFromZone(hostName, ref zoneRegion))
                    regions = new List<string>() { zoneRegion };
                else
                    regions = m_connection.GetRegionEndpointList.Select(ep => ep.SystemName).ToList();

                // When an id is given, the name is ignored entirely.
                bool byId = !String.IsNullOrEmpty(guid);
                foreach (string r in regions)
                {
                    List<Reservation> reservations;
                    try
                    {
                        // Asks region r directly through the region argument, without touching the
                        // current client.
                        reservations = Ec2.DescribeInstances(byId ? guid : name, r, byId);
                    }
                    catch (AmazonEC2Exception e) when (e.ErrorCode == "InvalidInstanceID.NotFound")
                    {
                        // An id that the region does not know raises this error, which means "not
                        // here": the search moves on, so an id living in another region can still
                        // be found. Any other error aborts the whole search.
                        continue;
                    }

                    // Set only now, because ToVMInfoList reads each instance's volumes through the
                    // current client.
                    UseRegion(r);
                    vms.AddRange(ToVMInfoList(reservations, r));
                    if (firstOnly && vms.Count > 0)
                        break;
                }
                return true;
            }
            catch (Exception e)
            {
                SetError(methodName, e);
                return false;
            }
            finally
            {
                RestoreRegion();
            }
        }

        /// <summary>
        /// Callers must restore the default region afterwards, since this leaves the current client
        /// on region.
        /// </summary>
        private List<SVMInfoLib> GetTaggedVMs(string region, string tagKey, string tagValue)
        {
            region = UseRegion(region);
            // Resource ids are deduplicated, so each instance is described once however many of
            // its tags match.
            List<string> ids = Ec2.GetTagList(region, "instance", "", tagKey, tagValue).Tags.Select(tag => tag.ResourceId).Distinct().ToList();
            // Returns before DescribeInstances, because EC2 treats an empty id list as no id
            // filter at all and would list every instance.
            if (ids.Count == 0)
                return new List<SVMInfoLib>();
            return ToVMInfoList(Ec2.DescribeInstances(ids, region, true), region);
        }

        // Whether an instance belongs in the lists of a region: not terminated, and placed in a zone of that region
        // (the AWS stand-in answers for every region with the same instances).
        private bool IsListed(Instance instance, string region)
        {
            // An instance whose zone cannot be mapped to a region, such as one with no placement,
            // is kept rather than dropped. For example, an instance in us-east-1a is listed under
            // us-east-1 only.
            string zoneRegion = "";
            return instance.State?.Name != InstanceStateName.Terminated &&
                   (!m_connection.GetRegionFromZone(instance.Placement?.AvailabilityZone, ref zoneRegion) || zoneRegion == region);
        }

        // Needs the EC2 wrapper's current client set to region.
        private List<SVMInfoLib> ToVMInfoList(List<Reservation> reservations, string region)
        {
            // Flattens all reservations, drops unlisted instances and builds a full record for
            // each remaining one. That means several AWS calls per instance in ToVMInfo.
            return reservations.SelectMany(r => r.Instances).Where(i => IsListed(i, region)).Select(i => ToVMInfo(i, region)).ToList();
        }

        /// <summary>
        /// Every list starts non-null, so callers can Count or Add without null checks.
        /// connectionState is set to Unknown, and nothing here changes it later.
        /// </summary>
        private SVMInfoLib NewVMInfo()
        {
            SVMInfoLib vm = new SVMInfoLib();
            vm.hardDisks = new List<VMHardDisk>();
            vm.diskList = new List<SDiskLib>();
            vm.networkCards = new List<VMNetworkCardInfoLib>();
            vm.keyPairList = new List<SKeyPairInfoLib>();
            vm.securityGroupList = new List<SSecurityGroupInfoLib>();
            vm.connectionState = (int)VMState.Unknown;
            return vm;
        }

        // Needs the EC2 wrapper's current client set to region.
        private SVMInfoLib ToVMInfo(Instance instance, string region)
        {
            SVMInfoLib vm = NewVMInfo();
            vm.strName = NameTag(instance.Tags);
            vm.strUuid = vm.strInstanceUuid = instance.InstanceId;
            vm.strGuestOSName = GuestOSName(instance.Platform, instance.Architecture);
            vm.operatingSystem = instance.PlatformDetails;
            vm.strDataCenterName = region;
            vm.hostName = instance.Placement?.AvailabilityZone;
            vm.imageId = instance.ImageId;
            vm.instanceType = instance.InstanceType?.Value;
            vm.poweredState = (int)ToVMState(instance.State?.Name?.Value);
            vm.bootTime = instance.LaunchTime?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            vm.ipAddress = instance.PrivateIpAddress;
            vm.dnsHostName = instance.PrivateDnsName;
            vm.subnetId = instance.SubnetId;
            // Instances without a VPC get the literal "EC2" instead of an empty id.
            vm.vpcId = String.IsNullOrEmpty(instance.VpcId) ? "EC2" : instance.VpcId;
            vm.bParavirtual = instance.VirtualizationType == VirtualizationType.Paravirtual;
            vm.firmware = instance.BootMode?.Value;
            vm.bOptimizationEnabled = instance.EbsOptimized == true;

            string profileArn = instance.IamInstanceProfile?.Arn;
            // The role is the profile name after the last '/', so "...:instance-profile/team/web"
            // gives "web". No profile gives "".
            vm.iamRole = String.IsNullOrEmpty(profileArn) ? "" : profileArn.Substring(profileArn.LastIndexOf('/') + 1);

            if (!String.IsNullOrEmpty(instance.KeyName))
                vm.keyPairList.Add(new SKeyPairInfoLib { strName = instance.KeyName });
            vm.securityGroupList = ToSecurityGroups(instance.SecurityGroups);

            // A null interface list gives no cards. Cards are ordered by attachment device index,
            // and an unattached card counts as index 0.
            vm.networkCards = (instance.NetworkInterfaces ?? new List<InstanceNetworkInterface>()).Select(nic => new VMNetworkCardInfoLib
            {
                Description = nic.Description,
                SecurityGroups = ToSecurityGroups(nic.Groups),
                MacAddress = nic.MacAddress,
                NetworkInterfaceId = nic.NetworkInterfaceId,
                PrivateIpAddress = nic.PrivateIpAddress,
                Status = nic.Status?.Value,
                SubnetId = nic.SubnetId,
                VpcId = nic.VpcId,
                deviceIndex = nic.Attachment?.DeviceIndex ?? 0
            }).OrderBy(nic => nic.deviceIndex).ToList();

            // Disks come from the volumes attached to this instance, through the current client,
            // ordered by device name. numDisks is their count.
            vm.hardDisks = Ec2.DescribeVolumes(instance.InstanceId).Select(v => ToHardDisk(v, instance.RootDeviceName))
                              .OrderBy(hd => hd.deviceName).ToList();
            vm.numDisks = vm.hardDisks.Count;

            // Counts from CpuOptions when present: 2 cores × 2 threads per core give 4, and a
            // missing thread count counts as 1. A result of 0 falls back to the catalog's vCPU
            // count for the instance type.
            int cpus = instance.CpuOptions == null ? 0 :
                       instance.CpuOptions.CoreCount.GetValueOrDefault() * instance.CpuOptions.ThreadsPerCore.GetValueOrDefault(1);
            // Memory comes only from the catalog, since EC2 does not report it for an instance.
            // The catalog lookup happens once per instance.
            SInstanceTypeInfoLib typeInfo = FindInstanceType(region, vm.instanceType);
            vm.numOfCPU = cpus > 0 ? cpus : typeInfo.noOfCpu;
            vm.memorySizeInMB = typeInfo.memoryInMB;

            // Two extra calls per instance. A failed read gives null, which yields false and an
            // empty script instead of failing the listing.
            InstanceAttribute termination = GetInstanceAttribute(instance.InstanceId, "disableApiTermination", region);
            vm.bTerminationProtected = termination?.DisableApiTermination == true;
            InstanceAttribute userData = GetInstanceAttribute(instance.InstanceId, "userData", region);
            // User data is stored base64-encoded and is decoded here as UTF-8 text.
            if (!String.IsNullOrEmpty(userData?.UserData))
                vm.userDataScript = Encoding.UTF8.GetString(Convert.FromBase64String(userData.UserData));

            return vm;
        }

        /// <summary>
        /// Returns null when the attribute cannot be read, for example for lack of permission, and
        /// logs that only at debug level.
        /// </summary>
        private InstanceAttribute GetInstanceAttribute(string instanceId, string attribute, string region)
        {
            try
            {
                return Ec2.DescribeInstanceAttribute(instanceId, attribute, region);
            }
            catch (Exception e)
            {
                m_logger.Debug("AmazonCompute::GetInstanceAttribute", "Attribute [{0}] of [{1}] not read - {2}", attribute, instanceId, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Only the first attachment is read, so instanceId and deviceName describe that one. An
        /// unattached volume has both null.
        /// </summary>
        private VMHardDisk ToHardDisk(Volume volume, string rootDeviceName)
        {
            VolumeAttachment attachment = volume.Attachments?.FirstOrDefault();
            VMHardDisk hd = new VMHardDisk();
            hd.label = NameTag(volume.Tags);
            hd.volumeId = volume.VolumeId;
            hd.instanceId = attachment?.InstanceId;
            hd.deviceName = attachment?.Device;
            hd.deviceType = DeviceType.Ebs.Value;
            // The non-empty check matters: for an unattached volume with no known root device,
            // both names are null, and null == null would otherwise mark it as the OS disk.
            hd.bIsOSDisk = !String.IsNullOrEmpty(rootDeviceName) && hd.deviceName == rootDeviceName;
            hd.bDeleteOnTermination = attachment?.DeleteOnTermination == true;
            // GiB to KB with the same 64-bit arithmetic as the AMI disks: 100 GiB gives
            // 104,857,600 KB.
            hd.capacityInKb = (long)volume.Size.GetValueOrDefault() * 1024 * 1024;
            hd.snapshotId = volume.SnapshotId;
            hd.availabilityZone = volume.AvailabilityZone;
            hd.status = volume.State?.Value;
            hd.createTime = volume.CreateTime.GetValueOrDefault();
            hd.volumeType = volume.VolumeType?.Value;
            hd.iops = volume.Iops.GetValueOrDefault();
            hd.bEncrypted = volume.Encrypted == true;
            hd.kmsKeyId = volume.KmsKeyId;
            hd.snapInfoList = new List<SSnapInfoLib>();
            return hd;
        }

        /// <summary>
        /// The size stays in GiB here, unlike the disks' KB. The name comes from the snapshot's
        /// Name tag, or is "".
        /// </summary>
        private SSnapInfoLib ToSnapInfo(Amazon.EC2.Model.Snapshot snapshot)
        {
            return new SSnapInfoLib
            {
                snapshotId = snapshot.SnapshotId,
                volumeId = snapshot.VolumeId,
                sizeInGB = snapshot.VolumeSize.GetValueOrDefault(),
                name = NameTag(snapshot.Tags),
                description = snapshot.Description,
                state = snapshot.State?.Value,
                createTime = snapshot.StartTime.GetValueOrDefault(),
                bEncrypted = snapshot.Encrypted == true,
                strEncryptKey = snapshot.KmsKeyId
            };
        }

        /// <summary>
        /// A null group list gives an empty list, so instance and interface records never carry
        /// null groups.
        /// </summary>
        private static List<SSecurityGroupInfoLib> ToSecurityGroups(List<GroupIdentifier> groups)
        {
            return (groups ?? new List<GroupIdentifier>()).Select(g => new SSecurityGroupInfoLib { strName = g.GroupName, strID = g.GroupId }).ToList();
        }

        /// <summary>
        /// Matches the key "Name" exactly, case included. Without such a tag the result is "",
        /// never null.
        /// </summary>
        private static string NameTag(List<Amazon.EC2.Model.Tag> tags)
        {
            return tags?.FirstOrDefault(tag => tag.Key == "Name")?.Value ?? "";
        }

        // "Windows ..." or "Linux ..." with the architecture, as AmazonUtils.GetDeviceName and IsWindowsVM read it.
        private static string GuestOSName(PlatformValues platform, ArchitectureValues architecture)
        {
            return (platform == PlatformValues.Windows ? OSType.Windows : OSType.Linux) + " " + architecture?.Value;
        }

        /// <summary>
        /// Maps EC2 state names onto VMState: terminated becomes Expired and shutting-down becomes
        /// Deleting. A null or unknown state gives Unknown.
        /// </summary>
        private static VMState ToVMState(string ec2State)
        {
            switch (ec2State)
            {
                case "pending": return VMState.Starting;
                case "running": return VMState.Running;
                case "shutting-down": return VMState.Deleting;
                case "terminated": return VMState.Expired;
                case "stopping": return VMState.Stopping;
                case "stopped": return VMState.Stopped;
                default: return VMState.Unknown;
            }
        }

        // Region with its key pairs, security groups, instances and one host per availability zone.
        private SDataCenterInfoLib BuildDataCenter(string region, List<SBucketInfoLib> buckets)
        {
            string methodName = "AmazonCompute::BuildDataCenter";
            // Set first, because every Describe call below without a region argument reads the
            // current client.
            region = UseRegion(region);

            SDataCenterInfoLib dc = new SDataCenterInfoLib();
            dc.strName = dc.strMoRef = region;
            dc.keyPairList = Ec2.DescribeKeyPairs().Select(k => new SKeyPairInfoLib { strName = k.KeyName, strId = k.KeyPairId }).ToList();
            List<SecurityGroup> groups = Ec2.DescribeSecurityGroups(false);
            dc.securityGroupList = groups.Select(g => new SSecurityGroupInfoLib { strName = g.GroupName, strID = g.GroupId }).ToList();
            dc.vmInfoList = ToVMInfoList(Ec2.DescribeInstances(), region);

            List<Vpc> vpcs = Ec2.DescribeVPCs();
            List<Subnet> subnets = Ec2.DescribeSubnet();
            List<SRoleInfoLib> roles = new List<SRoleInfoLib>();
            // A failed role listing does not fail the data center. Its hosts just get an empty
            // role list, and the reason is logged at debug level.
            if (!GetRoleInfoForRegion(region, ref roles, 0, 0))
                m_logger.Debug(methodName, "No roles listed for region [{0}]: {1}", region, m_lastErrorString);

            dc.hostInfoList = new List<SHostInfoLib>();
            // One host per distinct zone of this region in the connection's zone list. A region
            // without listed zones gets no hosts.
            foreach (string zone in m_connection.GetAvailabilityZonesList.Where(z => z.RegionName == region).Select(z => z.ZoneName).Distinct())
            {
                // Only network interfaces in the available state, that is, not attached to an
                // instance. They are fetched once per zone and shared by that zone's subnets.
                List<NetworkInterface> nics = Ec2.DescribeNetworkInterfacePerZone(zone, NetworkInterfaceStatus.Available.Value);

                SHostInfoLib host = new SHostInfoLib();
                host.strMoRef = host.strHostName = zone;
                host.strHostDatacenter = host.strHostDatacenterMoRef = region;
                host.vmInfoList = dc.vmInfoList.Where(vm => vm.hostName == zone).ToList();
                host.numVMAndTemplates = host.vmInfoList.Count;
                // Every host of the region shares the same key pair list and role list objects,
                // not copies.
                host.keyPairList = dc.keyPairList;
                host.roleInfoList = roles;
                // Each host gets the buckets whose region matches, so all zones of one region list
                // the same buckets.
                host.bucketInfoList = buckets.Where(b => b.bucketRegion == region).ToList();
                // Every VPC of the region appears on every host, but only with the subnets of that
                // host's zone. Security groups are listed per VPC.
                host.vmNetworkInfoLib = vpcs.Select(vpc => new VMNetworkInfoLib
                {
                    vpcId = vpc.VpcId,
                    vpcName = NameTag(vpc.Tags),
                    isDefault = vpc.IsDefault == true,
                    subnets = subnets.Where(s => s.VpcId == vpc.VpcId && s.AvailabilityZone == zone).Select(s => ToSubnetInfo(s, nics)).ToList(),
                    securityGroups = groups.Where(g => g.VpcId == vpc.VpcId).Select(g => new SSecurityGroupInfoLib { strName = g.GroupName, strID = g.GroupId }).ToList()
                }).ToList();
                dc.hostInfoList.Add(host);
            }
            return dc;
        }

        /// <summary>
        /// A new S3Operations is made for every call, and the list is returned as GetBucketsList
        /// fills it.
        /// </summary>
        private List<SBucketInfoLib> GetBuckets()
        {
            List<SBucketInfoLib> buckets = new List<SBucketInfoLib>();
            new S3Operations(m_connection, m_logger).GetBucketsList(ref buckets);
            return buckets;
        }

        // Subnet with its available network interfaces (of nics, those of its zone).
        private static SubnetInfoLib ToSubnetInfo(Subnet subnet, List<NetworkInterface> nics)
        {
            string[] cidr = subnet.CidrBlock.Split('/');
            uint mask = uint.MaxValue << (32 - int.Parse(cidr[1]));
            if (cidr[1] == "0")
                mask = 0;

            // The mask is built from the prefix: /24 gives 0xFFFFFF00, whose four bytes, high to
            // low, form 255.255.255.0. For /0, C# takes a 32-bit shift count modulo 32, so << 32
            // would leave all ones; the separate check sets the mask to 0 instead.
            return new SubnetInfoLib
            {
                subnetId = subnet.SubnetId,
                subnetName = NameTag(subnet.Tags),
                status = subnet.State?.Value,
                networkAddress = cidr[0],
                mask = new IPAddress(new byte[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask }).ToString(),
                networkInterfaces = nics.Where(n => n.SubnetId == subnet.SubnetId).Select(n => new VMNetworkCardInfoLib
                {
                    Description = n.Description,
                    SecurityGroups = ToSecurityGroups(n.Groups),
                    MacAddress = n.MacAddress,
                    NetworkInterfaceId = n.NetworkInterfaceId,
                    PrivateIpAddress = n.PrivateIpAddress,
                    Status = n.Status?.Value,
                    SubnetId = n.SubnetId,
                    VpcId = n.VpcId,
                    deviceIndex = n.Attachment?.DeviceIndex ?? 0
                }).ToList()
            };
        }

        /// <summary>
        /// Any error, including a region that cannot be reached, counts as "not here".
        /// DeleteIsolatedSubnet relies on this to keep probing.
        /// </summary>
        private bool SubnetExists(string subnetId, string region)
        {
            try
            {
                return Ec2.DescribeSubnetWithsubNetId(subnetId, region).Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static long CidrSize(string cidr)
        {
            return 1L << (32 - int.Parse(cidr.Split('/')[1]));
        }

        private static long IpToNumber(string ip)
        {
            byte[] b = IPAddress.Parse(ip).GetAddressBytes();
            return ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
        }

        // Whether CIDR usedCidr overlaps the range of size addresses from address.
        private bool Overlaps(string usedCidr, string address, long size)
        {
            string usedStart = "";
            // A CIDR that cannot be parsed counts as overlapping, so its range is never handed
            // out.
            if (!m_amazonUtils.GetStartingSubnetAddress(usedCidr, ref usedStart))
                return true;
            long a = IpToNumber(address), b = IpToNumber(usedStart);
            return a < b + CidrSize(usedCidr) && b < a + size;
        }

        // Instance types of a region from the instance type data, loaded once.
        private void LoadInstanceTypes(string region, ref List<SInstanceTypeInfoLib> instanceTypes)
        {
            if (m_instanceTypeParser == null)
            {
                // CodeBase is a file URI, so its LocalPath is turned into the directory holding
                // this assembly.
                string defaultFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AmazonCompute).Assembly.CodeBase).LocalPath), INSTANCE_TYPE_FILE);
                string file = new CVPIWrapper().getRegistryValue(INSTANCE_TYPE_FILE_REG_KEY, defaultFile);
                CAmazonInformationParser parser = new CAmazonInformationParser(m_logger);
                if (!parser.LoadInformationFromCompressedJson(File.ReadAllText(file)))
                    throw new Exception("Failed to load instance type data from [" + file + "]");
                // Stored only after a successful load, so every later call for any region reuses
                // the parsed data.
                m_instanceTypeParser = parser;
            }

            // The data is looked up by the region's display name, so the system name, such as
            // "us-east-1", is converted first.
            string displayName = region;
            AmazonConnection.GetRegionDisplayName(ref displayName);
            if (!m_instanceTypeParser.GetInstanceTypePerRegionFromCompressedJson(displayName, ref instanceTypes))
                throw new Exception("Failed to read instance types of region [" + region + "]: " + m_instanceTypeParser.GetLastErrorString());
        }

        /// <summary>
        /// Looks the type up for each VM. Any failure, such as a missing data file, yields an empty
        /// record instead, so vCPUs and memory come out as 0 and the listing goes on.
        /// </summary>
        private SInstanceTypeInfoLib FindInstanceType(string region, string instanceType)
        {
            try
            {
                List<SInstanceTypeInfoLib> types = new List<SInstanceTypeInfoLib>();
                LoadInstanceTypes(region, ref types);
                return types.FirstOrDefault(t => t.name == instanceType);
            }
            catch (Exception e)
            {
                m_logger.Debug("AmazonCompute::FindInstanceType", "No data for instance type [{0}] - {1}", instanceType, e.Message);
                return new SInstanceTypeInfoLib();
            }
        }

        #endregion

        #region Identity, databases and EBS direct

        /// <summary>
        /// userInfo is filled only when the IAM call succeeds. On failure it keeps whatever the
        /// caller passed.
        /// </summary>
        public bool GetUserInfo(ref SUserInfoLib userInfo, string userName)
        {
            string function = "AmazonCompute::GetUserInfo";
            try
            {
                User user = m_connection.m_IMWrapper.GetUserInfo(userName).User;
                userInfo.userName = user.UserName;
                userInfo.userId = user.UserId;
                userInfo.path = user.Path;
                userInfo.createdTime = user.CreateDate;
            }
            catch (Exception ex)
            {
                SetError(function, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The return value says whether the simulation ran, and permissionCheckSuccess says
        /// whether every action was allowed. An empty action list yields true for both.
        /// </summary>
        public bool CheckPermissions(List<string> actionNames, ref bool permissionCheckSuccess)
        {
            string function = "AmazonCompute::CheckPermissions";
            try
            {
                SimulatePrincipalPolicyResponse response = m_connection.m_IMWrapper.SimulatePrincipalPolicy(actionNames, m_connection.GetAuthenticationPrincipalArn());
                permissionCheckSuccess = true;
                foreach (EvaluationResult result in response.EvaluationResults)
                {
                    // Any decision other than "allowed", such as "implicitDeny" or "explicitDeny",
                    // clears permissionCheckSuccess. Every denied action is logged, not just the
                    // first.
                    if (result.EvalDecision != "allowed")
                    {
                        m_logger.Debug(function, "Action [{0}] is [{1}]", result.EvalActionName, result.EvalDecision);
                        permissionCheckSuccess = false;
                    }
                }
            }
            catch (Exception ex)
            {
                SetError(function, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The account id comes from the STS wrapper.
        /// </summary>
        public bool GetAccountId(ref string accountId)
        {
            try
            {
                accountId = m_connection.m_SecurityTokenWrapper.GetAccountId();
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::GetAccountId", ex);
                return false;
            }
            return true;
        }

        public bool GetCanonicalId(ref string canonicalId)
        {
            try
            {
                canonicalId = m_connection.m_S3Wrapper.GetCanonicalId();
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::GetCanonicalId", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets temporary credentials for roleArn through the STS wrapper. The wrapper's own result
        /// is passed through when the call does not throw.
        /// </summary>
        public bool GenerateAssumeRoleSessionCredentials(string roleArn, out string accessKeyID, out string secretAccessKey, out string sessionToken)
        {
            // Set before the call, so the out values are defined even when it throws.
            accessKeyID = secretAccessKey = sessionToken = "";
            try
            {
                return m_connection.m_SecurityTokenWrapper.GenerateAssumeRoleSessionCredentials(roleArn, out accessKeyID, out secretAccessKey, out sessionToken);
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::GenerateAssumeRoleSessionCredentials", ex);
                return false;
            }
        }

        // A database wrapper exists only after ConnectCloudService for its service; its calls run on the client
        // of the region set here ("" = the service's default region, which region then names).
        private T DatabaseWrapper<T>(T wrapper, string service, ref string region, string defaultRegion, Func<T, string, bool> setServiceURL) where T : class
        {
            // Both exceptions are caught by Refresh, CallRDS or the delete members and reported as
            // a failure.
            if (wrapper == null)
                throw new InvalidOperationException("Not connected to " + service + ". Call ConnectCloudService for " + service + " first.");
            // Because region is ref, the caller's variable now holds the concrete region. The
            // DocumentDB, Redshift and DynamoDB members use it this way for their records.
            region = String.IsNullOrEmpty(region) ? defaultRegion : region;
            if (!setServiceURL(wrapper, region))
                throw new ArgumentException("Region is not connected: " + region);
            return wrapper;
        }

        /// <summary>
        /// The region is taken by value, so the resolved name does not reach callers. The RDS
        /// refresh members fall back to the default region on their own.
        /// </summary>
        private AmazonSDKWrapperRDSClient GetRDSWrapper(string region)
        {
            return DatabaseWrapper(m_connection.m_RDSWrapper, "RDS", ref region, m_connection.m_defaultRDSRegion, (w, r) => w.SetServiceURL(r));
        }

        // Runs the query of a Refresh member: its result replaces the cache; returns the count, or -1 with the reason.
        private int Refresh<T>(string function, ref List<T> cache, Func<List<T>> query)
        {
            // The query runs entirely inside the try, ToList included, so a failure anywhere
            // leaves the old cache and returns -1.
            try
            {
                cache = query();
            }
            catch (Exception ex)
            {
                SetError(function, ex);
                return -1;
            }
            return cache.Count;
        }

        // The account id is needed only to build the ARNs of a tag lookup.
        private string GetAccountIdForTag(string tagName)
        {
            // The STS call is made only when a tag filter is given.
            return String.IsNullOrEmpty(tagName) ? "" : m_connection.m_SecurityTokenWrapper.GetAccountId();
        }

        /// <summary>
        /// RDS instances of one region, optionally by tag and filter. Matching fields are copied by
        /// CopyFields, and the fields whose shapes differ are set by hand.
        /// </summary>
        public int RefreshDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, string region, SDBInstanceFilterLib dBInstanceFilter)
        {
            return Refresh("AmazonCompute::RefreshDBInstanceInfoList", ref m_dbInstanceInfoList, () =>
                GetRDSWrapper(region).ListDBInstances(tagName, tagValue, GetAccountIdForTag(tagName), dBInstanceFilter).Select(instance =>
                {
                    SDBInstanceInfoLib info = CopyFields<SDBInstanceInfoLib>(instance);
                    // An instance without an endpoint yet, for example one still being created,
                    // gets "" and port 0.
                    info.endPoint = instance.Endpoint == null ? "" : instance.Endpoint.Address;
                    info.Port = instance.Endpoint == null ? 0 : instance.Endpoint.Port;
                    info.isMultAZ = instance.MultiAZ;
                    // Recomputed here because GetRDSWrapper does not pass the resolved region
                    // back.
                    info.regionName = String.IsNullOrEmpty(region) ? m_connection.m_defaultRDSRegion : region;
                    // Group lists are joined with commas, so two VPC groups give "sg-a,sg-b" and
                    // no groups give "".
                    info.dbSecurityGroup = String.Join(",", instance.DBSecurityGroups.Select(g => g.DBSecurityGroupName));
                    info.vpcSecurityGroup = String.Join(",", instance.VpcSecurityGroups.Select(g => g.VpcSecurityGroupId));
                    info.dbSubnetGroup = instance.DBSubnetGroup == null ? "" : instance.DBSubnetGroup.DBSubnetGroupName;
                    return info;
                }).ToList());
        }

        public List<SDBInstanceInfoLib> GetDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_dbInstanceInfoList;
        }

        /// <summary>
        /// Lists the RDS snapshots matching snapshotIdentifier and replaces the cached list. Each
        /// snapshot is copied field by field through CopyFields.
        /// </summary>
        public int RefreshDBSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string snapshotIdentifier)
        {
            return Refresh("AmazonCompute::RefreshDBSnapshotInfoList", ref m_dbSnapshotInfoList, () =>
                GetRDSWrapper(region).ListDBSnapshots(snapshotIdentifier).Select(s => CopyFields<SDBSnapshotInfoLib>(s)).ToList());
        }

        public List<SDBSnapshotInfoLib> GetDBSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_dbSnapshotInfoList;
        }

        /// <summary>
        /// Like the instance refresh, but for clusters. Region is filled the same way, because the
        /// resolved name is lost inside GetRDSWrapper.
        /// </summary>
        public int RefreshDBClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, SDBInstanceFilterLib dBInstanceFilter, string regionName)
        {
            return Refresh("AmazonCompute::RefreshDBClusterInfoList", ref m_rdsClusterInfoList, () =>
                GetRDSWrapper(regionName).ListDBClusters(tagName, tagValue, GetAccountIdForTag(tagName), dBInstanceFilter).Select(cluster =>
                {
                    SRDSClusterInfoLib info = CopyFields<SRDSClusterInfoLib>(cluster);
                    info.Region = String.IsNullOrEmpty(regionName) ? m_connection.m_defaultRDSRegion : regionName;
                    return info;
                }).ToList());
        }

        public List<SRDSClusterInfoLib> GetRDSClusterInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_rdsClusterInfoList;
        }

        public int RefreshDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue, string region, string snapshotIdentifier)
        {
            return Refresh("AmazonCompute::RefreshDBClusterSnapshotInfoList", ref m_rdsClusterSnapshotInfoList, () =>
                GetRDSWrapper(region).ListDBClusterSnapshots(tagName, tagValue, GetAccountIdForTag(tagName), snapshotIdentifier)
                    .Select(s => CopyFields<SRDSClusterSnapshotInfoLib>(s)).ToList());
        }

        public List<SRDSClusterSnapshotInfoLib> GetRDSClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            return m_rdsClusterSnapshotInfoList;
        }

        /// <summary>
        /// This and the RDS members below share CallRDS, so they all report failures the same way.
        /// </summary>
        public bool DeleteDBInstanceSnapshot(string region, string snapshotIdentifier)
        {
            return CallRDS("AmazonCompute::DeleteDBInstanceSnapshot", region, rds => rds.DeleteDBSnapshots(snapshotIdentifier));
        }

        public bool DeleteDBClusterSnapshot(string region, string snapshotIdentifier)
        {
            return CallRDS("AmazonCompute::DeleteDBClusterSnapshot", region, rds => rds.DeleteDBClusterSnapshots(snapshotIdentifier));
        }

        public bool CopyDBSnapshot(string regionName, SDBCopyDBSnapshotRequestLib request)
        {
            return CallRDS("AmazonCompute::CopyDBSnapshot", regionName, rds => rds.CopyDBSnapshot(request));
        }

        public bool CopyDBClusterSnapshot(string regionName, SDBCopyDBClusterSnapshotRequestLib request)
        {
            return CallRDS("AmazonCompute::CopyDBClusterSnapshot", regionName, rds => rds.CopyDBClusterSnapshot(request));
        }

        public bool ModifyDBClusterSnapshotAttribute(string regionName, SDBModifyDBClusterSnapshotAttributeRequestLib request)
        {
            return CallRDS("AmazonCompute::ModifyDBClusterSnapshotAttribute", regionName, rds => rds.ModifyDBClusterSnapshotAttribute(request));
        }

        public bool ModifyDBSnapshotAttribute(string regionName, SDBModifyDBSnapshotAttributeRequestLib request)
        {
            return CallRDS("AmazonCompute::ModifyDBSnapshotAttribute", regionName, rds => rds.ModifyDBSnapshotAttribute(request));
        }

        public bool CreateDBInstance(string regionName, SDBCreateDBInstanceRequestLib request)
        {
            return CallRDS("AmazonCompute::CreateDBInstance", regionName, rds => rds.CreateDBInstance(request));
        }

        public bool RestoreDBSnapshot(string regionName, SDBRestoreDBInstanceFromDBSnapshotRequestLib request)
        {
            return CallRDS("AmazonCompute::RestoreDBSnapshot", regionName, rds => rds.RestoreDBSnapshot(request));
        }

        public bool RestoreDBClusterSnapshot(string regionName, SDBRestoreDBClusterFromSnapshotRequestLib request)
        {
            return CallRDS("AmazonCompute::RestoreDBClusterSnapshot", regionName, rds => rds.RestoreDBClusterSnapshot(request));
        }

        // Runs one RDS wrapper call in the region; the wrapper logs its failures and keeps the reason in its m_lastErrorString.
        private bool CallRDS(string function, string region, Func<AmazonSDKWrapperRDSClient, bool> call)
        {
            try
            {
                AmazonSDKWrapperRDSClient rds = GetRDSWrapper(region);
                // Cleared first, so a reason left over from an earlier call is not reported for
                // this one.
                rds.m_lastErrorString = "";
                if (call(rds))
                    return true;
                // Uses the wrapper's own reason when it gave one, and otherwise a generic
                // "<function> failed.".
                m_lastErrorString = String.IsNullOrEmpty(rds.m_lastErrorString) ? function + " failed." : rds.m_lastErrorString;
                return false;
            }
            catch (Exception ex)
            {
                SetError(function, ex);
                return false;
            }
        }

        /// <summary>
        /// The region variable is captured by both lambdas, so DatabaseWrapper's ref update makes
        /// info.region the resolved name.
        /// </summary>
        public int RefreshDynamoTableInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            return Refresh("AmazonCompute::RefreshDynamoTableInfoList", ref m_dynamoTableInfoList, () =>
            {
                AmazonSDKWrapperDynamoClient dynamo = DatabaseWrapper(m_connection.m_dynamoWrapper, "DynamoDB", ref region, m_connection.m_defaultDynamoRegion, (w, r) => w.SetServiceURL(r));
                return dynamo.ListTables(tagName, tagValue, GetAccountIdForTag(tagName)).Select(tableName =>
                {
                    // One DescribeTable call per listed table name, which supplies size, item
                    // count and creation time.
                    TableDescription table = dynamo.DescribeTable(tableName);
                    SDynamoTableInfoLib info = new SDynamoTableInfoLib();
                    info.region = region;
                    info.tableName = table.TableName;
                    info.tableId = table.TableId;
                    info.tableArn = table.TableArn;
                    info.tableSize = table.TableSizeBytes.GetValueOrDefault();
                    info.itemCount = table.ItemCount.GetValueOrDefault();
                    info.createdTime = table.CreationDateTime.GetValueOrDefault();
                    return info;
                }).ToList();
            });
        }

        /// <summary>
        /// The overloads without a region, here and below, pass "", which DatabaseWrapper turns
        /// into the service's default region.
        /// </summary>
        public int RefreshDynamoTableInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            return RefreshDynamoTableInfoList(nBasicPropFlags, nExPropFlags, "", tagName, tagValue);
        }

        public List<SDynamoTableInfoLib> GetDynamoTableInfoList()
        {
            return m_dynamoTableInfoList;
        }

        private AmazonSDKWrapperDocumentDBClient GetDocDBWrapper(ref string region)
        {
            return DatabaseWrapper(m_connection.m_DocDBWrapper, "DocumentDB", ref region, m_connection.m_defaultDocDBRegion, (w, r) => w.SetServiceURL(r));
        }

        /// <summary>
        /// GetDocDBWrapper runs before the Select lambda, and the ref update is visible to it, so
        /// info.region is the resolved region even when "" was passed.
        /// </summary>
        public int RefreshDocDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            return Refresh("AmazonCompute::RefreshDocDBInstanceInfoList", ref m_docDBInstanceInfoList, () =>
                GetDocDBWrapper(ref region).ListDBInstances(tagName, tagValue, GetAccountIdForTag(tagName)).Select(instance =>
                {
                    SDocDBInstanceInfoLib info = CopyFields<SDocDBInstanceInfoLib>(instance);
                    info.Endpoint = instance.Endpoint == null ? "" : instance.Endpoint.Address;
                    info.DBSubnetGroup = instance.DBSubnetGroup == null ? "" : instance.DBSubnetGroup.DBSubnetGroupName;
                    info.VpcSecurityGroup = String.Join(",", instance.VpcSecurityGroups.Select(g => g.VpcSecurityGroupId));
                    info.region = region;
                    return info;
                }).ToList());
        }

        public int RefreshDocDBInstanceInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            return RefreshDocDBInstanceInfoList(nBasicPropFlags, nExPropFlags, "", tagName, tagValue);
        }

        public List<SDocDBInstanceInfoLib> GetDocDBInstanceInfoList()
        {
            return m_docDBInstanceInfoList;
        }

        public int RefreshDocDBClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            return Refresh("AmazonCompute::RefreshDocDBClusterInfoList", ref m_docDBClusterInfoList, () =>
                GetDocDBWrapper(ref region).ListDBClusters(tagName, tagValue, GetAccountIdForTag(tagName)).Select(cluster =>
                {
                    SDocDBClusterInfoLib info = CopyFields<SDocDBClusterInfoLib>(cluster);
                    info.VpcSecurityGroup = String.Join(",", cluster.VpcSecurityGroups.Select(g => g.VpcSecurityGroupId));
                    info.region = region;
                    return info;
                }).ToList());
        }

        public int RefreshDocDBClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            return RefreshDocDBClusterInfoList(nBasicPropFlags, nExPropFlags, "", tagName, tagValue);
        }

        public List<SDocDBClusterInfoLib> GetDocDBClusterInfoList()
        {
            return m_docDBClusterInfoList;
        }

        public bool DeleteDocDBClusterSnapshot(string region, string snapshotIdentifier)
        {
            try
            {
                if (GetDocDBWrapper(ref region).DeleteDBClusterSnapshots(snapshotIdentifier))
                    return true;
                // The wrapper returned false without throwing. This fixed message is the only
                // reason the caller gets.
                m_lastErrorString = "Failed to delete DocumentDB cluster snapshot " + snapshotIdentifier;
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::DeleteDocDBClusterSnapshot", ex);
            }
            return false;
        }

        public int RefreshDocDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue, string snapshotIdentifier)
        {
            return Refresh("AmazonCompute::RefreshDocDBClusterSnapshotInfoList", ref m_docDBSnapshotInfoList, () =>
                GetDocDBWrapper(ref region).ListDBClusterSnapshots(tagName, tagValue, GetAccountIdForTag(tagName), snapshotIdentifier)
                    .Select(s => CopyFields<SDocDBClusterSnapshotInfoLib>(s)).ToList());
        }

        public int RefreshDocDBClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            return RefreshDocDBClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, "", tagName, tagValue, "");
        }

        public List<SDocDBClusterSnapshotInfoLib> GetDocDBSnapShotInfoList()
        {
            return m_docDBSnapshotInfoList;
        }

        private AmazonSDKWrapperRedshiftClient GetRedshiftWrapper(ref string region)
        {
            return DatabaseWrapper(m_connection.m_redShiftWrapper, "Redshift", ref region, m_connection.m_defaultRedshiftRegion, (w, r) => w.SetServiceURL(r));
        }

        public int RefreshRedshiftClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue)
        {
            return Refresh("AmazonCompute::RefreshRedshiftClusterInfoList", ref m_redshiftClusterInfoList, () =>
                GetRedshiftWrapper(ref region).ListClusters(tagName, tagValue, GetAccountIdForTag(tagName)).Select(cluster =>
                {
                    SRedshiftClusterInfoLib info = CopyFields<SRedshiftClusterInfoLib>(cluster);
                    info.VpcSecurityGroup = String.Join(",", cluster.VpcSecurityGroups.Select(g => g.VpcSecurityGroupId));
                    info.region = region;
                    return info;
                }).ToList());
        }

        public int RefreshRedshiftClusterInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            return RefreshRedshiftClusterInfoList(nBasicPropFlags, nExPropFlags, "", tagName, tagValue);
        }

        public List<SRedshiftClusterInfoLib> GetRedshiftClusterInfoList()
        {
            return m_redshiftClusterInfoList;
        }

        public bool DeleteRedshiftClusterSnapshots(string region, string snapshotIdentifier)
        {
            try
            {
                if (GetRedshiftWrapper(ref region).DeleteClusterSnapshots(snapshotIdentifier))
                    return true;
                m_lastErrorString = "Failed to delete Redshift cluster snapshot " + snapshotIdentifier;
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::DeleteRedshiftClusterSnapshots", ex);
            }
            return false;
        }

        public int RefreshRedshiftClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string region, string tagName, string tagValue, string snapshotIdentifier)
        {
            return Refresh("AmazonCompute::RefreshRedshiftClusterSnapshotInfoList", ref m_redshiftSnapshotInfoList, () =>
                GetRedshiftWrapper(ref region).ListClusterSnapshots(tagName, tagValue, GetAccountIdForTag(tagName), snapshotIdentifier)
                    .Select(s => CopyFields<SRedshiftClusterSnapshotInfoLib>(s)).ToList());
        }

        public int RefreshRedshiftClusterSnapshotInfoList(ulong nBasicPropFlags, int nExPropFlags, string tagName, string tagValue)
        {
            return RefreshRedshiftClusterSnapshotInfoList(nBasicPropFlags, nExPropFlags, "", tagName, tagValue, "");
        }

        public List<SRedshiftClusterSnapshotInfoLib> GetRedshiftClusterSnapshotInfoList()
        {
            return m_redshiftSnapshotInfoList;
        }

        // Copies each public field of T from the source's property of the same name (case aside), lists and nested structs included.
        private static T CopyFields<T>(object source) where T : struct
        {
            // Works on a boxed copy of T and unboxes it at the end. Reflection SetValue on the box
            // changes the box itself, which would not happen with a plain struct variable.
            return (T)CopyFields(typeof(T), source);
        }

        private static object CopyFields(Type type, object source)
        {
            // Creates a default instance of the target type. Fields that receive no value keep
            // their defaults.
            object target = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields())
            {
                // The property name is matched without case, so a field named
                // "dbInstanceIdentifier" takes property "DBInstanceIdentifier".
                PropertyInfo property = source.GetType().GetProperty(field.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                object value = property == null ? null : property.GetValue(source);
                // A missing property or a null value leaves the field at its default.
                if (value == null)
                    continue;
                // Values are applied in three ways: an assignable value is stored as is; an
                // enumerable value for a generic field fills a new list, each item copied as is or
                // recursively; and an object value for a non-primitive struct field is copied
                // recursively. Any other mismatch is left at its default.
                if (field.FieldType.IsInstanceOfType(value))
                    field.SetValue(target, value);
                else if (field.FieldType.IsGenericType && value is System.Collections.IEnumerable)
                {
                    // The first generic argument is the element type, for example X in List<X>.
                    Type itemType = field.FieldType.GetGenericArguments()[0];
                    System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(field.FieldType);
                    foreach (object item in (System.Collections.IEnumerable)value)
                        list.Add(itemType.IsInstanceOfType(item) ? item : CopyFields(itemType, item));
                    field.SetValue(target, list);
                }
                else if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive && !value.GetType().IsValueType && !(value is string))
                    field.SetValue(target, CopyFields(field.FieldType, value));
            }
            return target;
        }

        // EBS direct APIs
        public List<SSnapshotBlockInfoLib> ListAllSnapshotBlocks(string snapshotId, string region, out int blockSize, out long volumeSize)
        {
            // The out values and the reason are reset first, so an empty list with an empty reason
            // means the snapshot has no blocks.
            blockSize = 0;
            volumeSize = 0;
            m_lastErrorString = "";
            try
            {
                // A full listing has no earlier snapshot, so previoustoken is always "".
                return m_connection.m_EBSClientWrapper.ListSnapshotBlocks(snapshotId, region, out blockSize, out volumeSize)
                    .Select(b => new SSnapshotBlockInfoLib { index = b.BlockIndex, token = b.BlockToken, previoustoken = "" }).ToList();
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::ListAllSnapshotBlocks", ex);
            }
            return new List<SSnapshotBlockInfoLib>();
        }

        /// <summary>
        /// Blocks that differ between the two snapshots. token reads the block from the second
        /// snapshot, and previoustoken reads it from the first.
        /// </summary>
        public List<SSnapshotBlockInfoLib> ListChangedSnapshotBlocks(string firstSnapshotId, string secondSnapshotId, string region, out int blockSize, out long volumeSize)
        {
            blockSize = 0;
            volumeSize = 0;
            m_lastErrorString = "";
            try
            {
                return m_connection.m_EBSClientWrapper.ListChangedBlocks(firstSnapshotId, secondSnapshotId, region, out blockSize, out volumeSize)
                    .Select(b => new SSnapshotBlockInfoLib { index = b.BlockIndex, token = b.SecondBlockToken, previoustoken = b.FirstBlockToken }).ToList();
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::ListChangedSnapshotBlocks", ex);
            }
            return new List<SSnapshotBlockInfoLib>();
        }

        /// <summary>
        /// Reads one block into buffer. A buffer that is large enough is reused, so it may be
        /// longer than the block; the caller knows the block size.
        /// </summary>
        public bool GetBlockFromSnapshot(string snapshotId, string region, long index, string token, ref byte[] buffer)
        {
            try
            {
                GetSnapshotBlockResponse response = m_connection.m_EBSClientWrapper.GetBlockFromSnapshot(snapshotId, region, index, token);
                using (MemoryStream data = new MemoryStream())
                {
                    // The response stream is copied whole before any of it is written into buffer.
                    response.BlockData.CopyTo(data);
                    // The buffer is replaced only when missing or too small, which lets
                    // ReadFromSnapshot reuse one block buffer for every block it reads.
                    if (buffer == null || buffer.Length < data.Length)
                        buffer = new byte[data.Length];
                    // Rewound because CopyTo left the position at the end.
                    data.Position = 0;
                    data.Read(buffer, 0, (int)data.Length);
                }
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::GetBlockFromSnapshot", ex);
                return false;
            }
            return true;
        }

        // Reads [offset, offset + length) of the snapshot through the block cache of FillSnapshotAccessInfo; blocks never written read as zeros.
        public bool ReadFromSnapshot(string snapshotId, string region, long offset, long length, ref byte[] buffer)
        {
            try
            {
                AmazonSDKWrapperBlockSnapshotClient ebs = m_connection.m_EBSClientWrapper;
                // The block size comes from the access info kept for the snapshot id. A size of 0
                // or less means none is kept for it.
                long blockSize = ebs.GetSnapshotBlockSize(snapshotId);
                if (blockSize <= 0)
                    throw new InvalidOperationException("No access info for snapshot " + snapshotId + ". Call FillSnapshotAccessInfo first.");
                // The buffer is reused when it can hold length bytes. Bytes from length onward are
                // left as they were.
                if (buffer == null || buffer.Length < length)
                    buffer = new byte[length];
                // Shared by every block read in the loop, so only the first read allocates.
                byte[] block = null;
                for (long position = offset; position < offset + length; )
                {
                    // For a block size of 524,288, offset 524,000 and length 1,000: block 0 gives
                    // 288 bytes from in-block offset 524,000, then block 1 gives the other 712
                    // bytes from offset 0.
                    long index = position / blockSize;
                    long inBlock = position % blockSize;
                    long count = Math.Min(blockSize - inBlock, offset + length - position);
                    string token = ebs.GetSnapshotBlockToken(snapshotId, index);
                    // A block with no token was never written, so its part of the buffer is zeroed
                    // instead of fetched.
                    if (String.IsNullOrEmpty(token))
                        Array.Clear(buffer, (int)(position - offset), (int)count);
                    else if (GetBlockFromSnapshot(snapshotId, region, index, token, ref block))
                        Array.Copy(block, inBlock, buffer, position - offset, count);
                    else
                        return false;
                    // Each step ends at a block boundary or at the end of the range, so every
                    // iteration after the first starts at in-block offset 0.
                    position += count;
                }
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::ReadFromSnapshot", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prepares the block information that ReadFromSnapshot reads, which holds block size and
        /// tokens keyed by snapshot id. It must run before reading a snapshot.
        /// </summary>
        public bool FillSnapshotAccessInfo(string snapshotId, string region)
        {
            try
            {
                return m_connection.m_EBSClientWrapper.FillSnapshotAccessInfo(snapshotId, region);
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::FillSnapshotAccessInfo", ex);
                return false;
            }
        }

        /// <summary>
        /// The call is not wrapped in a try, so an exception from the wrapper reaches the caller.
        /// </summary>
        public bool ClearSnapshotAccessInfo(string snapshotId)
        {
            return m_connection.m_EBSClientWrapper.ClearSnapshotAccessInfo(snapshotId);
        }

        /// <summary>
        /// The first step of writing a snapshot. The returned id is then used by PutSnapshotBlock
        /// for each block and by CompleteSnapshot.
        /// </summary>
        public bool StartSnapshot(string region, long size, ref string snapshotId)
        {
            try
            {
                snapshotId = m_connection.m_EBSClientWrapper.StartSnapshot(region, size).SnapshotId;
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::StartSnapshot", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one block at index. dataLength and checkSum describe the bytes in data, and an
        /// exception becomes false with the reason set.
        /// </summary>
        public bool PutSnapshotBlock(string snapshotId, string region, int index, Stream data, int dataLength, string checkSum)
        {
            try
            {
                m_connection.m_EBSClientWrapper.PutSnapshotBlock(snapshotId, region, index, data, dataLength, checkSum);
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::PutSnapshotBlock", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ends the write sequence. changedCount is the number of blocks written since
        /// StartSnapshot.
        /// </summary>
        public bool CompleteSnapshot(string snapshotId, string region, int changedCount)
        {
            try
            {
                m_connection.m_EBSClientWrapper.CompleteSnapshot(snapshotId, region, changedCount);
            }
            catch (Exception ex)
            {
                SetError("AmazonCompute::CompleteSnapshot", ex);
                return false;
            }
            return true;
        }

        #endregion
    }
}
