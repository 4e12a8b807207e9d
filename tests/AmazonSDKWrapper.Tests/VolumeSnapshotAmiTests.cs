using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Xunit;

namespace AmazonSDKWrapper.Tests
{
    // J32-J47: volumes, snapshots, AMIs and import, through CAmazonSDKWrapper as the host calls it.
    public class VolumeSnapshotAmiTests : MotoTest
    {
        /// <summary>
        /// Seeded volumes and instances are all placed in this zone so that they can attach to each
        /// other. The restore test passes us-east-1b to show that the zone argument wins over the
        /// snapshot's origin.
        /// </summary>
        const string Zone = "us-east-1a";
        /// <summary>
        /// NewInstance launches from this image, whose instances have a root volume at /dev/sda1;
        /// the disk-info test finds that volume by its device name.
        /// </summary>
        const string LinuxAmi = "ami-1e749f67";   // Ubuntu, bundled in the stand-in
        /// <summary>
        /// These IDs are well formed for their kinds but are never created, so the wrapper gets a
        /// not-found answer. The tests expect deletes to ignore that answer and every other call to
        /// fail with the ID or the service's error code in its text.
        /// </summary>
        const string NoVol = "vol-0123456789abcdef0", NoSnap = "snap-0123456789abcdef0", NoAmi = "ami-01234567",
                     NoInstance = "i-0123456789abcdef0", NoTask = "import-ami-0123456789abcdef0";

        /// <summary>
        /// Used only to seed resources and read state back, outside the wrapper.
        /// </summary>
        readonly AmazonEC2Client m_ec2;
        /// <summary>
        /// Each test assigns this first, because Ok and Fails both read its last error string.
        /// </summary>
        CAmazonSDKWrapper w;

        /// <summary>
        /// On failure, the wrapper's own error text becomes the assertion message, so a broken call
        /// shows why it failed.
        /// </summary>
        void Ok(bool result) => Assert.True(result, w.GetLastErrorString());

        void Fails(bool result, string reason)
        {
            // The text is matched as a substring, so wording around the key fact (an ID, a
            // parameter name, an HTTP status) may vary.
            Assert.False(result);
            Assert.Contains(reason, w.GetLastErrorString());
        }

        // After the base constructor: the stand-in's endpoint setting is then in force.
        public VolumeSnapshotAmiTests() { m_ec2 = Client("us-east-1"); }

        /// <summary>
        /// Uses the fixed testing credentials. AuthenticationRegion pins signing to the named
        /// region, so a us-west-2 client can read back the copied snapshot.
        /// </summary>
        static AmazonEC2Client Client(string signingRegion) => new AmazonEC2Client(new BasicAWSCredentials("testing", "testing"),
            new AmazonEC2Config { RegionEndpoint = RegionEndpoint.GetBySystemName(signingRegion), AuthenticationRegion = signingRegion });

        // Connects as the host does, with one host setting (environment variable) in force.
        static CAmazonSDKWrapper ConnectedWith(string regions, string setting, string value)
        {
            var wrapper = new CAmazonSDKWrapper();
            // The setting is in force only inside this lambda. initialize runs before Connect, and
            // if either returns false the test stops with the wrapper's error text.
            WithSettings(() => Assert.True(wrapper.initialize("tests", "AmazonSDKWrapperTests", 1) && wrapper.Connect(regions, "testing", "testing"), wrapper.GetLastErrorString()), setting, value);
            return wrapper;
        }

        // Two regions: AmazonRegion cleared, so that Connect's region list counts.
        static CAmazonSDKWrapper ConnectedToTwoRegions() => ConnectedWith("us-east-1,us-west-2", "AmazonRegion", null);

        // No SDK retries, for calls the stand-in answers with HTTP 500.
        static CAmazonSDKWrapper ConnectedNoRetry() => ConnectedWith(Region, "nAmazonEC2MaxRetryCount", "0");

        /// <summary>
        /// Creates a gp2 volume in Zone, 4 GB by default. A snapshot of the 4 GB volume later gives
        /// the restored size when no size is passed.
        /// </summary>
        string NewVolume(int sizeGb = 4) => m_ec2.CreateVolume(new CreateVolumeRequest(Zone, sizeGb) { VolumeType = VolumeType.Gp2 }).Volume.VolumeId;

        /// <summary>
        /// Launches one t2.micro per call, placed in Zone so that NewVolume's volumes can attach to
        /// it.
        /// </summary>
        string NewInstance() => m_ec2.RunInstances(new RunInstancesRequest(LinuxAmi, 1, 1) { InstanceType = InstanceType.T2Micro, Placement = new Placement(Zone) })
                                     .Reservation.Instances[0].InstanceId;

        /// <summary>
        /// Attaches through the SDK, bypassing the wrapper, so later steps start from a known
        /// device name.
        /// </summary>
        void Attach(string volumeId, string instanceId, string device) => m_ec2.AttachVolume(new AttachVolumeRequest(volumeId, instanceId, device));

        string NewSnapshot(string volumeId, string description = "seed") => m_ec2.CreateSnapshot(new CreateSnapshotRequest(volumeId, description)).Snapshot.SnapshotId;

        // The stand-in gives each AMI one snapshot, of its root device.
        string NewImage(string instanceId, string name) => m_ec2.CreateImage(new CreateImageRequest(instanceId, name) { NoReboot = true }).ImageId;

        /// <summary>
        /// Single() on the mappings relies on each image having one snapshot; an image with more
        /// mappings would throw here instead of picking one.
        /// </summary>
        string SnapshotOf(string amiId) => OwnImages().Single(i => i.ImageId == amiId).BlockDeviceMappings.Single().Ebs.SnapshotId;

        /// <summary>
        /// The tag type is fully qualified because this class's own Tag method would otherwise be
        /// found first when the name is looked up.
        /// </summary>
        void Tag(string resourceId, string key, string value) =>
            m_ec2.CreateTags(new CreateTagsRequest(new List<string> { resourceId }, new List<Amazon.EC2.Model.Tag> { new Amazon.EC2.Model.Tag(key, value) }));

        /// <summary>
        /// Lists every volume and filters locally; a null result is how the delete tests recognise
        /// a removed volume.
        /// </summary>
        Volume Vol(string volumeId) => m_ec2.DescribeVolumes(new DescribeVolumesRequest()).Volumes.SingleOrDefault(v => v.VolumeId == volumeId);

        /// <summary>
        /// Restricted to snapshots owned by self, so null means the snapshot is gone.
        /// </summary>
        Snapshot Snap(string snapshotId) => m_ec2.DescribeSnapshots(new DescribeSnapshotsRequest { OwnerIds = new List<string> { "self" } })
                                                 .Snapshots.SingleOrDefault(s => s.SnapshotId == snapshotId);

        List<Image> OwnImages() => m_ec2.DescribeImages(new DescribeImagesRequest { Owners = new List<string> { "self" } }).Images;

        /// <summary>
        /// Builds a canonical "k=v" list, sorted so that tag order from the service cannot affect
        /// equality; no tags gives "".
        /// </summary>
        static string Tags(List<Amazon.EC2.Model.Tag> tags) => Sorted(tags.Select(t => t.Key + "=" + t.Value));

        /// <summary>
        /// Sorts, then joins with commas: {"b","a"} gives "a,b", which makes lists from unordered
        /// responses comparable.
        /// </summary>
        static string Sorted(IEnumerable<string> items) => String.Join(",", items.OrderBy(i => i));

        [Fact]
        public void CreateVolumeFromSnapshotAndFromDiskInfo()
        {
            w = Connected();
            string snap = NewSnapshot(NewVolume(4));

            string volId = "";
            // The size argument is in bytes: 10L << 30 = 10,737,418,240, which the volume reports
            // as size 10. The label "restored" becomes the Name tag.
            Ok(w.CreateVolume(snap, "us-east-1b", "restored", "io1", 200, 10L << 30, false, "", ref volId, true, null, null, ""));
            Volume vol = Vol(volId);
            // Comparing whole object arrays puts every mismatched field into one failure message.
            Assert.Equal(new object[] { snap, "us-east-1b", 10, "io1", 200, "available", "Name=restored" },
                         new object[] { vol.SnapshotId, vol.AvailabilityZone, vol.Size, vol.VolumeType.Value, vol.Iops, vol.State.Value, Tags(vol.Tags) });

            // Tags go with the request, without the reserved "aws:" keys; no size: the snapshot's.
            string taggedId = "";
            // Keys and values are parallel lists matched by position: team pairs with blue, and
            // the aws: key with x. The empty label adds no Name tag, so only team=blue is
            // expected.
            Ok(w.CreateVolume(snap, Zone, "", "gp2", 0, 0, false, "", ref taggedId, false,
                              new List<string> { "team", "aws:cloudformation:stack" }, new List<string> { "blue", "x" }, ""));
            vol = Vol(taggedId);
            Assert.Equal(new object[] { 4, "gp2", "team=blue" }, new object[] { vol.Size, vol.VolumeType.Value, Tags(vol.Tags) });

            // capacityInKb is in kilobytes: 8L << 20 = 8,388,608 KB, which is 8 GiB and is read
            // back as size 8. The label becomes the Name tag, and bEncrypted shows up as
            // Encrypted.
            var disk = new VMHardDisk { capacityInKb = 8L << 20, volumeType = "gp3", availabilityZone = Zone, label = "data", bEncrypted = true };
            string newVolId = "";
            Ok(w.CreateVolumeByDiskInfo(disk, ref newVolId, true, ""));
            vol = Vol(newVolId);
            // The ?? "" treats a null SnapshotId and an empty one alike, since no snapshot was
            // used.
            Assert.Equal(new object[] { 8, "gp3", Zone, true, "Name=data", "" },
                         new object[] { vol.Size, vol.VolumeType.Value, vol.AvailabilityZone, vol.Encrypted, Tags(vol.Tags), vol.SnapshotId ?? "" });

            // Provisioned IOPS out of the io1 range is refused before any volume is made.
            Fails(w.CreateVolume(snap, Zone, "bad", "io1", 50, 10L << 30, false, "", ref volId, false, null, null, ""), "IOPS");
        }

        [Fact]
        public void AttachVolumeChoosesFreeDeviceAndRefusesAttachedVolume()
        {
            w = Connected();
            // A second instance is needed to test attaching a volume that the first instance
            // already holds.
            string instance = NewInstance(), other = NewInstance();
            string vol1 = NewVolume(), vol2 = NewVolume(), osVol = NewVolume();
            bool allOccupied;

            // The requested device is free, so it is used as given.
            Ok(w.AttachVolume(vol1, instance, Zone, false, "/dev/sdf", out allOccupied, true));
            Assert.Equal(new[] { instance, "/dev/sdf", "attached" }, Vol(vol1).Attachments.Select(a => new[] { a.InstanceId, a.Device, a.State.Value }).Single());

            // The asked device is taken: a free one of the instance's OS kind is chosen.
            Ok(w.AttachVolume(vol2, instance, Zone, true, "/dev/sdf", out allOccupied, true));
            // The chosen device may be sdg to sdz or xvdb plus a letter; sdf cannot match, because
            // vol1 holds it.
            Assert.Matches("^/dev/(sd[g-z]|xvdb[a-z])$", Vol(vol2).Attachments.Single().Device);
            // A free device was found, so allOccupied stays false.
            Assert.False(allOccupied);

            // vol1 is still attached to instance, so the wrapper refuses to attach it to other and
            // names the holder in brackets.
            Fails(w.AttachVolume(vol1, other, Zone, false, "/dev/sdh", out allOccupied, true), "already attached to instance [" + instance + "]");

            // As OS disk: the root device unless one is given.
            Ok(w.AttachAsOSVolume(osVol, other, Zone, false, "", out allOccupied, true));
            // An empty device argument still gives /dev/sda1.
            Assert.Equal(new[] { other, "/dev/sda1" }, Vol(osVol).Attachments.Select(a => new[] { a.InstanceId, a.Device }).Single());
        }

        [Fact]
        public void DetachDeleteAndPurgeVolumes()
        {
            // No retries, so the detach that gets HTTP 500 fails after one request; Assert.Single
            // below depends on that.
            w = ConnectedNoRetry();
            string instance = NewInstance();
            // free3 is deleted directly, free1 and free2 by expiry, and attached must survive
            // both.
            string attached = NewVolume(), free1 = NewVolume(), free2 = NewVolume(), free3 = NewVolume();
            Attach(attached, instance, "/dev/sdf");

            Ok(w.DetachVolume(free1, true, true));   // already available: nothing to do
            // The stand-in refuses DetachVolume without InstanceId (AWS does not need it): the request goes out and fails.
            List<string> sent = Recorded(() => Assert.False(w.DetachVolume(attached, true, true)));
            // Exactly one DetachVolume request, carrying Force=true and the volume ID.
            Assert.Single(sent, r => r.Contains("Action=DetachVolume") && r.Contains("Force=true") && r.Contains("VolumeId=" + attached));
            // The HTTP status from the service reaches the wrapper's error text.
            Assert.Contains("500", w.GetLastErrorString());

            // Deleting a volume that is in use fails, with this exact text naming its state.
            Assert.False(w.DeleteVolume(attached, true));
            Assert.Equal("Cannot delete volume [" + attached + "] in state [in-use]", w.GetLastErrorString());
            Ok(w.DeleteVolume(free3, true));
            Ok(w.DeleteVolume(NoVol, true));   // not found: nothing to delete

            InTimeZone("Asia/Kolkata", () =>   // the stand-in's times are UTC, the host's local
            {
                // The cutoff is an hour ago, and both free volumes are newer, so nothing goes.
                // Kolkata is UTC+5:30: if a creation time of 10:00 UTC were compared unconverted
                // with a local cutoff of 14:30, the volume would look older and be removed.
                Ok(w.DeleteExpiredVolumes(Region, DateTime.Now.AddHours(-1)));
                Assert.True(Vol(free1) != null && Vol(free2) != null);
                // A cutoff a minute ahead covers every volume made so far.
                Ok(w.DeleteExpiredVolumes(Region, DateTime.Now.AddMinutes(1)));
            });
            // Only the attached volume remains: free1 and free2 expired, free3 was deleted, and
            // the in-use one survived both passes.
            Assert.Equal(new[] { false, false, false, true }, new[] { free1, free2, free3, attached }.Select(v => Vol(v) != null));
        }

        [Fact]
        public void DiskFactsAndMarketplaceCheck()
        {
            // DescribeVolumeAttribute answers HTTP 500, so with no retries it is sent once.
            w = ConnectedNoRetry();
            string instance = NewInstance();
            string vol = NewVolume(5);
            Attach(vol, instance, "/dev/sdg");
            Tag(vol, "Name", "db-data");
            string snap1 = NewSnapshot(vol), snap2 = NewSnapshot(vol);

            var disk = new VMHardDisk();
            // notFound starts as true, so the next assertion shows that the wrapper clears it.
            bool notFound = true;
            Ok(w.GetDiskInfoForDisk(vol, Region, ref disk, ref notFound));
            Assert.False(notFound);
            // capacityInKb for 5 GB is 5L << 20 = 5,242,880 KB. The Name tag becomes label, and a
            // data disk at /dev/sdg is not flagged as the OS disk.
            Assert.Equal(new object[] { vol, "db-data", instance, "/dev/sdg", 5L << 20, Zone, "in-use", "gp2", false },
                         new object[] { disk.volumeId, disk.label, disk.instanceId, disk.deviceName, disk.capacityInKb, disk.availabilityZone, disk.status, disk.volumeType, disk.bIsOSDisk });
            // Both snapshots of the volume are listed; they are compared sorted because their
            // order is not fixed.
            Assert.Equal(Sorted(new[] { snap1, snap2 }), Sorted(disk.snapInfoList.Select(s => s.snapshotId)));

            // Finds the instance's root volume through its /dev/sda1 attachment.
            string root = m_ec2.DescribeVolumes(new DescribeVolumesRequest()).Volumes.Single(v => v.Attachments.Any(a => a.InstanceId == instance && a.Device == "/dev/sda1")).VolumeId;
            // The same disk object is reused; after this call it describes the root volume, which
            // is flagged as the OS disk.
            Ok(w.GetDiskInfoForDisk(root, Region, ref disk, ref notFound));
            Assert.True(disk.bIsOSDisk);

            Fails(w.GetDiskInfoForDisk(NoVol, Region, ref disk, ref notFound), NoVol);
            // A missing volume sets notFound back to true as well as failing with the ID in the
            // error.
            Assert.True(notFound);

            // DescribeVolumeAttribute is not in the stand-in: the request goes out and fails.
            List<string> sent = Recorded(() => Assert.False(w.IsMarketPlaceVolume(vol, Region)));
            // The wrapper must ask once for this volume's productCodes attribute.
            Assert.Single(sent, r => r.Contains("Action=DescribeVolumeAttribute") && r.Contains("Attribute=productCodes") && r.Contains("VolumeId=" + vol));
            Assert.Contains("500", w.GetLastErrorString());
        }

        [Fact]
        public void ModifyVolumeAndFollowIt()
        {
            w = Connected();
            string vol = NewVolume(10);

            // Changes the type to io1 with 300 IOPS; both values are read back straight after the
            // call.
            Ok(w.ModifyVolume(vol, Region, "io1", 300));
            Assert.Equal(new object[] { "io1", 300 }, new object[] { Vol(vol).VolumeType.Value, Vol(vol).Iops });
            string status = "";
            // Status is filled through ref; here the modification reads completed.
            Ok(w.GetVolumeModifyTaskInfo(vol, Region, ref status));
            Assert.Equal("completed", status);

            Fails(w.ModifyVolume(NoVol, Region, "gp3", 0), NoVol);
        }

        [Fact]
        public void CreateSnapshotNamesAndWaits()
        {
            w = Connected();
            string vol1 = NewVolume(3);
            string snap1 = "";

            // The name becomes a Name tag and the description is kept as given. The snapshot
            // already reads completed when checked.
            Ok(w.CreateSnapshot(vol1, "nightly-1", "before upgrade", ref snap1, true));
            Snapshot s1 = Snap(snap1);
            Assert.Equal(new object[] { vol1, 3, "before upgrade", "completed", "Name=nightly-1" },
                         new object[] { s1.VolumeId, s1.VolumeSize, s1.Description, s1.State.Value, Tags(s1.Tags) });

            // A missing volume fails with its ID in the error.
            Fails(w.CreateSnapshot(NoVol, "n", "d", ref snap1, true), NoVol);
        }

        [Fact]
        public void DeleteSnapshotNowOrOnlyIfExpired()
        {
            w = Connected();
            string vol = NewVolume();
            // Both snapshots are seconds old, so neither is past a one-hour limit.
            string old = NewSnapshot(vol), young = NewSnapshot(vol);

            Ok(w.DeleteSnapshot(old, Region));
            InTimeZone("Asia/Kolkata", () => Ok(w.DeleteExpiredSnapshot(young, 1)));   // younger than an hour: kept, whatever the time zone
            Ok(w.DeleteSnapshot(NoSnap, Region));   // not found: nothing to delete
            // old was deleted; young was kept.
            Assert.Equal(new[] { false, true }, new[] { old, young }.Select(s => Snap(s) != null));

            // The image's root snapshot cannot be deleted while the image uses it; the error must
            // name the ID followed by "is currently in use".
            string inUse = SnapshotOf(NewImage(NewInstance(), "uses-snapshot"));
            Fails(w.DeleteSnapshot(inUse, Region), inUse + " is currently in use");
        }

        [Fact]
        public void CopySnapshotToAnotherRegion()
        {
            // The destination region must be one that Connect was given.
            w = ConnectedToTwoRegions();
            string snap = NewSnapshot(NewVolume(6), "source");

            string copy = "";
            // Regions are passed by name, and the new snapshot ID comes back through copy.
            Ok(w.CopySnapshot(snap, "us-east-1", "us-west-2", false, "", ref copy));
            // The copy is made in the destination region (the SDK sends the request there, whichever client).
            Snapshot copied = Client("us-west-2").DescribeSnapshots(new DescribeSnapshotsRequest { SnapshotIds = new List<string> { copy } }).Snapshots.Single();
            // The copy keeps the source volume's size of 6.
            Assert.Equal(6, copied.VolumeSize);
            Assert.NotEqual(snap, copy);

            // For a missing source, the service's error code reaches the wrapper's text.
            Fails(w.CopySnapshot(NoSnap, "us-east-1", "us-west-2", false, "", ref copy), "InvalidSnapshot.NotFound");
        }

        [Fact]
        public void SnapshotFacts()
        {
            w = Connected();
            string vol = NewVolume(9);
            string snap = NewSnapshot(vol, "weekly copy");
            // The Name tag is what GetSnapshotInfo reports as name; the description stays
            // separate.
            Tag(snap, "Name", "weekly");

            var info = new SSnapInfoLib();
            Ok(w.GetSnapshotInfo(snap, Region, ref info));
            // sizeInGB 9 matches NewVolume(9). bEncrypted is false, as the source volume was not
            // encrypted.
            Assert.Equal(new object[] { snap, vol, 9, "weekly", "weekly copy", "completed", false },
                         new object[] { info.snapshotId, info.volumeId, info.sizeInGB, info.name, info.description, info.state, info.bEncrypted });
            // Converting to UTC makes the check independent of the DateTime kind the wrapper
            // returns; five minutes allows for slow runs.
            Assert.True(DateTime.UtcNow - info.createTime.ToUniversalTime() < TimeSpan.FromMinutes(5));

            Fails(w.GetSnapshotInfo(NoSnap, Region, ref info), "InvalidSnapshot.NotFound");
        }

        [Fact]
        public void ShareAndUnshareSnapshot()
        {
            w = Connected();
            string snap = NewSnapshot(NewVolume());

            // The stand-in reads only the UserIds form of ModifySnapshotAttribute: check the requests.
            List<string> sent = Recorded(() =>
            {
                Ok(w.ShareSnapshot(snap, "111122223333"));
                // Removing an account that was never added still succeeds; only the request's form
                // is checked.
                Ok(w.UnshareSnapshot(snap, "444455556666"));
            });
            // Each request is cut at "&Version" to drop the API version. Parameters appear in
            // alphabetical order, and each request carries one account at index 1.
            Assert.Equal(new[] { "Add.1.UserId=111122223333", "Remove.1.UserId=444455556666" }.Select(p => "Action=ModifySnapshotAttribute&CreateVolumePermission." + p + "&SnapshotId=" + snap), sent.Select(r => r.Split(new[] { "&Version" }, 0)[0]));

            // An empty account ID is refused, and the error names the userId parameter.
            Fails(w.ShareSnapshot(snap, ""), "userId");
        }

        [Fact]
        public void CreateAmiFollowAndCancel()
        {
            w = Connected();
            string instance = NewInstance();
            // keep is 5 GB and skip is 6 GB; the sizes show up in the mapping checks.
            string keep = NewVolume(5), skip = NewVolume(6);
            Attach(keep, instance, "/dev/sdf");
            Attach(skip, instance, "/dev/sdg");

            string ami = "";
            // skip is passed in the exclusion list.
            List<string> sent = Recorded(() => Ok(w.CreateAMI(instance, Zone, "backup", "", "nightly image", new List<string> { skip }, ref ami)));
            // Every disk of the instance is mapped; the excluded one as NoDevice.
            string request = sent.Single(r => r.Contains("Action=CreateImage") && r.Contains("InstanceId=" + instance) && r.Contains("NoReboot=true"));
            // \1 reuses the captured mapping index, so DeviceName and NoDevice must sit in the
            // same mapping; /dev/sdg is skip's device.
            Assert.Matches(@"BlockDeviceMapping\.(\d+)\.DeviceName=/dev/sdg&BlockDeviceMapping\.\1\.NoDevice=&", request);
            // keep's mapping at /dev/sdf carries Ebs settings, including VolumeSize=5, its own
            // size.
            Assert.Matches(@"BlockDeviceMapping\.(\d+)\.DeviceName=/dev/sdf&BlockDeviceMapping\.\1\.Ebs\..*BlockDeviceMapping\.\1\.Ebs\.VolumeSize=5", request);
            Image image = OwnImages().Single();
            Assert.Equal(new[] { ami, "nightly image" }, new[] { image.ImageId, image.Description });
            // The name given is only a prefix: the stored name starts with "backup_" and continues
            // with more text.
            Assert.StartsWith("backup_", image.Name);

            bool succeeded = false;
            // Returns true when the image is finished; succeeded then tells whether it worked.
            Assert.True(w.isAMITaskCompleted(ami, ref succeeded));
            Assert.True(succeeded);

            // The snapshot ID is read before cancelling, since it cannot be found from the image
            // afterwards.
            string snapshot = SnapshotOf(ami);
            // Cancelling a created image deregisters it and also deletes its snapshot, as the next
            // two assertions show.
            Ok(w.CancelAMITask(ami));
            Assert.Empty(OwnImages());
            Assert.Null(Snap(snapshot));

            // The error names the missing instance in this exact wording.
            Fails(w.CreateAMI(NoInstance, Zone, "backup", "x", "d", new List<string>(), ref ami), "Instance [" + NoInstance + "] was not found.");
        }

        [Fact]
        public void DeleteAmiWithOrWithoutSnapshotsAndOnlyIfExpired()
        {
            w = Connected();
            string instance = NewInstance();
            string withSnaps = NewImage(instance, "a"), keepSnaps = NewImage(instance, "b"), young = NewImage(instance, "c");
            string snapA = SnapshotOf(withSnaps), snapB = SnapshotOf(keepSnaps);

            // The image is under an hour old, so it is kept and the call returns false; no error
            // text is checked.
            Assert.False(w.DeleteExpiredAMI(young, true, 1));   // younger than an hour: kept
            // With true, the image's snapshot is deleted along with it.
            Ok(w.DeleteAMI(withSnaps, true));
            // With false, the snapshot stays and carries the Name tag _GX_BACKUP_.
            Ok(w.DeleteAMI(keepSnaps, false));
            Assert.Equal(new[] { young }, OwnImages().Select(i => i.ImageId));
            Assert.Null(Snap(snapA));
            Assert.Equal("_GX_BACKUP_", Snap(snapB).Tags.Single(t => t.Key == "Name").Value);

            Ok(w.DeleteAMI(NoAmi, true));   // not found: nothing to delete
            // An empty image ID is refused, and the error names the imageId parameter.
            Fails(w.DeleteAMI("", true), "imageId");
        }

        [Fact]
        public void TagSnapshotsOfAmi()
        {
            w = Connected();
            string instance = NewInstance();
            string ami = NewImage(instance, "tagged");

            Ok(w.TagEBSSnapshotsForAMI(ami, "amidependency", instance));
            // The snapshot had no tags before, so the whole tag string is exactly this pair.
            Assert.Equal("amidependency=" + instance, Tags(Snap(SnapshotOf(ami)).Tags));

            Fails(w.TagEBSSnapshotsForAMI(NoAmi, "k", "v"), NoAmi);
        }

        [Fact]
        public void FindOwnAmisByNameOsAndTags()
        {
            w = Connected();
            string instance = NewInstance();
            // a and b match the pattern nightly-*, and other does not.
            string a = NewImage(instance, "nightly-a"), b = NewImage(instance, "nightly-b"), other = NewImage(instance, "other");
            Tag(a, "plan", "gold");
            Tag(b, "plan", "gold");
            Tag(other, "plan", "silver");

            var own = new List<SVMInfoLib>();
            Ok(w.GetcustomAMIlist(ref own, Region));
            // Every image owned by self is listed, with its name in strName.
            Assert.Equal("nightly-a,nightly-b,other", Sorted(own.Select(v => v.strName)));
            Assert.Equal(Sorted(new[] { a, b, other }), Sorted(own.Select(v => v.imageId)));

            var linux = new List<SVMInfoLib>();
            // Filters by a wildcard name pattern and by OS; the images come from a Linux instance,
            // so LINUX keeps a and b.
            Ok(w.GetFilteredAmis(Region, "nightly-*", "LINUX", ref linux));
            Assert.Equal(Sorted(new[] { a, b }), Sorted(linux.Select(v => v.imageId)));
            var windows = new List<SVMInfoLib>();
            Ok(w.GetFilteredAmis(Region, "nightly-*", "WINDOWS", ref windows));
            // All three images come from the Linux image, so WINDOWS finds none.
            Assert.Empty(windows);

            List<string> tagged;
            // Keys and values are parallel lists: plan=gold matches a and b, but not other, which
            // is silver.
            Ok(w.GetAMIListForTags(new List<string> { "plan" }, new List<string> { "gold" }, out tagged));
            Assert.Equal(Sorted(new[] { a, b }), Sorted(tagged));

            // A region not passed to Connect fails with its name in the error.
            Fails(w.GetFilteredAmis("eu-west-3", "", "LINUX", ref linux), "eu-west-3");
        }

        [Fact]
        public void ShareUnshareAndCopyAmiToAllRegions()
        {
            w = ConnectedToTwoRegions();
            string ami = NewImage(NewInstance(), "golden");

            Ok(w.ShareAMI(ami, "111122223333"));
            Ok(w.ShareAMI(ami, "444455556666"));
            // After two shares and one unshare, only the second account may launch the image.
            Ok(w.UnshareAMI(ami, "111122223333"));
            var perms = m_ec2.DescribeImageAttribute(new DescribeImageAttributeRequest(ami, ImageAttributeName.LaunchPermission)).ImageAttribute.LaunchPermissions;
            Assert.Equal(new[] { "444455556666" }, perms.Select(p => p.UserId));
            // This lower-level connection's DescribeImages takes a list of accounts that may
            // launch, which checks the permission from the query side.
            var connection = new AmazonConnection(new CVVSWrapperLibManaged.EvDebugWrapper(System.IO.Path.GetTempFileName()));   // images by who may launch them
            Assert.True(connection.Connect(Region, "testing", "testing"), connection.m_lastErrorString);
            Func<string, IEnumerable<string>> launchableBy = user => connection.m_EC2Wrapper.DescribeImages(null, new List<string> { "self" }, new[] { user }, null, false).Select(i => i.ImageId);
            Assert.Contains(ami, launchableBy("444455556666"));
            Assert.DoesNotContain(ami, launchableBy("111122223333"));

            List<string> sent = Recorded(() => Ok(w.CopyAmiToAllRegions(ami, "us-east-1")));
            // With two connected regions, exactly one CopyImage goes out, naming the source image
            // and region and keeping the name golden.
            Assert.Single(sent, r => r.Contains("Action=CopyImage") && r.Contains("SourceImageId=" + ami) && r.Contains("SourceRegion=us-east-1") && r.Contains("Name=golden"));
            Assert.Equal(2, OwnImages().Count(i => i.Name == "golden"));   // the stand-in keeps both regions in one store

            // A missing image fails with its ID in the error.
            Fails(w.CopyAmiToAllRegions(NoAmi, "us-east-1"), NoAmi);
        }

        [Fact]
        public void ImportImageOrSnapshotReachesEc2()
        {
            w = ConnectedNoRetry();
            var os = new VMHardDisk { bIsOSDisk = true, bucketName = "imports", diskFileKey = "vm1/os.vhdx", diskFileName = "os.vhdx" };
            var data = new VMHardDisk { bIsOSDisk = false, bucketName = "imports", diskFileKey = "vm1/data.vhdx", diskFileName = "data.vhdx" };
            // The data disk is listed first, yet ImportImage must put the OS disk at container 1.
            var vm = new SVMInfoLib { strGuestOSName = "Windows Server 2019 64-bit", hardDisks = new List<VMHardDisk> { data, os } };
            // An SDK-level client, used here only for DescribeImportSnapshotTask.
            var client = new AmazonSDKWrapperClient(new BasicAWSCredentials("testing", "testing"), new List<RegionEndpoint> { RegionEndpoint.USEast1 },
                                                    new CVVSWrapperLibManaged.EvDebugWrapper(System.IO.Path.GetTempFileName()));
            // The retry setting is set only around connect and cleared in finally, even if connect
            // throws.
            Environment.SetEnvironmentVariable("nAmazonEC2MaxRetryCount", "0");
            try { Assert.True(client.connect()); }
            finally { Environment.SetEnvironmentVariable("nAmazonEC2MaxRetryCount", null); }
            client.SetServiceURL(Region);

            // The stand-in has no VM import: each call sends its request and fails.
            string taskId = "", ami = "";
            bool succeeded = true;
            var snaps = new Dictionary<string, string>();
            List<string> sent = Recorded(() =>
            {
                Fails(w.ImportImage(vm, ref taskId, true), "500");
                Fails(w.ImportSnapshot(data, ref taskId), "500");
                // Returns true because the query finished, while succeeded turns false and the
                // HTTP 500 is left in the error text.
                Assert.True(w.IsImportTaskCompleted("AMI", NoTask, ref succeeded, ref ami, ref snaps));
                Assert.False(succeeded);
                Assert.Contains("500", w.GetLastErrorString());
                Fails(w.CancelImportTask(NoTask), "500");
                // This client throws on the 500 instead of returning false.
                Assert.ThrowsAny<AmazonEC2Exception>(() => client.DescribeImportSnapshotTask("import-snap-0123456789abcdef0", null));
            });
            // The expected requests show x86_64 and Platform=Windows for the Windows guest, and
            // VHDX with the OS disk first for the image. The snapshot import sends Format=VHD.
            // Each describe or cancel request names the task ID.
            Assert.Equal(new[] {
                "Action=ImportImage&Architecture=x86_64&DiskContainer.1.Format=VHDX&DiskContainer.1.UserBucket.S3Bucket=imports&DiskContainer.1.UserBucket.S3Key=vm1/os.vhdx" +
                    "&DiskContainer.2.Format=VHDX&DiskContainer.2.UserBucket.S3Bucket=imports&DiskContainer.2.UserBucket.S3Key=vm1/data.vhdx&Platform=Windows",
                "Action=ImportSnapshot&DiskContainer.Format=VHD&DiskContainer.UserBucket.S3Bucket=imports&DiskContainer.UserBucket.S3Key=vm1/data.vhdx",
                "Action=DescribeImportImageTasks&ImportTaskId.1=" + NoTask, "Action=CancelImportTask&ImportTaskId=" + NoTask,
                "Action=DescribeImportSnapshotTasks&ImportTaskId.1=import-snap-0123456789abcdef0" }, sent.Select(r => r.Split(new[] { "&Version" }, 0)[0]));

            // Without an OS disk there is nothing to import.
            vm.hardDisks = new List<VMHardDisk> { data };
            // With only a data disk, ImportImage fails with "OS disk" in the error.
            Fails(w.ImportImage(vm, ref taskId, false), "OS disk");
        }
    }
}
