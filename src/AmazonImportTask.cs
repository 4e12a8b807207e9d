/*
 * Starts import jobs that turn disk files already uploaded to S3 into an EC2 machine image or a
 * single EBS snapshot, polls an image import until it ends, and can cancel one. The calls go
 * through the EC2 wrapper held by the shared AmazonConnection. A caller starts an import with
 * ImportImage, keeps the returned task id, and calls IsImportTaskCompleted repeatedly until it
 * returns true. Every public method reports failure by returning false or setting taskSucceeded to
 * false, and leaves the reason in m_lastErrorString.
 */
using Amazon.Auth.AccessControlPolicy;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AmazonSDKWrapper
{
    class AmazonImportTask
    {
        #region PublicMember

        /// <summary>
        /// Holds the reason for the last failure of any method here, so callers read it after a
        /// false result. Only IsImportTaskCompleted clears it; other methods leave an older message
        /// in place when they succeed.
        /// </summary>
        public string m_lastErrorString
        {
            get;
            private set;
        }

        private const string description = "Imported via Welmelix";
        private const long oneKb = 1024;
        private const long OneMb = 1048576;
        private const long OneGb = 1073741824;
        private const int MaxUploadThreadsCount = 30;
        private const int DefaultUploadThreadsCount = 10;

        #endregion PublicMember


        #region PrivateMember

        AmazonConnection m_connection = null;
        CVVSWrapperLibManaged.EvDebugWrapper m_logger = null;

        #endregion PrivateMember

        #region Constructors

        /// <summary>
        /// The amazonUtils argument is not stored; only the connection and logger are kept.
        /// </summary>
        public AmazonImportTask(AmazonConnection connection, AmazonUtils amazonUtils, CVVSWrapperLibManaged.EvDebugWrapper _logger)
        {
            m_connection = connection;
            m_logger = _logger;
        }
        #endregion



        #region Public Methods

        /// <summary>
        /// Builds one disk container per selected disk, with the OS disk always first, derives
        /// architecture and platform from the guest OS name, and starts the import. On success
        /// taskId receives the import task id; on any failure it is left unchanged.
        /// </summary>
        public bool ImportImage(SVMInfoLib vm, ref string taskId, bool importAllDisks)
        {
            string fnName = "AmazonImportTask::ImportImage";
            try
            {
                string platform = "";
                string arch = "";

                List<Amazon.EC2.Model.ImageDiskContainer> diskContainerList = new List<Amazon.EC2.Model.ImageDiskContainer>();
                
                //getting OS disk
                foreach (VMHardDisk hardDisk in vm.hardDisks)
                {
                    // Only the first disk flagged as OS disk is taken; the break skips any later
                    // flagged disks.
                    if (hardDisk.bIsOSDisk)
                    {
                        m_logger.Debug(fnName, "OS Disk {0} ; bucket {1} ; Key {2}", new string[] { hardDisk.diskFileName, hardDisk.bucketName, hardDisk.diskFileKey });

                        Amazon.EC2.Model.ImageDiskContainer diskContainer = new Amazon.EC2.Model.ImageDiskContainer();
                        diskContainer.UserBucket = new Amazon.EC2.Model.UserBucket();
                        diskContainer.UserBucket.S3Bucket = hardDisk.bucketName;
                        diskContainer.UserBucket.S3Key = hardDisk.diskFileKey;
                        diskContainer.Format = "VHDX";

                        diskContainerList.Add(diskContainer);
                        break;
                    }
                }

                //getting all other disks, if importAllDisks is given
                if (importAllDisks)
                {
                    foreach (VMHardDisk hardDisk in vm.hardDisks)
                    {
                        // Extra disks are appended in their vm.hardDisks order after the OS disk.
                        if (!hardDisk.bIsOSDisk)
                        {
                            m_logger.Debug(fnName, "Additional Disk {0} ; bucket {1} ; Key {2}", new string[] { hardDisk.diskFileName, hardDisk.bucketName, hardDisk.diskFileKey });

                            Amazon.EC2.Model.ImageDiskContainer diskContainer = new Amazon.EC2.Model.ImageDiskContainer();
                            diskContainer.UserBucket = new Amazon.EC2.Model.UserBucket();
                            diskContainer.UserBucket.S3Bucket = hardDisk.bucketName;
                            diskContainer.UserBucket.S3Key = hardDisk.diskFileKey;
                            diskContainer.Format = "VHDX";

                            diskContainerList.Add(diskContainer);
                        }
                    }
                }

                // This check runs after the list is built, so a VM that has only data disks fails
                // here and nothing is sent to EC2.
                if (!vm.hardDisks.Any(hardDisk => hardDisk.bIsOSDisk))
                {
                    m_lastErrorString = "OS disk is not given, Import Image expects OS disk.";
                    m_logger.Debug(fnName, m_lastErrorString);
                    return false;
                }

                // Check if architecture is Win64 or Win32
                if (vm.strGuestOSName.Contains("64"))
                {
                    // A "64" anywhere in the name decides first. For example, "Windows Server 2012
                    // 64-bit" gives x86_64, and "Windows 7 x86" falls through to i386 because it
                    // contains "86".
                    arch = "x86_64";
                }
                else if (vm.strGuestOSName.Contains("86") || vm.strGuestOSName.Contains("32"))
                {
                    arch = "i386";
                }
                else
                {
                    m_lastErrorString = "Invalid CPU architecture in OS info ["+ vm.strGuestOSName +"].";
                    return false;
                }

                // "Windows" already contains "Win", so any name with "Win" maps to Windows. Linux
                // is checked only when that does not match.
                if (vm.strGuestOSName.Contains("Windows") || vm.strGuestOSName.Contains("Win"))
                    platform = OSType.Windows;
                else if (vm.strGuestOSName.Contains("Linux"))
                    platform = OSType.Linux;
                else
                {
                    m_lastErrorString = "Invalid Platform in OS info ["+ vm.strGuestOSName +"].";
                    return false;
                }

                var response = m_connection.m_EC2Wrapper.ImportImageTask(diskContainerList, arch, platform, "VHD");

                taskId = response.ImportTaskId;
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions from the EC2 call, including service errors, end here and become a
                // false result with the exception message as the error.
                System.Console.WriteLine(exception.ToString());
                m_logger.Debug(fnName, "Exception - {0}", exception.ToString());
                m_lastErrorString = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Starts an import of one disk file from S3 as an EBS snapshot. On success taskId receives
        /// the import task id; on failure the method returns false.
        /// </summary>
        public bool ImportSnapshot(VMHardDisk disk, ref string taskId)
        {
            string fnName = "AmazonImportTask::ImportSnapshot";
            try
            {
                Amazon.EC2.Model.SnapshotDiskContainer diskContainer = new Amazon.EC2.Model.SnapshotDiskContainer();
                
                diskContainer.UserBucket = new Amazon.EC2.Model.UserBucket();
                diskContainer.UserBucket.S3Bucket = disk.bucketName;
                diskContainer.UserBucket.S3Key = disk.diskFileKey;
                diskContainer.Format = "VHD";

                var response = m_connection.m_EC2Wrapper.ImportSnapshotTask(diskContainer);

                taskId = response.ImportTaskId;
                return true;
            }
            catch (Exception exception)
            {
                m_logger.Debug(fnName, "Exception - {0}", exception.ToString());
                m_lastErrorString = exception.Message;
                return false;
            }
        }

				/// <summary>
				/// Polls one import task and returns true once it has ended, whether it succeeded
				/// or not. Only the "AMI" task name is handled. On success, amiId receives the
				/// image id, and snapshotIds, when the service reports snapshots, is replaced with
				/// a new map from S3 key to snapshot id.
				/// </summary>
				public bool IsImportTaskCompleted(string taskName, string importTaskId, ref bool taskSucceeded, ref string amiId, ref Dictionary<string,string> snapshotIds)
				{
					string fnName = "AmazonImportTask::isImportImageTaskCompleted";
					try
                	{
                		// Cleared first so that a still-running poll does not carry an old error
                		// forward.
                		m_lastErrorString = "";
						bool taskCompleted = false;
						string status = "";
						string statusMessage = "";

						switch ( taskName )
						{
							case "AMI":
							{
								var result = m_connection.m_EC2Wrapper.DescribeImportImageTask(importTaskId, ConversionCallBack);
			                	status = result.Status;
			                	statusMessage = result.StatusMessage;

            					taskCompleted = isTaskCompleted(status, statusMessage, ref taskSucceeded);
                				// Still running or failed: amiId and snapshotIds are left as the
                				// caller passed them.
                				if( !taskCompleted || !taskSucceeded )
									break;

								amiId = result.ImageId ;
								if( result.SnapshotDetails != null )
								{
									snapshotIds = new Dictionary<string,string>();
									foreach ( var item in result.SnapshotDetails )
									{
										// Snapshots without an S3 key are skipped. Because this
										// uses Dictionary.Add, two snapshots with the same key
										// throw, and the catch then reports the task as ended and
										// failed.
										if( item.UserBucket != null && item.UserBucket.S3Key != null && item.UserBucket.S3Key.Length > 0)
										{
											snapshotIds.Add(item.UserBucket.S3Key, item.SnapshotId);
											m_logger.Debug(fnName, "snapshot id {0} for disk {1}", new string[] { item.SnapshotId, item.UserBucket.S3Key });
										}
									}
								}
								break;
							}
							default :
							{
								m_lastErrorString = "Invalid task " + taskName;
								return false;
							}
						}

						return taskCompleted;
                	}
					catch (Exception exception)
					{
						// An exception here counts as an ended, failed task, which returns true,
						// so a polling loop stops instead of retrying.
						System.Console.WriteLine(exception.ToString());
						m_logger.Debug(fnName, exception.ToString());
						m_lastErrorString = string.IsNullOrEmpty(exception.Message) ? string.Empty : exception.Message;
						taskSucceeded = false;
						return true;
					}
				}

				/// <summary>
				/// Maps an EC2 import status to ended or not ended. "active" means still running;
				/// "completed" means success; "cancelled", "cancelling" and any other status all
				/// mean ended and failed. For example, "Completed" matches because the comparison
				/// ignores case.
				/// </summary>
				private bool isTaskCompleted(string Status, string StatusMessage, ref bool taskSucceeded)
				{
						string fnName = "AmazonImportTask::isTaskCompleted";
						bool isTaskCompleted;
						// A null Status throws here; in IsImportTaskCompleted that reaches its
						// catch, which reports the task as ended and failed.
						if (Status.Equals("active", StringComparison.OrdinalIgnoreCase))
						{
								isTaskCompleted = false;
						}
						else if (Status.Equals("completed", StringComparison.OrdinalIgnoreCase))
						{
								taskSucceeded = true;
								isTaskCompleted = true;
						}
						else if (Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase))
						{
								taskSucceeded = false;
								isTaskCompleted = true;
						}
						else if (Status.Equals("cancelling", StringComparison.OrdinalIgnoreCase))
						{
								taskSucceeded = false;
								isTaskCompleted = true;
						}
						else 
						{
								m_logger.Debug(fnName, "Invalid task state {0}", Status.ToString());
								taskSucceeded = false;
								isTaskCompleted = true;
						}

						// Only an ended, failed task writes the error text: the service's status
						// message plus a pointer to troubleshooting help, or a fixed text when the
						// service sent none.
						if( isTaskCompleted == true && taskSucceeded == false )
						{
								if(!string.IsNullOrEmpty(StatusMessage))
									m_lastErrorString = StatusMessage + ".Please refer http://docs.aws.amazon.com/AWSEC2/latest/UserGuide/VMImportTroubleshooting.html for further troubleshooting.";
								else
									m_lastErrorString = "Invalid status message from Conversion task.";

								m_logger.Debug(fnName, "Conversion task failure => {0}", m_lastErrorString);
						}

						return isTaskCompleted;
				}

        /// <summary>
        /// Asks EC2 to cancel an image import and returns the wrapper's result. Any exception
        /// becomes false, with its message as the error.
        /// </summary>
        public bool CancelImportTask(string taskId)
        {
            string fnName = "AmazonImportTask::GetResourceIdFromConversionTask";
            try
            {
                return m_connection.m_EC2Wrapper.CancelImportImageTask(taskId);
            }
            catch (Exception exception)
            {
                m_logger.Debug(fnName, "Exception - {0}", exception.ToString());
                m_lastErrorString = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Progress callback passed to DescribeImportImageTask; it only logs at debug level 2 and
        /// writes "None" in place of a null message or state.
        /// </summary>
        public void ConversionCallBack(string taskId, string message, string state, string progress)
        {
            string fnName = "AmazonImportTask::ConversionCallBack";

            m_logger.DebugLvl(fnName, 2, "Conversion task Id {0} Status : [{1}] Message [{2}] Progress [{3} %]",
                taskId,
                ((message == null) ? "None" : message),
                ((state == null) ? "None" : state),
                progress);
        }

        #endregion
    }
}
