/*
 * Drives the VM lifecycle, network interface, subnet, tag and security-group jobs of
 * CAmazonSDKWrapper against a Moto server, then verifies the effects through a plain
 * AmazonEC2Client rather than the wrapper. xUnit builds a new instance for each test, so every
 * test gets its own connected wrapper w and raw client ec2 from the constructor. Small helpers
 * launch instances and read back state, volumes, tags, subnets and interfaces. Received captures
 * the raw query-protocol requests of a job, for steps the server accepts without modelling them or
 * rejects. Many tests also check that an unknown id fails with that id in the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.Runtime;
using Newtonsoft.Json.Linq;
using CVVSWrapperLibManaged;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace AmazonSDKWrapper.Tests
{
    // J21-J31 and J73: VM lifecycle, network, tags, through CAmazonSDKWrapper as the host calls it.
    public class VmLifecycleTests : MotoTest
    {
        /// <summary>
        /// Linux and Windows AMI ids that the server accepts, the zone used for every instance and
        /// volume, and a well-formed instance id that does not exist.
        /// </summary>
        const string LinuxAmi = "ami-1e749f67", WindowsAmi = "ami-12c6146b", Zone = "us-east-1a", Missing = "i-0123456789abcdef0";
        /// <summary>
        /// 1024 * 1024 KB is one GiB, so 10 * GiB asks for a 10-GiB volume, as the Size 10 check
        /// later shows.
        /// </summary>
        const long GiB = 1024 * 1024;   // in KB
        readonly CAmazonSDKWrapper w;
        readonly AmazonEC2Client ec2;

        public VmLifecycleTests()
        {
            w = Connected();
            ec2 = new AmazonEC2Client(new BasicAWSCredentials("testing", "testing"), new AmazonEC2Config { RegionEndpoint = RegionEndpoint.USEast1 });
        }

        List<string> Run(int count, string ami = LinuxAmi)
        {
            // Minimum and maximum are both count, so exactly count instances start or the call
            // fails.
            var request = new RunInstancesRequest(ami, count, count) { InstanceType = "t2.micro", Placement = new Placement { AvailabilityZone = Zone } };
            return ec2.RunInstances(request).Reservation.Instances.Select(i => i.InstanceId).ToList();
        }

        /// <summary>
        /// Reads the first instance of the first reservation, so callers pass only ids that exist.
        /// </summary>
        Instance Get(string id) => ec2.DescribeInstances(new DescribeInstancesRequest { InstanceIds = { id } }).Reservations[0].Instances[0];
        string State(string id) => Get(id).State.Name.Value;
        /// <summary>
        /// Every volume returned is attached to id, which lets the tests read Attachments[0].
        /// </summary>
        List<Volume> Volumes(string id) => ec2.DescribeVolumes(new DescribeVolumesRequest { Filters = { new Filter("attachment.instance-id", new List<string> { id }) } }).Volumes;
        /// <summary>
        /// Tag keys are unique per resource, so a multi-value tag shows as one joined value.
        /// </summary>
        Dictionary<string, string> Tags(string id) => ec2.DescribeTags(new DescribeTagsRequest { Filters = { new Filter("resource-id", new List<string> { id }) } }).Tags.ToDictionary(t => t.Key, t => t.Value);
        string NewVolume(int size) => ec2.CreateVolume(new CreateVolumeRequest(Zone, size)).Volume.VolumeId;
        /// <summary>
        /// The default subnet of Zone; First throws if the server has none.
        /// </summary>
        Subnet DefaultSubnet() => ec2.DescribeSubnets(new DescribeSubnetsRequest()).Subnets.First(s => s.AvailabilityZone == Zone && s.DefaultForAz == true);
        List<NetworkInterface> Enis(params string[] ids) => ec2.DescribeNetworkInterfaces(new DescribeNetworkInterfacesRequest { Filters = { new Filter("network-interface-id", ids.ToList()) } }).NetworkInterfaces;
        /// <summary>
        /// Read after each wrapper call, so assert messages show the wrapper's last error.
        /// </summary>
        string Err => w.GetLastErrorString();

        // Whether the stand-in received, while job ran, a query-protocol request with all these "Name=Value" parameters.
        static Func<string[], bool> Received(Action job)
        {
            // Each recorded body becomes a set of its &-separated parameters, so a match ignores
            // parameter order and any extra parameters.
            var sent = Recorded(job).Select(body => new HashSet<string>(body.Split('&'))).ToList();
            // True when a single request holds every given pair, for example Action=CreateVolume
            // and Size=6 in the same body.
            return parameters => sent.Any(r => r.IsSupersetOf(parameters));
        }

        [Fact]
        public void PowerOffOnAndRebootActOnTheNamedVmOnly()
        {
            var ids = Run(2);
            Assert.True(w.PowerOffVM("", ids[0], Region), Err);
            Assert.Equal("stopped", State(ids[0]));
            Assert.Equal("running", State(ids[1]));
            Assert.True(w.PowerOnVM("", ids[0], ""), Err);   // no region: found through the instance lookup
            Assert.Equal("running", State(ids[0]));
            // A reboot ends in the running state, so this shows only that the call succeeds.
            Assert.True(w.RebootVM("", ids[1], Region), Err);
            Assert.Equal("running", State(ids[1]));

            // Power calls on an unknown id fail with the id in the error.
            Assert.False(w.PowerOnVM("", Missing, Region));
            Assert.Contains(Missing, Err);
            Assert.False(w.PowerOffVM("", Missing, Region));
            Assert.Contains(Missing, Err);
        }

        [Fact]
        public void DeleteVmTerminatesAProtectedVmOnlyWhenAllowed()
        {
            var ids = Run(2);
            // Both instances get termination protection, though only ids[0] is deleted.
            ids.ForEach(id => ec2.ModifyInstanceAttribute(new ModifyInstanceAttributeRequest { InstanceId = id, DisableApiTermination = true }));
            // With false the protection stands and EC2's refusal reaches the error. The call with
            // true gets past it, as the terminated state shows, while ids[1] stays running.
            Assert.False(w.DeleteVM("", ids[0], Region, false));
            Assert.Contains("may not be terminated", Err);
            Assert.True(w.DeleteVM("", ids[0], Region, true, true), Err);
            Assert.Equal("terminated", State(ids[0]));
            Assert.Equal("running", State(ids[1]));
            Assert.True(w.DeleteVM("", Missing, Region, false), Err);   // already gone counts as deleted
        }

        [Fact]
        public void CreateVirtualMachineRunsATaggedVmWithItsDisks()
        {
            // A 4-GiB volume created beforehand, to be attached as an existing disk.
            string existing = NewVolume(4);
            var vm = new SVMInfoLib
            {
                strName = "web-1", imageId = LinuxAmi, instanceType = "t2.micro", strDataCenterName = Region, strGuestOSName = "Linux 64",
                keyPairList = new List<SKeyPairInfoLib>(), numDisks = 4,
                securityGroupList = new List<SSecurityGroupInfoLib> { new SSecurityGroupInfoLib { strName = "default" } },
                networkCards = new List<VMNetworkCardInfoLib> { new VMNetworkCardInfoLib() },
                hardDisks = new List<VMHardDisk>
                {
                    new VMHardDisk { bIsOSDisk = true, label = "/dev/sda1", capacityInKb = 10 * GiB, volumeType = "gp2" },
                    new VMHardDisk { srcDiskInfo = new NewDiskInfo { hdId = existing } },
                    new VMHardDisk { capacityInKb = 2 * GiB, volumeType = "gp3" },
                    new VMHardDisk { capacityInKb = 3 * GiB, volumeType = "gp3" }
                }
            };
            string error = "", uuid = "", password = "x";
            // password starts as x, so the assert proves that the job overwrote it; this Linux VM
            // gets an empty one.
            Assert.True(w.CreateVirtualMachine(ref vm, ref error, true, ref uuid, ref password), Err);
            Assert.Equal("running", State(uuid));
            Assert.Equal("", password);
            // The Name tag comes from strName, next to the _GX_BACKUP_ tag with an empty value.
            Assert.Equal(new Dictionary<string, string> { { "Name", "web-1" }, { "_GX_BACKUP_", "" } }, Tags(uuid));
            var disks = Volumes(uuid).Select(v => v.Attachments[0].Device + " " + v.Size + " " + v.VolumeType.Value + (v.VolumeId == existing ? " existing" : "")).OrderBy(s => s);
            // Sizes come from capacityInKb divided by GiB, so 2 * GiB gives 2. The new disks get f
            // and g in list order, and the existing 4-GiB volume takes h.
            Assert.Equal(new[] { "/dev/sda1 10 gp2", "/dev/sdf 2 gp3", "/dev/sdg 3 gp3", "/dev/sdh 4 gp2 existing" }, disks);   // the existing volume after the new disks
            Assert.Equal("default", Get(uuid).NetworkInterfaces.Single().Groups.Single().GroupName);

            // An unknown security group id makes the launch fail, and the error names it.
            vm.securityGroupList = new List<SSecurityGroupInfoLib> { new SSecurityGroupInfoLib { strID = "sg-0123456789abcdef0" } };
            Assert.False(w.CreateVirtualMachine(ref vm, ref error, true, ref uuid, ref password));
            Assert.Contains("sg-0123456789abcdef0", Err);
        }

        [Fact]
        public void EditVirtualMachineChangesTypeAndAddsADisk()
        {
            string id = Run(1)[0], kept = NewVolume(4);
            // kept is a 4-GiB volume at /dev/sdg before the edit.
            ec2.AttachVolume(new AttachVolumeRequest(kept, id, "/dev/sdg"));
            var vm = new SVMInfoLib
            {
                strUuid = id, strDataCenterName = Region, hostName = Zone, instanceType = "t2.small", strGuestOSName = "Linux",
                hardDisks = new List<VMHardDisk>
                {
                    new VMHardDisk { bIsOSDisk = true },
                    new VMHardDisk { volumeId = kept, srcDiskInfo = new NewDiskInfo { hdId = kept }, capacityInKb = 2 * GiB },   // bigger than asked: kept as is
                    new VMHardDisk { capacityInKb = 3 * GiB, volumeType = "gp3" }
                }
            };
            string error = "", uuid = "";
            Assert.True(w.EditVirtualMachine(ref vm, ref error, ref uuid), Err);
            Assert.Equal(id, uuid);
            Assert.Equal("t2.small", Get(id).InstanceType.Value);
            // The type changes to t2.small. The disks are the new 3-GiB gp3, kept at its own 4
            // GiB, and the 8-GiB root the instance started with.
            Assert.Equal(new[] { "3 gp3", "4 gp2", "8 gp2" }, Volumes(id).Select(v => v.Size + " " + v.VolumeType.Value).OrderBy(s => s));

            // Growing a disk: snapshot, a bigger volume from it, then the old one detached. The stand-in needs an
            // InstanceId in DetachVolume (AWS does not), so the job stops there with its 500.
            vm.hardDisks = new List<VMHardDisk> { new VMHardDisk { volumeId = kept, srcDiskInfo = new NewDiskInfo { hdId = kept }, capacityInKb = 6 * GiB } };
            // Growing kept to 6 GiB; each step below is checked as a separate request.
            var sent = Received(() => Assert.False(w.EditVirtualMachine(ref vm, ref error, ref uuid)));
            Assert.True(sent(new[] { "Action=CreateSnapshot", "VolumeId=" + kept }));
            Assert.True(sent(new[] { "Action=CreateVolume", "Size=6", "AvailabilityZone=" + Zone }));
            Assert.True(sent(new[] { "Action=DetachVolume", "VolumeId=" + kept }));

            // An unknown instance fails with its id in the error.
            vm.strUuid = Missing;
            Assert.False(w.EditVirtualMachine(ref vm, ref error, ref uuid));
            Assert.Contains(Missing, Err);

            // The device name of a new disk takes the form of the VM's own OS, whatever OS came before.
            Assert.StartsWith("/dev/sd", AmazonUtils.GetNextAvailableDeviceName("Linux", new HashSet<string>()));
            Assert.StartsWith("xvd", AmazonUtils.GetNextAvailableDeviceName("Windows", new HashSet<string>()));
        }

        [Fact]
        public void GetPasswordAsksForThePasswordDataAndDecryptsItWithThePem()
        {
            // A fresh 2048-bit RSA pair, written as PEM including the private part that the
            // wrapper decrypts with.
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
            var pem = new StringWriter();
            new PemWriter(pem).WriteObject(keys);

            // The stand-in's password data is not RSA-encrypted: the job gets it and cannot decrypt it.
            string windows = Run(1, WindowsAmi)[0], password = "x";
            // The call still returns true; it only leaves the password empty and sets the error to
            // Password not decrypted.
            Assert.True(w.GetPassword("", windows, pem.ToString(), ref password), Err);
            Assert.Equal("", password);
            Assert.Equal("Password not decrypted", Err);

            // The decrypt step, on data encrypted as EC2 does it (RSA PKCS#1 v1.5 with the key pair's public key).
            var rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(true, keys.Public);
            byte[] secret = Encoding.UTF8.GetBytes("Adm1n!pa55");
            string data = Convert.ToBase64String(rsa.ProcessBlock(secret, 0, secret.Length));
            // Built without a connection, since decryption needs only the data and the PEM; the
            // logs go to a temporary file.
            var utils = new AmazonUtils(null, new EvDebugWrapper(Path.GetTempFileName()));
            Assert.Equal("Adm1n!pa55", utils.DecryptPasswordUsingPem(data, pem.ToString()));
            var other = new StringWriter();
            new PemWriter(other).WriteObject(generator.GenerateKeyPair());
            // A different key pair cannot decrypt the data, and the method returns null instead of
            // throwing.
            Assert.Null(utils.DecryptPasswordUsingPem(data, other.ToString()));
        }

        [Fact]
        public void RestoreVirtualMachineRunsANewVmWithTheBackedUpDisksAndTags()
        {
            // The AMI's own root snapshot, so the OS disk is restored from a snapshot that exists.
            string rootSnapshot = ec2.DescribeImages(new DescribeImagesRequest { ImageIds = { LinuxAmi } }).Images[0].BlockDeviceMappings[0].Ebs.SnapshotId;
            // A fresh KMS key that the restored root volume must carry.
            string key = new AmazonKeyManagementServiceClient(new BasicAWSCredentials("testing", "testing"), RegionEndpoint.USEast1).CreateKey(new CreateKeyRequest()).KeyMetadata.Arn;
            Subnet subnet = DefaultSubnet();
            string group = ec2.DescribeSecurityGroups(new DescribeSecurityGroupsRequest { GroupNames = { "default" } }).SecurityGroups[0].GroupId;
            var vm = new SVMInfoLib
            {
                strName = "restored", imageId = LinuxAmi, instanceType = "t2.micro", hostName = Zone, strDataCenterName = Region, vpcId = subnet.VpcId,
                strGuestOSName = "Linux 64", keyPairList = new List<SKeyPairInfoLib>(),
                securityGroupList = new List<SSecurityGroupInfoLib> { new SSecurityGroupInfoLib { strID = group } },
                networkCards = new List<VMNetworkCardInfoLib> { new VMNetworkCardInfoLib { NetworkInterfaceId = "New Network Interface", SubnetId = subnet.SubnetId } },
                hardDisks = new List<VMHardDisk> { new VMHardDisk { bIsOSDisk = true, snapshotId = rootSnapshot, volumeType = "gp3", bEncrypted = true, kmsKeyId = key } }
            };
            string vmId = "";
            // Tag keys and values pair up by position, giving app=crm and owner=ops.
            Assert.True(w.RestoreVirtualMachine(ref vm, false, new List<string> { "app", "owner" }, new List<string> { "crm", "ops" }, ref vmId, false), Err);
            // The restored VM is left stopped, in the chosen subnet.
            Assert.Equal(new[] { "stopped", subnet.SubnetId }, new[] { State(vmId), Get(vmId).SubnetId });
            Assert.Equal(new Dictionary<string, string> { { "Name", "restored" }, { "_GX_BACKUP_", "" }, { "app", "crm" }, { "owner", "ops" } }, Tags(vmId));
            Volume root = Volumes(vmId).Single();
            // The volume type, the encryption and the KMS key of the backed-up disk carry over to
            // the root volume.
            Assert.Equal(new object[] { "gp3", true, key }, new object[] { root.VolumeType.Value, root.Encrypted, root.KmsKeyId });

            // With the OS disk restored from backup, the disk it booted with is detached (the stand-in's DetachVolume
            // wants an InstanceId, so the job stops there).
            var sent = Received(() => Assert.False(w.RestoreVirtualMachine(ref vm, true, new List<string>(), new List<string>(), ref vmId, false)));
            Assert.Equal("Failed to detach OS disk.", Err);
            // vm.strUuid, as the restore left it, names a VM with a single volume, and that
            // volume's id must appear in the DetachVolume request.
            Assert.True(sent(new[] { "Action=DetachVolume", "VolumeId=" + Volumes(vm.strUuid).Single().VolumeId }));
        }

        [Fact]
        public void RestoreVirtualMachineInPlaceRestoresNameTagsNetworkAndProperties()
        {
            string id = Run(1)[0];
            Subnet subnet = DefaultSubnet();
            string primary = Get(id).NetworkInterfaces[0].NetworkInterfaceId;
            string extra = ec2.CreateNetworkInterface(new CreateNetworkInterfaceRequest { SubnetId = subnet.SubnetId }).NetworkInterface.NetworkInterfaceId;
            // A second interface at device index 1, which the restore must replace.
            ec2.AttachNetworkInterface(new AttachNetworkInterfaceRequest { NetworkInterfaceId = extra, InstanceId = id, DeviceIndex = 1 });
            // A new group in the subnet's VPC, which the primary interface must end up in.
            string group = ec2.CreateSecurityGroup(new CreateSecurityGroupRequest("restore-sg", "restore") { VpcId = subnet.VpcId }).GroupId;
            var vm = new SVMInfoLib
            {
                strUuid = id, strName = "renamed", strDataCenterName = Region, instanceType = "t2.small", bOptimizationEnabled = true,
                securityGroupList = new List<SSecurityGroupInfoLib> { new SSecurityGroupInfoLib { strID = group } },
                networkCards = new List<VMNetworkCardInfoLib>
                {
                    new VMNetworkCardInfoLib { NetworkInterfaceId = primary, SubnetId = subnet.SubnetId },
                    new VMNetworkCardInfoLib { NetworkInterfaceId = "eni-0123456789abcdef0", SubnetId = subnet.SubnetId, deviceIndex = 1 }
                }
            };
            string vmId = "";
            // The last argument true restores in place, so the same instance id comes back.
            Assert.True(w.RestoreVirtualMachine(ref vm, false, new List<string> { "app" }, new List<string> { "crm" }, ref vmId, true), Err);
            Assert.Equal(id, vmId);
            Instance after = Get(id);
            // The instance is stopped, with its type changed to t2.small.
            Assert.Equal(new[] { "stopped", "t2.small" }, new[] { after.State.Name.Value, after.InstanceType.Value });
            Assert.Equal(new[] { "renamed", "crm" }, new[] { Tags(id)["Name"], Tags(id)["app"] });
            Assert.Equal(group, after.NetworkInterfaces.Single(n => n.NetworkInterfaceId == primary).Groups.Single().GroupId);
            var second = after.NetworkInterfaces.Single(n => n.NetworkInterfaceId != primary);
            Assert.NotEqual(extra, second.NetworkInterfaceId);
            Assert.Equal(2, second.Attachment.DeviceIndex);   // the slot of the interface just detached is not reused
            // The detached extra interface is deleted, not left available.
            Assert.Empty(Enis(extra));
            // bOptimizationEnabled becomes EBS optimisation on the instance.
            Assert.True(after.EbsOptimized);
            // Termination protection is off after the restore.
            Assert.False(ec2.DescribeInstanceAttribute(new DescribeInstanceAttributeRequest(id, "disableApiTermination")).InstanceAttribute.DisableApiTermination);

            vm.strUuid = Missing;
            Assert.False(w.RestoreVirtualMachine(ref vm, false, new List<string>(), new List<string>(), ref vmId, true));
            Assert.Contains(Missing, Err);
        }

        [Fact]
        public void InstanceStatusChecksPassForARunningVmOnly()
        {
            var ids = Run(2);
            // ids[1] is stopped, so it has no status checks.
            ec2.StopInstances(new StopInstancesRequest { InstanceIds = { ids[1] } });
            Assert.True(w.ValidateInstanceStatus(ids[0]), Err);
            bool success = false;
            // Reports through its return whether the check is done, and through success whether it
            // passed.
            Assert.True(w.IsInstanceValidationtaskCompleted(ids[0], ref success));
            Assert.True(success);
            Assert.False(w.IsInstanceValidationtaskCompleted(ids[1], ref success));   // stopped: no status yet
            Assert.False(success);
            // An unknown instance counts as done but unsuccessful, with its id in the error.
            Assert.True(w.IsInstanceValidationtaskCompleted(Missing, ref success));
            Assert.False(success);
            Assert.Contains(Missing, Err);
        }

        [Fact]
        public void ConsoleOutputIsLoggedAndScreenshotIsAskedFor()
        {
            string id = Run(1)[0];
            string log = Path.Combine(Path.GetTempPath(), "AmazonSDKWrapperTests.log");
            // Only text appended after this offset is searched, because every wrapper built with
            // this application name writes to the same log.
            long start = new FileInfo(log).Length;
            Assert.True(w.LogConsoleOutput(id), Err);
            Assert.Contains("Linux version 2.6.16-xenU", File.ReadAllText(log).Substring((int)start));   // the stand-in's sample output

            // The stand-in does not implement GetConsoleScreenshot: the job sends it and reports the answer.
            string file = Path.GetTempFileName();
            var sent = Received(() => Assert.False(w.SaveInstanceScreenshot(id, file)));
            Assert.True(sent(new[] { "Action=GetConsoleScreenshot", "InstanceId=" + id }));
            // The server's 500 status reaches the wrapper's error text.
            Assert.Contains("500", Err);
        }

        [Fact]
        public void NetworkInterfaceJobsModifyDetachAndDeleteTheNamedInterface()
        {
            string id = Run(1)[0], subnet = DefaultSubnet().SubnetId;
            var enis = new List<string>();
            // Two extra interfaces at device indexes 1 and 2.
            for (int i = 1; i <= 2; i++)
            {
                enis.Add(ec2.CreateNetworkInterface(new CreateNetworkInterfaceRequest { SubnetId = subnet }).NetworkInterface.NetworkInterfaceId);
                ec2.AttachNetworkInterface(new AttachNetworkInterfaceRequest { NetworkInterfaceId = enis.Last(), InstanceId = id, DeviceIndex = i });
            }
            Func<string, NetworkInterface> eni = e => Enis(e).Single();

            string attachment = eni(enis[0]).Attachment.AttachmentId;
            var sent = Received(() => Assert.True(w.ModifyNetworkInterface(enis[0], true), Err));   // the stand-in ignores the change: check the request
            Assert.True(sent(new[] { "Action=ModifyNetworkInterfaceAttribute", "NetworkInterfaceId=" + enis[0], "Attachment.AttachmentId=" + attachment, "Attachment.DeleteOnTermination=true" }));
            // After the detach, the first interface is available while the second stays in-use.
            Assert.True(w.DetachNetworkInterface(enis[0], false), Err);
            Assert.Equal("available", eni(enis[0]).Status.Value);
            Assert.Equal("in-use", eni(enis[1]).Status.Value);
            Assert.True(w.DeleteNetworkInterface(enis[0]), Err);
            // Of the two interfaces, only the second remains.
            Assert.Equal(new[] { enis[1] }, Enis(enis.ToArray()).Select(n => n.NetworkInterfaceId));
            Assert.True(w.DeleteNetworkInterface(enis[0]), Err);   // already gone counts as deleted

            // An unknown interface fails with its id in the error.
            Assert.False(w.ModifyNetworkInterface("eni-0123456789abcdef0", true));
            Assert.Contains("eni-0123456789abcdef0", Err);
        }

        [Fact]
        public void IsolatedSubnetsGetFreeRangesAndOwnAclsAndGoAway()
        {
            string vpc = DefaultSubnet().VpcId;
            // The CIDR blocks in use before, to show that the new subnets avoid them.
            var used = ec2.DescribeSubnets(new DescribeSubnetsRequest()).Subnets.Select(s => s.CidrBlock).ToList();
            string first = "", firstCidr = "", second = "", secondCidr = "";
            Assert.True(w.CreateIsolatedSubnet("iso-1", vpc, ref first, ref firstCidr, Zone), Err);
            Assert.True(w.CreateIsolatedSubnet("iso-2", vpc, ref second, ref secondCidr, Zone), Err);
            Assert.NotEqual(firstCidr, secondCidr);
            foreach (var pair in new[] { Tuple.Create(first, firstCidr), Tuple.Create(second, secondCidr) })
            {
                Subnet s = ec2.DescribeSubnets(new DescribeSubnetsRequest { SubnetIds = { pair.Item1 } }).Subnets[0];
                // Each subnet lies in the VPC and zone asked for, with a block that was not in use
                // before.
                Assert.Equal(new object[] { pair.Item2, vpc, Zone, false }, new object[] { s.CidrBlock, s.VpcId, s.AvailabilityZone, used.Contains(pair.Item2) });
                // Each new subnet is a /28 block of 16 addresses, and the two blocks differ.
                Assert.EndsWith("/28", pair.Item2);
                NetworkAcl acl = ec2.DescribeNetworkAcls(new DescribeNetworkAclsRequest { Filters = { new Filter("association.subnet-id", new List<string> { pair.Item1 }) } }).NetworkAcls.Single();
                Assert.False(acl.IsDefault);
                // The allow rules numbered 100 name only the subnet's own block, in whichever
                // direction they appear.
                Assert.Equal(new[] { pair.Item2 }, acl.Entries.Where(e => e.RuleAction == RuleAction.Allow && e.RuleNumber == 100).Select(e => e.CidrBlock).Distinct());
            }

            Assert.True(w.DeleteIsolatedSubnet(first), Err);
            Assert.True(w.DeleteIsolatedSubnet(second), Err);
            Assert.Empty(ec2.DescribeSubnets(new DescribeSubnetsRequest { Filters = { new Filter("subnet-id", new List<string> { first, second }) } }).Subnets);
            // After both deletes the VPC has a single ACL again, so each subnet's own ACL was
            // removed with it.
            Assert.Single(ec2.DescribeNetworkAcls(new DescribeNetworkAclsRequest { Filters = { new Filter("vpc-id", new List<string> { vpc }) } }).NetworkAcls);

            // An unknown VPC fails with its id in the error.
            Assert.False(w.CreateIsolatedSubnet("iso-3", "vpc-0123456789abcdef0", ref first, ref firstCidr, Zone));
            Assert.Contains("vpc-0123456789abcdef0", Err);
        }

        [Fact]
        public void TagValuesAddUpAsMultiValuesAndAreListedAndDeleted()
        {
            var ids = Run(2);
            string id = ids[0];
            // With false, the new value joins the old one with #: daily, then weekly, gives
            // daily#weekly.
            Assert.True(w.SetTagValue(id, "backup", "daily", false), Err);
            Assert.True(w.SetTagValue(id, "backup", "weekly", false), Err);
            Assert.True(w.SetTagValue(id, "owner", "ops", true), Err);
            string value = "";
            Assert.True(w.GetTagValue(id, "backup", ref value), Err);
            Assert.Equal("daily#weekly", value);
            Assert.True(w.GetTagList(Region, "instance", id, "", "", out var keys, out var values), Err);
            Assert.Equal(new[] { "backup=daily#weekly", "owner=ops" }, keys.Zip(values, (k, v) => k + "=" + v).OrderBy(s => s));

            // Deleting one value of a multi-value tag leaves the others, here weekly.
            Assert.True(w.DeleteTagValue(id, "backup", "daily", false), Err);
            Assert.Equal("weekly", Tags(id)["backup"]);
            Assert.True(w.SetTagValue(id, "owner", "dev", true), Err);
            // An empty value with true removes the whole key.
            Assert.True(w.DeleteTagValue(id, "owner", "", true), Err);
            Assert.Equal(new[] { "backup" }, Tags(id).Keys);
            // An empty resource id with a key and value filter lists by tag across instances.
            Assert.True(w.GetTagList(Region, "instance", "", "backup", "weekly", out keys, out values), Err);
            Assert.Equal(new[] { "backup" }, keys);
            Assert.True(w.SetTagValue(ids[1], "backup", "monthly", true), Err);
            Assert.True(w.GetTagList(Region, "instance", "", "", "", out keys, out values), Err);   // a key of two VMs comes twice
            Assert.Equal(new[] { "backup=monthly", "backup=weekly" }, keys.Zip(values, (k, v) => k + "=" + v).OrderBy(s => s));

            string none = "";
            // Each job runs on a fresh wrapper, so an error left by an earlier call cannot satisfy
            // the check.
            foreach (var job in new Func<CAmazonSDKWrapper, bool>[] { x => x.SetTagValue("", "k", "v", true), x => x.GetTagValue("", "k", ref none), x => x.DeleteTagValue("", "k", "", true) })
            {
                var fresh = Connected();
                Assert.False(job(fresh));
                Assert.Contains("resourceId", fresh.GetLastErrorString());
            }
        }

        [Fact]
        public void SecurityGroupPortOpensSshOrRdpForTheClientAndIsChecked()
        {
            // Two groups created by name, since the job finds a group by its name.
            var groups = new[] { "linux-sg", "windows-sg" }.Select(n => ec2.CreateSecurityGroup(new CreateSecurityGroupRequest(n, n)).GroupId).ToList();
            var logger = new EvDebugWrapper(Path.GetTempFileName());
            var connection = new AmazonConnection(logger);
            Assert.True(connection.Connect(Region, "testing", "testing"), connection.m_lastErrorString);
            var ops = new InstanceOperations(connection, new AmazonUtils(connection, logger), logger, null);   // no entry on the facade: the host reaches it here
            var clients = Run(2).Select(i => Get(i).PrivateIpAddress + "/32").ToList();   // the machines that connect
            string client = clients[0];
            // The third argument decides the port: t2.micro gets SSH on 22 and Windows gets RDP on
            // 3389, as the rule checks show.
            Assert.True(ops.OpenSecurityGroupPort("linux-sg", client, "t2.micro"), ops.GetLastErrorString());
            Assert.True(ops.OpenSecurityGroupPort("windows-sg", client, "Windows"), ops.GetLastErrorString());
            Func<string, string> rules = g => string.Join(",", ec2.DescribeSecurityGroups(new DescribeSecurityGroupsRequest { GroupIds = { g } }).SecurityGroups[0].IpPermissions
                .Select(p => p.IpProtocol + ":" + p.FromPort + "-" + p.ToPort + ":" + p.Ipv4Ranges.Single().CidrIp));
            // Each group holds one rule, for the client's /32 block.
            Assert.Equal("tcp:22-22:" + client, rules(groups[0]));
            Assert.Equal("tcp:3389-3389:" + client, rules(groups[1]));

            // The client passes through the groups it was opened in; clients[1] has no rule in
            // them.
            Assert.True(ops.CheckSecurityGroupPorts(groups, client));
            Assert.False(ops.CheckSecurityGroupPorts(groups, clients[1]));
            string other = ec2.CreateSecurityGroup(new CreateSecurityGroupRequest("other-sg", "other")).GroupId;   // web open to all, every port to clients[1]
            ec2.AuthorizeSecurityGroupIngress(new AuthorizeSecurityGroupIngressRequest { GroupId = other, IpPermissions = {
                new IpPermission { IpProtocol = "tcp", FromPort = 80, ToPort = 80, Ipv4Ranges = { new IpRange { CidrIp = "0.0.0.0/0" } } },
                new IpPermission { IpProtocol = "tcp", FromPort = 0, ToPort = 65535, Ipv4Ranges = { new IpRange { CidrIp = clients[1] } } } } });
            Assert.False(ops.CheckSecurityGroupPorts(new List<string> { other }, client));
            Assert.True(ops.CheckSecurityGroupPorts(new List<string> { other }, clients[1]));

            // A group name the server does not know fails, and the error names it.
            Assert.False(ops.OpenSecurityGroupPort("missing-sg", client, "Windows"));
            Assert.Contains("missing-sg", ops.GetLastErrorString());
        }
    }
}
