/*
 * Wraps EC2, key-management and Systems Manager calls, plus a role lookup, all made through one
 * shared connection. Most operations return a bool, log any exception and leave its message in a
 * last-error field that callers read afterwards through GetLastErrorString. Several methods point
 * the EC2 wrapper at another region and reset it to the connection's default region in a finally
 * block, so that endpoint is state shared by every call. Restores run as a chain: check or pick an
 * image, build network, tag and disk specs, launch, wait for running, stop, optionally remove the
 * new disks, then adjust attributes.
 */
#region Using Directives

using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;
using CVPIWrapper = CVVSWrapperLibManaged.CVPIWrapper;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.SimpleSystemsManagement.Model;
using Instance = Amazon.EC2.Model.Instance;

#endregion

namespace AmazonSDKWrapper
{
    /// <summary>
    /// Holds no AWS client of its own. Every call goes through m_amazonConnection's wrappers,
    /// m_amazonUtils supplies the wait and poll helpers, and m_amazonCompute reads instance details
    /// back into SVMInfoLib records. No locking is done. Calls change both the wrapper's region
    /// endpoint and m_lastErrorString, so concurrent calls on one instance share and overwrite
    /// both.
    /// </summary>
    public class InstanceOperations
    {
        /// <summary>
        /// Shared connection whose EC2 wrapper endpoint is switched per region by several methods
        /// and reset to m_defaultEC2Region in finally blocks.
        /// </summary>
        private AmazonConnection m_amazonConnection = null;
        private CVVSWrapperLibManaged.EvDebugWrapper m_logger = null;
        /// <summary>
        /// Supplies helpers that take the wanted state by ref and write back the state actually
        /// reached, plus password decryption and retry helpers.
        /// </summary>
        private AmazonUtils m_amazonUtils = null;
        /// <summary>
        /// Reads an instance's disks, interfaces and OS back into an SVMInfoLib, and turns image
        /// descriptions into SVMInfoLib records.
        /// </summary>
        private AmazonCompute m_amazonCompute = null;
        /// <summary>
        /// Only RestoreVM, RestoreToExistingVM, CreateVirtualMachine and EditVirtualMachine clear
        /// this on entry. Every other method writes it only on failure, so after a success it can
        /// still hold an earlier message.
        /// </summary>
        private string m_lastErrorString;

        /// <summary>
        /// Stores the four collaborators as given, without null checks; later calls dereference
        /// them directly.
        /// </summary>
        public InstanceOperations(AmazonConnection connection, AmazonUtils _utils, CVVSWrapperLibManaged.EvDebugWrapper _logger
           , AmazonCompute _compute)
        {
            m_amazonConnection = connection;
            m_logger = _logger;
            m_amazonUtils = _utils;
            m_amazonCompute = _compute;
        }

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Separator between values packed into one tag value, such as "v1#v2". SetTagValue appends
        /// with the literal "#", which is the same character, and DeleteTagValue splits on it.
        /// </summary>
        const char tagMultiValueSeperator = '#';
        /// <summary>
        /// Marker tag key added to instances, volumes and snapshots that this class creates or
        /// releases. DetachOSDisk and DeleteAMI also write it as a Name value, and DeleteVM's
        /// permission message refers to it.
        /// </summary>
        const string awsResourceTag = "_GX_BACKUP_";
        const string EBS_SNAPSHOT_TAGGING_WAIT_TIME = "nEBSSnapshotTaggingWaitTime";
        /// <summary>
        /// Registry value name that ModifyVolume reads to learn how many times to retry a failed
        /// volume modification.
        /// </summary>
        const string EXCEPTION_RETRY_COUNT = "nAWSExceptionRetryAttempts";
        // Reserved key names should not be set for EC2 instance tags.
        // https://docs.aws.amazon.com/general/latest/gr/aws_tagging.html#tag-conventions
        const string reservedKeyStartsWith = "aws:";

        /// <summary>
        /// Opens one inbound tcp port for clientIPAddress on the group: 3389 when instanceType
        /// contains "Windows", otherwise 22. Success means the response carries metadata. Any
        /// exception, including one from a null instanceType, is logged, stored as the last error,
        /// and returns false.
        /// </summary>
        public bool OpenSecurityGroupPort(string securityGroup, string clientIPAddress, string instanceType)
        {
            string methodName = "InstanceOperations::OpenSecurityGroupPort";
            AuthorizeSecurityGroupIngressResponse response = new AuthorizeSecurityGroupIngressResponse();

            try
            {
                // Contains is case-sensitive, so "Windows Server" opens 3389-3389, while "windows"
                // or "Linux" opens 22-22.
                if (instanceType.Contains("Windows"))
                    response = m_amazonConnection.m_EC2Wrapper.AuthorizeSecurityGroup(securityGroup, 3389, 3389, clientIPAddress, "tcp");
                else
                    response = m_amazonConnection.m_EC2Wrapper.AuthorizeSecurityGroup(securityGroup, 22, 22, clientIPAddress, "tcp");

                m_logger.Debug(methodName, "Authorize Security Groups response XML [{0}]", response.ToString());

                // A response without ResponseMetadata counts as a failed request but records no
                // error message.
                if (response.ResponseMetadata != null)
                    return true;

                return false;
            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as any listed group has a rule that reaches port 22 or 3389, or
        /// allows every protocol, from anywhere or from rdpClientIP. Otherwise, or on any
        /// exception, returns false. Null group entries are skipped.
        /// </summary>
        public bool CheckSecurityGroupPorts(List<string> securityGroupsList, string rdpClientIP)
        {
            string methodName = "InstanceOperations::CheckSecurityGroupPorts";
            try
            {

                List<SecurityGroup> secGroupList = new List<SecurityGroup>();
                // wrapper call to fetch the security group.
                secGroupList = m_amazonConnection.m_EC2Wrapper.DescribeSecurityGroupsWithGroupId(securityGroupsList, false);

                foreach (SecurityGroup group in secGroupList)
                {
                    if (group != null)
                    {
                        List<IpPermission> ipPermissions = group.IpPermissions;
                        foreach (IpPermission ipPermission in ipPermissions)
                        {
                            // A rule is skipped unless its protocol is "-1" (all traffic) or its
                            // port range covers 22 or 3389. For example, tcp 80-443 is skipped,
                            // while tcp 0-65535 and tcp 3389-3389 are checked; a "-1" rule is
                            // checked whatever its ports.
                            if (ipPermission.IpProtocol != "-1" && !(ipPermission.FromPort <= 22 && ipPermission.ToPort >= 22) && !(ipPermission.FromPort <= 3389 && ipPermission.ToPort >= 3389))
                                continue;

                            // Only IPv4 ranges are examined; IPv6 ranges on the same rule never
                            // count.
                            foreach (IpRange range in ipPermission.Ipv4Ranges)
                            {
                                // A range open to every IPv4 source already lets any client reach
                                // the port, so no further match is needed.
                                if (range.CidrIp.Equals("0.0.0.0/0"))
                                    return true;
                                // Plain string equality, so rdpClientIP must be written exactly as
                                // the stored CIDR text, prefix length included. A bare address
                                // does not match a range that contains it.
                                if (range.CidrIp.Equals(rdpClientIP))
                                    return true;
                            }
                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }
            return false;
        }

        /// <summary>
        /// To get the password for the windows instance
        /// </summary>
        /// <param name="strVMName"></param>
        /// <param name="strVMGuid"></param>  
        /// <returns></returns>
        public string GetPassword(string strVMName, string strVMGuid, string strRsaPrivateKey)
        {
            // Reads the encrypted password data for the instance whose id is strVMGuid and
            // decrypts it with the caller's PEM private key. Returns null both while EC2 has no
            // password data yet and on any error; only m_lastErrorString tells the two apart.
            string methodName = "InstanceOperations::GetPassword";
            GetPasswordDataResponse response = new GetPasswordDataResponse();

            try
            {
                response = m_amazonConnection.m_EC2Wrapper.GetPasswordData(strVMGuid);
                // A null response or empty data means no password is available yet; no error is
                // recorded for that case.
                if (String.IsNullOrEmpty(response?.PasswordData))
                    return null;

                string decryptedPassword = "";
                decryptedPassword = m_amazonUtils.DecryptPasswordUsingPem(response.PasswordData, strRsaPrivateKey);
                return decryptedPassword;
            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }
            return null;
        }

        public bool SetTagValue(string resourceId, string key, string value, bool overWrite = false)
        {
            // With overWrite the tag is replaced. Otherwise the current value is read and the new
            // one appended after '#'. Current "a" plus "b" gives "a#b", an empty current value
            // gives "b", and an empty new value on current "a" gives "a#". Duplicates are not
            // checked, so adding "a" to "a" gives "a#a". Returns true on success and false on any
            // exception.
            string methodName = "InstanceOperations::SetTagValue";
            try
            {
                if (overWrite)
                    m_amazonConnection.m_EC2Wrapper.setTag(resourceId, key, value);
                else
                {
                    string currValue = "";

                    m_amazonConnection.m_EC2Wrapper.GetTagValue(resourceId, key, ref currValue);

                    m_amazonConnection.m_EC2Wrapper.setTag(resourceId, key, String.IsNullOrEmpty(currValue) ? value : currValue + "#" + value);
                }
                return true;
            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());

                AmazonEC2Exception ae = e as AmazonEC2Exception;

                // EC2 may reject a key starting with "aws:" with InvalidParameterValue. That
                // rejection is only logged and leaves m_lastErrorString untouched, so a reserved
                // key does not overwrite an earlier error message; the method still returns false.
                if (ae != null && ae.ErrorCode == "InvalidParameterValue" && key.StartsWith(reservedKeyStartsWith))
                    m_logger.Debug(methodName, "Error - Tag keys starting with '{0}' are reserved for internal use, is ignored", reservedKeyStartsWith);
                else
                    m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }
            return false;
        }

        public bool GetTagValue(string resourceId, string key, ref string value)
        {
            // Clears value before the lookup so that a failed call hands back an empty string
            // rather than the caller's old content. True only means the lookup did not throw.
            string methodName = "InstanceOperations::GetTagValue";
            value = "";
            try
            {
                m_amazonConnection.m_EC2Wrapper.GetTagValue(resourceId, key, ref value);

                return true;
            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }
            return false;
        }

        public bool DeleteTagValue(string resourceId, string key, string value, bool deleteEntireKey = true)
        {
            // With deleteEntireKey, the wrapper's DeleteTag decides the result. Otherwise one
            // value is removed from a '#'-joined list and the rest written back. "a#b#a" minus "a"
            // leaves "b"; removing the only value writes an empty string, so the key stays on the
            // resource with no value.
            string methodName = "InstanceOperations::DeleteTagValue";
            try
            {
                if (deleteEntireKey)
                {
                    //Delete the Key-Value pair from the resourceId
                    return m_amazonConnection.m_EC2Wrapper.DeleteTag(resourceId, key, value);
                }
                else
                {
                    //Delete only the Value from the Key (Value is multi-valued attr "v1#v2#...#vn")
                    string currValue = "";
                    string deleteValue = value;
                    string newValue = "";

                    m_logger.Debug(methodName, "Value to be deleted {0}", value);

                    //Get the multi-value tag from the resourceId
                    m_amazonConnection.m_EC2Wrapper.GetTagValue(resourceId, key, ref currValue);

                    // Nothing stored means nothing to remove; returns true without writing.
                    if (String.IsNullOrEmpty(currValue))
                    {
                        return true;
                    }

                    // Split keeps empty pieces. A leading empty piece is dropped on rebuild
                    // because no separator is added while newValue is still empty, so "#b" becomes
                    // "b".
                    string[] tokens = currValue.Split(tagMultiValueSeperator);

                    foreach (string token in tokens)
                    {
                        // Every matching token is removed, not just the first; the match is exact
                        // and case-sensitive.
                        if (!token.Equals(deleteValue))
                        {
                            //Adding to the new value
                            if (!String.IsNullOrEmpty(newValue))
                            {
                                // The separator goes in only between kept tokens, so the result
                                // never starts with '#': keeping "b" and "c" builds "b", then
                                // "b#c".
                                newValue += tagMultiValueSeperator;
                            }
                            newValue += token;
                        }
                    }

                    m_logger.Debug(methodName, "Existing value {0} New value {1}", currValue, newValue);

                    // Written even when nothing matched, which rewrites the same value.
                    m_amazonConnection.m_EC2Wrapper.setTag(resourceId, key, newValue);

                }

                return true;
            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }
            return false;
        }

        public bool GetTagList(string region, string resourceType, string resourceId, string key, string value, ref List<KeyValuePair<string, string>> KeyValuePair)
        {
            // Appends each returned tag to the caller's list without clearing it first, so
            // repeated calls accumulate entries and the same key can appear twice. A null response
            // or tag list still returns true. Exceptions are logged at debug level only and return
            // false.
            string methodName = "InstanceOperations::GetTagList";
            try
            {
                DescribeTagsResponse response = m_amazonConnection.m_EC2Wrapper.GetTagList(region, resourceType, resourceId, key, value);
                if (response != null && response.Tags != null)
                {
                    foreach (TagDescription td in response.Tags)
                    {
                        KeyValuePair.Add(new KeyValuePair<string, string>(td.Key, td.Value));
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }

            return false;
        }

        /// <summary>
        /// Decides whether RestoreVM may retry a launch with another image. All three must hold:
        /// error code UnsupportedOperation, an inner exception whose message is exactly the HTTP
        /// 400 text, and a message saying the operation is not supported for the instance type. Any
        /// other EC2 error ends the restore.
        /// </summary>
        private bool isRetriableError(AmazonEC2Exception ex)
        {
            if (ex.ErrorCode.Equals("UnsupportedOperation")
                && ex.InnerException.Message.Equals("The remote server returned an error: (400) Bad Request.")
                && ex.Message.Contains("is not supported for the instance type"))
            {
                return true;
            }
            else
                return false;
        }
        
        /// <summary>
        /// Restore vm to AWS
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public bool RestoreVM(ref SVMInfoLib vm, bool detachOsDisk, Dictionary<string, string> TagsDict)
        {
            // Launches a new instance from the backed-up description in vm and keeps its id in
            // vm.strUuid. It resolves interfaces and security groups, checks the role, then tries
            // up to the configured number of launches, each with a validated or freshly picked
            // image. A launch rejected as unsupported for the instance type is retried with
            // another image. Once running, the instance is stopped, its disks are optionally
            // removed, and EBS optimisation is set.
            string methodName = "InstanceOperations::RestoreVM";
            // Cleared so that any message left after this call comes from this run. The
            // missing-role message below can still remain after a true return.
            m_lastErrorString = "";

            try
            {
                List<InstanceNetworkInterfaceSpecification> networkInterfaces = new List<InstanceNetworkInterfaceSpecification>();
                List<string> securityGroups = new List<string>();
                // Besides filling the lists, this clears securityGroups and vm.subnetId for VPC
                // targets, so subnet and groups reach RunInstances only inside the interface
                // specs. For a vpcId of "EC2", both are left as they were.
                populateInstanceAndNetworkInfo(ref vm, ref networkInterfaces, ref securityGroups);

                m_logger.Debug(methodName, "Instance type {0} zone : {1}  Network : {2}  Termination protected : {3}" +
                    " IAM Role : {4} EBS optimized : {5} Image id : {6} OS : [{7}]", vm.instanceType, vm.hostName,
                    vm.vpcId, vm.bTerminationProtected ? "True" : "False",vm.iamRole==null?"":vm.iamRole,
                    vm.bOptimizationEnabled?"True":"False", vm.imageId, vm.strGuestOSName);

                string KeyPair = "";
                // Only the first key pair is used; with no key pairs the launch gets an empty key
                // pair name.
                if ((vm.keyPairList != null) && (vm.keyPairList.Count > 0))
                {
                    KeyPair = vm.keyPairList.ElementAt(0).strName;
                    m_logger.Debug(methodName, "Key pair {0} ", KeyPair);
                }


                //Suppose the image is not available in this cycle, try a different AMI
                int nMaxTry = 5;
                // Launch attempts default to 5 unless the registry value nAWSRestoreRetryCount
                // overrides it; the bounds passed accept any int. A value of 0 or less skips the
                // loop entirely, and the method then returns true without launching anything.
                CVPIWrapper cvpi = new CVPIWrapper();
                cvpi.getRegistryValue("nAWSRestoreRetryCount", ref nMaxTry, int.MinValue, int.MaxValue);

                // Image ids already tried and rejected for the instance type. PickAMI skips them
                // when choosing at random.
                List<string> pickedAMIs = new List<string>();

                if (!String.IsNullOrEmpty(vm.iamRole))
                {
                    // The role is checked in vm.strDataCenterName. A missing role is logged and
                    // stored as the last error, then dropped, so the launch goes ahead without a
                    // role rather than failing.
                    bool roleExists = m_amazonConnection.m_IMWrapper.DoesRoleExist(vm.strDataCenterName, vm.iamRole);
                    if (!roleExists)
                    {
                        string role = vm.iamRole;
                        string logStr = String.Format("IAM Role [{0}] does not exist and cannot be restored to [{1}]",
                                                      role, vm.strName);
                        m_logger.Error(methodName, logStr);

                        m_lastErrorString = logStr;

                        // Let us not prevent the entire restore just because we can't find the
                        // role. Set iam role as empty
                        vm.iamRole = "";
                    }
                }
                
                while (nMaxTry > 0)
                {
                    // Decremented before the attempt, so nMaxTry holds the retries still left.
                    // With the default 5, the fifth rejected launch finds 0 left and returns false
                    // instead of retrying.
                    nMaxTry--;
                    try
                    {
                        // May keep the current image, replace it, or clear vm.imageId when no
                        // suitable image is found; a cleared id ends the restore here.
                        PickAMI(ref vm, pickedAMIs);
                        if (String.IsNullOrEmpty(vm.imageId))
                        {
                            m_logger.Error(methodName, "Failed to pick AMI.");
                            m_lastErrorString = "Failed to pick AMI.";
                            return false;
                        }

                        TagSpecification tag = new TagSpecification();
                        // Built fresh on each attempt: Name, the marker tag and the caller's
                        // non-reserved tags, all applied to the instance at launch.
                        PopulateTagList(vm.strName, TagsDict, ref tag);

                        List<Amazon.EC2.Model.BlockDeviceMapping> bdmListForRestore = null;
                        // The boolean result is ignored. If the image's mappings cannot be read,
                        // bdmListForRestore stays null and null is passed to RunInstances.
                        PopulateBlockDeviceMappingForInstance(vm, ref bdmListForRestore);

                        // The security group list and subnet passed here are whatever
                        // populateInstanceAndNetworkInfo left, which is empty for VPC targets.
                        // vm.hostName carries the availability zone.
                        RunInstancesResponse response = m_amazonConnection.m_EC2Wrapper.RunInstances(
                                                                                vm.imageId, vm.instanceType, vm.hostName, KeyPair, securityGroups,
                                                                                vm.subnetId, bdmListForRestore, networkInterfaces, null,
                                                                                vm.bTerminationProtected, vm.iamRole,
                                                                                new List<TagSpecification>() { tag });

                        //Set it to zero to indicate the success
                        nMaxTry = 0;

                        // Reached only after RunInstances returned, and nMaxTry was just set to 0,
                        // so no exception from here on is retried. Only the first instance in the
                        // reservation is used.
                        Amazon.EC2.Model.Instance instance = response.Reservation.Instances[0];
                        //Set the Guid
                        vm.strUuid = instance.InstanceId;

                        m_logger.Debug(methodName, "Creating instance {0}", instance.InstanceId);

                        //Wait for Creation
                        String final_status_check = InstanceStateName.Running;
                        // WaitForTask gets the wanted state by ref and writes back the state
                        // reached. Any state other than running fails the restore, leaving
                        // vm.strUuid set to the new instance.
                        m_amazonUtils.WaitForTask(instance.InstanceId, vm.strDataCenterName, ref final_status_check);

                        if (final_status_check != InstanceStateName.Running)
                        {
                            m_lastErrorString = "Instance failed to start.";
                            m_logger.Debug(methodName, m_lastErrorString);
                            return false;
                        }

                        //Power off the instance as we are detaching the root
                        PowerOffVM("", instance.InstanceId, vm.strDataCenterName);

                        // PowerOffVM above throws a plain Exception when the stop fails. That
                        // skips the AmazonEC2Exception handler and lands in the outer catch, so
                        // the restore returns false without retrying. With detachOsDisk, the new
                        // instance's disks are read back and removed.
                        if (detachOsDisk)
                        {
                            VMInfoFlags propertiesFlag = VMInfoFlags.E_ADD_HARD_DISK_INFO;
                            SVMInfoLib tempvminfo = new SVMInfoLib();
                            // Fails when the read fails or comes back without an instance id.
                            if ((m_amazonCompute.GetVMInfoForVM("", instance.InstanceId, "", "", (ulong)propertiesFlag, 0, ref tempvminfo) == false) || String.IsNullOrEmpty(tempvminfo.strUuid))
                            {
                                m_lastErrorString = "Failed to get instance properties.";
                                m_logger.Debug(methodName, m_lastErrorString);
                                return false;
                            }

                            // DetachOSDisk detaches and deletes every disk of the new instance,
                            // the boot disk and all others alike.
                            if (DetachOSDisk(ref vm, ref tempvminfo) == false)
                            {
                                m_lastErrorString = "Failed to detach OS disk.";
                                return false;
                            }
                        }

                        try
                        {
                            // Applied after the stop. A failure is only logged and the restore
                            // still returns true.
                            m_amazonConnection.m_EC2Wrapper.ModifyInstanceAttribute(vm.strUuid, "EbsOptimized", vm.bOptimizationEnabled, vm.strDataCenterName);
                        }
                        catch (Exception ex)
                        {
                            m_logger.Debug(methodName, "Exception from modify instance attribute [ebsOptimized] {0}", ex.Message);
                        }
                        return true;
                    }
                    catch (AmazonEC2Exception ex)
                    {
                        // Retries only on the unsupported-instance-type error while attempts
                        // remain. The rejected image is remembered and vm.imageId cleared, so
                        // PickAMI searches afresh instead of revalidating it.
                        if (isRetriableError(ex) && nMaxTry > 0)
                        {
                            m_logger.Debug(methodName, "Retrying operation. Exception {0}.", ex.ToString());
                            pickedAMIs.Add(vm.imageId);
                            vm.imageId = "";
                            continue;
                        }
                        else
                        {
                            // Any other EC2 error, or the same error on the last allowed attempt,
                            // ends the restore with EC2's message as the last error.
                            m_logger.Debug(methodName, "Exception {0}", ex.ToString());
                            m_lastErrorString = ex.Message;
                            return false;
                        }
                    }
                }
            }//Try
            catch (System.Exception e)
            {
                m_logger.Debug(methodName, "Exception {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns inside the loop, so later calls
                // start from the default region.
                this.m_amazonConnection.m_EC2Wrapper.SetServiceURL(this.m_amazonConnection.m_defaultEC2Region);
            }

            // Reached only when the loop never ran, which happens when the retry count is 0 or
            // less.
            return true;
        }
        
        public void PopulateTagList(string vmName, Dictionary<string, string> TagsDict, ref TagSpecification tagSpec)
        {
            // Fills tagSpec for an instance: Name set to vmName, the marker key with an empty
            // value, then each caller tag whose key does not start with "aws:". Reserved keys are
            // logged and skipped. A caller key of "Name" or the marker key is added as a second
            // entry rather than replacing the first. Tags are appended, so a reused spec keeps its
            // earlier entries.
            string methodName = "PopulateTagList";

            tagSpec.ResourceType = ResourceType.Instance;
            Amazon.EC2.Model.Tag tag = new Amazon.EC2.Model.Tag("Name", vmName);
            tagSpec.Tags.Add(tag);

            tag = new Amazon.EC2.Model.Tag(awsResourceTag, "");
            tagSpec.Tags.Add(tag);

            if (TagsDict != null && TagsDict.Count != 0)
            {
                foreach (string key in TagsDict.Keys)
                {
                    if (key.StartsWith(reservedKeyStartsWith))
                    {
                        m_logger.Debug(methodName, "Ignore reserved tag key : [{0}], value : [{1}]", key, TagsDict[key]);
                        continue;
                    }
                    tag = new Amazon.EC2.Model.Tag(key, TagsDict[key]);
                    tagSpec.Tags.Add(tag);
                }
            }
        }

        // for volumes in running instance
        private bool PopulateBlockDeviceMappingForInstance(SVMInfoLib vmInfo,
                                                        ref List<Amazon.EC2.Model.BlockDeviceMapping> bdmListForRestore)
        {
            // Takes the image's own block device mappings and edits each EBS mapping backed by a
            // snapshot. From the vm disk whose snapshotId matches, it copies encryption, KMS key,
            // volume type and io1/io2 IOPS. Mappings with no matching disk keep the image's
            // settings. Returns false, leaving the output untouched, when the mappings cannot be
            // read or are null.
            string methodName = "InstanceOperations::PopulateBlockDeviceMappingForInstance";

            string amiId = vmInfo.imageId;

            List<Amazon.EC2.Model.BlockDeviceMapping> bdmList = null;
            if (!GetBlockDeviceMappingsForAMI(amiId, ref bdmList) || bdmList == null)
            {
                m_logger.Error(methodName, "Failed to get block device mappings for AMI: [{0}]", amiId);
                return false;
            }

            foreach (Amazon.EC2.Model.BlockDeviceMapping bdm in bdmList)
            {
                // A null mapping, a missing Ebs block or a missing snapshot id all yield null or
                // empty here, and such entries are left as they are.
                string snapId = bdm?.Ebs?.SnapshotId;

                // skip the ephemeral disks.
                if (String.IsNullOrEmpty(snapId))
                    continue;

                VMHardDisk currentDiskInfo = new VMHardDisk();

                bool bFound = false;
                
                // The first disk with the same snapshot id wins; later duplicates are ignored.
                foreach (VMHardDisk hd in vmInfo.hardDisks)
                {
                    if (hd.snapshotId == snapId)
                    {
                        currentDiskInfo = hd;
                        bFound = true;
                        break;
                    }
                }

                if (bFound)
                {
                    // Encryption is only switched on, never off: an unencrypted disk leaves the
                    // image's setting as it is.
                    if (currentDiskInfo.bEncrypted)
                    {
                        bdm.Ebs.Encrypted = true;
                        if (!String.IsNullOrEmpty(currentDiskInfo.kmsKeyId))
                            bdm.Ebs.KmsKeyId = currentDiskInfo.kmsKeyId;
                    }

                    // The volume type is always taken from a matched disk. IOPS are copied only
                    // for io1 or io2 and only when non-zero, so an io2 disk with 0 IOPS keeps the
                    // image's value.
                    bdm.Ebs.VolumeType = new VolumeType(currentDiskInfo.volumeType);
                    if ((currentDiskInfo.volumeType == "io1" || currentDiskInfo.volumeType == "io2") &&
                         currentDiskInfo.iops != 0)
                        bdm.Ebs.Iops = currentDiskInfo.iops;
                }
            }
            // The list objects returned by the image lookup are handed back, now edited in place.
            bdmListForRestore = bdmList;
            return true;
        }

        public bool DetachOSDisk(ref SVMInfoLib vm, ref SVMInfoLib tmpVmInfo)
        {
            // Tags every disk of tmpVmInfo with the marker key, then detaches and deletes it
            // through HandleDeleteVolume. The boot disk also has the marker appended to its Name
            // tag first. The first failed removal stops the loop and returns false, with earlier
            // disks already deleted.
            string methodName = "InstanceOperations::DetachOSDisk";
            string oldOsDeviceNode = "";

            foreach (VMHardDisk hd in tmpVmInfo.hardDisks)
            {
                //Tag the volume with _GX_BACKUP_.
                SetTagValue(hd.volumeId, awsResourceTag, "", false);

                if (hd.bIsOSDisk)
                {
                    m_logger.Debug(methodName, "Detaching OS disk {0}.", hd.volumeId);

                    oldOsDeviceNode = hd.deviceName;

                    // The Name tag is appended to, so a boot disk named "root" ends up named
                    // "root#_GX_BACKUP_".
                    SetTagValue(hd.volumeId, "Name", awsResourceTag, false);

                    // HandleDeleteVolume waits for the detach to reach the available state before
                    // issuing the delete.
                    if (HandleDeleteVolume(hd.volumeId) == false)
                    {
                        m_logger.Debug(methodName, "Failed to detach OS disk of created instance.");
                        return false;
                    }
                }
                else
                {
                    m_logger.Debug(methodName, "Detaching additional disk {0}.", hd.volumeId);

                    if (HandleDeleteVolume(hd.volumeId) == false)
                    {
                        m_logger.Debug(methodName, "Failed to detach OS disk of created instance.");
                        return false;
                    }
                }
            }

            return true;
        }

        public bool RestoreToExistingVM(ref SVMInfoLib vm, bool detachOSDisk, Dictionary<string, string> TagsDict)
        {
            // Restores into an instance that already exists. It reads the instance's current disks
            // and OS, stops it, optionally removes its disks, renames it, and reconfigures
            // networking. It then overwrites the caller's tags and brings type, role, termination
            // protection and EBS optimisation in line with vm. Network and property failures are
            // only logged, so true can come back with a network error message left in
            // m_lastErrorString.
            string methodName = "InstanceOperations::RestoreToExistingVM";
            m_lastErrorString = "";

            try
            {
                m_logger.Debug(methodName, "Restoring disks to instance {0}", vm.strUuid);

                // The current state read here is what the network and property steps below compare
                // against vm.
                VMInfoFlags propertiesFlag = VMInfoFlags.E_ADD_HARD_DISK_INFO | VMInfoFlags.E_ADD_OS_INFO;
                SVMInfoLib tempvminfo = new SVMInfoLib();

                if ((m_amazonCompute.GetVMInfoForVM("", vm.strUuid, "", "", (ulong)propertiesFlag, 0, ref tempvminfo) == false)
                    || String.IsNullOrEmpty(tempvminfo.strUuid))
                {
                    m_lastErrorString = "Failed to get the properties of existing instance " + vm.strUuid;
                    m_logger.Debug(methodName, m_lastErrorString);
                    return false;
                }

                // Stops the instance before any disk or attribute change. A stop failure throws
                // into the catch below and returns false.
                PowerOffVM("", vm.strUuid, vm.strDataCenterName);

                if (detachOSDisk == true)
                    if (DetachOSDisk(ref vm, ref tempvminfo) == false)
                    {
                        m_lastErrorString = "Failed to detach OS disk.";
                        return false;
                    }

                // Overwrites the Name tag rather than appending to it.
                SetTagValue(vm.strUuid, "Name", vm.strName, true);

                // Not fatal: the restore goes on to tags and properties.
                if (!ConfigureNetworkForInPlaceRestore(vm, tempvminfo))
                {
                    m_lastErrorString = "Failed to restore network configuration.";
                    m_logger.Debug(methodName, "{0}", m_lastErrorString);
                }

                if (TagsDict != null && TagsDict.Count != 0)
                {
                    foreach (string key in TagsDict.Keys)
                    {
                        // Unlike PopulateTagList, this does not filter reserved "aws:" keys.
                        // SetTagValue logs their rejection, and each tag's result is ignored.
                        SetTagValue(vm.strUuid, key, TagsDict[key], true);
                    }
                }

                // Update the instance properties which changed
                UpdateInstancePropertiesForInPlaceRestore(vm, tempvminfo);

                return true;
            }//Try
            catch (System.Exception e)
            {
                m_logger.Debug(methodName, "Exception {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            finally
            {
                this.m_amazonConnection.m_EC2Wrapper.SetServiceURL(this.m_amazonConnection.m_defaultEC2Region);
            }
        }

        private bool UpdateInstancePropertiesForInPlaceRestore(SVMInfoLib vmInfo, SVMInfoLib tempVminfo)
        {
            // Compares the wanted settings in vmInfo with the instance's current ones in
            // tempVminfo and issues one change per difference. Each change has its own try, so one
            // failure does not stop the rest. Returns false if any change failed. Changes target
            // tempVminfo.strUuid, the instance actually read.
            string methodName = "InstanceOperations::UpdateInstancePropertiesForInPlaceRestore";

            bool retVal = true;

            // Changing the instance type needs a stopped instance, which RestoreToExistingVM
            // arranges before calling here.
            if (vmInfo.instanceType != tempVminfo.instanceType)
            {
                try
                {
                     m_amazonConnection.m_EC2Wrapper.ModifyInstanceAttribute(tempVminfo.strUuid, 
                            "instanceType", vmInfo.instanceType);
                }
                catch (Exception ex)
                {
                    m_logger.Debug(methodName, "Exception from modify instance attribute [instanceType] {0}", ex.Message);
                    retVal = false;
                }
            }

            // Runs when at least one side has a role and the two differ. Current empty: add the
            // wanted role. Wanted empty: remove the current one. Both set but different: remove
            // first, and add the new role only if the removal returned a response.
            if ((!String.IsNullOrEmpty(vmInfo.iamRole) || !String.IsNullOrEmpty(tempVminfo.iamRole)) &&
                vmInfo.iamRole != tempVminfo.iamRole)
            {
                m_logger.Debug(methodName, "Change IAM role to {0} from {1}.", vmInfo.iamRole, tempVminfo.iamRole);
                try
                {
                    if (string.IsNullOrEmpty(tempVminfo.iamRole))
                    {
                        m_amazonConnection.m_EC2Wrapper.AddIamRole(tempVminfo.strUuid, vmInfo.iamRole);
                    }
                    else if (string.IsNullOrEmpty(vmInfo.iamRole))
                    {
                        m_amazonConnection.m_EC2Wrapper.RemoveIamRole(tempVminfo.strUuid);
                    }
                    else
                    {
                        var response = m_amazonConnection.m_EC2Wrapper.RemoveIamRole(tempVminfo.strUuid);
                        //If response is not null, we removed the old role successfully.
                        if(response!=null)
                            m_amazonConnection.m_EC2Wrapper.AddIamRole(tempVminfo.strUuid, vmInfo.iamRole);
                        else
                        {
                            m_logger.Debug(methodName, "Failed to remove IAM role {0}.", vmInfo.iamRole);
                            retVal = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Let us not prevent the overall restore just because we can't
                    // update the iam role
                    m_logger.Debug(methodName, "Exception while updating iam role : {0} to {1}. [{2}]",
                    tempVminfo.iamRole, vmInfo.iamRole, ex.Message);
                    retVal = false;
                }
            }

            // DisableApiTermination is set to the wanted protection flag, so true turns
            // termination protection on.
            if (vmInfo.bTerminationProtected != tempVminfo.bTerminationProtected)
            {
                try
                {
                    m_amazonConnection.m_EC2Wrapper.ModifyInstanceAttribute(tempVminfo.strUuid,
                           "DisableApiTermination", vmInfo.bTerminationProtected, vmInfo.strDataCenterName);
                }
                catch (Exception ex)
                {
                    m_logger.Debug(methodName, "Exception from modify instance attribute [DisableApiTermination] {0}", ex.Message);
                    retVal = false;
                }
            }

            if (vmInfo.bOptimizationEnabled != tempVminfo.bOptimizationEnabled)
            {
                try
                {
                    m_amazonConnection.m_EC2Wrapper.ModifyInstanceAttribute(tempVminfo.strUuid, "EbsOptimized", vmInfo.bOptimizationEnabled, vmInfo.strDataCenterName);
                }
                catch (Exception ex)
                {
                    m_logger.Debug(methodName, "Exception from modify instance attribute [ebsOptimized] {0}", ex.Message);
                    retVal = false;
                }
            }

            return retVal;
        }//UpdateInstancePropertiesForInPlaceRestore

        private bool ConfigureNetworkForInPlaceRestore(SVMInfoLib vmInfo, SVMInfoLib tempVminfo)
        {
            // Makes the instance's interfaces match the backup. The backup's security groups go
            // onto the backup's primary interface, and the primary must be unchanged. Interfaces
            // the backup lacks are detached and deleted, and each interface only the backup had is
            // replaced by a new one in its recorded subnet. The first card of each list counts as
            // primary, so an empty list throws and returns false through the catch.
            string methodName = "ConfigureNetworkForInPlaceRestore";
            bool retVal = true;
            try
            {
                //Security groups are not tied to a network interface.
                VMNetworkCardInfoLib metadataNic = vmInfo.networkCards[0];
                VMNetworkCardInfoLib currentNic = tempVminfo.networkCards[0];
                List<string> metadataSecurityGroups = vmInfo.securityGroupList.Select(c => c.strID).ToList();
                //Update primary network interface first.
                m_logger.Debug(methodName, "Updating security groups");
                // Applied before the primary check below, so the groups are set even when the
                // method then returns false.
                if (m_amazonConnection.m_EC2Wrapper.ModifyNetworkInterfaceAttribute(metadataNic.NetworkInterfaceId, metadataSecurityGroups) == false)
                {
                    m_logger.Debug(methodName, "Failed to update security group.");
                    retVal = false;
                }

                // A changed primary ends the method here and skips all secondary-interface work.
                if (currentNic.NetworkInterfaceId != metadataNic.NetworkInterfaceId)
                {
                    m_logger.Debug(methodName, "Primary network interface has changed. Old : {0}, New : {1} ",
                        metadataNic.NetworkInterfaceId, currentNic.NetworkInterfaceId);
                    //Cannot switch primary network interfaces.
                    return false;
                }
                //Check if there's more than one interface that has changed, and if so, detach + delete them.
                //Check how many network cards are on the current VM (excluding primary), as well as how many network cards were at backup time.
                List<string> metadataInterfaces = vmInfo.networkCards.Select(c => c.NetworkInterfaceId).ToList();
                List<string> currentInterfaces = tempVminfo.networkCards.Select(c => c.NetworkInterfaceId).ToList();

                // For example, backup A, B, C and current A, D give interfacesDelta B, C (to
                // recreate) and toDelete D. Except also collapses duplicates within a list.
                List<string> interfacesDelta = metadataInterfaces.Except(currentInterfaces).ToList();
                List<string> toDelete = currentInterfaces.Except(metadataInterfaces).ToList();

                if ((interfacesDelta.Count == 0) && (toDelete.Count == 0))
                {
                    //IDs are equal. No further modification needed.
                    return true;
                }

                foreach (String nic in toDelete)
                {
                    m_logger.Debug(methodName, "Detaching network interface : {0}", nic);
                    // Detaches without force. A failed detach skips the delete for that interface
                    // and marks the result false, but the loop continues.
                    if (DetachNetworkInterface(nic, false) == false)
                    {
                        m_logger.Debug(methodName, "Failed to detach network interface");
                        retVal = false;
                    }
                    else
                    {
                        m_logger.Debug(methodName, "Deleting network interface : {0}", nic);
                        if (DeleteNetworkInterface(nic) == false)
                        {
                            m_logger.Debug(methodName, "Failed to delete network interface");
                            retVal = false;
                        }
                    }
                }

                // Taken before the detach loop ran, so indices freed by detaching still count as
                // used. Indices of newly attached interfaces are added as they are taken.
                List<int> currentIndices = tempVminfo.networkCards.Select(c => c.deviceIndex).ToList();
                //Secondary network interfaces have changed. Create new ones.
                foreach (String nic in interfacesDelta)
                {
                    List<VMNetworkCardInfoLib> vmInfoNetworkCards = vmInfo.networkCards.Where(c => c.NetworkInterfaceId == nic).ToList();
                    // The id must appear exactly once among the backup's cards; duplicates are
                    // skipped and counted as a failure.
                    if ((vmInfoNetworkCards.Count == 0) || (vmInfoNetworkCards.Count > 1))
                    {
                        m_logger.Debug(methodName, "Network interface {0} not found in list of interfaces on instance.", nic);
                        retVal = false;
                        continue;
                    }

                    // Get the next device node available by going through all indices 1-15, and get the
                    // first one that isn't used by another device.
                    int newDeviceIndex = 0;
                    // Scans indices 1 to 14, since index 0 belongs to the primary. With 0, 1 and 3
                    // in use this picks 2; after an attach there, the next new interface gets 4.
                    for (int i = 1; i < 15; i++)
                    {
                        if (currentIndices.Contains(i) == false)
                        {
                            newDeviceIndex = i;
                            break;
                        }
                    }

                    // The scan never picks 0, so 0 means all of 1 to 14 are taken.
                    if (newDeviceIndex == 0)
                    {
                        m_logger.Debug(methodName, "Could not find index for new network interface");
                        retVal = false;
                        continue;
                    }

                    //Create a new network interface in metadata subnet
                    string subnetId = vmInfoNetworkCards[0].SubnetId;

                    m_logger.Debug(methodName, "Creating network interface in subnet: {0}", vmInfoNetworkCards[0].SubnetId);
                    string networkId = "";
                    // Created with no security groups and no private address; only the subnet
                    // comes from the backup card.
                    if (CreateNetworkInterface(subnetId, null, ref networkId) == false)
                    {
                        m_logger.Debug(methodName, "Failed to create network interface");
                        retVal = false;
                    }
                    else
                    {
                        // Device index must be unique. We are trying to get the unused device index.
                        m_logger.Debug(methodName, "Attach created network inteface {0} onto instance {1} at index {2}.",
                            networkId, tempVminfo.strUuid, newDeviceIndex);

                        //Attach the network interface to the instance, at the appropriate device index.
                        if (AttachNetworkInterface(networkId, tempVminfo.strUuid, newDeviceIndex) == false)
                        {
                            // A failed attach leaves the created interface unattached, and its
                            // index stays free for the next one.
                            m_logger.Debug(methodName, "Failed to attach network interface");
                            retVal = false;
                        }
                        else
                            currentIndices.Add(newDeviceIndex);    // this network card is taken up
                    }
               }
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception : {0}",e.ToString());
                retVal = false;
            }
            return retVal;
        }//ConfigureNetworkForInPlaceRestore

        private bool CreateNetworkInterface(string subnetId, List<string> secGroupList, ref string networkId)
        {
            // Returns false, leaving networkId unchanged, when the wrapper returns null or throws.
            // The exception is only logged, not stored as the last error.
            string methodName = "InstanceOperations::CreateNetworkInterface";
            try
            {
                CreateNetworkInterfaceResponse response = m_amazonConnection.m_EC2Wrapper.CreateNetworkInterface(subnetId, secGroupList);
                if (response == null)
                    return false;
                networkId = response.NetworkInterface.NetworkInterfaceId;
                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                return false;
            }
        }

        private bool AttachNetworkInterface(string networkInterfaceId, string instanceId, int deviceIndex)
        {
            // Attaches at the given device index. Failures are logged only and do not set
            // m_lastErrorString.
            string methodName = "InstanceOperations::AttachNetworkInterface";
            try
            {
                m_amazonConnection.m_EC2Wrapper.AttachNetworkInterface(networkInterfaceId, instanceId, deviceIndex);
                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// This function populates instance level and network interface level details that are required to spin a VM
        /// and sets it on List<InstanceNetworkInterfaceSpecification> networkInterfaces , List<string> securityGroups.
        /// These parameters are later used to spin the VM.
        /// </summary>
        /// <param name="vm"></param>
        private void populateInstanceAndNetworkInfo(ref SVMInfoLib vm,
                ref List<InstanceNetworkInterfaceSpecification> networkInterfaces,
                ref List<string> securityGroups)
        {
            string methodName = "InstanceOperations::populateInstanceAndNetworkInfo";
            try
            {
                // Lists the account's security groups filtered to those with tcp permissions, and
                // keeps only the vm's group ids that appear there, compared through
                // SecurityGroupComparer. Any exception in this step is logged and ignored, leaving
                // securityGroups with whatever was added so far.
                List<SecurityGroup> account_security_groups = m_amazonConnection.m_EC2Wrapper.DescribeSecurityGroups(false, "ip-permission.protocol", "tcp");
                foreach (SSecurityGroupInfoLib securityInfo in vm.securityGroupList)
                {
                    // SecurityGroupIds and SecurityGroup names fields of SVM security group are not clearly used. Use security group Id
                    SecurityGroup group = new SecurityGroup();
                    group.GroupId = securityInfo.strID;

                    if (account_security_groups.Contains(group, new SecurityGroupComparer()) == true)
                    {
                        securityGroups.Add(securityInfo.strID);
                        m_logger.Debug(methodName, "Security group : {0}", group.GroupId.ToString());
                    }
                }
            }

            //In case of "running instances", the "security group" and "network interface" that is attached to the said "running instance" can never be deleted while the "instance" is in operation, hence "ignore".
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Ignorable Exception - {0}", e.ToString());
            }

            // A vpcId of "EC2" (case-insensitive) means no interface specs are built.
            // securityGroups and vm.subnetId are then left for the instance-level launch
            // parameters.
            if (vm.vpcId.Equals("EC2", StringComparison.OrdinalIgnoreCase))
                return;

            // find tne network interfaces that are available in the destination zone. Metatdata may have network interfaces in different zone.
            List<NetworkInterface> availableNetworkInterfaces = m_amazonConnection.m_EC2Wrapper.DescribeNetworkInterfacePerZone(vm.hostName, NetworkInterfaceStatus.Available.Value);
            // Counts only the cards that produce a spec, so device indices stay contiguous from 0:
            // cards placeholder, X, Y give X index 0 and Y index 1.
            int attachIndex = 0;

            foreach (VMNetworkCardInfoLib networkInfo in vm.networkCards)
            {
                // The literal "-- Select --" marks a card with no interface chosen; it is skipped
                // without using an index.
                if (networkInfo.NetworkInterfaceId == "-- Select --")
                    continue;

                // A card with neither subnet nor interface id gives nothing to launch with and is
                // skipped.
                if (String.IsNullOrEmpty(networkInfo.SubnetId) && String.IsNullOrEmpty(networkInfo.NetworkInterfaceId))
                {
                    m_logger.Debug(methodName, "Skipping invalid nic");
                    continue;
                }

                InstanceNetworkInterfaceSpecification vmInterface = new InstanceNetworkInterfaceSpecification();

                vmInterface.DeviceIndex = attachIndex;
                NetworkInterface net = new NetworkInterface();
                net.NetworkInterfaceId = networkInfo.NetworkInterfaceId;

                // We can begin attaching network interface once the instance is created in Available zone
                if (networkInfo.NetworkInterfaceId.Equals("New Network Interface", StringComparison.OrdinalIgnoreCase) == true ||
                    availableNetworkInterfaces.Contains(net, new NetworkInterfaceComparer()) == false)
                {
                    // Taken when the card asks for a "New Network Interface" (case-insensitive) or
                    // names an interface not available in the target zone. A new interface is then
                    // requested in the card's subnet, with its private address if any and the kept
                    // security groups, and NetworkInterfaceId stays unset.
                    vmInterface.SubnetId = networkInfo.SubnetId;

                    if (!String.IsNullOrEmpty(networkInfo.PrivateIpAddress))
                        vmInterface.PrivateIpAddress = networkInfo.PrivateIpAddress;
      
                    m_logger.Debug(methodName, "Creating new network interface, subnet Id : {0}, private IP : {1}", vmInterface.SubnetId, vmInterface.PrivateIpAddress);

                    if (securityGroups.Count > 0)
                    {
                        vmInterface.Groups.AddRange(securityGroups);
                    }
                }
                else
                {
                    // Otherwise the existing available interface is attached as it is, and the
                    // security groups are not applied to it.
                    vmInterface.NetworkInterfaceId = networkInfo.NetworkInterfaceId;
                }

                attachIndex++;
                m_logger.Debug(methodName, "Network interface Id : {0}  subnet id : {1} device index : {2}",
                        vmInterface.NetworkInterfaceId, networkInfo.SubnetId, vmInterface.DeviceIndex);

                networkInterfaces.Add(vmInterface);
            }

            // With these cleared, RestoreVM passes no instance-level subnet or groups; for VPC
            // targets they reach EC2 only through the interface specs built above.
            vm.subnetId = "";
            securityGroups.Clear();

        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="amiList"></param>
        /// <param name="ownersList"></param>
        /// <param name="region"></param>
        /// <returns></returns>
        public bool GetAMIlistforOwnerList(ref List<SVMInfoLib> amiList, List<string> ownersList, string region)
        {
            // Switches the EC2 wrapper to region, lists images owned by ownersList, converts each
            // with GetVMInfoFromAMISummary and appends the results to amiList, which is not
            // cleared first. The default region is restored on every exit. An exception leaves
            // amiList with whatever was already appended and returns false.
            string methodName = "InstanceOperations::GetAMIlistforOwnerList";
            try
            {


                List<Image> imageList = new List<Image>();

                // ----- get the list of images owned by the given owners in the region
                m_amazonConnection.m_EC2Wrapper.SetServiceURL(region);
                imageList = m_amazonConnection.m_EC2Wrapper.DescribeImages(null, ownersList, null, null, false);

                // ---------- Populate the list of available images.
                SVMInfoLib vmInfo = new SVMInfoLib();

                foreach (Image image in imageList)
                {
                    vmInfo = m_amazonCompute.GetVMInfoFromAMISummary(image, "", 0, 0);
                    amiList.Add(vmInfo);
                }

            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                return false;
            }
            finally
            {
                this.m_amazonConnection.m_EC2Wrapper.SetServiceURL(this.m_amazonConnection.m_defaultEC2Region);
            }
            return true;
        }
        
        private void PickAMI(ref SVMInfoLib vm, List<string> pickedAMIs)
        {
            // Keeps vm.imageId when the current image exists and, for NVMe instance types,
            // supports ENA. Otherwise it clears the id and picks at random among images owned by
            // self or amazon that match architecture, root device, virtualization type and
            // platform. A Linux guest gets images with no platform; other guests get Windows
            // images. vm.imageId ends empty when nothing matches.
            string methodName = "InstanceOperations::PickAMI";
            // If there is an AMI Id present get its platform. If it is windows proceed
            // otherwise pick a new one

            bool shouldPickAMI = false;
            List<Amazon.EC2.Model.Image> AMIResponse = new List<Amazon.EC2.Model.Image>();

            // ENA is required only when an instance type is set and the helper reports that the
            // type uses an NVMe controller.
            bool respectEnaSupport = !String.IsNullOrEmpty(vm.instanceType) && m_amazonUtils.DoesInstanceTypeUseNvmeController(vm.instanceType);

            try
            {
                // Describes only the current image id, to see whether it can be reused.
                AMIResponse = m_amazonConnection.m_EC2Wrapper.DescribeImages(new List<string> { vm.imageId }
                                                                            , null
                                                                            , null
                                                                            , null
                                                                            , true);

                // No such image forces a new pick. When the list is empty and ENA is required,
                // First below throws, and the catch turns that into a new pick as well.
                if (AMIResponse == null || AMIResponse.Count() == 0)
                {
                    m_logger.Debug(methodName, "Image response for [{0}] is empty. Will find the AMI which matches the VM paramters.", vm.imageId);
                    shouldPickAMI = true;
                }

                // for restore to an instance with nvme storage, AMI must have an ENA support.
                if (respectEnaSupport && AMIResponse.First().EnaSupport != true)
                {
                    m_logger.Error(methodName, "AMI: [{0}] does not support enhanced networking, which is required by [{1}] NVMe instance", vm.imageId, vm.instanceType);
                    shouldPickAMI = true;
                }
            }
            catch (System.Exception e)
            {
                // Any failure while checking the current image only forces a new pick; the message
                // goes to the debug log only.
                m_logger.Debug(methodName, "Exception : {0} (ignorable)", e.Message);
                // Failed to retrieve image information just pick it up
                shouldPickAMI = true;
            }

            if (shouldPickAMI)
            {
                // Cleared before searching, so every early return below leaves it empty.
                vm.imageId = "";
                Dictionary<string, List<string>> filters = new System.Collections.Generic.Dictionary<string, List<string>>();

                // Any "64" in the guest OS name selects x86_64, anything else i386. "Windows
                // Server (64-bit)" gives x86_64, while "Windows Server 2016" gives i386 because it
                // has no "64".
                string arch = vm.strGuestOSName.Contains("64") ? "x86_64" : "i386";
                filters.Add("architecture", new List<string>() { arch });

                string rootDeviceType = "";
                foreach (VMHardDisk hd in vm.hardDisks)
                {
                    // A disk flagged as OS disk or with status "root" decides the root device
                    // type, defaulting to ebs. A second such disk would add the same key again;
                    // Dictionary.Add throws ArgumentException on a duplicate key, and PickAMI does
                    // not catch it.
                    if (hd.bIsOSDisk || hd.status == "root")
                    {
                        rootDeviceType = hd.deviceType;
                        if (String.IsNullOrEmpty(rootDeviceType))
                            rootDeviceType = "ebs";

                        filters.Add("root-device-type", new List<string>() { rootDeviceType });
                    }
                }
               
                // True when the guest OS name contains OSType.Linux, which switches the search
                // below to images without a platform.
                bool isOsInfoUnknown = vm.strGuestOSName.Contains(OSType.Linux);

                filters.Add("state", new List<string>() { "available" });
                // The platform filter always starts as windows; the Linux branch removes it again
                // for its second query.
                filters.Add("platform", new List<string>() { "windows" });

                string virtualType = vm.bParavirtual ? "paravirtual" : "hvm";
                filters.Add("virtualization-type", new List<string>() { virtualType });

                foreach (VMHardDisk hd in vm.hardDisks)
                {
                    if (hd.bIsOSDisk)
                    {
                        // Only the first OS disk counts; with no device name, "/dev/sda1" is
                        // assumed.
                        string rootDeviceName = String.IsNullOrEmpty(hd.deviceName) ? "/dev/sda1" : hd.deviceName;
                        m_logger.Debug(methodName, "Device name filter {0}", rootDeviceName);
                        filters.Add("root-device-name", new List<string>() { rootDeviceName });
                        break;
                    }
                }

                bool enaSupport = false;
                if (respectEnaSupport)
                {
                    filters.Add("ena-support", new List<string>() { "true" });
                    enaSupport = true;
                }
                    

                m_logger.Debug(methodName, "Root device type : {0} Architecture : {1} Virtualization type : {2}" +
                                                " platform : {3} Should support ENA: {4}", rootDeviceType,
                                                arch, vm.bParavirtual ? "paravirtual" : "hvm", vm.strGuestOSName, enaSupport);
                

                List<Image> candidateImages = new List<Image>();

                List<Image> filteredImages = new List<Image>();

                // Images from the account itself and from Amazon that match every filter, so only
                // Windows images at this point.
                filteredImages = m_amazonConnection.m_EC2Wrapper.DescribeImages(null, new List<string>() { "self", "amazon" }, null, filters, false);

                // For Linux, queries again without the platform filter and drops every image that
                // the Windows query also returned, compared by ImageComparer. What remains are
                // images with no platform.
                if (isOsInfoUnknown)
                {
                    //As OS Info is unknown ie mixed OS backup, let us remove the 'windows' filter and ADD AMIs without platform specification [aka Linux]
                    filters.Remove("platform");
                    List<Image> AMIResponseWithoutWindows = m_amazonConnection.m_EC2Wrapper.DescribeImages(null, new List<string>() { "self", "amazon" }, null, filters, false);

                    // Returning here leaves vm.imageId empty, so RestoreVM fails with "Failed to
                    // pick AMI.".
                    if (AMIResponseWithoutWindows.Count == 0)
                    {
                        //could not find matching, returning
                        m_logger.Debug(methodName, "No AMI found for Linux");
                        return;
                    }

                    candidateImages = AMIResponseWithoutWindows.Where(item => !filteredImages.Contains(item, new ImageComparer())).ToList();
                }
                else
                    candidateImages = filteredImages;

                if (candidateImages.Count() == 0)
                {
                    //could not find matching, returning
                    m_logger.Debug(methodName, "No AMI found.");
                    return;
                }

                m_logger.DebugLvl(methodName, 2, "Filtered Images count: {0}", candidateImages.Count);

                // Bounds how many picks are made. Each described or skipped pick increments
                // attemptCount; once it passes 5, the current pick is accepted, or a repeated pick
                // ends the loop.
                int maxTry = 5;

                int attemptCount = 0;
                bool isSuccess = false;
                while (!isSuccess)
                {
                    List<Image> imageResponse = new List<Image>();
                    imageResponse.Clear();

                    Random prng = new Random();
                    // A uniform random pick over all candidates, so the same image can come up
                    // again on later passes.
                    Amazon.EC2.Model.Image image = candidateImages[prng.Next(0, candidateImages.Count)];

                    // This image was already rejected by a launch in RestoreVM. It counts as an
                    // attempt, and once attempts exceed maxTry the loop exits, leaving vm.imageId
                    // as the last described pick or empty.
                    if (pickedAMIs.Any(s => s.Equals(image.ImageId))) // we already tried this
                    {
                        //No need to continue, we've already tried this test. Rerandomize.
                        if (++attemptCount > maxTry)
                            break;
                        continue;
                    }

                    /*
                     * User may data is on the SQL instance, it fails to come with "***-SQL-English-Ent-***"
                     * InstanceType "m4.xlarge" requires 64k's bit support, and the m4.xlarge instance never comes
                     * So, this block is to ensure mssql does not read these AMI info, in this case go back to loop
                     */
                    if (candidateImages.Any(item => !item.Name.Contains("SQL"))) 
                    {
                        // Runs only when at least one candidate name lacks "SQL", and then
                        // re-picks until a non-SQL image comes up, so this inner loop always ends.
                        // If every candidate has "SQL", the pick stands. A re-picked image is not
                        // checked against pickedAMIs.
                        while (image.Name.Contains("SQL"))
                        {
                            image = candidateImages[prng.Next(0, candidateImages.Count)];
                        }
                    }
                    //Get the generated AMI information, to validate
                    vm.imageId = image.ImageId;

                    // Re-describes the chosen image to read its platform. An empty result clears
                    // vm.imageId and counts as a failed attempt.
                    imageResponse = m_amazonConnection.m_EC2Wrapper.DescribeImages(new List<string> { vm.imageId }
                                                                               , null
                                                                               , null
                                                                               , null
                                                                               , true);

                    if (imageResponse.Count == 0)
                    {
                        m_logger.Debug(methodName, "failed to get ami {0} information.", vm.imageId.ToString());
                        vm.imageId = "";
                    }
                    else
                    {
                        if (isOsInfoUnknown)
                        {
                            // On the Linux path, the image is accepted only when its platform is
                            // null or empty.
                            if (imageResponse.ElementAt(0).Platform == null || imageResponse.ElementAt(0).Platform.ToString().Length == 0)
                                isSuccess = true;
                        }
                        else
                        {
                            // Otherwise the image is accepted only when its platform text contains
                            // OSType.Windows.
                            if (imageResponse.ElementAt(0).Platform != null && imageResponse.ElementAt(0).Platform.ToString().Contains(OSType.Windows))
                                isSuccess = true;
                        }

                        if (!isSuccess)
                        {
                            m_logger.Debug(methodName, "Picked up AMI's platform : {0} required platform {1} . Picking other AMI",
                                imageResponse.ElementAt(0).Platform.ToString(), vm.strGuestOSName.ToString());
                        }
                    }

                    // After more than maxTry attempts, the current state is accepted as it is:
                    // vm.imageId may hold an image whose platform did not match, or be empty. With
                    // maxTry 5 and no repeats, the seventh pass sees attemptCount 6 and accepts.
                    if (attemptCount > maxTry)
                        isSuccess = true;

                    if (isSuccess)
                    {
                        m_logger.Debug(methodName, "Picked AMI : {0}", vm.imageId);
                    }

                    attemptCount++;
                }
            }
        }

        //Populate a BlockDeviceMapping instance with information from the hardDik.
        public void InitEbsBlockDeviceFromSVMHardDisk(VMHardDisk hardDisk, ref BlockDeviceMapping bdm)
        {
            // Replaces bdm.Ebs with a new block sized from the disk. capacityInKb is divided by
            // 1024 twice and cast to int, so 10485760 KB gives 10 GB and 1572864 KB (1.5 GB) gives
            // 1. IOPS are copied only for io1 or io2 disks with a positive value.
            bdm.Ebs = new EbsBlockDevice();

            bdm.Ebs.VolumeSize = (int)(hardDisk.capacityInKb / 1024 / 1024);
            bdm.Ebs.VolumeType = new VolumeType(hardDisk.volumeType);
            if (((bdm.Ebs.VolumeType == VolumeType.Io1) || (bdm.Ebs.VolumeType == VolumeType.Io2)) && (hardDisk.iops > 0))
                bdm.Ebs.Iops = hardDisk.iops;
        }//InitEbsBlockDeviceFromSVMHardDisk

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="errorStr"></param>
        public bool CreateVirtualMachine(ref SVMInfoLib vm, ref string errorStr, bool createPublicIP)
        {
            // Creates and starts a fresh instance from vm. It builds disk mappings, base64 user
            // data, a subnet and zone choice and security groups, then launches with one interface
            // spec per network card. After waiting for running and for passing status checks, it
            // tags the instance, attaches existing volumes and, for Windows, fetches the password.
            // Most failures throw into the catch and return false; an instance already launched is
            // not removed.
            string methodName = "InstanceOperations::CreateVirtualMachine";
            m_lastErrorString = "";

            try
            {
                string imageId = vm.imageId;
                string KeyPair = "";
                // keyPairList must be non-null here; only the first pair is used.
                if (vm.keyPairList.Count > 0)
                    KeyPair = vm.keyPairList.ElementAt(0).strName;

                string InstanceType = vm.instanceType;  // if its empty, ec2wrapper will take care of it.
                m_amazonConnection.m_EC2Wrapper.SetServiceURL(vm.strDataCenterName);
                List<Amazon.EC2.Model.BlockDeviceMapping> bdmListForRestore = new List<Amazon.EC2.Model.BlockDeviceMapping>();

                // Device letters for new data disks start at 'f' and rise by one per disk, and
                // existing volumes attached after launch continue the sequence. Two new disks get
                // f and g, and an existing volume then gets h.
                char ch = 'f';
                if ((vm.numDisks > 0) && (vm.hardDisks != null))
                {
                    foreach (VMHardDisk hardDisk in vm.hardDisks)
                    {
                        VMHardDisk currentDiskInfo = hardDisk;

                        //Populate os disk
                        if (currentDiskInfo.bIsOSDisk)
                        {
                            // The boot disk is mapped under its label as device name and sized
                            // from the disk.
                            Amazon.EC2.Model.BlockDeviceMapping bdm1 = new Amazon.EC2.Model.BlockDeviceMapping();
                            bdm1.DeviceName = currentDiskInfo.label;
                            InitEbsBlockDeviceFromSVMHardDisk(currentDiskInfo, ref bdm1);
                            bdmListForRestore.Add(bdm1);
                        }
                        else if(String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.hdId))
                        {
                            // Disks with no existing volume id become new volumes at launch. Disks
                            // that have one are skipped here and attached once the instance is
                            // running.
                            Amazon.EC2.Model.BlockDeviceMapping bdm1 = new Amazon.EC2.Model.BlockDeviceMapping();

                            bdm1.DeviceName = AmazonUtils.GetDeviceName(vm.strGuestOSName, ch.ToString());
                            InitEbsBlockDeviceFromSVMHardDisk(currentDiskInfo, ref bdm1);

                            // A snapshot source keeps its type and IOPS but sets the size to 0
                            // together with the snapshot id, instead of the disk's capacity.
                            if (!String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.snapId))
                            {
                                bdm1.Ebs.VolumeSize = 0;
                                bdm1.Ebs.SnapshotId = currentDiskInfo.srcDiskInfo.snapId;
                            }
                            bdmListForRestore.Add(bdm1);
                            ch++;
                        }
                    }
                }

                //Populate userData
                string userdata = "";
                // EC2 takes user data base64-encoded; the script is encoded from UTF-8, so "echo
                // hi" is sent as "ZWNobyBoaQ==".
                if (!String.IsNullOrEmpty(vm.userDataScript))
                {
                    m_logger.DebugLvl(methodName, 2, "User Data is {0}", vm.userDataScript);
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(vm.userDataScript);
                    userdata = Convert.ToBase64String(bytes);
                }

                //Choose the zone.
                //The choice order is subnet > security group > zone
                string subnetId = null;

                // Only the first network card's subnet is considered.
                if (vm.networkCards.Count > 0)
                    subnetId = vm.networkCards.ElementAt(0).SubnetId;

                if (!String.IsNullOrEmpty(subnetId))
                {
                    // Populate the host name from the subnet Id, if not
                    if (String.IsNullOrEmpty(vm.hostName))
                    {
                        // With a subnet but no zone, the zone is read from the subnet; an unknown
                        // subnet throws and fails the creation.
                        List<Subnet> subnetResp = m_amazonConnection.m_EC2Wrapper.DescribeSubnetWithsubNetId(subnetId, "");
                        if (subnetResp == null || subnetResp.Count == 0)
                        {
                            string errStr = "SubnetId " + subnetId + "does not exist";
                            throw new Exception(errStr);
                        }
                        vm.hostName = subnetResp[0].AvailabilityZone;
                    }
                }

                List<string> securityGroupIds = new List<string>();
                List<string> securityGroupNames = new List<string>();

                // Ids and names are gathered separately, and an entry with both contributes to
                // both lists.
                if (vm.securityGroupList != null)
                {
                    foreach (SSecurityGroupInfoLib sgInfo in vm.securityGroupList)
                    {
                        if (!String.IsNullOrEmpty(sgInfo.strID))
                            securityGroupIds.Add(sgInfo.strID);
                        if (!String.IsNullOrEmpty(sgInfo.strName))
                            securityGroupNames.Add(sgInfo.strName);
                    }
                }

                List<SecurityGroup> securityGroups = null;

                // Ids win. Names are used only when no id was given, and the ids of the groups
                // found by name then go to the interfaces. Lookups returning nothing throw.
                if (securityGroupIds.Count > 0)
                {
                    securityGroups = m_amazonConnection.m_EC2Wrapper.DescribeSecurityGroupsWithGroupId(securityGroupIds, false);
                    if (securityGroups == null || securityGroups.Count == 0)
                    {
                        throw new Exception("Invalid SecurityGroupIds supplied");
                    }
                }
                else if (securityGroupNames.Count > 0)
                {
                    securityGroups = m_amazonConnection.m_EC2Wrapper.DescribeSecurityGroupsWithGroupName(securityGroupNames, false);
                    if (securityGroups == null || securityGroups.Count == 0)
                    {
                        throw new Exception("Invalid SecurityGroupNames supplied");
                    }

                    if (securityGroupIds.Count == 0)
                    {
                        foreach (SecurityGroup sg in securityGroups)
                        {
                            securityGroupIds.Add(sg.GroupId);
                        }
                    }
                }

                // With no subnet yet, a subnet is taken from the first group's VPC: one in the
                // wanted zone if a zone is set, otherwise the first listed, which also sets the
                // zone. If the zone has no subnet there, subnetId stays empty and the default VPC
                // is used next.
                if (securityGroups != null && securityGroups.Count > 0 && String.IsNullOrEmpty(subnetId))
                {
                    SecurityGroup sg = securityGroups[0];
                    List<Subnet> subnets = m_amazonConnection.m_EC2Wrapper.DescribeSubnetWithVpcId(sg.VpcId);

                    if (subnets != null && subnets.Count > 0)
                    {
                        // If the size is more than 1, match the az name
                        if (!String.IsNullOrEmpty(vm.hostName))
                        {
                            foreach (Subnet s in subnets)
                            {
                                if (s.AvailabilityZone == vm.hostName)
                                {
                                    subnetId = s.SubnetId;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            subnetId = subnets[0].SubnetId;
                            vm.hostName = subnets[0].AvailabilityZone;
                        }
                    }
                }

                // if the subnetId is empty at this point, choose your default VPC.
                // AWS Default VPC : https://console.aws.amazon.com/vpc/home#vpcs:   isDefault = true
                // Choose default subnetid.
                // Choose the following az from the above default subnet. Otherwise, we will fail on the api.
                // https://console.aws.amazon.com/ec2/v2/home?region=us-east-2#LaunchInstanceWizard: Advanced Details -> Subnet under Network Interface -> eth0
                if (String.IsNullOrEmpty(subnetId))
                {
                    // Last resort: the account's default VPC and a default-for-zone subnet in it,
                    // which also overrides vm.hostName. With no default VPC or no such subnet,
                    // First throws and the creation fails.
                    var defaultVpc = m_amazonConnection.m_EC2Wrapper.DescribeVPCs().Where(vpc => vpc.IsDefault == true).First();
                    var defaultSubnet = m_amazonConnection.m_EC2Wrapper.DescribeSubnetWithVpcId(defaultVpc.VpcId).Where(subnet => subnet.DefaultForAz == true).First();
                    subnetId = defaultSubnet.SubnetId;
                    vm.hostName = defaultSubnet.AvailabilityZone;
                    m_logger.DebugLvl(methodName, 1, "Choosing default Subnet [" + subnetId + "], default Availability Zone [" + vm.hostName + "]");
                }

                List<InstanceNetworkInterfaceSpecification> networkInterfaces = new List<InstanceNetworkInterfaceSpecification>();
                int arrayIndex = 0;
                // One spec per card, all in the same subnet with the same group ids. Each is
                // deleted with the instance and gets a public address only when createPublicIP is
                // true. Device indices run 0, 1, 2 in card order.
                foreach (VMNetworkCardInfoLib networkInfo in vm.networkCards)
                {
                    InstanceNetworkInterfaceSpecification vmInterface = new InstanceNetworkInterfaceSpecification();

                    vmInterface.AssociatePublicIpAddress = createPublicIP;
                    vmInterface.DeleteOnTermination = true;
                    vmInterface.DeviceIndex = arrayIndex++;

                    vmInterface.SubnetId = subnetId;
                    vmInterface.Groups = securityGroupIds;
                    if (!String.IsNullOrEmpty(networkInfo.PrivateIpAddress))
                        vmInterface.PrivateIpAddress = networkInfo.PrivateIpAddress;

                    networkInterfaces.Add(vmInterface);
                }

                // Create the Instance
                RunInstancesResponse runInstancesResponse = m_amazonConnection.m_EC2Wrapper.RunInstances(imageId, InstanceType, vm.hostName, KeyPair, null, null, bdmListForRestore, networkInterfaces, userdata, false, vm.iamRole, null);

                // RunInstances above got no instance-level groups or subnet, no termination
                // protection and no tag specification. An empty or missing instance list throws.
                List<Instance> InstanceList = runInstancesResponse?.Reservation?.Instances;
                if (InstanceList == null || !(InstanceList.Count > 0))
                {
                    string error = "CreateVM_Task failed! Reason[Run Instances failed]";
                    throw new Exception(error);
                }

                Instance AwsInstance = InstanceList[0];
                m_logger.DebugLvl(methodName, 5, "Creating an Amazon EC2 instance [{0}]", AwsInstance.InstanceId.ToString());


                m_logger.DebugLvl(methodName, 5, "Instance [{0}] and Status [{1}]", AwsInstance.InstanceId.ToString(), AwsInstance.State.Name.ToString());
                string status = AwsInstance.State.Name.Value;

                // Right after launch the state must be pending or running. Terminated, or any
                // other state, throws with the state in the message.
                if (status.Equals("terminated"))
                {
                    string error = "CreateVM_Task failed! Reason[The created vm was in terminated state]";
                    throw new Exception(error);
                }
                else if (!status.Equals("pending") && !status.Equals("running"))
                {
                    string error = "CreateVM_Task failed! Reasoon[Created VM was should be in either pending/running state]. It got a state of:" + status;
                    throw new Exception(error);
                }

                string final_status_check = "running";
                // Waits for running; any other final state throws.
                m_amazonUtils.WaitForTask(AwsInstance.InstanceId, vm.strDataCenterName, ref final_status_check);
                if (!final_status_check.Equals("running"))
                {
                    string error = "CreateVM_Task failed! Reason[VM could not turn to running state in the stipulated time]. It got a state of:" + final_status_check;
                    throw new Exception(error);
                }

                vm.strUuid = AwsInstance.InstanceId;
                if (vm.strName == null)
                    vm.strName = AwsInstance.InstanceId;

                m_logger.DebugLvl(methodName, 5, "Creation of VM Successful -> VM GUID {0}", vm.strUuid);
                // Name is appended to, but a new instance has no Name value yet, so it is simply
                // set. The marker key is overwritten with an empty value.
                SetTagValue(vm.strUuid, "Name", vm.strName);
                SetTagValue(vm.strUuid, awsResourceTag, "", true);

                // Blocks until both EC2 status checks report ok. A failure returns false with
                // ValidateInstanceStatus's message, and the instance stays up.
                if (!ValidateInstanceStatus(vm.strUuid))
                {
                    return false;
                }

                if (vm.hardDisks != null)
                {
                    foreach (VMHardDisk hardDisk in vm.hardDisks)
                    {
                        VMHardDisk currentDiskInfo = hardDisk;
                        //skip non os disks as created instance will have empty volumes by default.
                        if (!String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.hdId))
                        {
                            // Attaches each disk's existing volume at the next device letter. The
                            // attach is not waited on, and a null response throws.
                            AttachVolumeResponse response = m_amazonConnection.m_EC2Wrapper.AttachVolume(vm.strUuid, currentDiskInfo.srcDiskInfo.hdId, AmazonUtils.GetDeviceName(vm.strGuestOSName, ch.ToString()));
                            if (response == null)
                            {
                                string error = "CreateVM_Task Failed to attach volume for vm" + vm.strUuid;
                                throw new Exception(error);
                            }

                            m_logger.DebugLvl(methodName, 5, "Attach vol resp -> {0}", response.ToString());
                            ch++;
                        }
                    }
                }

                // Get the password if the platform is windows
                if (vm.strGuestOSName!=null && vm.strGuestOSName.Contains(OSType.Windows))
                {
                    // Windows guests need the first key pair's private key to decrypt the
                    // password. Without it the password stays unset and the method still succeeds.
                    string rsaPrivateKey = null;
                    if (vm.keyPairList.Count > 0)
                    {
                        rsaPrivateKey = vm.keyPairList.ElementAt(0).rsaPrivateKey;
                    }

                    if (String.IsNullOrEmpty(rsaPrivateKey))
                    {
                        m_logger.Error(methodName, "Unable to get Password as RsaPrivateKey is not set");
                    }
                    else
                    {
                        // An empty result stores an error message but still returns true, with an
                        // empty password.
                        string decryptedPassword = m_amazonUtils.WaitForInstancePassword(vm.strUuid, rsaPrivateKey);

                        if (String.IsNullOrEmpty(decryptedPassword))
                        {
                            m_lastErrorString = "Password not decrypted";
                            m_logger.Error(methodName, "{0}", m_lastErrorString);
                            vm.strPassword = "";
                        }
                        else
                        {
                            vm.strPassword = decryptedPassword;
                        }
                    }
                }
            }//Try
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                return false;

            }
            return true;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="errorStr"></param>
        public bool EditVirtualMachine(ref SVMInfoLib vm, ref string errorStr)
        {
            // Brings an existing instance in line with vm. First the instance type changes,
            // stopping the instance if needed. Then new data disks are created and attached,
            // existing ones smaller than wanted are replaced by larger copies, and attached
            // volumes not listed in vm are deleted. The boot disk is never touched. After a type
            // change the instance is left stopped; nothing here starts it again.
            string methodName = "InstanceOperations::EditVirtualMachine";

            m_logger.DebugLvl(methodName, 5, "Enter..");

            bool editVMSuccess = true;
            m_lastErrorString = "";
            try
            {
                // A missing region is filled from the instance's own record.
                if (String.IsNullOrEmpty(vm.strDataCenterName))
                {
                    SVMInfoLib tempvminfo = new SVMInfoLib();
                    //GetVMInfoForVM regionName has no effect in function
                    m_amazonCompute.GetVMInfoForVM("", vm.strUuid, "", "", 0, 0, ref tempvminfo);
                    vm.strDataCenterName = tempvminfo.strDataCenterName;
                }


                m_amazonConnection.m_EC2Wrapper.SetServiceURL(vm.strDataCenterName);
                m_logger.DebugLvl(methodName, 5, "Checking for instance type first..");
                Amazon.EC2.Model.InstanceAttribute IA_type = m_amazonConnection.m_EC2Wrapper.DescribeInstanceAttribute(vm.strUuid, "instanceType", vm.strDataCenterName);
                // Only a known current type that differs triggers a change; an empty current type
                // skips both branches.
                if (!String.IsNullOrEmpty(IA_type.InstanceType) && (IA_type.InstanceType != vm.instanceType))
                {
                    // PowerOffVM throws on failure, which lands in the catch below and ends the
                    // edit with false.
                    PowerOffVM(vm.strName, vm.strUuid, vm.strDataCenterName);
                    ModifyInstanceAttributeResponse responseType = m_amazonConnection.m_EC2Wrapper.ModifyInstanceAttribute(vm.strUuid, "instanceType", vm.instanceType);
                    if (responseType == null)
                    {
                        string error = "EditVM_Task failed! Unable to set instance type property for vm-->" + vm.strUuid + "from [" + IA_type.InstanceType + "] to [" + vm.instanceType + "]";
                        throw new Exception(error);
                    }
                    else
                    {
                        string success = "EditVM_Task success to set instance type property for vm-->" + vm.strUuid + "from [" + IA_type.InstanceType + "] to [" + vm.instanceType + "]";
                        m_logger.DebugLvl(methodName, 5, "{0}", success.ToString());
                    }
                }
                else if ((!String.IsNullOrEmpty(IA_type.InstanceType)) && (IA_type.InstanceType == vm.instanceType))
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", "EditVM_Task -> No need to modify instanceType; as source and target are same");
                }


                m_logger.DebugLvl(methodName, 5, "Checking for volume info now..");
                Amazon.EC2.Model.InstanceAttribute IA_blkDevMapping = m_amazonConnection.m_EC2Wrapper.DescribeInstanceAttribute(vm.strUuid, "blockDeviceMapping", vm.strDataCenterName);

                HashSet<string> nameList = new HashSet<string>();
                if (IA_blkDevMapping != null)
                {
                    if (vm.hardDisks != null)
                    {
                        //Delete extra volumes
                        HashSet<string> extraDeviceMapList = new HashSet<string>();
                        //Iterate through the mappings, and add device names that aren't the root device. 
                        if (IA_blkDevMapping.BlockDeviceMappings.Count() > 1)
                        {
                            // With more than one mapping, every non-root device name is collected;
                            // GetNextAvailableDeviceName must avoid these when naming new disks.
                            // nameList is still empty at this point.
                            Amazon.EC2.Model.InstanceAttribute IA_rootDevName = m_amazonConnection.m_EC2Wrapper.DescribeInstanceAttribute(vm.strUuid, "rootDeviceName", vm.strDataCenterName);

                            //Remove the root device from the list of possible volumes.
                            foreach (Amazon.EC2.Model.InstanceBlockDeviceMapping instBlkDevMap in IA_blkDevMapping.BlockDeviceMappings)
                            {
                                if (instBlkDevMap.DeviceName == IA_rootDevName.RootDeviceName)
                                    continue;

                                if (nameList.Contains(instBlkDevMap.DeviceName))
                                    continue;

                                extraDeviceMapList.Add(instBlkDevMap.DeviceName);
                            }
                        }

                        //iterate though all the hard disks, and:
                        // 1. get the device name to use, if it is a new volume,
                        // 2. create new volumes if required
                        // 3. Attach volumes to the instance,
                        // 4. and remove the device name from the list of volumes that shouldn't be removed at the end.
                        foreach (VMHardDisk hardDisk in vm.hardDisks)
                        {
                            VMHardDisk currentDiskInfo = hardDisk;
                            // Boot disks are skipped; only data disks are edited.
                            if (currentDiskInfo.bIsOSDisk)
                                continue;

                            List<Volume> DescVolumeList = new List<Volume>();
                            string devicePath = string.Empty;

                            // For devices that already have volumes attached, we get the same path
                            // For new drives, we determine the next available device name.
                            if (String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.hdId))
                            {
                                // A new disk gets the next free device name, given the names
                                // already in use.
                                devicePath = AmazonUtils.GetNextAvailableDeviceName(vm.strGuestOSName, extraDeviceMapList);
                            }
                            else
                            {
                                // Find the volume given by the volume id
                                DescVolumeList = m_amazonConnection.m_EC2Wrapper.DescribeVolumesWithVolId(currentDiskInfo.volumeId, "");

                                // An existing disk keeps the device its volume is attached at;
                                // with no attachment, devicePath stays empty. The first described
                                // volume is taken as the one asked for.
                                if (DescVolumeList[0].Attachments != null
                                    && DescVolumeList[0].Attachments.Count() > 0
                                    && DescVolumeList[0].Attachments[0].Device.Length > 0)
                                    devicePath = DescVolumeList[0].Attachments[0].Device;
                            }

                            // Recorded so that the clean-up pass at the end keeps whatever is
                            // attached at this path.
                            nameList.Add(devicePath);


                            CreateVolumeResponse volResponse = null;

                            // No snapshot and no volume: a blank volume is created in vm.hostName
                            // with the disk's size and type. If it does not become available in
                            // time, it is deleted and the edit fails.
                            if (String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.snapId) && String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.hdId))
                            {
                                // No snapshot, no volume attached: we need to create a volume first.
                                Amazon.EC2.Model.BlockDeviceMapping bdm = new BlockDeviceMapping();
                                InitEbsBlockDeviceFromSVMHardDisk(currentDiskInfo, ref bdm);

                                volResponse = m_amazonConnection.m_EC2Wrapper.CreateVolume(bdm, vm.hostName, "");
                                string newlyCreateVolId = volResponse.Volume.VolumeId;

                                string VolFinalState = VolumeState.Available.Value;
                                m_amazonUtils.WaitForVolumeTask(newlyCreateVolId, ref VolFinalState);
                                if (!VolFinalState.Equals(VolumeState.Available.Value))
                                {
                                    m_amazonConnection.m_EC2Wrapper.DeleteVolume(newlyCreateVolId);
                                    throw new Exception("Failed to Create the empty volume in stipulated time. The final state of the volume:" + VolFinalState);
                                }
                            }


                            // A snapshot source creates a volume from it with size and IOPS passed
                            // as 0 and no encryption settings.
                            if (!String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.snapId))
                            {
                                //Snapshot available, no volume attached: we need a volume first.
                                string snapshotId = currentDiskInfo.srcDiskInfo.snapId;
                                //Create the volume to match the right disk type configuration
                                volResponse = m_amazonConnection.m_EC2Wrapper.CreateVolume(snapshotId, vm.hostName, "", 0, 0, false, "", null, "");

                                string newlyCreateVolId = volResponse.Volume.VolumeId;

                                string VolFinalState = VolumeState.Available.Value;
                                m_amazonUtils.WaitForVolumeTask(newlyCreateVolId, ref VolFinalState);
                                if (!VolFinalState.Equals(VolumeState.Available.Value))
                                {
                                    m_amazonConnection.m_EC2Wrapper.DeleteVolume(newlyCreateVolId);
                                    throw new Exception("Failed to Create the volume from snapshot in stipulated time. The final state of the volume:" + VolFinalState);
                                }
                            }

                            // Newly created volumes from either branch above are attached at
                            // devicePath and waited on until in use, followed by a fixed 60-second
                            // sleep.
                            if (String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.hdId))
                            {
                                // Volume is created, but you still need to attach it at this point
                                if (!String.IsNullOrEmpty(volResponse.Volume.VolumeId))
                                {
                                    AttachVolumeResponse response = m_amazonConnection.m_EC2Wrapper.AttachVolume(vm.strUuid, volResponse.Volume.VolumeId, devicePath);
                                    m_logger.DebugLvl(methodName, 5, "Attach vol resp -> {0}", response.ToString());

                                    string newlyCreateVolId = volResponse.Volume.VolumeId;

                                    string VolFinalState = VolumeState.InUse.Value;
                                    m_amazonUtils.WaitForVolumeTask(newlyCreateVolId, ref VolFinalState);
                                    if (!VolFinalState.Equals(VolumeState.InUse.Value))
                                    {
                                        m_amazonConnection.m_EC2Wrapper.DeleteVolume(newlyCreateVolId);
                                        throw new Exception("Failed to attach the volume in stipulated time. The final state of the volume:" + VolFinalState);
                                    }

                                    //wait 60 seconds
                                    System.Threading.Thread.Sleep(60000);
                                }
                                else
                                {
                                    string error = "EditVM_Task Failed! volumeId is empty";
                                    throw new Exception(error);
                                }
                            }

                            //If the volume is bigger than intended, so be it.
                            //If it's smaller, we have to resize it.
                            if (!String.IsNullOrEmpty(currentDiskInfo.srcDiskInfo.hdId))
                            {
                                // Existing volumes are only ever grown, and size is compared in
                                // whole GB. A requested capacityInKb of 20971520 is 20 GB, so an 8
                                // GB volume is replaced while a 20 or 30 GB one is kept.
                                long existingVolumeSizeInGB = 0;
                                if (DescVolumeList != null && DescVolumeList.Count() > 0)
                                {
                                    long.TryParse(DescVolumeList[0].Size.ToString(), out existingVolumeSizeInGB);

                                    // continue moves straight on to the next disk.
                                    if (!(existingVolumeSizeInGB < currentDiskInfo.capacityInKb / 1024 / 1024))
                                    {
                                         m_logger.Debug(methodName, "Volume {0} is bigger than requested size. Not reducing the size.", currentDiskInfo.label);
                                        continue;
                                    }

                                    //Step 1 : Create snapshot
                                    string snapshotid = "";
                                    string VolFinalState = VolumeState.Available.Value;
                                    // Growing takes four steps: snapshot the old volume, create a
                                    // larger volume from it, detach the old one, and attach the
                                    // new one at the same device. Failures after the snapshot
                                    // remove what was made before throwing.
                                    editVMSuccess = CreateSnapshot(currentDiskInfo.volumeId, "", "", ref snapshotid, true);
                                    if (!editVMSuccess)
                                    {
                                        throw new Exception("EditVM_Task failed! Unable to create snapshot from volume " + currentDiskInfo.label);
                                    }

                                    //Step 2 : Create Vol from existing snapshot
                                    Amazon.EC2.Model.BlockDeviceMapping blockDeviceMapping = new BlockDeviceMapping();

                                    blockDeviceMapping.Ebs = new EbsBlockDevice();
                                    // Only the size is set, so the disk's type and IOPS are not
                                    // applied to the replacement.
                                    blockDeviceMapping.Ebs.VolumeSize = (int)(currentDiskInfo.capacityInKb / 1024 / 1024);

                                    CreateVolumeResponse newvolResponse = m_amazonConnection.m_EC2Wrapper.CreateVolume(blockDeviceMapping, snapshotid, vm.hostName, "");
                                    if (newvolResponse == null)
                                    {
                                        m_amazonConnection.m_EC2Wrapper.DeleteSnapshot(snapshotid);
                                        string error = "Create new volume resp is null";
                                        throw new Exception(error);
                                    }

                                    string newlyCreateVolId = newvolResponse.Volume.VolumeId;
                                    m_amazonUtils.WaitForVolumeTask(newlyCreateVolId, ref VolFinalState);
                                    if (!VolFinalState.Equals(VolumeState.Available.Value))
                                    {
                                        m_amazonConnection.m_EC2Wrapper.DeleteVolume(newlyCreateVolId);
                                        m_amazonConnection.m_EC2Wrapper.DeleteSnapshot(snapshotid);
                                        throw new Exception("Failed to Create the volume from snapshot in stipulated time. The final state of the volume: " + VolFinalState);
                                    }

                                    //Step 3 : Detach existing volume 
                                    DetachVolumeResponse detachRes = m_amazonConnection.m_EC2Wrapper.DetachVolume(currentDiskInfo.volumeId, false);

                                    // A detach response without attachment info counts as failure;
                                    // the new volume and the snapshot are removed.
                                    if (detachRes.Attachment != null)
                                    {
                                        m_logger.DebugLvl(methodName, 5, "{0}", detachRes.ToString());
                                    }
                                    else
                                    {
                                        m_amazonConnection.m_EC2Wrapper.DeleteVolume(newlyCreateVolId);
                                        m_amazonConnection.m_EC2Wrapper.DeleteSnapshot(snapshotid);
                                        string error = "Failed to Detach volume " + currentDiskInfo.label;
                                        throw new Exception(error);
                                    }

                                    VolFinalState = VolumeState.Available.Value;
                                    // Waits for the old volume to be free before its device name
                                    // is reused for the new one.
                                    m_amazonUtils.WaitForVolumeTask(currentDiskInfo.volumeId, ref VolFinalState);
                                    if (!VolFinalState.Equals(VolumeState.Available.Value))
                                    {
                                        throw new Exception("Failed to detach volume in stipulated time. The final state of the volume:" + VolFinalState);
                                    }

                                    //Step 4: Attach newly created volume 
                                    AttachVolumeResponse attachResponse = m_amazonConnection.m_EC2Wrapper.AttachVolume(vm.strUuid, newlyCreateVolId, devicePath);
                                    // On attach failure, the old volume is reattached at its
                                    // device and the new volume and snapshot are removed, so the
                                    // instance keeps its original disk.
                                    if (attachResponse == null)
                                    {
                                        m_amazonConnection.m_EC2Wrapper.AttachVolume(vm.strUuid, currentDiskInfo.volumeId, devicePath);
                                        m_amazonConnection.m_EC2Wrapper.DeleteVolume(newlyCreateVolId);
                                        m_amazonConnection.m_EC2Wrapper.DeleteSnapshot(snapshotid);
                                        string error = "Failed to attach volume " + newlyCreateVolId + " for vm " + vm.strUuid;
                                        throw new Exception(error);
                                    }

                                    // The old volume and the temporary snapshot are deleted only
                                    // after the new volume is attached.
                                    m_amazonConnection.m_EC2Wrapper.DeleteVolume(currentDiskInfo.volumeId);
                                    m_amazonConnection.m_EC2Wrapper.DeleteSnapshot(snapshotid);
                                }
                            }
                        }

                        // Volumes that weren't used/included anywhere (selected at all), should be deleted.
                        Amazon.EC2.Model.InstanceAttribute rootDeviceNameAttribute = m_amazonConnection.m_EC2Wrapper.DescribeInstanceAttribute(vm.strUuid, "rootDeviceName", vm.strDataCenterName);

                        // Uses the mappings read before any change, so volumes attached during
                        // this edit are never candidates. Every other mapping not at the root
                        // device and not at a recorded path is detached and deleted; a failure
                        // there throws.
                        foreach (Amazon.EC2.Model.InstanceBlockDeviceMapping instBlkDevMap in IA_blkDevMapping.BlockDeviceMappings)
                        {
                            // Let us not remove the bootable device
                            if (instBlkDevMap.DeviceName == rootDeviceNameAttribute.RootDeviceName ||
                                nameList.Contains(instBlkDevMap.DeviceName))
                                continue;

                            m_logger.DebugLvl(methodName, 2, "EditVM_Task -> Vm has more disks than requested. Deleting volume {0}", instBlkDevMap.Ebs.VolumeId);

                            if (this.HandleDeleteVolume(instBlkDevMap.Ebs.VolumeId) == false)
                            {
                                string error = "EditVM_Task failed! Failed to delete volume " + instBlkDevMap.Ebs.VolumeId;
                                throw new Exception(error);
                            }

                            m_logger.DebugLvl(methodName, 5, "EditVM_Task -> successfully Deleted volume {0}", instBlkDevMap.Ebs.VolumeId);
                        }

                    } //vm.hardDisks != null
                } //IA_blkDevMapping != null
                else
                {
                    // Without mapping info no disk is edited, and the edit returns false with an
                    // error message.
                    string error = "EditVM_Task failed! Unable to get volume info for vm-->" + vm.strUuid;
                    m_logger.Error(methodName, "{0}", error.ToString());
                    m_lastErrorString = error;
                    editVMSuccess = false;
                }
            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                editVMSuccess = false;
            }
            finally
            {
                this.m_amazonConnection.m_EC2Wrapper.SetServiceURL(this.m_amazonConnection.m_defaultEC2Region);
            }
            m_logger.Debug(methodName, "Exit..");
            return editVMSuccess;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="vmGuid"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool PowerOnVM(string strVMName, string strVMGuid, string strRegion)
        {
            // Starts the instance and waits until it is running. Without a region, the instance is
            // looked up first; a failed lookup returns false without setting m_lastErrorString.
            // Any other failure, including a timeout, is logged, stored, and returns false.
            string methodName = "InstanceOperations::PowerOnVM";
            bool retStatus = true;
            try
            {
                if (String.IsNullOrEmpty(strRegion))
                {
                    SVMInfoLib vm = new SVMInfoLib();
                    if (!m_amazonCompute.GetVMInfoForVM(strVMName, strVMGuid, "", "", 0, 0, ref vm))
                        return false;
                    strRegion = vm.strDataCenterName;
                }

                StartInstancesResponse response = m_amazonConnection.m_EC2Wrapper.StartInstances(strVMGuid, strRegion);
                if (response != null)
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", response.ToString());
                }

                string attemptFinalState = "running";
                // WaitForTask writes back the state reached; anything but running counts as a
                // timeout.
                m_amazonUtils.WaitForTask(strVMGuid, strRegion, ref attemptFinalState);
                if (!attemptFinalState.Equals("running"))
                {
                    throw new Exception("Failed to power on the instance in stipulated time");
                }
            }
            catch (System.Exception e)
            {
                m_logger.Error(methodName, "Exception - {0} ", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                retStatus = false;
            }

            return retStatus;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="vmGuid"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool PowerOffVM(string strVMName, string strVMGuid, string strRegion)
        {
            // Stops the instance and waits until it is stopped. After logging and storing the
            // message, a failure throws a new generic Exception instead of returning false.
            // Callers such as RestoreVM, RestoreToExistingVM and EditVirtualMachine therefore end
            // in their own catch blocks. False comes back only when the region lookup fails.
            string methodName = "InstanceOperations::PowerOffVM";
            bool retStatus = true;
            try
            {
                if (String.IsNullOrEmpty(strRegion))
                {
                    SVMInfoLib vm = new SVMInfoLib();
                    if (!m_amazonCompute.GetVMInfoForVM(strVMName, strVMGuid, "", "", 0, 0, ref vm))
                        return false;
                    strRegion = vm.strDataCenterName;
                }

                StopInstancesResponse response = m_amazonConnection.m_EC2Wrapper.StopInstances(strVMGuid, strRegion);
                if (response != null)
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", response.ToString());
                }

                string attemptFinalState = "stopped";
                m_amazonUtils.WaitForTask(strVMGuid, strRegion, ref attemptFinalState);
                if (!attemptFinalState.Equals("stopped"))
                {
                    throw new Exception("Failed to power down the instance in stipulated time");
                }

                m_logger.Error(methodName, "Instance {0} is powered off", strVMGuid.ToString());
            }
            catch (System.Exception e)
            {
                string error = "PowerOffVM_Task failed!" + e.GetType()?.ToString() + e.ToString();
                m_logger.Error(methodName, "Error: {0} Instance: {1} ", error.ToString(), strVMGuid.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                retStatus = false;
                throw new Exception("Failed to power down the instance");
            }

            return retStatus;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="vmGuid"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool RebootVM(string strVMName, string strVMGuid, string strRegion)
        {
            // Reboots the instance and waits for running; failures return false with the message
            // stored. Without a region, the instance is looked up first.
            bool retStatus = true;
            string methodName = "InstanceOperations::RebootVM";
            try
            {
                if (String.IsNullOrEmpty(strRegion))
                {
                    SVMInfoLib vm = new SVMInfoLib();

                    if (!m_amazonCompute.GetVMInfoForVM(strVMName, strVMGuid, "", "", 0, 0, ref vm))
                        return false;

                    strRegion = vm.strDataCenterName;
                }

                RebootInstancesResponse response = m_amazonConnection.m_EC2Wrapper.RebootInstances(strVMGuid, strRegion);
                m_logger.DebugLvl(methodName, 5, "{0}", response.ToString());

                string attemptFinalState = "running";
                m_amazonUtils.WaitForTask(strVMGuid, strRegion, ref attemptFinalState);
                if (!attemptFinalState.Equals("running"))
                {
                    throw new Exception("Failed to Reboot the instance in stipulated time");
                }
            }
            catch (System.Exception e)
            {
                string error = "RebootVM_Task failed!" + e.GetType()?.ToString() + e.ToString();
                m_logger.Error(methodName, "Error: {0} Instance: {1} ", error.ToString(), strVMGuid.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                retStatus = false;
            }

            return retStatus;
        }

        /// <summary>
        /// Deletes the guest virtual machine.
        /// </summary>
        /// <param name="vmGuid"></param>
        public bool DeleteVM(string strVMName, string strVMGuid, string strRegion, bool deleteTerminationProtectedVM, bool waitForTermination)
        {
            // Terminates the instance, first switching off termination protection when
            // deleteTerminationProtectedVM is set, and optionally waits until it is terminated. An
            // instance that cannot be found, whether by the region lookup or through EC2's
            // InvalidInstanceID.NotFound, counts as already deleted and returns true.
            string methodName = "InstanceOperations::DeleteVM";
            bool retStatus = true;
            try
            {
                if (String.IsNullOrEmpty(strRegion))
                {
                    SVMInfoLib vm = new SVMInfoLib();
                    if (!m_amazonCompute.GetVMInfoForVM(strVMName, strVMGuid, "", "", 0, 0, ref vm))
                    {
                        return true;
                    }
                    strRegion = vm.strDataCenterName;
                }

                // Disable termination protection of the VM
                if (deleteTerminationProtectedVM)
                {
                    // Setting DisableApiTermination to false removes termination protection, so
                    // the terminate call below is not refused for it.
                    m_amazonConnection.m_EC2Wrapper.ModifyInstanceAttribute(strVMGuid, "DisableApiTermination", false, strRegion);
                }

                TerminateInstancesResponse response = m_amazonConnection.m_EC2Wrapper.TerminateInstances(strVMGuid, strRegion);
                m_logger.DebugLvl(methodName, 5, "{0}", response.ToString());

                if (waitForTermination)
                {
                    string attemptFinalState = "terminated";
                    m_amazonUtils.WaitForTask(strVMGuid, strRegion, ref attemptFinalState);
                    if (!attemptFinalState.Equals("terminated"))
                    {
                        throw new Exception("Failed to terminate the instance in stipulated time");
                    }
                }
            }
            catch (AmazonEC2Exception e)
            {
                if (String.Equals(e.ErrorCode, "InvalidInstanceID.NotFound"))
                {
                    m_logger.Debug(methodName, "Instance {0} does not exist in specified region {1}, skipping", strVMGuid, m_amazonConnection.m_defaultEC2Region);
                    retStatus = true;
                }
                else if (String.Equals(e.ErrorCode, "UnauthorizedOperation"))
                {
                    // A permission failure stores a hint about the required permission and the
                    // marker tag instead of EC2's own message.
                    m_logger.Debug(methodName, "Forbidden to terminate instance {0}", strVMGuid);
                    m_lastErrorString = "Make sure required permission is configured and add _GX_BACKUP_ tag key with empty"
                        + " value to the instance and volumes being deleted, or ";
                    retStatus = false;
                }
                else
                {
                    string error = "Delete_Task failed!" + e.GetType()?.ToString() + e.ToString();
                    m_logger.Error(methodName, "{0}", error.ToString());

                    m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                    retStatus = false;
                }
            }
            catch (System.Exception e)
            {
                string error = "Delete_Task failed!" + e.GetType()?.ToString() + e.ToString();
                m_logger.Error(methodName, "{0}", error.ToString());

                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                retStatus = false;
            }

            return retStatus;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <param name="zone"></param>
        /// <param name="volName"></param>
        /// <returns></returns>
        public bool CreateVolume(string snapshotId, string zone, string volName, string volType, int volIOPs, long sizeInBytes
                            , bool encrypted, string kmsKeyId, ref string volId, bool waitForCompletion, List<TagSpecification> tagSpecifications,
                            string outpostARN="")
        {
            // Creates a volume from snapshotId in zone, optionally waits until it is available,
            // and tags it with volName. For encrypted volumes the KMS key is checked first; an
            // unreadable key is replaced by "" and the volume is still created encrypted. Returns
            // false with a message on any failure.
            string methodName = "InstanceOperations::CreateVolume";
            try
            {
                if (encrypted)
                {
                    try
                    {
                        m_amazonConnection.m_KeyManagementWrapper.DescribeEncryptionKey("", kmsKeyId);
                    }
                    catch (Exception e)
                    {
                        m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                        m_logger.Debug(methodName, "Failed to describe key {0} will create volume with default encryption.", kmsKeyId);
                        kmsKeyId = "";
                    }
                }

                // Bytes become whole GB by integer division: 10737418240 bytes gives 10, and
                // anything under 1073741824 bytes gives 0.
                int sizeInGB = (int)(sizeInBytes / 1024 / 1024 / 1024);
                CreateVolumeResponse Response = m_amazonConnection.m_EC2Wrapper.CreateVolume(snapshotId, zone, volType, volIOPs, sizeInGB, encrypted, kmsKeyId, tagSpecifications, outpostARN);
                // A response in the error state counts as failure even though it carries a volume
                // id.
                if (Response != null && Response.Volume != null && !Response.Volume.State.Equals(VolumeState.Error))
                {
                    m_logger.DebugLvl(methodName, 5, "Created Volume  {0}", Response.Volume.VolumeId);
                }
                else
                {
                    m_lastErrorString = "Failed to create volume from snapshot " + snapshotId;
                    return false;
                }

                // Set before the wait, so after a timeout the caller still has the id of the
                // volume created.
                volId = Response.Volume.VolumeId;

                if (waitForCompletion)
                {
                    string attemptFinalState = VolumeState.Available.Value;
                    m_amazonUtils.WaitForVolumeTask(volId, ref attemptFinalState);
                    if (!attemptFinalState.Equals(VolumeState.Available.Value))
                    {
                        m_lastErrorString = "Failed to create volume within stipulated time.";
                        return false;
                    }
                }

                // Name is appended in the usual SetTagValue way, and its result is ignored.
                if (!String.IsNullOrEmpty(volName))
                    SetTagValue(volId, "Name", volName);

            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                return false;
            }

            return true;
        }

        public bool CreateVolume(ref VMHardDisk vmHardDisk, bool waitForCompletion, string outpostARN)
        {
            // Creates a volume from a disk record. The size is truncated to whole GB, type,
            // encryption and KMS key are copied as they are, and IOPS are set whenever positive,
            // whatever the type. On success the new id is written into vmHardDisk.volumeId before
            // any wait, and the disk's label becomes its Name tag.
            string methodName = "InstanceOperations::CreateVolume";
            try
            {
                Amazon.EC2.Model.BlockDeviceMapping bdm = new BlockDeviceMapping();
                bdm.Ebs = new EbsBlockDevice();
                bdm.Ebs.VolumeSize = (int)(vmHardDisk.capacityInKb / 1024 / 1024);
                bdm.Ebs.VolumeType = new VolumeType(vmHardDisk.volumeType);
                bdm.Ebs.Encrypted = vmHardDisk.bEncrypted;
                bdm.Ebs.KmsKeyId = vmHardDisk.kmsKeyId;

                if (vmHardDisk.iops > 0)
                    bdm.Ebs.Iops = vmHardDisk.iops;

                // The zone comes from the disk record, and outpostARN is passed straight through.
                CreateVolumeResponse resp = m_amazonConnection.m_EC2Wrapper.CreateVolume(bdm, vmHardDisk.availabilityZone, outpostARN);
                if (resp != null && resp.Volume != null && !resp.Volume.State.Equals(VolumeState.Error))
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", resp.ToString());
                }
                else
                {
                    m_lastErrorString = "Failed to create volume.";
                    return false;
                }

                vmHardDisk.volumeId = resp.Volume.VolumeId;

                if (waitForCompletion)
                {
                    string attemptFinalState = VolumeState.Available.Value;
                    m_amazonUtils.WaitForVolumeTask(vmHardDisk.volumeId, ref attemptFinalState);
                    if (!attemptFinalState.Equals(VolumeState.Available.Value))
                    {
                        m_lastErrorString = "Failed to create volume within stipulated time.";
                        return false;
                    }
                }

                SetTagValue(vmHardDisk.volumeId, "Name", vmHardDisk.label);

                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                return false;
            }
        }//CreateVolume

        public bool AttachVolume(string instanceId, VMHardDisk hardDisk, bool waitForCompletion, ref bool slotOccupied)
        {
            // Attaches the volume named by hardDisk.srcDiskInfo.hdId at hardDisk.deviceName. With
            // waitForCompletion, it waits for the volume to be in use and then for the attachment
            // to report attached. slotOccupied tells the caller the device name was already taken.
            // When bDeleteOnTermination is set, the mapping is updated after the attach, and a
            // failure there is only logged.
            string methodName = "InstanceOperations::AttachVolume";
            slotOccupied = false;

            try
            {
                AttachVolumeResponse response = m_amazonConnection.m_EC2Wrapper.AttachVolume(instanceId, hardDisk.srcDiskInfo.hdId, hardDisk.deviceName);
                if (response != null)
                {
                    m_logger.DebugLvl(methodName, 6, "{0}", response.ToString());
                }

                if (waitForCompletion)
                {
                    string attemptFinalState = VolumeState.InUse.Value;
                    m_amazonUtils.WaitForVolumeTask(hardDisk.srcDiskInfo.hdId, ref attemptFinalState);
                    if (!attemptFinalState.Equals(VolumeState.InUse.Value))
                    {
                        m_lastErrorString = "Failed to create volume within stipulated time.";
                        return false;
                    }

                    string attachmentState = Amazon.EC2.VolumeAttachmentState.Attached.ToString();
                    m_amazonUtils.WaitForVolumeAttachmentTask(hardDisk.srcDiskInfo.hdId, ref attachmentState);
                    if (!attachmentState.Equals(Amazon.EC2.VolumeAttachmentState.Attached.ToString()))
                    {
                        throw new Exception("Failed to attach volume in stipulated time. The final state of the volume:" + attachmentState);
                    }
                }
            }
            catch (AmazonEC2Exception e)
            {
                // A message containing "is already in use" sets slotOccupied; the attach still
                // returns false.
                if (e.Message.Contains("is already in use"))
                {
                    slotOccupied = true;
                }

                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            if (hardDisk.bDeleteOnTermination)
            {
                try
                {
                    m_amazonConnection.m_EC2Wrapper.ModifyBlockDevideMapping(instanceId, hardDisk);
                }
                catch (Exception e)
                {
                    m_logger.Error(methodName, "Exception - {0}", e.ToString());
                }
            }

            return true;
        }//AttachVolume


        public bool DetachVolume(string volumeId, bool forceDetach, bool waitforCompletion)
        {
            // Detaches a volume and optionally waits until it is available again. A volume that is
            // already available is left alone and counts as success, as does one that EC2 reports
            // missing. A response without attachment info throws and returns false.
            string methodName = "InstanceOperations::DetachVolume";
            bool retStatus = true;
            try
            {
                List<Volume> volume = m_amazonConnection.m_EC2Wrapper.DescribeVolumesWithVolId(volumeId, "");

                foreach (Volume vol in volume)
                {
                    if (vol.State == VolumeState.Available)
                    {
                        m_logger.Debug(methodName, "Volume {0} is in available state, skipping", volumeId);
                        return retStatus;
                    }
                }

                m_logger.DebugLvl(methodName, 5, "Detaching volume {0}", volumeId);
                DetachVolumeResponse response = m_amazonConnection.m_EC2Wrapper.DetachVolume(volumeId, forceDetach);
                if (response != null && response.Attachment != null)
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", response.ToString());
                }
                else
                {
                    string error = "Failed to Detach volume " + volumeId;
                    throw new Exception(error);
                }
                if (waitforCompletion)
                {
                    string attemptFinalState = VolumeState.Available.Value;
                    m_amazonUtils.WaitForVolumeTask(volumeId, ref attemptFinalState);
                    // An empty final state from the wait is logged and treated as success; any
                    // other state besides available throws.
                    if (String.IsNullOrEmpty(attemptFinalState))
                        m_logger.DebugLvl(methodName, 2, "Volume {0} is not available, ignoring soft error.", volumeId);
                    else if (!attemptFinalState.Equals(VolumeState.Available.Value))
                    {
                        throw new Exception("Volume status did not become Available in stipulated time. The final state of the volume:" + attemptFinalState);
                    }
                    else
                        m_logger.Debug(methodName, "Volume {0} status is available", volumeId);
                }
            }
            catch (AmazonEC2Exception e)
            {
                if (String.Equals(e.ErrorCode, "InvalidVolume.NotFound"))
                {
                    m_logger.Debug(methodName, "Volume {0} does not exist in specified region {1}, skipping", volumeId, m_amazonConnection.m_defaultEC2Region);
                }
                else
                {
                    m_logger.Error(methodName, "Exception - {0}", e.ToString());
                    m_lastErrorString = e.Message;
                    retStatus = false;
                }
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                retStatus = false;
            }

            return retStatus;
        }//DetachVolume

        public bool DeleteExpiredVolumes(string region, DateTime expirationTime)
        {
            // Deletes available volumes in region's zones that were created before expirationTime
            // converted to UTC. A failed delete makes the result false, but the scan goes on.
            // Exceptions are not caught here: the finally restores the default region and the
            // exception reaches the caller.
            bool bRetVal = true;

            // generate az list for the current region
            List<AvailabilityZone> az = m_amazonConnection.GetAvailabilityZonesList;

            // The zone list above is taken from the connection before the endpoint switch. An
            // empty region keeps the current endpoint.
            if (!String.IsNullOrEmpty(region))
                m_amazonConnection.m_EC2Wrapper.SetServiceURL(region);
            try
            {
                List<Volume> volumeList = m_amazonConnection.m_EC2Wrapper.DescribeVolumes(az, VolumeState.Available.Value);
                for (int i = 0; i < volumeList.Count(); ++i)
                {
                    m_logger.Debug("DeleteExpiredVolumes", "Volume creation time {0} Expiration time {1}.",
                                    volumeList[i].CreateTime.ToString(), expirationTime.ToString());

                    // With an expirationTime of now minus 24 hours, every available volume older
                    // than a day is deleted.
                    if (volumeList[i].CreateTime < expirationTime.ToUniversalTime())
                    {
                        if (!DeleteVolume(volumeList[i].VolumeId, false))
                        {
                            bRetVal = false;
                        }
                    }
                    else
                    {
                        m_logger.Debug("DeleteExpiredVolumes", "Volume {0} is not expired.", volumeList[i].VolumeId);
                    }
                }
            }
            finally
            {
                m_amazonConnection.m_EC2Wrapper.SetServiceURL(m_amazonConnection.m_defaultEC2Region);
            }

            return bRetVal;
        }

        public bool DeleteVolume(string volumeId, bool waitForCompletion)
        {
            // Deletes a volume only when every described copy is in the available state; an
            // attached or busy volume returns false with its state in the message. A volume that
            // EC2 reports missing counts as deleted. waitForCompletion has no effect.
            bool retStatus = true;
            string methodName = "InstanceOperations::DeleteVolume";
            try
            {
                // Make sure we are only trying to delete volumes all available state.
                List<Volume> volume = m_amazonConnection.m_EC2Wrapper.DescribeVolumesWithVolId(volumeId, "");

                foreach (Volume vol in volume)
                {
                    if (vol.State != VolumeState.Available)
                    {
                        m_lastErrorString = "Cannot delete volume [" + volumeId + "] in state [" + (String)vol.State + "]";
                        m_logger.Debug(methodName, m_lastErrorString);
                        return false;
                    }
                }

                m_logger.Debug(methodName, "Deleting volume {0}", volumeId);
                //Delete one volume
                DeleteVolumeResponse response = m_amazonConnection.m_EC2Wrapper.DeleteVolume(volumeId);
                if (response != null && response.ResponseMetadata != null)
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", response.ResponseMetadata.ToString());
                }
                else
                {
                    string error = "Failed to Delete volume" + volumeId;
                    throw new Exception(error);
                }
                if (waitForCompletion)
                {
                    //Nothing to wait for, since there is no entity left behind
                    //Once deletion starts, status will go to "deleting" and then nothing will be found
                    //Which indicates complete deletion.
                }
            }
            catch (AmazonEC2Exception e)
            {
                if (String.Equals(e.ErrorCode, "InvalidVolume.NotFound"))
                {
                    m_logger.Debug(methodName, "Volume {0} does not exist in specified region {1}, skipping", volumeId, m_amazonConnection.m_defaultEC2Region);
                }
                else
                {
                    m_logger.Debug(methodName, "AmazonEc2Exception - {0}", e.ToString());
                    m_lastErrorString = e.Message;
                    retStatus = false;
                }
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                retStatus = false;
            }

            return retStatus;

        }//DeleteVolume

        public bool HandleDeleteVolume(string volumeId)
        {
            // Detaches with waiting, then deletes; the delete is skipped when the detach fails. A
            // volume that does not exist passes both steps as success.
            bool retStatus = true; ;

            retStatus = DetachVolume(volumeId, false, true);
            if (retStatus)
                retStatus = DeleteVolume(volumeId, true);

            return retStatus;
        }

        //ret snapshotId     id of the created snapshot
        public bool CreateSnapshot(string volumeId, string name, string description, ref string snapshotId, bool waitForCompletion)
        {
            // Snapshots the volume, optionally waits until the snapshot completes, then writes
            // name into its Name tag. snapshotId is cleared first and set as soon as EC2 returns
            // an id, so after a failed wait the caller can still see it.
            bool retStatus = true;
            string methodName = "InstanceOperations::CreateSnapshot";

            snapshotId = "";

            try
            {
                CreateSnapshotResponse response = m_amazonConnection.m_EC2Wrapper.CreateSnapshot(volumeId, description);
                if (response != null && response.Snapshot != null && !response.Snapshot.State.Equals(SnapshotState.Error))
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", response.ToString());
                }
                else
                {
                    string error = "Failed to Take Snapshot for volume " + volumeId;
                    throw new Exception(error);
                }

                snapshotId = response.Snapshot.SnapshotId;
                if (waitForCompletion)
                {
                    string attemptFinalState = Amazon.EC2.SnapshotState.Completed.Value ;
                    m_amazonUtils.WaitForSnapTask(snapshotId, ref attemptFinalState);
                    if (!attemptFinalState.Equals(SnapshotState.Completed.Value))
                    {
                        throw new Exception("Failed to Create the snapshot in stipulated time");
                    }
                }

                SetTagValue(snapshotId, "Name", name);
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                retStatus = false;
            }
            return retStatus;
        }

        public bool DeleteSnapshot(string snapshotId, string strRegion = "", int hours = 0)
        {
            // Deletes a snapshot, optionally in another region and optionally only if it is older
            // than hours. A snapshot younger than that is skipped and still returns true, and one
            // EC2 reports missing also returns true. The endpoint is reset only when this call
            // changed it.
            bool retStatus = true;
            string methodName = "InstanceOperations::DeleteSnapshot";
            try
            {
                if (!String.IsNullOrEmpty(strRegion))
                    m_amazonConnection.m_EC2Wrapper.SetServiceURL(strRegion);

                if (hours != 0)
                {
                    List<Snapshot> snapshot = m_amazonConnection.m_EC2Wrapper.DescribeSnapshots(snapshotId, "");
                    DateTime dtNow = DateTime.UtcNow;
                    m_logger.Debug(methodName,"Snapshot {0},  Create time : {1} , Current time : {2}. ", snapshotId, snapshot[0].StartTime.ToString(), dtNow.ToString());
                    // Age is compared against UTC now. With hours 24, a snapshot started 10 hours
                    // ago is skipped and one started 30 hours ago is deleted. Only the first
                    // described snapshot is checked; an empty result throws into the catch and
                    // returns false.
                    if (snapshot[0].StartTime > dtNow.Subtract(TimeSpan.FromHours(hours)))
                    {
                        m_logger.Debug(methodName, "Snapshot is not older than {0} hours. Skipping it.", hours.ToString());
                        return retStatus;
                    }
                    m_logger.Debug(methodName, "Snapshot is older than {0} hours, deleting it.", hours.ToString());
                }

                DeleteSnapshotResponse response = m_amazonConnection.m_EC2Wrapper.DeleteSnapshot(snapshotId);
                 
                if (response != null && response.ResponseMetadata != null)
                {
                    m_logger.DebugLvl(methodName, 5, "{0}", response.ResponseMetadata.ToString());
                }
                else
                {
                    string error = "Failed to Delete Snapshot -> " + snapshotId;
                    throw new Exception(error);
                }
            }
            catch (Exception e)
            {
                bool ignorableException = false;
                if (e is AmazonEC2Exception)
                {
                    AmazonEC2Exception ae = e as AmazonEC2Exception;
                    if (String.Equals(ae.ErrorCode, "InvalidSnapshot.NotFound"))
                    {
                        m_logger.Debug(methodName, "Snapshot {0} does not exist in specified region {1}, skipping", snapshotId, m_amazonConnection.m_defaultEC2Region);
                        ignorableException = true;
                    }
                }

                if (!ignorableException)
                {
                    m_logger.Error(methodName, "Exception - {0}", e.ToString());
                    m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                    retStatus = false;
                }
            }
            finally
            {
                if (!String.IsNullOrEmpty(strRegion))
                    m_amazonConnection.m_EC2Wrapper.SetServiceURL(this.m_amazonConnection.m_defaultEC2Region);
            }

            return retStatus;
        }

        // Returns Destination Snapshot Id which is in "pending" state
        public bool CopySnapshot(string snapshotId, string sourceRegion, string destRegion, bool encrypted,
                                    string keyArn, ref string destSnapshotId)
        {
            // Starts a copy of snapshotId from sourceRegion to destRegion, encrypted with keyArn
            // when asked, and returns the new id at once without waiting for the copy. An empty id
            // in the response returns false.
            string methodName = "InstanceOperations::CopySnapshot";
            try
            {
                CopySnapshotResponse resp = m_amazonConnection.m_EC2Wrapper.CopySnapshot(snapshotId, sourceRegion, destRegion, encrypted, keyArn);

                if (string.IsNullOrEmpty(resp.SnapshotId))
                {
                    m_lastErrorString = "Snapshot Id is not valid.";
                    return false;
                }
                destSnapshotId = resp.SnapshotId;
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                return false;
            }

            return true;
        }

        public bool CreateAMI(string instanceId, string zoneName, string amiResourceTagName, string amiName,
                              string amiDescription, List<string> volumeIds, ref string amiId)
        {
            // Builds an image from the instance, limited to the disks whose volume ids are listed.
            // Their device names are looked up in the instance's disk list and passed to the
            // wrapper, and volume ids not on the instance are ignored. Without amiName, a name is
            // made from amiResourceTagName, "_" and the current UTC file time. The image is only
            // started here; isAMITaskCompleted reports when it is done.
            string methodName = "InstanceOperations::CreateAMI";
            try
            {
                // get the vm detail.
                ulong bitmap = (ulong)VMInfoFlags.E_ADD_HARD_DISK_INFO;

                SVMInfoLib vmInfo = new SVMInfoLib();
                if (!m_amazonCompute.GetVMInfoForVM("", instanceId, zoneName, "", bitmap, 0, ref vmInfo))
                {
                    // GetVMInfoForVM reports failure through the compute helper's own field, so
                    // that message is copied here.
                    m_lastErrorString = m_amazonCompute.m_lastErrorString;
                    return false;
                }

                // get the block device names from vmInfo
                List<string> deviceNames = new List<string>();
                foreach (VMHardDisk hardisk in vmInfo.hardDisks)
                {
                    if (volumeIds.Contains(hardisk.volumeId))
                        deviceNames.Add(hardisk.deviceName);
                }

                //Invoking AWS SDK to create AMI
                if (string.IsNullOrEmpty(amiName))
                    amiName = amiResourceTagName + "_" + DateTime.Now.ToFileTimeUtc().ToString();

                if (!m_amazonConnection.m_EC2Wrapper.createAMI(vmInfo, amiName, amiDescription, deviceNames, ref amiId))
                {
                    m_logger.Debug(methodName, "m_EC2Wrapper.createAMI failed");
                    m_lastErrorString = "m_EC2Wrapper.createAMI failed";
                    return false;
                }

                if (string.IsNullOrEmpty(amiId))
                {
                    m_logger.Debug(methodName, "Received empty AMI id.");
                    m_lastErrorString = "Received empty AMI id.";

                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
            }

            return false;
        }

        public bool isAMITaskCompleted(string amiId, ref bool taskSucceeded)
        {
            // Polling check. Returns true once the image has reached a final state, with
            // taskSucceeded true only for available. Returns false while it is pending or
            // transient, leaving taskSucceeded as it was. Error, failed, invalid, deregistered,
            // the helper's "Failure" value and any unknown state all count as finished and failed.
            string amiState = m_amazonUtils.GetAMITaskInfo(amiId);
            string methodName = "InstanceOperations::isAMITaskCompleted";
            /*
             *  Pending  : Created but somewhere in queue
             *  Terminal/Failed 
             *  Running / Pending 
             */
            if (amiState.Equals(ImageState.Available.Value))
            {
                taskSucceeded = true;
                return true;
            }
            else if (amiState.Equals(ImageState.Error.Value) || amiState.Equals(ImageState.Failed.Value) || amiState.Equals(ImageState.Invalid.Value) ||
                amiState.Equals(ImageState.Deregistered.Value))
            {
                taskSucceeded = false;
                return true;
            }
            else if (amiState.Equals(ImageState.Pending.Value) || amiState.Equals(ImageState.Transient.Value))
            {
                return false;
            }
            else if (amiState.Equals("Failure"))
            {
                taskSucceeded = false;
                return true;
            }

            m_logger.Debug(methodName, "Invalid state {0}", amiState);
            taskSucceeded = false;
            return true;
        }


        public bool GetSnapshotIDListForAMI(string amiId, out List<string> snapshotIDList)
        {
            // Lists the snapshot ids behind the image's EBS mappings, skipping ephemeral and empty
            // entries. Returns false when the image lookup fails or gives no mappings, and true
            // with an empty list when the image has only ephemeral drives.
            string methodName = "InstanceOperations::GetSnapshotIDListForAMI";

            snapshotIDList = new List<string>();

            List<Amazon.EC2.Model.BlockDeviceMapping> bdmList = null;
            if (!GetBlockDeviceMappingsForAMI(amiId, ref bdmList) || bdmList == null)
            {
                m_logger.Debug(methodName, "Failed to get block device mappings for AMI: [{0}]", amiId);
                return false;
            }

            foreach (Amazon.EC2.Model.BlockDeviceMapping bdm in bdmList)
            {
                if (bdm == null || bdm.Ebs == null || String.IsNullOrEmpty(bdm.Ebs.SnapshotId))
                {
                    // ephemeral drive
                    continue;
                }
                snapshotIDList.Add(bdm.Ebs.SnapshotId);
            }

        
            return true;
            

        }

        private bool GetBlockDeviceMappingsForAMI(string amiId, ref List<Amazon.EC2.Model.BlockDeviceMapping> blockDeviceMappings)
        {
            // A null image gives null mappings but still returns true, so callers test for null
            // themselves; only an exception returns false.
            string methodName = "InstanceOperations::GetBlockDeviceMappingsForAMI";
            try
            {
                Image response = m_amazonConnection.m_EC2Wrapper.DescribeImage(amiId, null, null, null, false);

                blockDeviceMappings = response?.BlockDeviceMappings;
                
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            return true;
        }

        public bool TagEBSSnapshotsForAMI(string amiId, string tagKey, string tagValue)
        {
            // Overwrites tagKey on every EBS snapshot behind the image. Empty ids or keys are only
            // logged, not rejected, and a null value is stored as "". Returns false when no
            // snapshot ids can be found; per-snapshot tag failures are ignored and the result is
            // still true.
            string methodName = "InstanceOperation::AddTagsToAMISnapshots";

            if (String.IsNullOrEmpty(amiId))
                m_logger.Error(methodName, "AMI ID is not valid");

            if (String.IsNullOrEmpty(tagKey))
                m_logger.Error(methodName, "Tag key is not valid");

            tagValue = tagValue == null ? "" : tagValue;

            List<string> snapshotIDList = null;

            GetSnapshotIDListForAMI(amiId, out snapshotIDList);

            if (snapshotIDList == null || snapshotIDList.Count == 0)
            {
                m_lastErrorString = "Failed to get EBS Snapshot list for AMI " + amiId;
                m_logger.Error(methodName, m_lastErrorString);
                return false;
            }

            foreach (String snapId in snapshotIDList)
            {
                SetTagValue(snapId, tagKey, tagValue, true);
            }

            return true;
        }

        public bool cancelAMI(string amiId)
        {
            // Cancels an image by deregistering it and deleting its snapshots through DeleteAMI,
            // with no age limit.
            return DeleteAMI(amiId, true);
        }


        public bool DeleteAMI(string amiId, bool deleteSnapshots, int hours = 0)
        {
            // Deregisters the image, then either deletes each of its EBS snapshots or, when
            // deleteSnapshots is false, overwrites their Name tag with the marker. A missing or
            // already deregistered image returns true without touching snapshots. With hours set,
            // a younger image is left alone and returns false, unlike DeleteSnapshot, which
            // returns true there. Snapshot errors are recorded without stopping the loop.
            string methodName = "InstanceOperations::DeleteAMI";
            bool retStatus = true;
            Image imageInfoResponse;
            try
            {
                imageInfoResponse = new Image();
                imageInfoResponse = m_amazonConnection.m_EC2Wrapper.DescribeImage(amiId, null, null, null, false);
                // An image record without an id means the image was not found, which counts as
                // success here.
                if (String.IsNullOrEmpty(imageInfoResponse.ImageId))
                {
                    m_logger.Debug(methodName, "Image [{0}] is not found, not considering it as hard error.", amiId);
                    return retStatus;
                }

                if (hours != 0)
                {
                    DateTime dtNow = DateTime.Now;
                    IFormatProvider culture = Thread.CurrentThread.CurrentCulture;
                    // CreationDate is parsed with the thread's current culture and compared with
                    // local DateTime.Now. With hours 48, an image created a day ago is skipped.
                    DateTime creationDate = DateTime.Parse(imageInfoResponse.CreationDate, culture, DateTimeStyles.None);
                    m_logger.Debug(methodName, "AMI {0},  Create time : {1} , Current time : {2}. ", amiId, creationDate.ToString(), dtNow.ToString());
                    if (creationDate > dtNow.Subtract(TimeSpan.FromHours(hours)))
                    {
                        m_logger.Debug(methodName, "Snapshot is not older than {0} hours, Skipping it.", hours.ToString());
                        return false;
                    }
                    m_logger.Debug(methodName, "Snapshot is older than {0} hours, deleting it.", hours.ToString());
                }

                if (imageInfoResponse.State == ImageState.Deregistered)
                {
                    m_logger.Debug(methodName, "Image state is already deregistered.");
                    return true;
                }

                // Deregisters first, then works through the block device mappings read before the
                // call.
                m_amazonConnection.m_EC2Wrapper.DeleteAMI(amiId);

                if (imageInfoResponse.BlockDeviceMappings != null)
                {
                    foreach (BlockDeviceMapping map in imageInfoResponse.BlockDeviceMappings)
                    {
                        if (map != null && map.Ebs != null && !String.IsNullOrEmpty(map.Ebs.SnapshotId))
                        {
                            try
                            {
                                if (deleteSnapshots)
                                {
                                    //Ignore error, if another block device list is referring to same snapshotid
                                    m_amazonConnection.m_EC2Wrapper.DeleteSnapshot(map.Ebs.SnapshotId);
                                }
                                else
                                {
                                    //Detach the snapshot from AMI ID
                                    //Set the Name tag of the snapshot to _GX_BACKUP_
                                    SetTagValue(map.Ebs.SnapshotId, "Name", awsResourceTag, true);
                                }
                            }
                            catch (AmazonEC2Exception A)
                            {
                                //Ignore the InvalidSnapshot error
                                if (String.Equals(A.ErrorCode, "InvalidSnapshot.NotFound"))
                                {
                                    m_logger.Debug(methodName, "Snapshot {0} does not exist; skipping", map.Ebs.SnapshotId);
                                }
                                else
                                {
                                    // Any snapshot error other than not-found fails the overall
                                    // result but leaves the remaining snapshots to be processed.
                                    m_logger.Error(methodName, "Exception - {0}", A.ToString());
                                    m_lastErrorString = A.Message;
                                    retStatus = false;
                                }
                            }
                            catch (Exception e)
                            {
                                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                                m_lastErrorString = e.Message;
                                retStatus = false;
                            }
                        }

                    } //For loop block device mappings
                } //Map != null
            }
            catch (AmazonEC2Exception e)
            {
                //Make sure we ignore the specific exception, for now. 
                if (String.Equals(e.ErrorCode, "InvalidAMIID.NotFound"))
                {
                    m_logger.Debug(methodName, "Image {0} not found", amiId);
                    // An image EC2 reports missing counts as already deleted.
                    retStatus = true;
                }
                else
                {
                    m_logger.Error(methodName, "AmazonEC2Exception - {0}", e.ToString());
                    m_lastErrorString = e.Message;
                    retStatus = false;
                }
                return retStatus;
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                retStatus = false;
                return retStatus;
            }

            return retStatus;
        }


        public bool ValidateInstanceStatus(string instanceId)
        {
            // Blocks until the instance's instance and system status checks both report ok, as
            // waited for by WaitForInstanceStaus, which writes back the statuses reached. Any
            // other result after the wait, or an exception, returns false with a message.
            string methodName = "InstanceOperations::ValidateInstanceStatus";

            try
            {
                String Exp_InstanceStatus = SummaryStatus.Ok.Value;
                String Exp_SystemStatus = SummaryStatus.Ok.Value;

                m_logger.Debug(methodName, "Expected Instance status : {0} / System status : {1}", Exp_InstanceStatus, Exp_SystemStatus);
                m_amazonUtils.WaitForInstanceStaus(instanceId, ref Exp_InstanceStatus, ref Exp_SystemStatus);

                m_logger.Debug(methodName, "Got Instance status : {0}/ System status : {1}", Exp_InstanceStatus, Exp_SystemStatus);

                if (Exp_InstanceStatus != SummaryStatus.Ok ||
                    Exp_SystemStatus != SummaryStatus.Ok)
                {
                    m_lastErrorString = "Instance / System is not in proper status within stipulated time.";
                    return false;
                }
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception =- {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                return false;
            }

            return true;
        }

        public bool IsInstanceValidationtaskCompleted(string instanceId, ref bool taskSuccess)
        {
            // Non-blocking counterpart of ValidateInstanceStatus: returns true once the checks
            // have settled and false while still waiting. Both ok gives taskSuccess true. Either
            // impaired, a failed status lookup or an exception also settles, with taskSuccess
            // false. Instance ok with system initializing returns false, so the caller polls
            // again.
            string methodName = "InstanceOperations::IsInstanceValidationtaskCompleted";

            try
            {

                String Exp_InstanceStatus = "";
                String Exp_SystemStatus = "";

                m_logger.DebugLvl(methodName, 2, "Expected Instance status : {0} / System status : {1}", SummaryStatus.Ok.ToString(), SummaryStatus.Ok.ToString());

                if( m_amazonUtils.GetInstanceStatusInfo(instanceId, ref Exp_InstanceStatus, ref Exp_SystemStatus) == false)
                {
                    m_lastErrorString = m_amazonUtils.m_lastErrorString;
                    taskSuccess = false;
                    return true;
                }
  
                m_logger.DebugLvl(methodName, 2, "Got Instance status : {0}/ System status : {1}", Exp_InstanceStatus, Exp_SystemStatus);

                if (Exp_InstanceStatus == SummaryStatus.Ok &&
                    Exp_SystemStatus == SummaryStatus.Ok)
                {
                    m_logger.Debug(methodName, "Got expected Instance status : {0}/ System status : {1}", Exp_InstanceStatus, Exp_SystemStatus);
                    taskSuccess = true;
                    return true;

                }
                else if (Exp_InstanceStatus == SummaryStatus.Impaired ||
                         Exp_SystemStatus == SummaryStatus.Impaired)
                {
                    m_logger.Debug(methodName, "Got impaired Instance status : {0}/ System status : {1}", Exp_InstanceStatus, Exp_SystemStatus);
                    m_lastErrorString = "Got impaired Instance status : " + Exp_InstanceStatus + " System status : " + Exp_SystemStatus;
                    taskSuccess = false;
                    return true;

                }
                else
                {
                    taskSuccess = false;
                    return false; // task not yet completed
                }
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception =- {0}", e.ToString());
                m_lastErrorString = String.IsNullOrEmpty(e.Message) ? String.Empty : e.Message;
                taskSuccess = false;
                return true;
            }
        }

        public bool DeleteNetworkInterface(string networkInterface)
        {
            // Deletes the interface; one that EC2 reports missing counts as deleted and returns
            // true.
            string methodName = "InstanceOperations::DeleteNetworkInterface";
            try
            {
                m_amazonConnection.m_EC2Wrapper.DeleteNetworkInterface(networkInterface);
                return true;
            }
            catch (AmazonEC2Exception e)
            {
                if (String.Equals(e.ErrorCode, "InvalidNetworkInterfaceID.NotFound"))
                {
                    m_logger.Debug(methodName, "Network interface {0} does not exist in specified region {1}, skipping", networkInterface, m_amazonConnection.m_defaultEC2Region);
                    return true;
                }
                
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;                
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        public bool DetachNetworkInterface(string networkInterfaceId, bool force)
        {
            // Finds the interface's current attachment and detaches it. An interface with no
            // attachment makes the Attachment access throw, which is caught and returns false.
            string methodName = "InstanceOperations::DeleteNetworkInterface";
            try
            {
                NetworkInterface response = m_amazonConnection.m_EC2Wrapper.DescribeNetworkInterface(networkInterfaceId);
                m_amazonConnection.m_EC2Wrapper.DetachNetworkInterface(response.Attachment.AttachmentId, force);
                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        public bool ModifyNetworkInterface(string networkInterfaceId, bool deleteOnTermination)
        {
            // Sets whether the interface is deleted with its instance, on its current attachment.
            // An unattached interface fails the same way as in DetachNetworkInterface.
            string methodName = "InstanceOperations::DeleteNetworkInterface";
            try
            {
                NetworkInterface response = m_amazonConnection.m_EC2Wrapper.DescribeNetworkInterface(networkInterfaceId);
                m_amazonConnection.m_EC2Wrapper.ModifyNetworkInterfaceAttribute(networkInterfaceId, response.Attachment.AttachmentId, deleteOnTermination);
                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(methodName, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        public bool ModifyVolume(string volumeId, string region, string volumeType, int volumeIops)
        {
            // Retries the volume change through RetryOnException with a 2-second pause, as many
            // times as registry value nAWSExceptionRetryAttempts says (5 by default).
            int exceptionRetryCount = 5;
            CVVSWrapperLibManaged.CVPIWrapper cvpi = new CVVSWrapperLibManaged.CVPIWrapper();
            cvpi.getRegistryValue (EXCEPTION_RETRY_COUNT, ref exceptionRetryCount, int.MinValue, int.MaxValue);

            var modifyVolumeStatus = m_amazonUtils.RetryOnException(exceptionRetryCount, TimeSpan.FromSeconds(2), () =>
            {
                m_amazonConnection.m_EC2Wrapper.ModifyVolume(volumeId, region, volumeType, volumeIops);
            });
            // The helper's last error is copied whatever the outcome.
            m_lastErrorString = m_amazonUtils.m_lastErrorString;
            return modifyVolumeStatus;
        }

        public bool SaveInstanceScreenshot(string strInstanceID, string strFilePathToSaveTo)
        {
            string methodName = "SaveInstanceScreenshot";
            try
            {
                // Returns the wrapper's own result; only exceptions are turned into false here.
                return m_amazonConnection.m_EC2Wrapper.SaveInstanceScreenshot(strInstanceID, strFilePathToSaveTo);
            }
            catch (Exception e) // do not throw
            {
                m_logger.Error(methodName, "Exception: [{0}]", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        public bool LogConsoleOutput(string strInstanceID)
        {
            string methodName = "LogConsoleOutput";
            try
            {
                // The whole console output goes to the debug log in one call. On failure, the
                // wrapper's last error is stored rather than the exception message.
                string consoleOutput = m_amazonConnection.m_EC2Wrapper.GetConsoleOutput(strInstanceID);
                m_logger.debug(consoleOutput);
                return true;
            }
            catch (Exception e) // do not throw
            {
                m_logger.Error(methodName, "Exception: [{0}]", e.ToString());
                m_lastErrorString = m_amazonConnection.m_EC2Wrapper.m_lastErrorString;
                return false;
            }
        }

        /*
         * https://docs.aws.amazon.com/systems-manager/latest/userguide/systems-manager-using-aws-cli-run-command.html
         */

        public bool updateSSMAgent(string region, string outBucket, string bucketPrefix, string instanceId,
                                        ref string commandId, ref string errorMsg)
        {
            // Starts the managed AWS-UpdateSSMAgent document on the instance, with output going to
            // outBucket under bucketPrefix. commandId comes back for polling with
            // isCommandComplete; on failure, errorMsg holds the reason and is logged.
            string methodName = "InstanceOperations::updateSSMAgent";

            if (!m_amazonConnection.m_SSMWrapper.sendCommand(region, outBucket, bucketPrefix, "AWS-UpdateSSMAgent",
                                                              instanceId, null, ref commandId, ref errorMsg))
            {
                m_logger.Debug(methodName, "Exception - {0}", errorMsg.ToString());
                return false;
            }

            return true;
        }

        //https://docs.aws.amazon.com/systems-manager/latest/userguide/systems-manager-using-aws-cli-run-command.html            
        public bool launchS3ScriptRemote(string region, string outputBucket, string outputBucketPrefix,
                                                      string instanceId, string psScriptPath, string strInputParam,
                                                      ref string commandId, ref  string errorMsg)
        {
            // Runs a script stored in S3 on the instance through AWS-RunRemoteScript. psScriptPath
            // is the bucket and key, placed into a path-style S3 URL inside a JSON sourceInfo
            // value. The command line is the file name followed by strInputParam, so
            // "scripts/run.ps1" with "-v" runs "run.ps1 -v". The run may take up to 28800 seconds,
            // that is 8 hours.
            string methodName = "InstanceOperations::launchS3ScriptRemote";

            Dictionary<string, List<string>> parameters = new Dictionary<string, List<string>>();

            string scriptFileName = Path.GetFileName(psScriptPath);

            string url  = "{\"path\": \"https://s3.amazonaws.com/" + psScriptPath + "\"}";
            string commandString = scriptFileName + " " + strInputParam;

            parameters.Add("sourceInfo",  new List<string>() { url });
            parameters.Add("commandLine",  new List<string>() { commandString });
            parameters.Add("sourceType",  new List<string>() { "S3" });
            parameters.Add("executionTimeout",  new List<string>() { "28800" });

            if (!m_amazonConnection.m_SSMWrapper.sendCommand(region, outputBucket, outputBucketPrefix, "AWS-RunRemoteScript",
                                               instanceId, parameters, ref commandId, ref errorMsg))
            {
                m_logger.Debug(methodName, "Exception - {0}", errorMsg.ToString());
                return false;
            }

            return true;
        }

        // Note: AWS Ec2 service should be running on guest
        public bool RunScriptOnGuest(string region, string outputBucket, string outputBucketPrefix, 
                                       string instanceId, string command, string workingDir,
                                        ref string commandId, ref string errorMsg, bool isGuestUnix = false)
        {
            // Sends one command line to the instance through Systems Manager: AWS-RunShellScript
            // when isGuestUnix is true, otherwise AWS-RunPowerShellScript. workingDir is passed
            // only when non-empty. The helpers below build PowerShell text and call this with the
            // default, so they always use the PowerShell document.
            string methodName = "InstanceOperations::RunScriptOnGuest";

            Dictionary<string, List<string>> parameters = new Dictionary<string, List<string>>();

            parameters.Add("commands", new List<string>() { command });

            if (!String.IsNullOrEmpty(workingDir))
                parameters.Add("workingDirectory", new List<string>() { workingDir });

            var docName = isGuestUnix ? "AWS-RunShellScript" : "AWS-RunPowerShellScript";

            if (!m_amazonConnection.m_SSMWrapper.sendCommand(region, outputBucket, outputBucketPrefix, docName, instanceId, parameters, 
                                                                ref commandId, ref errorMsg))
            {
                m_logger.Debug(methodName, "Exception - {0}", errorMsg.ToString());
                return false;
            }

            return true;
        }

        public bool DownloadS3FileOnGuest(string region, string outputBucket, string outputBucketPrefix, string bucketKey,
                                            string instanceId, bool isUnixInstance, string localFilePath,
                                            ref string commandId, ref string errorMsg)
        {
            // Replace single quote with '' in intputs from user
            string strBucket = outputBucket.Replace("'", "''");
            // Inside a PowerShell single-quoted string a quote is written twice, so a key of
            // it's.txt becomes 'it''s.txt' and cannot end the argument early. The bucket read from
            // is outputBucket, the same one used for command output.
            string strFileKey = bucketKey.Replace("'", "''");
            string strLocalPath = localFilePath.Replace("'", "''");
            string strPowerShellCommand = String.Format("Copy-S3Object -BucketName '{0}' -Key '{1}' -LocalFile '{2}'", strBucket, strFileKey, strLocalPath);
            StringBuilder stringBuilder = new StringBuilder();
            // Unix guests get the module import first, separated by ';' on the same command line.
            // RunScriptOnGuest still gets its default, so the PowerShell document runs it.
            if (isUnixInstance)
            {
                // Copy-S3Object is not a default PowerShell command, it requires "AWSPowerShell.NetCore"
                // module to be loaded.
                stringBuilder.Append("import-module AWSPowerShell.NetCore;");
            }
            stringBuilder.Append(strPowerShellCommand);

            return RunScriptOnGuest(region, outputBucket, outputBucketPrefix, instanceId, stringBuilder.ToString(), "", ref commandId, ref errorMsg);
        }

        public bool UploadS3FileFromGuest(string region, string outputBucket, string outputBucketPrefix, string bucketKey,
                                            string instanceId, string localFilePath, ref  string commandId, ref string errorMsg)
        {
            // Replace single quote with '' in intputs from user
            string strBucket = outputBucket.Replace("'", "''");
            // Same quote doubling as the download. Write-S3Object uploads the guest file to
            // outputBucket under bucketKey, with no module import on any guest.
            string strFileKey = bucketKey.Replace("'", "''");
            string strLocalPath = localFilePath.Replace("'", "''");

            string strPowerShellCommand = String.Format("Write-S3Object -BucketName '{0}' -Key '{1}' -File  '{2}'", strBucket, strFileKey, strLocalPath);

            return RunScriptOnGuest(region, outputBucket, outputBucketPrefix, instanceId, strPowerShellCommand, "", ref commandId, ref errorMsg);
        }

        public bool RunApplicationOnGuest(string region, string bucket, string bucketPrefix, string instanceId,
                                            string toolCommand, string workingDir, ref string commandId, ref string errorMsg)
        {
            // "& " is PowerShell's call operator, so a quoted path with arguments runs as a
            // program: 'C:\t\a.exe' -v becomes & 'C:\t\a.exe' -v.
            string command = "& " + toolCommand;


            return RunScriptOnGuest(region, bucket, bucketPrefix, instanceId, command, workingDir, ref commandId, ref errorMsg);
        }

        public bool isCommandComplete(string region, string commandId, ref string status , ref bool isCommandSuccess)
        {
            // Polling check for a Systems Manager command. Returns true once the command has
            // finished, with isCommandSuccess true only for Success, and false while it is in
            // progress or pending. A failed describe counts as finished and failed, with status
            // left as it was. Failed, TimedOut, Cancelling and Cancelled are named in status; any
            // other value leaves status unchanged but still reports finished and failed.
            Command command = new Command();
            if (!m_amazonConnection.m_SSMWrapper.DescribeCommand(region, commandId, ref command))
            {
                isCommandSuccess = false;
                return true;
            }

            if (command.Status == Amazon.SimpleSystemsManagement.CommandStatus.Success)
            {
                status = "Success";
                isCommandSuccess = true;
                return true;
            }
            else if (command.Status == Amazon.SimpleSystemsManagement.CommandStatus.InProgress)
            {
                status = "InProgress";
                isCommandSuccess = false;
                return false;
            }
            else if (command.Status == Amazon.SimpleSystemsManagement.CommandStatus.Pending)
            {
                status = "Pending";
                isCommandSuccess = false;
                return false;
            }

            if (command.Status == Amazon.SimpleSystemsManagement.CommandStatus.Failed)
                status = "Failed";
            else if (command.Status == Amazon.SimpleSystemsManagement.CommandStatus.TimedOut)
                status = "TimedOut";
            else if (command.Status == Amazon.SimpleSystemsManagement.CommandStatus.Cancelling)
                status = "Cancelling";
            else if (command.Status == Amazon.SimpleSystemsManagement.CommandStatus.Cancelled)
                status = "Cancelled";

            isCommandSuccess = false;

            return true;
        }
         
        public bool CancelCommand(string region, string commandId, ref string ErrorMsg)
        {
            // Passes straight through to the wrapper's CancelCommand.
            return m_amazonConnection.m_SSMWrapper.CancelCommand(region, commandId, ref ErrorMsg);
        }

        /// <summary>
        /// Compares images by ImageId, case-sensitive; PickAMI uses it to drop Windows images from
        /// the unfiltered list. Images with null or empty ids are never equal, not even to
        /// themselves.
        /// </summary>
        internal class ImageComparer : IEqualityComparer<Image>
        {
            public bool Equals(Image lhs, Image rhs)
            {
                bool retVal = false;
                if (lhs != null && rhs != null && !string.IsNullOrEmpty(lhs.ImageId) && !string.IsNullOrEmpty(rhs.ImageId))
                {
                    return (string.Compare(lhs.ImageId, rhs.ImageId, false) == 0) ? true : false;
                }
                return retVal;
            }

            public int GetHashCode(Image obj)
            {
                if (obj == null)
                {
                    // A null image hashes to the comparer's own hash code.
                    return this.GetHashCode();
                }
                return obj.ToString().GetHashCode();
            }
        }
    } //InstanceOperations
} //AmazonSDKWrapper
