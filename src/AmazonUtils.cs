/*
 * Helpers for virtual machine work on AWS, built on a shared AmazonConnection whose m_EC2Wrapper
 * makes the EC2 calls. Each public Wait* method times a private polling loop and then logs how
 * long it waited. The loop asks a Get*Info method for the current state, every 30 seconds (every
 * minute for passwords), until the state matches a target or a timeout passes. Device-name helpers
 * choose free block-device names for new volumes: one picks at random from a VM's disk list, the
 * other picks in order using static state shared by every instance. Static helpers map IDs and
 * regions to resource types, partitions and ARNs, and three comparers define equality by ID or
 * name for LINQ set operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.S3;
using Amazon.S3.Model;
using System.Threading;
using CVVSWrapperLibManaged;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using System.Net;
using System.IO;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Encodings;
using Amazon.IdentityManagement.Model;
using Amazon.Runtime;
using Amazon.EBS;
using Org.BouncyCastle.Security;
using System.Threading.Tasks;
using Amazon.Runtime.SharedInterfaces;
using Amazon.RDS.Model;
using Amazon.DynamoDBv2.Model;
using Amazon.Redshift.Model;

namespace AmazonSDKWrapper
{
    /// <summary>
    /// Instance methods use the connection and logger passed to the constructor and record the last
    /// failure text in m_lastErrorString. Static members work without an instance, and the static
    /// device-name collections are shared by every instance in the process.
    /// </summary>
    public class AmazonUtils
    {
        private EvDebugWrapper m_logger;
        private AmazonConnection m_connection;
        /// <summary>
        /// Suffix letters f through z (21 of them) used by GetNextAvailableDeviceName;
        /// GetDeviceName(SVMInfoLib) builds its own local list and does not read this field.
        /// </summary>
        private static char[] deviceNames = "fghijklmnopqrstuvwxyz".ToCharArray();
        /// <summary>
        /// Full device names already handed out by GetNextAvailableDeviceName. Nothing in this
        /// class removes entries, so a name stays reserved for the rest of the process even if the
        /// caller never attaches a disk with it.
        /// </summary>
        private static HashSet<string> currentUsedDeviceNames = new HashSet<string>();
        /// <summary>
        /// Scratch map from each candidate device name to whether it is taken.
        /// GetNextAvailableDeviceName clears and refills it on every call, and its sorted key order
        /// decides which free name is picked first.
        /// </summary>
        private static SortedDictionary<string, bool> possibleDeviceNames = new SortedDictionary<string, bool>();

        /// <summary>
        /// Upper bounds on vmInfo.numDisks checked by GetDeviceName before it tries to pick a name;
        /// a VM at or above the bound gets an empty result.
        /// </summary>
        private static int AWS_MAX_VOLUMES_WINDOWS = 26;
        private static int AWS_MAX_VOLUMES_LINUX = 40;
        /// <summary>
        /// Name of the registry value read by GetSTSAssumeRoleExternalId.
        /// </summary>
        private static string AWS_STS_ASSUME_ROLE_EXTERNAL_ID_REG_KEY = "sAmazonAssumeRoleExternalId";

        /// <summary>
        /// Region-code prefixes and the partition names GetAwsPartitionForRegion returns for them;
        /// the standard partition is the fallback for any other region.
        /// </summary>
        private static string AWS_CHINA_REGION_PREFIX = "cn-";
        private static string AWS_CHINA_REGION_PARTITION = "aws-cn";
        private static string AWS_US_GOV_CLOUD_REGION_PREFIX = "us-gov-";
        private static string AWS_US_GOV_CLOUD_REGION_PARTITION = "aws-us-gov";
        private static string AWS_STANDARD_REGION_PARTITION = "aws";

        /// <summary>
        /// Holds the message of the most recent failure recorded by GetInstanceStatusInfo,
        /// GetDeviceName or RetryOnException; other methods only log their errors and leave it
        /// unchanged.
        /// </summary>
        public string m_lastErrorString { get; private set; }

        //Constructor
        public AmazonUtils(AmazonConnection connection, EvDebugWrapper _logger)
        {
            m_logger = _logger;
            m_connection = connection;
        }

        /// <summary>
        /// Gets instance timeout in milli second
        /// </summary>
        /// <returns></returns>
        public int getTaskTimeoutInMiliSeconds()
        {
            // Default of 30 minutes, used when the registry read leaves timeOut at 0 (value unset
            // or set to zero).
            int timeOutMin = 30;
            int timeOut = 0;
            CVPIWrapper cvpi = new CVPIWrapper();
            // Any int is accepted, so a negative value gives a negative timeout and the wait loops
            // give up after their first poll that does not match.
            cvpi.getRegistryValue("nAmazonTaskTimeOutInMin", ref timeOut, int.MinValue, int.MaxValue);
            if (timeOut != 0)
                timeOutMin = timeOut;

            // Minutes to milliseconds, e.g. the default 30 gives 30 * 60 * 1000 = 1,800,000. The
            // product must fit in an int, so 35791 minutes is the largest value that works.
            return timeOutMin * 60 * 1000;
        }

        /// <summary>
        /// Wait for an Instance status
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="instanceStatus"></param>
        public void WaitForInstanceStaus(string instanceId, ref string instanceStatus, ref string systemStatus)
        {
            string method = "AmazonUtils::WaitForInstanceStaus";
            bool bDetailedDebugInfo = true;
            DateTime startTime = DateTime.Now;
            // Blocks the calling thread for up to the task timeout. On return the ref strings hold
            // either the requested statuses or the last ones seen.
            _WaitForInstanceStatus(instanceId, ref instanceStatus, ref systemStatus);

            DateTime endTime = DateTime.Now;
            TimeSpan span = endTime - startTime;

            // bDetailedDebugInfo is true, so the wait summary is logged on every call whatever the
            // span.
            if (bDetailedDebugInfo || span.Minutes > 15)
            {
                string wait = string.Format("{0} to {1}", startTime.ToLocalTime(), endTime.ToLocalTime());
                m_logger.Debug(method, "Waited for [{0}] Wait [{1}]", span, wait);
            }
        }

        /// <summary>
        /// Wait for a Instance Status
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="instanceStatus"></param>
        private void _WaitForInstanceStatus(string instanceId, ref string instanceStatus, ref string systemStatus)
        {
            // The ref arguments come in as the target statuses and go out unchanged on success or
            // as the last polled values on timeout. Timeout is checked only after a mismatch. With
            // the default 1,800,000 ms, polls run at 0, 30 s, and so on up to 1,830,000 ms (62
            // polls) before giving up.
            string method = "AmazonUtils::_WaitForInstanceStatus";
            int totalWaitTime = 0;
            int timeoutForInstance = getTaskTimeoutInMiliSeconds();
            int delay = 30000; //30 secs

            while (true)
            {
                // Reset to empty before each poll, so when GetInstanceStatusInfo finds no status
                // or fails, the values compared and reported are empty strings.
                string curInstanceStatus = "";
                string curSystemStatus = "";
                GetInstanceStatusInfo(instanceId, ref curInstanceStatus, ref curSystemStatus);
                // Both the instance status and the system status must match; a match on one alone
                // keeps the loop polling.
                if ((instanceStatus == curInstanceStatus) && (curSystemStatus == systemStatus))
                {
                    break;
                }
                // Strictly greater than, so one more poll runs after the wait reaches the timeout
                // exactly.
                if (totalWaitTime > timeoutForInstance)
                {
                    m_logger.Error(method, "Exceeded maximum wait for task attemtps for vm creation, instance {0}", instanceId);

                    instanceStatus = curInstanceStatus;
                    systemStatus = curSystemStatus;
                    break;
                }
                Thread.Sleep(delay);
                totalWaitTime += delay;
            }
        }

        /// <summary>
        /// Gets status of an Instance
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public bool GetInstanceStatusInfo(string instanceId, ref string instanceStatus, ref string systemStatus)
        {
            // Reads the first entry of DescribeInstanceStatus for one instance. It returns false
            // only when the call throws. An empty status list still returns true and leaves the
            // ref values as the caller passed them.
            string method = "AmazonUtils::GetInstanceStatusInfo";

            try
            {
                DescribeInstanceStatusResponse describeInstanceStatusResponse = m_connection.m_EC2Wrapper.DescribeInstanceStatus(instanceId);
                if (describeInstanceStatusResponse.InstanceStatuses.Any())
                {
                    // Only the first status is read; the request is for a single instance ID.
                    instanceStatus = describeInstanceStatusResponse.InstanceStatuses[0].Status.Status;
                    systemStatus = describeInstanceStatusResponse.InstanceStatuses[0].SystemStatus.Status;
                }
                else
                {
                    m_logger.Debug(method, "Instance status for [{0}] is unavailable.", instanceId);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(method, ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wait for task to complete
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="region"></param>
        public void WaitForTask(string instanceId, string region, ref string instanceState)
        {
            string method = "AmazonUtils::WaitForTask";
            bool bDetailedDebugInfo = true;
            DateTime startTime = DateTime.Now;
            // Same timing and logging pattern as WaitForInstanceStaus, around the single-state
            // poll loop.
            _WaitForTask(instanceId, region, ref instanceState);

            DateTime endTime = DateTime.Now;
            TimeSpan span = endTime - startTime;

            if (bDetailedDebugInfo || span.Minutes > 15)
            {
                string wait = string.Format("{0} to {1}", startTime.ToLocalTime(), endTime.ToLocalTime());
                string status = "running";
                m_logger.Debug(method, "InstanceId [{0}] status [{1}] waited for [{2}] Wait [{3}]", instanceId, status, span, wait);
            }
        }

        /// <summary>
        /// Wait for task to complete
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="region"></param>
        private void _WaitForTask(string instanceId, string region, ref string instanceState)
        {
            // instanceState is the target EC2 state name going in. bTaskCompleted is never set, so
            // the loop ends only through a match or a timeout. GetTaskInfo returns "failure" or ""
            // on errors or a missing instance; these never match a real target, so the loop keeps
            // polling until the timeout.
            string method = "AmazonUtils::__WaitForTask";
            bool bTaskCompleted = false;
            int totalWaitTime = 0;
            int timeoutForInstance = getTaskTimeoutInMiliSeconds();
            int delay = 30000; //30 secs

            do
            {
                string taskStatus = GetTaskInfo(instanceId, region);
                m_logger.DebugLvl(method, 2, "Instance {0} state {1}", instanceId, taskStatus);
                if (instanceState == taskStatus)
                {
                    break;
                }
                if (totalWaitTime > timeoutForInstance)
                {
                    m_logger.Error(method, "Exceeded maximum wait for task attemtps for vm creation, instance {0}", instanceId);

                    // On timeout the caller's ref value is replaced with the last state seen,
                    // which lets the caller compare it with the target to tell success from
                    // timeout.
                    instanceState = taskStatus;
                    break;
                }
                Thread.Sleep(delay);
                totalWaitTime += delay;
            }
            while (!bTaskCompleted);
        }

        /// <summary>
        /// Gets VM status
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="region"></param>
        /// <returns></returns>
        public string GetTaskInfo(string instanceId, string region)
        {
            // Returns the state name of the first instance in the first reservation that has one.
            // It returns "" when no instance is found and "failure" when the describe call throws.
            string method = "AmazonUtils::GetTaskInfo";
            List<Reservation> reservationList = new List<Reservation>();

            try
            {
                reservationList = m_connection.m_EC2Wrapper.DescribeInstances(instanceId, region, true);
                if (reservationList != null)
                {
                    foreach (Reservation reservation in reservationList)
                    {
                        foreach (Amazon.EC2.Model.Instance instanceProp in reservation.Instances)
                        {
                            // Returns on the first instance, so any further instances or
                            // reservations are ignored.
                            return instanceProp.State.Name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(method, ex.ToString());
                return "failure";
            }
            //No Instance?
            return "";
        }

        /// <summary>
        /// Wait for task to complete
        /// </summary>
        /// <param name="snapshotId"></param>
        public void WaitForSnapTask(string snapshotId,
                                    ref string snapState)
        {
            string method = "AmazonUtils::WaitForSnapTask";
            DateTime startTime = DateTime.Now;

            _WaitForSnapTask(snapshotId, ref snapState);

            DateTime endTime = DateTime.Now;
            TimeSpan span = endTime - startTime;
            string wait = string.Format("{0} to {1}", startTime.ToLocalTime(), endTime.ToLocalTime());
            m_logger.Debug(method, "SnapshotId [{0}] status [{1}] waited for [{2}] Wait [{3}]", snapshotId, snapState, span, wait);
        }

        /// <summary>
        /// Wait for task to complete
        /// </summary>
        /// <param name="snapshotId"></param>
        private void _WaitForSnapTask(string snapshotId,
                                      ref string snapState)
        {
            // Like _WaitForTask but for a snapshot: oldState keeps the target, and snapState is
            // overwritten with each poll result. An empty result means no snapshot was found and
            // ends the wait at once, while "failure" is not empty and keeps it polling.
            bool bSnapTaskCompleted = false;
            string method = "AmazonUtils::_WaitForSnapTask";
            int totalWaitTime = 0;
            int timeoutForSnapshot = getTaskTimeoutInMiliSeconds();
            int delay = 30000; //30 secs
            string oldState = snapState;

            do
            {
                snapState = GetSnapTaskInfo(snapshotId);
                if (string.IsNullOrEmpty(snapState))
                {
                    m_logger.Error(method, "Snapshot : {0} status is empty.", snapshotId);
                    break;
                }

                // Reaching the target is the only path that sets bSnapTaskCompleted; the other
                // exits leave snapState holding the last value seen, e.g. "pending" on timeout.
                if (snapState == oldState)
                {
                    bSnapTaskCompleted = true;
                    break;
                }

                if (totalWaitTime > timeoutForSnapshot)
                {
                    m_logger.Error(method, "Exceeded maximum wait for snap task attemtps for snapshot : {0}", snapshotId);
                    break;
                }

                Thread.Sleep(delay);
                totalWaitTime += delay;
            }
            while (!bSnapTaskCompleted);
        }

        /// <summary>
        /// Gets snapshot status
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <returns></returns>
        public string GetSnapTaskInfo(string snapshotId)
        {
            // Looks up the snapshot by ID and returns the state of the first match. It returns ""
            // for no match and "failure" on an exception, the two values _WaitForSnapTask treats
            // differently.
            string method = "AmazonUtils::GetSnapTaskInfo";
            List<Amazon.EC2.Model.Snapshot> snapshotList = new List<Amazon.EC2.Model.Snapshot>();

            try
            {
                snapshotList = m_connection.m_EC2Wrapper.DescribeSnapshots(snapshotId, "");

                if (snapshotList != null)
                {
                    foreach (Amazon.EC2.Model.Snapshot snapshotFromList in snapshotList)
                    {
                        //We only need one "matched" result
                        return snapshotFromList.State;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(method, ex.ToString());
                return "failure";
            }
            //No Instance?
            return "";
        }

        /// <summary>
        /// Wait for task to complete
        /// </summary>
        /// <param name="volumeId"></param>
        public void WaitForVolumeTask(string volumeId, ref string volumeState)
        {
            string method = "AmazonUtils::WaitForVolumeTask";
            DateTime startTime = DateTime.Now;
            _WaitForVolumeTask(volumeId, ref volumeState);
            DateTime endTime = DateTime.Now;
            TimeSpan span = endTime - startTime;

            string wait = string.Format("{0} to {1}", startTime.ToLocalTime(), endTime.ToLocalTime());
            m_logger.Debug(method, "volumeId [{0}] status [{1}] waited for [{2}] Wait [{3}]", volumeId, volumeState, span, wait);
        }

        /// <summary>
        /// Wait for task to complete
        /// </summary>
        /// <param name="volumeId"></param>
        private void _WaitForVolumeTask(string volumeId, ref string volumeState)
        {
            // Same target-in, last-seen-out contract as _WaitForSnapTask, using the volume state
            // from GetVolumeTaskInfo; an empty state stops at once because no volume was found.
            string method = "AmazonUtils::_WaitForVolumeTask";
            bool bVolumeTaskCompleted = false;
            string oldState = volumeState;
            int totalWaitTime = 0;
            int timeoutForVolume = getTaskTimeoutInMiliSeconds();
            int delay = 30000; //30 secs

            do
            {
                volumeState = GetVolumeTaskInfo(volumeId);
                if (string.IsNullOrEmpty(volumeState))
                {
                    m_logger.Error(method, "Volume {0} status is empty.", volumeId);
                    break;
                }

                if (volumeState == oldState)
                {
                    bVolumeTaskCompleted = true;
                    break;
                }
                if (totalWaitTime > timeoutForVolume)
                {
                    m_logger.Error(method, "Exceeded maximum wait for volume task attemtps for volume : {0}", volumeId);
                    break;
                }
                Thread.Sleep(delay);
                totalWaitTime += delay;
            }
            while (!bVolumeTaskCompleted);
        }

        /// <summary>
        /// Wait for task to complete
        /// </summary>
        /// <param name="volumeId"></param>
        public void WaitForVolumeAttachmentTask(string volumeId, ref string volumeAttachmentState)
        {
            string method = "AmazonUtils::WaitForVolumeAttachmentTask";
            DateTime startTime = DateTime.Now;
            _WaitForVolumeAttachmentTask(volumeId, ref volumeAttachmentState);
            DateTime endTime = DateTime.Now;
            TimeSpan span = endTime - startTime;

            string wait = string.Format("{0} to {1}", startTime.ToLocalTime(), endTime.ToLocalTime());
            m_logger.Debug(method, "volumeId [{0}] status [{1}] waited for [{2}] Wait [{3}]", volumeId, volumeAttachmentState, span, wait);
        }

        /// <summary>
        /// Wait for volume attachment to be in "attached" state.
        /// </summary>
        /// <param name="volumeId"></param>
        private void _WaitForVolumeAttachmentTask(string volumeId, ref string attachmentState)
        {
            // Compares the state of the volume's first attachment with the target passed in.
            // "Invalid attachment state" (no attachments yet) and "failure" are not empty, so they
            // keep the loop polling until a match or the timeout.
            string method = "AmazonUtils::_WaitForVolumeAttachmentTask";
            bool bCompleted = false;
            string oldState = attachmentState;
            int totalWaitTime = 0;
            int timeoutForVolume = getTaskTimeoutInMiliSeconds();
            int delay = 30000; //30 secs
            do
            {
                attachmentState = GetVolumeAttachmentTaskInfo(volumeId);
                if (string.IsNullOrEmpty(attachmentState))
                {
                    m_logger.Error(method, "Volume: {0} attachment status is empty.", volumeId);
                    break;
                }

                if (attachmentState == oldState)
                {
                    bCompleted = true;
                    break;
                }
                if (totalWaitTime > timeoutForVolume)
                {
                    m_logger.Error(method, "Exceeded maximum wait for volume task attemtps for volume : {0}", volumeId);
                    break;
                }
                Thread.Sleep(delay);
                totalWaitTime += delay;
            }
            while (!bCompleted);
        }

        /// <summary>
        /// Returns the state of the first attachment of the first matching volume as text. When
        /// that volume has no attachment list or an empty one, it returns the marker "Invalid
        /// attachment state". It returns "" when no volume matches and "failure" on an exception.
        /// </summary>
        public string GetVolumeAttachmentTaskInfo(string volId)
        {
            string method = "AmazonUtils::GetVolumeAttachmentTaskInfo";
            List<Volume> volumeList = new List<Volume>();

            try
            {
                volumeList = m_connection.m_EC2Wrapper.DescribeVolumesWithVolId(volId, "");

                if (volumeList != null)
                {
                    foreach (Volume volumeFromList in volumeList)
                    {
                        if (volumeFromList.Attachments == null || volumeFromList.Attachments.Count == 0)
                        {
                            return "Invalid attachment state";
                        }

                        // Only the first attachment is read.
                        return volumeFromList.Attachments[0].State.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(method, ex.ToString());
                return "failure";
            }
            //No Instance?
            return "";
        }

        /// <summary>
        /// Gets volume status
        /// </summary>
        /// <param name="volumeId"></param>
        /// <returns></returns>
        public string GetVolumeTaskInfo(string volumeId)
        {
            // Returns the State of the first volume matching the ID, "" when none matches and
            // "failure" on an exception.
            string method = "AmazonUtils::GetVolumeTaskInfo";
            List<Volume> volumeList = new List<Volume>();

            try
            {
                volumeList = m_connection.m_EC2Wrapper.DescribeVolumesWithVolId(volumeId, "");

                if (volumeList != null)
                {
                    foreach (Volume volumeFromList in volumeList)
                    {
                        //We only need one "matched" result
                        return volumeFromList.State;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(method, ex.ToString());
                return "failure";
            }
            //No Instance?
            return "";
        }

        /// <summary>
        /// Get AMI status
        /// </summary>
        /// <param name="amiId"></param>
        /// <returns></returns>
        public string GetAMITaskInfo(string amiId)
        {
            // Returns the image state, or "failure" when DescribeImage throws or returns null,
            // because reading State on null throws inside the try.
            string method = "AmazonUtils::GetAmiTaskInfo";

            try
            {
                Image image = m_connection.m_EC2Wrapper.DescribeImage(amiId, null, null, null, false);
                return image.State;
            }
            catch (Exception ex)
            {
                m_logger.Error(method, ex.ToString());
                return "failure";
            }
        }

        /// <summary>
        /// Wait for Password for an instance
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public string WaitForInstancePassword(string instanceId, string rsaPrivateKey)
        {
            // Polls for the encrypted Windows password, then decrypts it with the caller's PEM
            // private key. It returns null when no password appears in time or when decryption
            // fails.
            string method = "AmazonUtils::WaitForInstancePassword";
            DateTime startTime = DateTime.Now;
            string instancePassword = _WaitForInstancePassword(instanceId);
            DateTime endTime = DateTime.Now;
            TimeSpan span = endTime - startTime;

            string wait = string.Format("{0} to {1}", startTime.ToLocalTime(), endTime.ToLocalTime());
            m_logger.Debug(method, "Waited for [{0}] Wait [{1}]", span, wait);

            if (string.IsNullOrEmpty(instancePassword))
                return null;

            //Decrypt the password
            return DecryptPasswordUsingPem(instancePassword, rsaPrivateKey);
        }

        /// <summary>
        /// Wait for Password for an instance
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        private string _WaitForInstancePassword(string instanceId)
        {
            // Polls once a minute and gives up when the count passes 30. Polls therefore run at
            // minutes 0 through 31 (32 polls) before null is returned. A null or empty password
            // counts as not yet available.
            string method = "AmazonUtils::_WaitForInstancePassword";
            int waitForPasswordTime = 0;
            int minutesToWaitForPassword = 30;
            int minutesToWaitInLoop = 1;
            m_logger.Debug(method, "Going to wait for a maximum of [{0}] minutes for password generation, instance {1}", minutesToWaitForPassword, instanceId);

            while (true)
            {
                string password = GetInstancePassword(instanceId);
                if (!string.IsNullOrEmpty(password))
                {
                    return password;
                }

                if (waitForPasswordTime > minutesToWaitForPassword)
                {
                    m_logger.Error(method, "Exceeded maximum wait time of [{0}] minutes for password generation, instance {1}", minutesToWaitForPassword, instanceId);
                    return null;
                }

                Thread.Sleep(TimeSpan.FromMinutes(minutesToWaitInLoop));
                waitForPasswordTime += minutesToWaitInLoop;
            }
        }

        /// <summary>
        /// Gets instance password using Instance ID
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public string GetInstancePassword(string instanceId)
        {
            // Returns the instance's encrypted PasswordData, or null when the call throws or
            // returns no response.
            string method = "AmazonUtils::GetInstancePassword";
            GetPasswordDataResponse getPasswordDataResponse = new GetPasswordDataResponse();

            try
            {
                getPasswordDataResponse = m_connection.m_EC2Wrapper.GetPasswordData(instanceId);
                return getPasswordDataResponse?.PasswordData;
            }
            catch (Exception ex)
            {
                m_logger.Error(method, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Decrypt Instance password using User .PEM key
        /// </summary>
        /// <param name="password"></param>
        /// <param name="rsaPrivateKey"></param>
        /// <returns></returns>
        public string DecryptPasswordUsingPem(string password, string rsaPrivateKey)
        {
            // The password arrives Base64-encoded and RSA-encrypted. It is decoded, decrypted with
            // the private key from the PEM text using PKCS#1 v1.5 padding, and read as UTF-8. Any
            // failure, including bad Base64, a PEM that does not parse to a key pair, or a key
            // that does not match, is logged and gives null.
            string method = "AmazonUtils::DecryptPasswordUsingPem";

            try
            {
                byte[] decodedPassword = Convert.FromBase64String(password);

                AsymmetricCipherKeyPair keyPair;
                var stringReader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(rsaPrivateKey.ToString())));
                // The cast needs the PEM to parse to a full key pair; any other object type throws
                // InvalidCastException, which the catch turns into null.
                keyPair = (AsymmetricCipherKeyPair)new PemReader(stringReader).ReadObject();

                //Device the passsword using the Imported key pair
                var e = new Pkcs1Encoding(new RsaEngine());
                e.Init(false, keyPair.Private);
                string decryptedPassword = Encoding.UTF8.GetString(e.ProcessBlock(decodedPassword, 0, decodedPassword.Length));
                return decryptedPassword;
            }
            catch (Exception ex)
            {
                m_logger.Error(method, "Exception - {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Gets next available device name
        /// </summary>
        /// <param name="vmInfo"></param>
        /// <returns></returns>
        public string GetDeviceName(SVMInfoLib vmInfo)
        {
            // Picks a random free device suffix for a new volume. Windows uses the 21 letters f-z.
            // Linux also adds ba-bz, giving 47 candidates. The local deviceNames array hides the
            // static field of the same name.
            int deviceNameIndex = 0;

            string[] deviceNames = "fghijklmnopqrstuvwxyz".Select(c => c.ToString()).ToArray();

            // Any guest OS name containing the Windows marker gets the Windows limit and the
            // shorter name list; every other OS is handled as Linux.
            bool isWindowsVM = vmInfo.strGuestOSName.Contains(OSType.Windows);

            if (isWindowsVM)
            {
                if (vmInfo.numDisks >= AWS_MAX_VOLUMES_WINDOWS)
                {
                    m_lastErrorString = "Instance already has maximum number of attached devices";
                    return "";
                }
            }
            else
            {
                //For Linux , we support upto 40 disks
                if (vmInfo.numDisks >= AWS_MAX_VOLUMES_LINUX)
                {
                    m_lastErrorString = "Instance already has maximum number of attached devices";
                    return "";
                }

                // For Linux , we can use /dev/sdb->/dev/sdz
                IEnumerable<string> extraDeviceNames = Enumerable.Range(0, 26).Select(number => "b" + Convert.ToChar(97 + number).ToString());
                deviceNames = deviceNames.Concat(extraDeviceNames).ToArray();
            }


            string[] existingDeviceNames = vmInfo.hardDisks.Select(disk =>
            {
                // Strips "/dev/sd", "xvd" or "/dev/xvd" so existing names reduce to their
                // suffixes. For example "/dev/sdf" becomes "f", "xvdg" becomes "g" and
                // "/dev/xvdbc" becomes "bc", which can then be compared with the candidate
                // suffixes.
                return Regex.Replace(disk.deviceName, @"/dev/sd|(/dev/)?xvd", "");
            }).ToArray();

            // Except is lazy and also removes duplicates, so every Count() and ElementAt below
            // re-runs the set difference over the current arrays.
            var possibleDeviceNames = deviceNames.Except(existingDeviceNames);

            if (possibleDeviceNames.Count() == 0)
            {
                m_lastErrorString = "All devices are occupied. We can't attach any more disks now.";
                return "";
            }

            //Randomly select the device name from the list "possibleDeviceNames"
            Random r = new Random();
            deviceNameIndex = r.Next(0, possibleDeviceNames.Count());
            // The chosen suffix is turned back into a full name by the static overload, e.g. "h"
            // on Linux becomes "/dev/sdh".
            return GetDeviceName(vmInfo.strGuestOSName, possibleDeviceNames.ElementAt(deviceNameIndex));
        }

        /// <summary>
        /// Builds a full device name from a suffix. A two-letter suffix always gets "/dev/xvd"
        /// whatever the OS, e.g. "bc" becomes "/dev/xvdbc". A single letter gets "xvd" on Windows
        /// ("xvdf") or "/dev/sd" otherwise ("/dev/sdf").
        /// </summary>
        public static string GetDeviceName(string os, string deviceChar)
        {
            string deviceName;
            if (deviceChar.Count() > 1)
            {
                deviceName = "/dev/xvd";
            }
            else if (os.Contains(OSType.Windows))
            {
                deviceName = "xvd";
            }
            else
            {
                deviceName = "/dev/sd";
            }

            deviceName += deviceChar;
            return deviceName;
        }

        /// <summary>
        /// Returns the first free name in sorted order from the 21 letter candidates with the OS
        /// prefix, then reserves it in the static set. For example, on Linux with usedDeviceNames
        /// {"/dev/sdf", "/dev/sdg"} and nothing reserved, it returns "/dev/sdh"; the next call with
        /// the same set returns "/dev/sdi". When all candidates are taken it returns an empty
        /// string.
        /// </summary>
        public static string GetNextAvailableDeviceName(string os, HashSet<string> usedDeviceNames)
        {
            string availableDeviceName = string.Empty;
            string deviceNamePrefix;

            // Prefixes match GetDeviceName's single-letter forms, so names from both methods
            // compare equal for the same disk.
            if (os.Contains(OSType.Windows))
            {
                deviceNamePrefix = "xvd";
            }
            else
            {
                deviceNamePrefix = "/dev/sd";
            }

            possibleDeviceNames.Clear(); // Only names of this OS's prefix may be picked
            foreach (char deviceNameChar in deviceNames)
            {
                string deviceName = deviceNamePrefix + deviceNameChar;
                if (usedDeviceNames.Contains(deviceName))
                    possibleDeviceNames[deviceName] = true; // This device name is used for already present disks
                else if (currentUsedDeviceNames.Contains(deviceName))
                    possibleDeviceNames[deviceName] = true; // This device name is used for new disks that are being attached
                else
                    possibleDeviceNames[deviceName] = false; // This device name is not being used
            }

            // SortedDictionary enumerates keys in ascending order, so the lowest free letter wins.
            foreach (KeyValuePair<string, bool> deviceName in possibleDeviceNames)
            {
                if (!deviceName.Value) // Device name is not being used by any disk
                {
                    availableDeviceName = deviceName.Key;
                    currentUsedDeviceNames.Add(deviceName.Key); // Add device name to list of current used device names
                    break;
                }
            }
            return availableDeviceName;
        }

        /// <summary>
        /// Gets Resource type of VM
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static ResourceType GetResourceType(string guid)
        {
            // Maps an EC2 resource ID to its type by the text before the first dash, e.g.
            // "vol-0a1b" gives Volume and "i-0a1b" gives Instance.
            int indexOf;
            // A dash at index 0 or no dash at all falls through to the throw below, as does an
            // unknown prefix in the default branch.
            if ((indexOf = guid.IndexOf('-')) > 0)
            {
                string prefix = guid.Substring(0, indexOf);
                switch (prefix)
                {
                    case "cgw":
                        return ResourceType.CustomerGateway;
                    case "dopt":
                        return ResourceType.DhcpOptions;
                    case "ami":
                        return ResourceType.Image;
                    case "igw":
                        return ResourceType.InternetGateway;
                    case "i":
                        return ResourceType.Instance;
                    case "acl":
                        return ResourceType.NetworkAcl;
                    case "eni":
                        return ResourceType.NetworkInterface;
                    case "rtb":
                        return ResourceType.RouteTable;
                    case "sg":
                        return ResourceType.SecurityGroup;
                    case "snap":
                        return ResourceType.Snapshot;
                    case "subnet":
                        return ResourceType.Subnet;
                    case "vol":
                        return ResourceType.Volume;
                    case "vpc":
                        return ResourceType.Vpc;
                    case "vpn":
                        return ResourceType.VpnConnection;
                    case "vgw":
                        return ResourceType.VpnGateway;
                    default:
                        throw new Exception(guid + " is not a valid Resource type");
                }
            }
            throw new Exception(guid + " is not a valid Resource type");
        }

        /// <summary>
        /// Returns true if OS is windows, else false
        /// </summary>
        /// <param name="guestOs"></param>
        /// <returns></returns>
        public static bool IsWindowsVM(string guestOs)
        {
            //This method is a helper for "new VM creation" only
            return !guestOs.Contains(OSType.Linux);
        }

        /// <summary>
        /// Determines whether the device name contains /dev/xvd denoting windows os or /dev/sd denoting linux os
        /// </summary>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        public static DeviceNameType GetDeviceNameType(string deviceName)
        {
            // The exact root name "/dev/sda1" is checked first because it would otherwise match
            // the "/dev" rule below. After that, a leading 'x' ("xvdf") means WINDOWS and any
            // other name containing "/dev" means LINUX, including "/dev/xvdbc". An empty string
            // throws from ElementAt(0).
            if (deviceName == "/dev/sda1")
                return DeviceNameType.OS;

            if (deviceName.ElementAt(0) == 'x')
                return DeviceNameType.WINDOWS;

            if (deviceName.Contains("/dev"))
                return DeviceNameType.LINUX;

            return DeviceNameType.NONE;
        }

        /// <summary>
        /// Retrys the action for a specific number of time if the SERVICE_UNAVAILABLE exception occurs
        /// </summary>
        /// <param name="retryCount"></param>
        /// <param name="operation"></param>
        public bool RetryOnException(int retryCount, TimeSpan delay, Action operation)
        {
            // Runs operation until it succeeds, returning true. Only an AmazonEC2Exception with
            // HTTP 503 is retried, after the given delay. Other EC2 status codes and any other
            // exception return false at once. With retryCount 3, two 503 failures are retried and
            // a third failure returns false. A retryCount of zero or less never equals the
            // counter, so 503 failures keep being retried.
            string method = "AmazonUtils::RetryOnException";
            int totalRetryCount = 0;

            while (true)
            {
                try
                {
                    // Cleared before each attempt, so after a success it is empty and after a
                    // failure it holds the last failure's message.
                    m_lastErrorString = "";
                    totalRetryCount++;
                    operation();
                    return true;
                }
                catch (Amazon.EC2.AmazonEC2Exception ex)
                {
                    m_lastErrorString = ex.Message;
                    m_logger.Error(method, "Amazon EC2 Exception caught {0} ", ex.Message);
                    if (totalRetryCount == retryCount)
                        return false;

                    if (ex.StatusCode != HttpStatusCode.ServiceUnavailable)
                        return false;

                    //If exception is SERVICE_UNAVAILABLE, retry the operation
                    Task.Delay(delay).Wait();
                }
                catch (Exception e)
                {
                    m_lastErrorString = e.Message;
                    m_logger.Error(method, "Exception caught {0} ", e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds an ARN for a Database instance
        /// </summary>
        /// <param name="dbInstance">
        ///            The RDS instance description object for which to construct
        ///            the ARN string.</param>
        /// <returns>An ARN string value to usefor this Database instance.</returns>
        public static string BuildARN(DBInstance dbInstance, string region, string accountId)
        {
            // Produces "arn:aws:rds:<region>:<accountId>:db:<identifier>". A null or empty region
            // leaves an empty segment, e.g. "arn:aws:rds::acct:db:mydb". The partition segment is
            // fixed to "aws" in all four overloads.
            string arn = "";
            arn = @"arn:aws:rds:" + (string.IsNullOrEmpty(region) ? "" : region) + ":" + accountId + ":db:" + dbInstance.DBInstanceIdentifier;
            return arn;
        }

        /// <summary>
        /// Builds an ARN for a DynamoDB Table
        /// </summary>
        /// <param name="table">
        ///            The table name for which to construct
        ///            the ARN string.</param>
        /// <returns>An ARN string value to usefor a DynamoDB table.</returns>
        public static string BuildARN(string table, string region, string accountId)
        {
            // Produces "arn:aws:dynamodb:<region>:<accountId>:table/<table>"; the table name is
            // joined with a slash, not a colon.
            string arn = "";
            arn = @"arn:aws:dynamodb:" + (string.IsNullOrEmpty(region) ? "" : region) + ":" + accountId + ":table/" + table;
            return arn;
        }

        /// <summary>
        /// Builds an ARN for a Redshift Cluster
        /// </summary>
        /// <param name="cluster">
        ///            The Redshift cluster description object for which to construct
        ///            the ARN string.</param>
        /// <returns>An ARN string value to usefor this Redshift instance.</returns>
        public static string BuildARN(Cluster cluster, string region, string accountId)
        {
            // Produces "arn:aws:redshift:<region>:<accountId>:cluster:<ClusterIdentifier>".
            string arn = "";
            arn = @"arn:aws:redshift:" + (string.IsNullOrEmpty(region) ? "" : region) + ":" + accountId + ":cluster:" + cluster.ClusterIdentifier;
            return arn;
        }

        /// <summary>
        /// Builds an ARN for a Redshift snapshot
        /// </summary>
        /// <param name="snapshot">
        ///            The snapshot description object for which to construct
        ///            the ARN string.</param>
        /// <returns>An ARN string value to usefor this snapshot.</returns>
        public static string BuildARN(Amazon.Redshift.Model.Snapshot snapshot, string region, string accountId)
        {
            // Produces
            // "arn:aws:redshift:<region>:<accountId>:snapshot:<ClusterIdentifier>/<SnapshotIdentifier>",
            // so the snapshot is named under its cluster.
            string arn = "";
            arn = @"arn:aws:redshift:" + (string.IsNullOrEmpty(region) ? "" : region) + ":" + accountId + ":snapshot:" + snapshot.ClusterIdentifier + "/" + snapshot.SnapshotIdentifier;
            return arn;
        }

        /// <summary>
        /// Download a file from a remote url to local file. 
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="filePath">File path to download the remote url.</param>
        /// <returns></returns>
        public bool downloadRemoteFile(string url, string filePath, bool useProxy = true)
        {
            // Downloads url to filePath synchronously and reports success as a bool. Any exception
            // is logged at debug level only, and m_lastErrorString is not set.
            string method = "AmazonUtils::downloadRemoteFile";

            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(url, filePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                m_logger.Debug(method, "Exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Computes next IP address based on a increment value
        /// </summary>
        /// <param name="ipAddress">An IP address</param>
        /// <param name="increment">Increment value</param>
        /// <returns>Next IP address</returns>
        public string GetNextIpAddress(string ipAddress, uint increment)
        {
            byte[] addressBytes;

            // GetAddressBytes is in network (big-endian) order, so on little-endian machines it is
            // reversed before BitConverter reads it as a uint.
            if (BitConverter.IsLittleEndian)
            {
                addressBytes = IPAddress.Parse(ipAddress)
                   .GetAddressBytes().Reverse().ToArray();
            }
            else
                addressBytes = IPAddress.Parse(ipAddress).GetAddressBytes();

            string nextIpAddressStr;
            uint addressNum = BitConverter.ToUInt32(addressBytes, 0);
            byte[] resultBytes = BitConverter.GetBytes(addressNum + increment);
            // The bytes are reversed back to network order before they are joined as dotted
            // decimal.
            if (BitConverter.IsLittleEndian)
                nextIpAddressStr = string.Join(".", resultBytes.Reverse());
            else
                nextIpAddressStr = string.Join(".", resultBytes);

            return nextIpAddressStr;
        }

        /// <summary>
        /// Computes next available IP address after the VPC CIDR
        /// </summary>
        /// <param name="vpcCidr">E.g.: 10.2.2.0/24 </param>
        /// <param name="startSubnetNetworkAddress">Next subnet network address</param>
        /// <returns>Starting subnet address</returns>
        public bool GetStartingSubnetAddress(string vpcCidr, ref string startSubnetNetworkAddress)
        {
            string method = "AmazonUtils::GetStartingSubnetAddress";

            try
            {
                string networkAddress = string.Empty;
                int maskBits = 0;
                string[] ipAndNetmask = vpcCidr.Split('/');

                if (ipAndNetmask != null && ipAndNetmask.Length == 2)
                {
                    networkAddress = ipAndNetmask[0];
                    maskBits = int.Parse(ipAndNetmask[1]);
                }
                else
                {
                    throw new Exception("Invalid Vpc Cidr [" + vpcCidr + "]");
                }

                IPAddress availableIP = IPAddress.Parse(networkAddress);

                // Keeps the top maskBits bits set, e.g. 24 gives ~(0xFFFFFFFF >> 24) = 0xFFFFFF00,
                // and 0 gives a mask of 0, so the result is 0.0.0.0.
                uint lngMask = ~(uint.MaxValue >> maskBits);

                byte[] bIpAddress = availableIP.GetAddressBytes();
                byte[] bNetMask;

                if (BitConverter.IsLittleEndian)
                {
                    // The mask is put in network byte order so that index i lines up with byte i
                    // of the address.
                    bNetMask = BitConverter.GetBytes(lngMask).Reverse().ToArray();
                }
                else
                {
                    bNetMask = BitConverter.GetBytes(lngMask).ToArray();
                }

                byte[] bStartSubnetAddress = new byte[bIpAddress.Length];

                // Loops over the address's byte count while indexing the 4-byte mask, so only IPv4
                // addresses fit.
                for (int i = 0; i < bIpAddress.Length; i++)
                {
                    bStartSubnetAddress[i] = (byte)(bIpAddress[i] & bNetMask[i]);
                }

                IPAddress startSubnetIP = new IPAddress(bStartSubnetAddress);
                startSubnetNetworkAddress = startSubnetIP.ToString();

                return true;
            }
            catch (Exception ex)
            {
                m_logger.Error(method, "Exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Checks to see if instance type uses Nvme controller for EBS
        /// </summary>
        public bool DoesInstanceTypeUseNvmeController(string strInstanceType)
        {
            //Got this list from below link
            //https://docs.aws.amazon.com/AWSEC2/latest/UserGuide/ebs-nvme-detect.html#detect-using-lsblk
            List<string> instanceTypes = new List<string>()
            {
                "c5",
                "m5",
                "a1",
                "r5",
                "t3",
                "i3en",
                "p3dn.24xlarge",
                "z1d",
                "u-6tb1",
                "i3.metal"
            };

            //Our registry key could have az inside it E.g: us-east-1a.c5
            //Hence we are using Contains instead of Equals
            foreach (var it in instanceTypes)
            {
                // A substring match, so "us-east-1a.c5" and "m5d.large" both match, via "c5" and
                // "m5".
                if (strInstanceType.Contains(it))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the external ID expected by AWS iam role when we use assume role to access any resource
        /// </summary>
        /// <returns></returns>
        public static string GetSTSAssumeRoleExternalId()
        {
            //We have a registry key to get this External ID instead of hard coding it
            CVPIWrapper cvpi = new CVPIWrapper();
            // Returns the stored external ID, or the empty default when the registry value is
            // absent.
            return cvpi.getRegistryValue(AWS_STS_ASSUME_ROLE_EXTERNAL_ID_REG_KEY, "");
        }

        /// <summary>
        /// Gets the aws partition applicable for a region.
        /// We have 3 partitions - Standard/China/US-Gov-Cloud
        /// </summary>
        /// <param name="regionCode">Region code e.g: us-east-1</param>
        /// <returns>Name of the aws partition</returns>
        public static string GetAwsPartitionForRegion(string regionCode)
        {
            // For example, "cn-north-1" gives "aws-cn", "us-gov-west-1" gives "aws-us-gov", and
            // "us-east-1" falls through to "aws". A null region code throws.
            if (regionCode.StartsWith(AWS_CHINA_REGION_PREFIX))
                return AWS_CHINA_REGION_PARTITION;
            else if (regionCode.StartsWith(AWS_US_GOV_CLOUD_REGION_PREFIX))
                return AWS_US_GOV_CLOUD_REGION_PARTITION;
            else
                return AWS_STANDARD_REGION_PARTITION;
        }
    }

    //Creating a class for IEqualityComparer
    internal class NetworkInterfaceComparer : IEqualityComparer<NetworkInterface>
    {
        /// <summary>
        /// Two interfaces are equal only when both are non-null and have the same non-empty
        /// NetworkInterfaceId, compared ordinally and case-sensitively. Two objects with empty IDs
        /// are never equal, not even an object compared with itself.
        /// </summary>
        public bool Equals(NetworkInterface lhs, NetworkInterface rhs)
        {
            bool retVal = false;

            if (lhs != null && rhs != null)
            {
                if (!string.IsNullOrEmpty(lhs.NetworkInterfaceId) && !string.IsNullOrEmpty(rhs.NetworkInterfaceId))
                {
                    return String.Compare(lhs.NetworkInterfaceId, rhs.NetworkInterfaceId) == 0;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Hash-based LINQ operators call Equals only for items whose hash codes match, so this
        /// ToString-based hash has to agree with ID equality for duplicates to be found. A null
        /// argument gets the comparer's own hash.
        /// </summary>
        public int GetHashCode(NetworkInterface obj)
        {
            if (obj == null)
            {
                return this.GetHashCode();
            }
            else
            {
                return obj.ToString().GetHashCode();
            }
        }
    }

    //Creating a class for IEqualityComparer
    internal class SecurityGroupComparer : IEqualityComparer<SecurityGroup>
    {
        /// <summary>
        /// Same rules as NetworkInterfaceComparer, keyed on GroupId: both groups must be non-null
        /// and have non-empty, ordinally equal IDs.
        /// </summary>
        public bool Equals(SecurityGroup lhs, SecurityGroup rhs)
        {
            bool retVal = false;

            if (lhs != null && rhs != null)
            {
                if (!string.IsNullOrEmpty(lhs.GroupId) && !string.IsNullOrEmpty(rhs.GroupId))
                {
                    return String.Compare(lhs.GroupId, rhs.GroupId) == 0;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Hashes by ToString; a null argument returns the comparer's own hash code.
        /// </summary>
        public int GetHashCode(SecurityGroup obj)
        {
            if (obj == null)
            {
                return this.GetHashCode();
            }
            else
            {
                return obj.ToString().GetHashCode();
            }
        }
    }

    internal class S3ObjectComparer : IEqualityComparer<S3ObjectInfoLib>
    {
        /// <summary>
        /// Equal when both objects have the same non-empty name, compared ordinally. There is no
        /// null check here, so a null argument throws NullReferenceException.
        /// </summary>
        public bool Equals(S3ObjectInfoLib lhs, S3ObjectInfoLib rhs)
        {
            bool retVal = false;

            if (!string.IsNullOrEmpty(lhs.name) && !string.IsNullOrEmpty(rhs.name))
            {
                return String.Compare(lhs.name, rhs.name) == 0;
            }

            return retVal;
        }

        public int GetHashCode(S3ObjectInfoLib obj)
        {
            // Hashes by ToString; a null argument throws.
            return obj.ToString().GetHashCode();
        }
    }
}
