/*
 * Seeds the mocked EC2, IAM and S3 services through the SDK clients with key pairs, security
 * groups, instance profiles, buckets, volumes and instances, then checks that the wrapper's
 * inventory calls report the same objects. Instances are made by Run, which tags each with its
 * Name and any extra pairs, and are compared with the wrapper's results by sorted instance id
 * through the two Ids overloads. Some tests run under changed settings through WithSettings, or
 * capture the requests sent through Recorded and check their query strings. Failures are checked
 * through a false or -1 result and the text of GetLastErrorString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.S3;
using Xunit;

namespace AmazonSDKWrapper.Tests
{
    // EC2 inventory jobs J14-J20: regions, zones, VMs, tags, instance types, outposts.
    public class InventoryTests : MotoTest
    {
        const string WindowsAmi = "ami-12c6146b";   // moto's bundled AMIs
        const string LinuxAmi = "ami-1e749f67";
        /// <summary>
        /// An instance id that is never run, for the not-found paths of the lookups.
        /// </summary>
        const string MissingInstance = "i-0123456789abcdef0";

        static readonly BasicAWSCredentials Keys = new BasicAWSCredentials("testing", "testing");
        /// <summary>
        /// A new client on each call, always pointed at us-east-1 with the test keys.
        /// </summary>
        static AmazonEC2Client Ec2() => new AmazonEC2Client(Keys, new AmazonEC2Config { RegionEndpoint = RegionEndpoint.USEast1 });

        // Runs one instance in zone, tagged Name=name and with the tag pairs given; returns it.
        static Instance Run(string zone, string name, string type = "t3.micro", string ami = WindowsAmi, params string[] tags)
        {
            var tagList = new List<Amazon.EC2.Model.Tag> { new Amazon.EC2.Model.Tag("Name", name) };
            // tags is read as key, value pairs; i + 1 < Length drops a trailing key without a
            // value, so { "Env", "prod", "X" } adds only Env=prod.
            for (int i = 0; i + 1 < tags.Length; i += 2)
                tagList.Add(new Amazon.EC2.Model.Tag(tags[i], tags[i + 1]));
            // MinCount and MaxCount of 1 make the reservation hold exactly one instance, which is
            // returned.
            return Ec2().RunInstances(new RunInstancesRequest
            {
                ImageId = ami, InstanceType = type, MinCount = 1, MaxCount = 1,
                Placement = new Placement { AvailabilityZone = zone },
                TagSpecifications = new List<TagSpecification> { new TagSpecification { ResourceType = ResourceType.Instance, Tags = tagList } }
            }).Reservation.Instances[0];
        }

        /// <summary>
        /// The name is pasted between quotes into the Python call, so it must not hold a quote
        /// itself.
        /// </summary>
        static void CreateInstanceProfile(string name) => Boto("c('iam').create_instance_profile(InstanceProfileName='" + name + "')");

        /// <summary>
        /// Both overloads sort the ids, so a wrapper list and a set of SDK instances compare equal
        /// whatever order each comes in.
        /// </summary>
        static string[] Ids(IEnumerable<SVMInfoLib> vms) => vms.Select(vm => vm.strUuid).OrderBy(id => id).ToArray();
        static string[] Ids(params Instance[] instances) => instances.Select(i => i.InstanceId).OrderBy(id => id).ToArray();

        // J14: one data center per region named by the user, with the account's key pairs and security groups;
        // a region's VMs are those placed in its zones (the stand-in answers every region with the same data).
        [Fact]
        public void RefreshDCInfoList_ListsEachNamedRegionWithItsKeyPairsGroupsAndVMs()
        {
            var ec2 = Ec2();
            // The ids are kept because each data center lists its key pairs by name and id,
            // compared below as name/id.
            string key1 = ec2.CreateKeyPair(new CreateKeyPairRequest { KeyName = "key-a" }).KeyPair.KeyPairId;
            string key2 = ec2.CreateKeyPair(new CreateKeyPairRequest { KeyName = "key-b" }).KeyPair.KeyPairId;
            string group = ec2.CreateSecurityGroup(new CreateSecurityGroupRequest { GroupName = "app-sg", Description = "app" }).GroupId;
            Instance a = Run("us-east-1a", "web"), b = Run("us-east-1b", "db");

            // The block runs with the AmazonRegion setting given as null, and the regions come
            // from the Connect call inside it.
            WithSettings(() =>
            {
                var wrapper = Connected();
                Assert.True(wrapper.Disconnect() && wrapper.Connect("us-east-1, us-west-2", "testing", "testing"));   // each region once, however often connected
                // The result is the number of data centers, one per named region.
                Assert.Equal(2, wrapper.RefreshDCInfoList(0, 0));
                var dcs = wrapper.GetDCInfoList(0, 0);
                Assert.Equal(new[] { "us-east-1", "us-west-2" }, dcs.Select(dc => dc.strName));
                foreach (var dc in dcs)
                {
                    // A data center's MoRef is its region name.
                    Assert.Equal(dc.strName, dc.strMoRef);
                    Assert.Equal(new[] { "key-a/" + key1, "key-b/" + key2 }, dc.keyPairList.Select(k => k.strName + "/" + k.strId).OrderBy(k => k));
                    Assert.Contains(dc.securityGroupList, g => g.strName == "app-sg" && g.strID == group);
                    Assert.Contains(dc.securityGroupList, g => g.strName == "default");
                }
                // Both instances sit in us-east-1 zones, so only the first data center holds them,
                // though key pairs and groups appear under both.
                Assert.Equal(Ids(a, b), Ids(dcs[0].vmInfoList));
                Assert.Empty(dcs[1].vmInfoList);
                Assert.Contains(dcs[0].hostInfoList, h => h.strHostName == "us-east-1a");
                // Hosts of a data center are zones of its own region only.
                Assert.All(dcs[0].hostInfoList, h => Assert.StartsWith("us-east-1", h.strHostName));

                var west = wrapper.GetDCInfoForDC("us-west-2", 0, 0);
                Assert.Equal("us-west-2", west.strName);
                Assert.Equal(2, west.keyPairList.Count);
                // A region not named on connect gives an info object with a null name rather than
                // a failure.
                Assert.Null(wrapper.GetDCInfoForDC("eu-west-1", 0, 0).strName);   // a region the user did not name
            }, "AmazonRegion", null);

            // A direct AmazonConnection, logging to a temp file, checks DescribeSubnet on its EC2
            // wrapper: filtered on the state available it must return as many subnets as the
            // unfiltered SDK call.
            var connection = new AmazonConnection(new CVVSWrapperLibManaged.EvDebugWrapper(Path.GetTempFileName()));   // the subnets of a state
            Assert.True(connection.Connect(Region, "testing", "testing"), connection.m_lastErrorString);
            Assert.Equal(ec2.DescribeSubnets(new DescribeSubnetsRequest()).Subnets.Count, connection.m_EC2Wrapper.DescribeSubnet("available").Count);
        }

        // J15: one host per zone of the region, each with its VMs, networks (subnets with their free interfaces),
        // the key pairs, the instance profiles and the buckets of its region.
        [Fact]
        public void RefreshHostInfoList_ListsZonesWithTheirVMsNetworksKeyPairsRolesAndBuckets()
        {
            var ec2 = Ec2();
            // The profile should show up in each host's roleInfoList of this region.
            CreateInstanceProfile("app-profile");
            ec2.CreateKeyPair(new CreateKeyPairRequest { KeyName = "key-a" });
            new AmazonS3Client(Keys, new AmazonS3Config { RegionEndpoint = RegionEndpoint.USEast1 }).PutBucket("inventory-bucket");
            Instance a1 = Run("us-east-1a", "web1"), a2 = Run("us-east-1a", "web2"), b = Run("us-east-1b", "db");
            // An interface created in a1's subnet and not attached; it must appear as a free
            // interface of that subnet under us-east-1a only.
            string nic = ec2.CreateNetworkInterface(new CreateNetworkInterfaceRequest { SubnetId = a1.SubnetId }).NetworkInterface.NetworkInterfaceId;
            // The expected host count is the number of zones whose region is Region, since there
            // is one host per zone.
            int zones = ec2.DescribeAvailabilityZones(new DescribeAvailabilityZonesRequest()).AvailabilityZones.Count(z => z.RegionName == Region);

            var wrapper = Connected();
            Assert.True(wrapper.Connect(Region, "testing", "testing"));   // the region of the setting, once
            Assert.Equal(zones, wrapper.RefreshHostInfoList(0, 0));
            var host = wrapper.GetHostInfoList(0, 0).Single(h => h.strHostName == "us-east-1a");
            Assert.Equal("us-east-1a", host.strMoRef);
            Assert.Equal(Region, host.strHostDatacenter);
            Assert.Equal(Ids(a1, a2), Ids(host.vmInfoList));
            // The count covers only the two instances placed in us-east-1a.
            Assert.Equal(2, host.numVMAndTemplates);
            Assert.Equal(new[] { "key-a" }, host.keyPairList.Select(k => k.strName));
            Assert.Contains(host.roleInfoList, r => r.strName == "app-profile");
            // The bucket is listed with the region it was created in.
            Assert.Contains(host.bucketInfoList, x => x.strBucketName == "inventory-bucket" && x.bucketRegion == Region);
            // a1 was run without a subnet, and its VPC must be the one marked isDefault.
            var network = host.vmNetworkInfoLib.Single(n => n.vpcId == a1.VpcId);
            Assert.True(network.isDefault);
            // Under one zone the VPC holds a single subnet, the one a1 landed in.
            var subnet = Assert.Single(network.subnets);
            Assert.Equal(a1.SubnetId, subnet.subnetId);
            Assert.Equal(new[] { nic }, subnet.networkInterfaces.Select(n => n.NetworkInterfaceId));
            Assert.Contains(network.securityGroups, g => g.strName == "default");

            var hostB = wrapper.GetHostInfoForHost("us-east-1b", 0, 0);
            Assert.Equal(Ids(b), Ids(hostB.vmInfoList));
            // In us-east-1b the same VPC shows a different subnet, where the interface was not
            // created, so it has no free interfaces.
            Assert.Empty(hostB.vmNetworkInfoLib.Single(n => n.vpcId == a1.VpcId).subnets.Single().networkInterfaces);
            // An unknown zone gives an info object with a null host name.
            Assert.Null(wrapper.GetHostInfoForHost("xx-nowhere-1a", 0, 0).strHostName);
        }

        // J16: every live VM of the region, terminated ones left out.
        [Fact]
        public void RefreshVMInfoList_ListsTheLiveVMsOfTheRegion()
        {
            Instance a = Run("us-east-1a", "web"), b = Run("us-east-1c", "db"), gone = Run("us-east-1a", "old");
            // The terminated instance must be left out, so 2 of the 3 instances run are counted.
            Ec2().TerminateInstances(new TerminateInstancesRequest { InstanceIds = new List<string> { gone.InstanceId } });

            var wrapper = Connected();
            Assert.Equal(2, wrapper.RefreshVMInfoList(0, 0));
            var vms = wrapper.GetVMInfoList(0, 0);
            Assert.Equal(Ids(a, b), Ids(vms));
            // Names are the Name tags set by Run.
            Assert.Equal(new[] { "db", "web" }, vms.Select(vm => vm.strName).OrderBy(n => n));
        }

        // J14 when AWS cannot be reached: -1 and the reason.
        [Fact]
        public void RefreshDCInfoList_WhenAwsCannotBeReached_ReturnsMinusOneWithTheReason()
        {
            // Binding port 0 takes a free port; stopping the listener at once leaves that port
            // with nothing listening, so requests to it fail to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string deadUrl = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The endpoint is pointed at the dead port and the EC2 retry count set to 0, so the
            // first failed attempt is the result.
            WithSettings(() =>
            {
                var wrapper = Connected();
                Assert.Equal(-1, wrapper.RefreshDCInfoList(0, 0));
                // The reason carries the connection failure text.
                Assert.Contains("ConnectFailure", wrapper.GetLastErrorString());
            }, "AWS_ENDPOINT_URL", deadUrl, "nAmazonEC2MaxRetryCount", "0");
        }

        // J17: one VM by id (its fields as the other jobs read them), by name in the region of a zone, and existence.
        [Fact]
        public void GetVMInfoForVM_AndDoesVMExist_FindTheVMByIdOrName()
        {
            var ec2 = Ec2();
            CreateInstanceProfile("app-profile");
            var linux = ec2.RunInstances(new RunInstancesRequest
            {
                ImageId = LinuxAmi, InstanceType = "m5.large", MinCount = 1, MaxCount = 1,
                Placement = new Placement { AvailabilityZone = "us-east-1a" },
                IamInstanceProfile = new IamInstanceProfileSpecification { Name = "app-profile" },
                TagSpecifications = new List<TagSpecification> { new TagSpecification { ResourceType = ResourceType.Instance, Tags = new List<Amazon.EC2.Model.Tag> { new Amazon.EC2.Model.Tag("Name", "app") } } }
            }).Reservation.Instances[0];
            // Termination protection is turned on so that bTerminationProtected reads true.
            ec2.ModifyInstanceAttribute(new ModifyInstanceAttributeRequest { InstanceId = linux.InstanceId, DisableApiTermination = true });
            string data = ec2.CreateVolume(new CreateVolumeRequest { AvailabilityZone = "us-east-1a", Size = 20 }).Volume.VolumeId;
            // A 20 GiB data volume on /dev/sdf, which must become the second disk after the root
            // disk /dev/sda1.
            ec2.AttachVolume(new AttachVolumeRequest { InstanceId = linux.InstanceId, VolumeId = data, Device = "/dev/sdf" });
            Instance win = Run("us-east-1b", "win"), twin1 = Run("us-east-1a", "twin"), twin2 = Run("us-east-1c", "twin");

            var wrapper = Connected();
            var vm = new SVMInfoLib();
            // Looked up by id alone, with name and zone left empty.
            Assert.True(wrapper.GetVMInfoForVM("", linux.InstanceId, "", "", 0, 0, ref vm), wrapper.GetLastErrorString());
            Assert.Equal(linux.InstanceId, vm.strUuid);
            Assert.Equal("app", vm.strName);
            Assert.Equal(Region, vm.strDataCenterName);
            Assert.Equal("us-east-1a", vm.hostName);
            Assert.Equal("m5.large", vm.instanceType);
            Assert.Equal("app-profile", vm.iamRole);
            Assert.True(vm.bTerminationProtected);
            Assert.StartsWith("Linux", vm.strGuestOSName);
            // The root volume and the attached volume make two disks.
            Assert.Equal(2, vm.numDisks);
            Assert.Equal(new[] { "/dev/sda1", "/dev/sdf" }, vm.hardDisks.Select(d => d.deviceName));
            // Only the root device is flagged as the OS disk.
            Assert.Equal(new[] { true, false }, vm.hardDisks.Select(d => d.bIsOSDisk));
            Assert.Equal(new[] { linux.BlockDeviceMappings[0].Ebs.VolumeId, data }, vm.hardDisks.Select(d => d.volumeId));
            // Capacity is in KiB: 20 GiB = 20 * 1024 * 1024 = 20971520 KiB.
            Assert.Equal(20L * 1024 * 1024, vm.hardDisks[1].capacityInKb);
            var card = Assert.Single(vm.networkCards);
            Assert.Equal(linux.NetworkInterfaces[0].NetworkInterfaceId, card.NetworkInterfaceId);
            Assert.Equal(linux.SubnetId, card.SubnetId);
            Assert.Equal(0, card.deviceIndex);

            // Looked up by name within us-east-1b, which picks win; the same vm object is reused,
            // so the asserts after it show its fields are overwritten, not kept from the Linux
            // instance.
            Assert.True(wrapper.GetVMInfoForVM("win", "", "us-east-1b", "", 0, 0, ref vm), wrapper.GetLastErrorString());
            Assert.Equal(win.InstanceId, vm.strUuid);
            Assert.StartsWith("Windows", vm.strGuestOSName);
            Assert.False(vm.bTerminationProtected);
            Assert.Equal("", vm.iamRole);

            bool exists = false;
            List<SVMInfoLib> found = null;
            // A name lookup returns every match: twin runs in two zones and both instances come
            // back.
            Assert.True(wrapper.DoesVMExist("", "twin", "", ref exists, ref found), wrapper.GetLastErrorString());
            Assert.True(exists);
            Assert.Equal(Ids(twin1, twin2), Ids(found));
            // A missing id is not an error here: the call returns true with exists false and an
            // empty list.
            Assert.True(wrapper.DoesVMExist(MissingInstance, "", "", ref exists, ref found), wrapper.GetLastErrorString());
            Assert.False(exists);
            Assert.Empty(found);

            // GetVMInfoForVM, by contrast, fails for a missing id and names it in the reason.
            Assert.False(wrapper.GetVMInfoForVM("", MissingInstance, "", "", 0, 0, ref vm));
            Assert.Contains(MissingInstance + "] was not found", wrapper.GetLastErrorString());
        }

        // J18: VMs and inventory items of a tag, found by a DescribeTags filter tag:<key> (an empty value matches any),
        // with the powered-on flag from the state. The stand-in ignores tag:<key> in DescribeTags and answers with
        // every tagged instance, so the filter is checked on the request.
        [Fact]
        public void GetVMInfoListForTag_AndInventory_ListTheTaggedVMs()
        {
            Instance a = Run("us-east-1a", "web", tags: new[] { "Env", "prod" });
            Instance b = Run("us-east-1b", "db", tags: new[] { "Env", "prod" });
            // Stopping b makes its flags 0, while the running a carries
            // INVENTORY_INFO_FLAG_POWERED_ON.
            Ec2().StopInstances(new StopInstancesRequest { InstanceIds = new List<string> { b.InstanceId } });

            var wrapper = Connected();
            var sent = Recorded(() =>
            {
                Assert.Equal(Ids(a, b), Ids(wrapper.GetVMInfoListForTag(Region, "Env", "prod", 0, 0)));
                var items = wrapper.GetInventoryInfoListForTag(Region, "Env", "", 0, 0).OrderBy(i => i.strName).ToList();
                Assert.Equal(new[] { "db", "web" }, items.Select(i => i.strName));
                // Items are sorted by name, db then web, so their ids come as b then a.
                Assert.Equal(new[] { b.InstanceId, a.InstanceId }, items.Select(i => i.strGUID));
                Assert.All(items, i => Assert.Equal(EInventoryTypeLib.VM, i.type));
                Assert.Equal(new[] { 0, S_VM_PROPERTIES.INVENTORY_INFO_FLAG_POWERED_ON }, items.Select(i => i.flags));
            }).Where(r => r.Contains("Action=DescribeTags")).ToList();
            // The query string both DescribeTags requests share; what follows the last = is the
            // tag value sent.
            const string filters = "Filter.1.Name=resource-type&Filter.1.Value.1=instance&Filter.2.Name=tag:Env&Filter.2.Value.1=";
            // One DescribeTags request per call, in call order.
            Assert.Equal(2, sent.Count);
            Assert.Contains(filters + "prod&", sent[0]);
            // The empty value given to GetInventoryInfoListForTag goes out as *, the wildcard.
            Assert.Contains(filters + "*&", sent[1]);
        }

        // J19: instance types of the region from the data file (sorted by vCPUs, then memory), the types in use,
        // and the VMs of a type; a missing data file fails with its name.
        [Fact]
        public void InstanceTypes_ComeFromTheDataFileAndTheVMs()
        {
            Instance m1 = Run("us-east-1a", "m1", "m5.large"), m2 = Run("us-east-1b", "m2", "m5.large");
            Run("us-east-1a", "small", "t3.micro");
            Run("us-east-1a", "odd", "t2.nano");   // not in the data file

            var wrapper = Connected();
            var types = new List<SInstanceTypeInfoLib>();
            Assert.True(wrapper.GetAllInstanceTypeList(Region, ref types, 0, 0), wrapper.GetLastErrorString());
            // Five types for the region, lowest vCPUs first and memory breaking ties; t2.nano and
            // c5.large are not among them.
            Assert.Equal(new[] { "t2.micro", "t2.small", "t3.micro", "m5.large", "m5.2xlarge" }, types.Select(t => t.name));
            var m5 = types.Single(t => t.name == "m5.large");
            Assert.Equal(2, m5.noOfCpu);
            // memoryInMB is in MiB, so 8192 is 8 GiB.
            Assert.Equal(8192, m5.memoryInMB);

            var used = wrapper.GetInstanceTypeInfoListForRegion(Region, 0, 0, false);
            // Types in use come from the running instances, so t2.nano appears even though the
            // data file lacks it.
            Assert.Equal(new[] { "m5.large", "t2.nano", "t3.micro" }, used.Select(i => i.strName).OrderBy(n => n));
            Assert.All(used, i => Assert.Equal(EInventoryTypeLib.InstanceSize, i.type));
            var all = wrapper.GetInstanceTypeInfoListForRegion(Region, 0, 0, true);
            // With true the list holds 6 types, the five from the file and t2.nano, each once,
            // starting with the file's first type.
            Assert.Equal(6, all.Count);
            Assert.Equal("t2.micro", all[0].strName);

            Assert.Equal(Ids(m1, m2), Ids(wrapper.GetVMInfoListForInstanceType(Region, "m5.large", 0, 0)));
            // A type no instance uses gives an empty list, not a failure.
            Assert.Empty(wrapper.GetVMInfoListForInstanceType(Region, "c5.large", 0, 0));

            // sAmazonInstanceTypeFile points at a file that does not exist, so loading the types
            // fails and the reason names that file.
            WithSettings(() =>
            {
                var other = Connected();
                Assert.False(other.GetAllInstanceTypeList(Region, ref types, 0, 0));
                Assert.Contains("missing-types.json", other.GetLastErrorString());
            }, "sAmazonInstanceTypeFile", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "missing-types.json"));
        }

        // J20: outpost ARN of an instance and of a subnet ("" off an outpost); an unknown id fails with the reason.
        [Fact]
        public void GetOutpostAccountARN_ForInstanceAndSubnet()
        {
            Instance instance = Run("us-east-1a", "web");

            var wrapper = Connected();
            string arn = "unset";
            Assert.True(wrapper.GetOutpostAccountARNForInstanceId(instance.InstanceId, Region, ref arn), wrapper.GetLastErrorString());
            // An instance off an outpost gives true with an empty ARN, replacing the preset
            // "unset".
            Assert.Equal("", arn);
            arn = "unset";
            Assert.True(wrapper.GetOutpostAccountARNForSubnet(instance.SubnetId, Region, ref arn), wrapper.GetLastErrorString());
            Assert.Equal("", arn);

            string none = "";
            // Unknown ids return false with the EC2 error code in the reason.
            Assert.False(wrapper.GetOutpostAccountARNForInstanceId(MissingInstance, Region, ref none));
            Assert.Contains("InvalidInstanceID.NotFound", wrapper.GetLastErrorString());
            Assert.False(wrapper.GetOutpostAccountARNForSubnet("subnet-0123456789abcdef0", Region, ref none));
            Assert.Contains("InvalidSubnetID.NotFound", wrapper.GetLastErrorString());
        }
    }
}
