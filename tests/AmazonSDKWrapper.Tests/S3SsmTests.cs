using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using CVVSWrapperLibManaged;
using Xunit;

namespace AmazonSDKWrapper.Tests
{
    // J50-J57: S3 objects and buckets, SSM Run Command, command output in S3.
    public class S3SsmTests : MotoTest
    {
        /// <summary>
        /// Same access key and secret that Moto sets, so these clients and the facade act as one
        /// caller.
        /// </summary>
        static readonly BasicAWSCredentials Creds = new BasicAWSCredentials("testing", "testing");

        /// <summary>
        /// A new client on each call, always in us-east-1; every caller disposes it in a using
        /// block.
        /// </summary>
        static AmazonS3Client S3() => new AmazonS3Client(Creds, new AmazonS3Config { RegionEndpoint = RegionEndpoint.USEast1 });
        static AmazonSimpleSystemsManagementClient Ssm() =>
            new AmazonSimpleSystemsManagementClient(Creds, new AmazonSimpleSystemsManagementConfig { RegionEndpoint = RegionEndpoint.USEast1 });

        /// <summary>
        /// Stores the whole array as one object in a single PutObject; the bucket must already
        /// exist.
        /// </summary>
        static void Put(string bucket, string key, byte[] data)
        {
            using (var s3 = S3())
                s3.PutObject(new PutObjectRequest { BucketName = bucket, Key = key, InputStream = new MemoryStream(data) });
        }
        /// <summary>
        /// Text is stored as UTF-8, so "" gives a zero-byte object, which the listing tests use as
        /// the "job/" folder marker.
        /// </summary>
        static void Put(string bucket, string key, string text) => Put(bucket, key, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Reads the full object body into memory, so tests can compare exact bytes with what the
        /// facade wrote.
        /// </summary>
        static byte[] Get(string bucket, string key)
        {
            using (var s3 = S3())
            using (var r = s3.GetObject(bucket, key))
            using (var ms = new MemoryStream())
            {
                // The response stream is copied out before the response is disposed by the using
                // block.
                r.ResponseStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Sorted ordinally so expected arrays can be written in byte order; a null object list
        /// counts as empty.
        /// </summary>
        static List<string> Keys(string bucket)
        {
            using (var s3 = S3())
                return (s3.ListObjects(bucket).S3Objects ?? new List<S3Object>()).Select(o => o.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Connected facade plus one bucket in Region, created through the facade itself, so bucket
        /// creation is checked on every use.
        /// </summary>
        static CAmazonSDKWrapper ConnectedWithBucket(string bucket)
        {
            var w = Connected();
            Assert.True(w.CreateBucket(bucket, Region), w.GetLastErrorString());
            return w;
        }

        // J50
        [Fact]
        public void Buckets()
        {
            // Two buckets are made through the facade so the list, location and existence calls
            // have known data.
            var w = Connected();
            Assert.True(w.CreateBucket("j50-one", Region), w.GetLastErrorString());
            Assert.True(w.CreateBucket("j50-two", Region), w.GetLastErrorString());

            var buckets = new List<SBucketInfoLib>();
            Assert.True(w.GetBucketsList(ref buckets), w.GetLastErrorString());
            // Names are sorted before comparing, so the test does not depend on the order the list
            // is returned in.
            Assert.Equal(new[] { "j50-one", "j50-two" }, buckets.Select(b => b.strBucketName).OrderBy(n => n));
            Assert.All(buckets, b => Assert.Equal(Region, b.bucketRegion));
            Assert.All(buckets, b => Assert.True(b.bucketCreationTime > DateTime.Now.AddHours(-1)));

            string location = "";
            Assert.True(w.GetBucketLocation("j50-two", ref location), w.GetLastErrorString());
            Assert.Equal(Region, location);
            Assert.True(w.DoesS3BucketExist("j50-one", Region));
            // The existence check depends on the region: the same bucket asked for in eu-west-1
            // reports false.
            Assert.False(w.DoesS3BucketExist("j50-one", "eu-west-1"));

            // A grantee that already has full control: nothing to change.
            string owner;
            // The bucket owner's canonical id is taken from the first grant of the bucket's ACL.
            using (var s3 = S3())
                owner = s3.GetACL(new GetACLRequest { BucketName = "j50-one" }).AccessControlList.Grants[0].Grantee.CanonicalUser;
            Assert.True(w.ShareBucket("j50-one", Region, owner), w.GetLastErrorString());
            // A new grantee: PutBucketAcl goes out, but the stand-in cannot parse the SDK's <xsi:Grantee> body (500).
            Assert.False(w.ShareBucket("j50-one", Region, "79a59df900b949e55d96a1e698fbacedfd6e09d98eacf8f8d5218e7cd47ef2be"));
            Assert.Contains("InternalServerError", w.GetLastErrorString());

            // A bucket that does not exist fails, and the message says so.
            Assert.False(w.GetBucketLocation("j50-missing", ref location));
            Assert.Contains("does not exist", w.GetLastErrorString());
        }

        // J51
        [Fact]
        public void UploadDownloadAndBuffers()
        {
            var w = ConnectedWithBucket("j51-bucket");
            var big = new byte[17 * 1024 * 1024];   // above the 16 MiB threshold: multipart upload in 6 MB parts
            new Random(51).NextBytes(big);
            // GetTempFileName creates both files, so back is deleted first and DownloadFile writes
            // a new file.
            string local = Path.GetTempFileName(), back = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(local, big);
                Assert.True(w.UploadFile("j51-bucket", Region, "vm/disk.vhd", local), w.GetLastErrorString());
                File.Delete(back);
                Assert.True(w.DownloadFile("j51-bucket", Region, "vm/disk.vhd", back), w.GetLastErrorString());
                // Byte-for-byte comparison over all 17 MiB, which checks that parts were joined in
                // order.
                Assert.True(big.SequenceEqual(File.ReadAllBytes(back)));
            }
            finally { File.Delete(local); File.Delete(back); }

            var data = Encoding.ASCII.GetBytes("block-0001");
            Assert.True(w.PutFileFromBuffer("j51-bucket", Region, "vm/block", data, data.Length), w.GetLastErrorString());
            Assert.Equal(data, Get("j51-bucket", "vm/block"));
            byte[] read = new byte[data.Length];
            // The buffer is sized exactly to the object's 10 bytes, the length passed to the
            // facade.
            Assert.True(w.GetFileToBuffer("j51-bucket", Region, "vm/block", ref read, read.Length), w.GetLastErrorString());
            Assert.Equal(data, read);

            // A missing key fails with the same "does not exist" text as a missing bucket.
            Assert.False(w.DownloadFile("j51-bucket", Region, "vm/none", Path.Combine(Path.GetTempPath(), "j51-none")));
            Assert.Contains("does not exist", w.GetLastErrorString());
            Assert.False(w.GetFileToBuffer("j51-bucket", Region, "vm/none2", ref read, read.Length));
            Assert.Contains("does not exist", w.GetLastErrorString());
        }

        // J52
        [Fact]
        public void ListAndInspectObjects()
        {
            var w = ConnectedWithBucket("j52-bucket");
            // Zero-byte "job/" marker: it is not listed as a child of "job" in the result below.
            Put("j52-bucket", "job/", "");
            Put("j52-bucket", "job/a.txt", "aaa");
            Put("j52-bucket", "job/b.txt", "bbbbb");
            Put("j52-bucket", "job/sub/c.txt", "c");
            Put("j52-bucket", "top.txt", "t");

            var objects = new List<S3ObjectInfoLib>();
            // Prefix without a trailing slash lists one level: files by short name with sizes (3,
            // 5), and "sub" as a folder of size 0, while "sub/c.txt" stays hidden.
            Assert.True(w.GetNextLevelObjects("j52-bucket", Region, "job", false, ref objects), w.GetLastErrorString());
            Assert.Equal(new[] { "a.txt:3:False", "b.txt:5:False", "sub:0:True" },
                objects.Select(o => o.name + ":" + o.size + ":" + o.isFolder).OrderBy(s => s));
            // Trailing slash with the flag true: only the files come back, the "sub" folder is
            // left out.
            Assert.True(w.GetNextLevelObjects("j52-bucket", Region, "job/", true, ref objects), w.GetLastErrorString());
            Assert.Equal(new[] { "a.txt", "b.txt" }, objects.Select(o => o.name).OrderBy(s => s));
            // An empty prefix lists the bucket root: the "job" folder and the top-level file.
            Assert.True(w.GetNextLevelObjects("j52-bucket", Region, "", false, ref objects), w.GetLastErrorString());
            Assert.Equal(new[] { "job:True", "top.txt:False" }, objects.Select(o => o.name + ":" + o.isFolder).OrderBy(s => s));

            var info = new S3ObjectInfoLib();
            // Unlike the listing, GetFileInfo gives the full key as the name; size 5 matches
            // "bbbbb".
            Assert.True(w.GetFileInfo("j52-bucket", Region, "job/b.txt", ref info), w.GetLastErrorString());
            Assert.Equal("job/b.txt", info.name);
            Assert.Equal(5, info.size);
            Assert.True(info.modifiedTime > DateTime.Now.AddHours(-1));

            bool exists = false;
            // The call returns true when the check itself succeeded; whether the key exists comes
            // back through exists.
            Assert.True(w.DoesS3FileExist("j52-bucket", Region, "job/sub/c.txt", ref exists), w.GetLastErrorString());
            Assert.True(exists);
            Assert.True(w.DoesS3FileExist("j52-bucket", Region, "job/sub/none.txt", ref exists), w.GetLastErrorString());
            Assert.False(exists);

            Assert.False(w.GetNextLevelObjects("j52-missing", Region, "job", false, ref objects));
            Assert.Contains("does not exist", w.GetLastErrorString());
        }

        // J53
        [Fact]
        public void DeleteObjectsAndFolders()
        {
            var w = ConnectedWithBucket("j53-bucket");
            // createFolder makes one marker key with a trailing slash, "d/sub/", and no "d/" key.
            Assert.True(w.createFolder("j53-bucket", Region, "d/sub"), w.GetLastErrorString());
            Assert.Equal(new[] { "d/sub/" }, Keys("j53-bucket"));
            foreach (var k in new[] { "d/x", "d/y", "d/sub/z", "d/sub/deep/w", "keep/k1", "keep/k2", "keep/k3", "keep/k4" })
                Put("j53-bucket", k, k);

            // Non-recursive delete of "d" removes only its direct objects d/x and d/y; the sub
            // marker and deeper keys stay.
            Assert.True(w.DeleteFolder("j53-bucket", Region, "d", false), w.GetLastErrorString());
            Assert.Equal(new[] { "d/sub/", "d/sub/deep/w", "d/sub/z", "keep/k1", "keep/k2", "keep/k3", "keep/k4" }, Keys("j53-bucket"));
            // Recursive delete removes everything left under "d/", including the two-level
            // "d/sub/deep/w"; keys under "keep/" are untouched.
            Assert.True(w.DeleteFolder("j53-bucket", Region, "d/", true), w.GetLastErrorString());
            Assert.Equal(new[] { "keep/k1", "keep/k2", "keep/k3", "keep/k4" }, Keys("j53-bucket"));

            Assert.False(w.DeleteFile("j53-missing", Region, "keep/k1"));
            Assert.Contains("does not exist", w.GetLastErrorString());
            // The earlier failure does not make the next deletes fail.
            Assert.True(w.DeleteFile("j53-bucket", Region, "keep/k1"), w.GetLastErrorString());
            // Batch delete of two of the three remaining keys, leaving only keep/k3.
            Assert.True(w.DeleteS3Objects("j53-bucket", Region, new List<string> { "keep/k2", "keep/k4" }), w.GetLastErrorString());
            Assert.Equal(new[] { "keep/k3" }, Keys("j53-bucket"));
        }

        // J54
        [Fact]
        public void MergeFolderIntoOneObject()
        {
            var w = ConnectedWithBucket("j54-src");
            Assert.True(w.CreateBucket("j54-dst", Region), w.GetLastErrorString());
            const int MiB = 1024 * 1024;
            // Parts of 5 MiB, 5 MiB and 1000 bytes; the merged object must be 10,486,760 bytes,
            // their concatenation in key order part0, part1, part2.
            var parts = new[] { new byte[5 * MiB], new byte[5 * MiB], new byte[1000] };
            var rnd = new Random(54);
            for (int i = 0; i < parts.Length; i++)
            {
                rnd.NextBytes(parts[i]);
                Put("j54-src", "chunks/part" + i, parts[i]);
            }

            // Source and destination are different buckets, both in Region.
            Assert.True(w.MergeFilesIntoSingleFile(Region, "j54-src", "j54-dst", "chunks", "disks/disk.img"), w.GetLastErrorString());
            Assert.Equal(parts.SelectMany(p => p).ToArray(), Get("j54-dst", "disks/disk.img"));

            // A prefix with no objects fails, and the message names the prefix with a slash
            // appended.
            Assert.False(w.MergeFilesIntoSingleFile(Region, "j54-src", "j54-dst", "empty", "disks/none.img"));
            Assert.Contains("empty/", w.GetLastErrorString());

            // Uploads left under a prefix are aborted through the client of the region asked, with no default region selected.
            var s3w = new AmazonSDKWrapperS3Client(Creds, new List<RegionEndpoint> { RegionEndpoint.USEast1 }, new EvDebugWrapper(Path.GetTempFileName()));
            // The client must be connected before the abort call.
            Assert.True(s3w.connect());
            // A multipart upload is started directly and left open under "disks/", so there is
            // something to abort.
            using (var s3 = S3())
                s3.InitiateMultipartUpload(new InitiateMultipartUploadRequest { BucketName = "j54-dst", Key = "disks/left.img" });
            Assert.True(s3w.AbortMultiPartUpload("j54-dst", Region, "disks/", 0));
        }

        /// <summary>
        /// Single throws unless exactly one command carries this id.
        /// </summary>
        static Command GetCommand(string commandId)
        {
            using (var ssm = Ssm())
                return ssm.ListCommands(new ListCommandsRequest { CommandId = commandId }).Commands.Single();
        }

        /// <summary>
        /// Every command in these tests goes to j55-out with prefix "logs"; the record shows
        /// "logs/RunCommandDir", the prefix the facade builds.
        /// </summary>
        static void AssertCommand(string commandId, string document, string instanceId, params string[] parameters)
        {
            var c = GetCommand(commandId);
            Assert.Equal(document, c.DocumentName);
            Assert.Equal(new[] { instanceId }, c.InstanceIds);
            Assert.Equal("j55-out", c.OutputS3BucketName);
            Assert.Equal("logs/RunCommandDir", c.OutputS3KeyPrefix);
            // Parameters become "key=v1|v2" strings in key order; a null set counts as empty, as
            // for AWS-UpdateSSMAgent, which expects none.
            var actual = (c.Parameters ?? new Dictionary<string, List<string>>()).OrderBy(p => p.Key)
                .Select(p => p.Key + "=" + string.Join("|", p.Value));
            Assert.Equal(parameters.OrderBy(p => p), actual);
        }

        // J55
        [Fact]
        public void SendCommands()
        {
            var w = Connected();
            string id = "", err = "";
            // commandLine holds the file name plus arguments, while sourceInfo holds the full
            // https path of the script in its bucket.
            Assert.True(w.RunRemoteS3Script(Region, "j55-out", "logs", "i-0001", "scripts/dir/run.ps1", "-Mode full", ref id, ref err), err);
            AssertCommand(id, "AWS-RunRemoteScript", "i-0001", "commandLine=run.ps1 -Mode full",
                "sourceInfo={\"path\": \"https://s3.amazonaws.com/scripts/dir/run.ps1\"}", "sourceType=S3", "executionTimeout=28800");
            Assert.True(w.UpdateSSMAgent(Region, "j55-out", "logs", "i-0002", ref id, ref err), err);
            AssertCommand(id, "AWS-UpdateSSMAgent", "i-0002");
            // The flag true picks the shell-script document; an empty working directory, as in the
            // next call, leaves that parameter out.
            Assert.True(w.RunScriptOnGuest(Region, "j55-out", "logs", "i-0003", "df -h", "/tmp", ref id, ref err, true), err);
            AssertCommand(id, "AWS-RunShellScript", "i-0003", "commands=df -h", "workingDirectory=/tmp");
            Assert.True(w.RunScriptOnGuest(Region, "j55-out", "logs", "i-0004", "Get-Disk", "", ref id, ref err, false), err);
            AssertCommand(id, "AWS-RunPowerShellScript", "i-0004", "commands=Get-Disk");
            // The application line is sent to PowerShell with "& " in front, so the quoted path
            // runs as a command.
            Assert.True(w.RunApplicationOnGuest(Region, "j55-out", "logs", "i-0005", "C:\\tool.exe -x", "C:\\work", ref id, ref err), err);
            AssertCommand(id, "AWS-RunPowerShellScript", "i-0005", "commands=& C:\\tool.exe -x", "workingDirectory=C:\\work");
            // The single quote in the key is doubled ("it''s") so it stays literal inside
            // PowerShell's single-quoted string.
            Assert.True(w.DownloadS3FileOnGuest(Region, "j55-out", "logs", "in/it's.txt", "i-0006", "/tmp/a.txt", true, ref id), w.GetLastErrorString());
            AssertCommand(id, "AWS-RunPowerShellScript", "i-0006",
                "commands=import-module AWSPowerShell.NetCore;Copy-S3Object -BucketName 'j55-out' -Key 'in/it''s.txt' -LocalFile '/tmp/a.txt'");
            Assert.True(w.UploadS3FileFromGuest(Region, "j55-out", "logs", "out/b.txt", "i-0007", "C:\\b.txt", ref id, ref err), err);
            // The expected text must match exactly, including the two spaces after -File.
            AssertCommand(id, "AWS-RunPowerShellScript", "i-0007",
                "commands=Write-S3Object -BucketName 'j55-out' -Key 'out/b.txt' -File  'C:\\b.txt'");

            // A region the connection does not hold (AmazonRegion names one).
            err = "";
            // The facade was connected only to us-east-1, so eu-west-1 fails before any request
            // and says the region is "not present".
            Assert.False(w.RunScriptOnGuest("eu-west-1", "j55-out", "logs", "i-0003", "df -h", "", ref id, ref err, true));
            Assert.Contains("not present", err);

            // A document described in the region asked for, with no default region chosen.
            using (var ssm = Ssm())
                ssm.CreateDocument(new CreateDocumentRequest { Name = "j55-doc", DocumentType = DocumentType.Command, Content = "{\"schemaVersion\": \"2.2\", \"mainSteps\": []}" });
            // Built directly with one region endpoint, to check that DescribeDocument picks the
            // client of the region passed in.
            var ssmWrapper = new AmazonSDKWrapperSSMClient(Creds, new List<RegionEndpoint> { RegionEndpoint.USEast1 }, new EvDebugWrapper(Path.GetTempFileName()));
            Assert.True(ssmWrapper.connect());
            DocumentDescription doc = null;
            // The document was created just above through the SDK client, so the facade only has
            // to read it back.
            Assert.True(ssmWrapper.DescribeDocument("j55-doc", Region, ref doc));
            Assert.Equal("j55-doc", doc.Name);
        }

        // J56
        [Fact]
        public void FollowCancelAndProbeCommands()
        {
            var w = Connected();
            string first = "", err = "", status = "";
            bool success = false;
            Assert.True(w.RunScriptOnGuest(Region, "j56-out", "logs", "i-0001", "uptime", "", ref first, ref err, true), err);
            Assert.True(w.isCommandComplete(Region, first, ref status, ref success));
            Assert.Equal("Success", status);
            Assert.True(success);
            string unknownStatus = "";
            bool unknownSuccess = true;
            // An unknown id still returns true, but sets success to false; it starts as true so
            // that change can be seen.
            Assert.True(w.isCommandComplete(Region, Guid.NewGuid().ToString(), ref unknownStatus, ref unknownSuccess));
            Assert.False(unknownSuccess);

            // CancelCommand and DescribeInstanceInformation are not in the stand-in.
            // Both answer with the stand-in's 500 (no parsable error): the request went out.
            Assert.False(w.CancelCommand(Region, first, ref err));
            Assert.StartsWith("The service returned an error", err);
            Assert.False(w.CanInstanceRunCommands(Region, "i-0001"));
            Assert.StartsWith("The service returned an error", w.GetLastErrorString());
        }

        // J57
        [Fact]
        public void ReadCommandOutput()
        {
            var w = ConnectedWithBucket("j57-out");
            // Output layout: prefix, "RunCommandDir", command id, instance id, then the PowerShell
            // plugin folder holding stdout and stderr.
            const string dir = "logs/RunCommandDir/cmd-1/";
            const string plugin = "/awsrunPowerShellScript/0.awsrunPowerShellScript/";
            // The CRLF is kept in the expected stdout, so the text must be returned without
            // trimming.
            Put("j57-out", dir + "i-0001" + plugin + "stdout", "disk ok\r\n");
            Put("j57-out", dir + "i-0001" + plugin + "stderr", "warning: slow");
            // Output of another instance under the same command, which must not be picked up for
            // i-0001.
            Put("j57-out", dir + "i-0002" + plugin + "stdout", "other instance");

            string stdOut, stdErr;
            Assert.True(w.GetRunCommandResult("j57-out", Region, "logs", "i-0001", "cmd-1", out stdOut, out stdErr), w.GetLastErrorString());
            Assert.Equal("disk ok\r\n", stdOut);
            Assert.Equal("warning: slow", stdErr);

            // An instance with no output under the command fails, and the message names that
            // instance.
            Assert.False(w.GetRunCommandResult("j57-out", Region, "logs", "i-0003", "cmd-1", out stdOut, out stdErr));
            Assert.Contains("i-0003", w.GetLastErrorString());
        }

        // Empty bucket region: the job looks the bucket's region up first (us-east-1 answers with no location).
        // Also: after ConnectCloudService the S3 jobs work as after Connect.
        [Fact]
        public void S3JobsFindTheBucketRegionAndWorkAfterConnectCloudService()
        {
            // Built by hand rather than through Connected, so ConnectCloudService with the RDS
            // service value is used in place of Connect.
            var w = new CAmazonSDKWrapper();
            Assert.True(w.initialize("tests", "AmazonSDKWrapperTests", 1));
            Assert.True(w.ConnectCloudService(Region, "testing", "testing", (int)VMAwsDiscoveryCloudService.AWSRDS), w.GetLastErrorString());
            Assert.True(w.CreateBucket("rule-bucket", Region), w.GetLastErrorString());

            var data = Encoding.ASCII.GetBytes("xyz");
            // An empty region string makes the job find the bucket's region itself before writing.
            Assert.True(w.PutFileFromBuffer("rule-bucket", "", "f/one", data, data.Length), w.GetLastErrorString());
            Assert.Equal(data, Get("rule-bucket", "f/one"));
        }
    }
}
