/*
 * Tests the wrapper's EBS direct block calls against the mocked service that MotoTest connects to.
 * WriteSnapshot starts a snapshot, puts each block with its base64 SHA-256 checksum and completes
 * it. The tests then list, read and diff those blocks through the wrapper. Blocks are built from a
 * seed by Block, so equal seeds give equal data and every expected byte range can be rebuilt
 * locally. Each failing call is checked through GetLastErrorString, which holds the reason left by
 * the last call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Xunit;

namespace AmazonSDKWrapper.Tests
{
    // J71-J72: EBS direct APIs. The stand-in's block size is 512 bytes.
    public class EbsDirectTests : MotoTest
    {
        /// <summary>
        /// Every Block(seed) has this length, and the byte offsets of the range reads below are
        /// worked in multiples of it.
        /// </summary>
        const int BlockSize = 512;
        /// <summary>
        /// A snapshot id that is never created, used to drive the not-found paths.
        /// </summary>
        const string Unknown = "snap-00000000000000000";
        // AWS answers ResourceNotFoundException for an unknown snapshot; the stand-in fails with HTTP 500.
        const string NotFound = "^(ResourceNotFoundException|InternalServerError) : ";

        /// <summary>
        /// Byte i is (seed * 31 + i) cut to a byte, so Block(1) starts 31, 32, 33 and Block(2)
        /// starts 62; blocks of different seeds differ, so reading the wrong block fails the
        /// equality checks.
        /// </summary>
        static byte[] Block(int seed) => Enumerable.Range(0, BlockSize).Select(i => (byte)(seed * 31 + i)).ToArray();

        /// <summary>
        /// The checksum form handed to PutSnapshotBlock with each block: the SHA-256 digest,
        /// base64-encoded.
        /// </summary>
        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(data));
        }

        // J72 as the host runs it: start a 1 GiB snapshot, put the blocks with their checksums, complete it.
        static string WriteSnapshot(CAmazonSDKWrapper w, Dictionary<int, byte[]> blocks)
        {
            string snapshotId = "";
            // The id comes back through ref; the 1 is the volume size, read back later as
            // VolumeSize 1 and volumeSize 1.
            Assert.True(w.StartSnapshot(Region, 1, ref snapshotId), w.GetLastErrorString());
            Assert.StartsWith("snap-", snapshotId);
            foreach (var block in blocks)
                Assert.True(w.PutSnapshotBlock(snapshotId, Region, block.Key, new MemoryStream(block.Value), block.Value.Length, Sha256(block.Value)), w.GetLastErrorString());
            // The count given is the number of blocks put, so an empty dictionary completes a
            // snapshot with 0 blocks.
            Assert.True(w.CompleteSnapshot(snapshotId, Region, blocks.Count), w.GetLastErrorString());
            return snapshotId;
        }

        [Fact]
        public void WritesSnapshotFromBlocks()
        {
            var w = Connected();
            string snapshotId = WriteSnapshot(w, new Dictionary<int, byte[]> { { 0, Block(1) }, { 5, Block(2) } });

            // A plain SDK client with the same test keys checks the snapshot from outside the
            // wrapper.
            var ec2 = new AmazonEC2Client(new BasicAWSCredentials("testing", "testing"), new AmazonEC2Config { RegionEndpoint = RegionEndpoint.USEast1 });
            var snapshot = ec2.DescribeSnapshots(new DescribeSnapshotsRequest { SnapshotIds = new List<string> { snapshotId } }).Snapshots.Single();
            Assert.Equal(1, snapshot.VolumeSize);
            Assert.Equal(SnapshotState.Completed, snapshot.State);
            var blocks = w.ListAllSnapshotBlocks(snapshotId, Region, out int blockSize, out long volumeSize);
            // Only indexes 0 and 5 were put, so the listing must leave out blocks 1 to 4.
            Assert.Equal(new long[] { 0, 5 }, blocks.Select(b => b.index).OrderBy(i => i).ToArray());

            // Putting into an unknown snapshot returns false rather than throwing, and leaves a
            // not-found reason.
            Assert.False(w.PutSnapshotBlock(Unknown, Region, 0, new MemoryStream(Block(1)), BlockSize, Sha256(Block(1))));
            Assert.Matches(NotFound, w.GetLastErrorString());
        }

        [Fact]
        public void ReadsSnapshotByBlocks()
        {
            var w = Connected();
            byte[] a = Block(1), b = Block(2), c = Block(3), d = Block(4);
            string first = WriteSnapshot(w, new Dictionary<int, byte[]> { { 0, a }, { 1, b }, { 3, c } });
            // second differs from first only at index 1 (d instead of b), which makes index 1 the
            // block checked in the change list.
            string second = WriteSnapshot(w, new Dictionary<int, byte[]> { { 0, a }, { 1, d }, { 3, c } });

            var blocks = w.ListAllSnapshotBlocks(first, Region, out int blockSize, out long volumeSize);
            Assert.Equal("", w.GetLastErrorString());
            Assert.Equal(BlockSize, blockSize);
            Assert.Equal(1, volumeSize);
            Assert.Equal(new long[] { 0, 1, 3 }, blocks.Select(x => x.index).OrderBy(i => i).ToArray());
            Assert.All(blocks, x => Assert.False(string.IsNullOrEmpty(x.token)));

            byte[] buffer = null;
            // Reading a block needs the token from the listing as well as its index.
            Assert.True(w.GetBlockFromSnapshot(first, Region, 3, blocks.Single(x => x.index == 3).token, ref buffer), w.GetLastErrorString());
            Assert.Equal(c, buffer);

            // A failed listing leaves its reason, the next good one clears it.
            Assert.Empty(w.ListAllSnapshotBlocks(Unknown, Region, out blockSize, out volumeSize));
            Assert.Matches(NotFound, w.GetLastErrorString());

            // The changed blocks name the token of each snapshot; the stand-in reports only blocks of the first one.
            var secondBlocks = w.ListAllSnapshotBlocks(second, Region, out blockSize, out volumeSize);
            var changed = w.ListChangedSnapshotBlocks(first, second, Region, out blockSize, out volumeSize);
            Assert.Equal("", w.GetLastErrorString());
            Assert.Equal(BlockSize, blockSize);
            var one = changed.Single(x => x.index == 1);
            // For a changed block, previoustoken is the first snapshot's token and token is the
            // second's.
            Assert.Equal(blocks.Single(x => x.index == 1).token, one.previoustoken);
            Assert.Equal(secondBlocks.Single(x => x.index == 1).token, one.token);

            // A byte range across blocks 0-3: block 2 was never written and reads as zeros.
            Assert.True(w.FillSnapshotAccessInfo(first, Region), w.GetLastErrorString());
            byte[] range = null;
            // Offset 500 and length 1100 end at byte 1600, spanning blocks 0 to 3: 12 bytes of
            // block 0, all 512 of block 1, 512 zeros for block 2 and 64 of block 3, 12 + 512 + 512
            // + 64 = 1100.
            Assert.True(w.ReadFromSnapshot(first, Region, 500, 1100, ref range));
            byte[] expected = a.Skip(500).Concat(b).Concat(new byte[BlockSize]).Concat(c.Take(64)).ToArray();
            // Only the first 1100 bytes are compared, so the buffer may come back longer than
            // asked.
            Assert.Equal(expected, range.Take(1100).ToArray());
            Assert.True(w.ClearSnapshotAccessInfo(first));
            // Once the access info is cleared, a read fails and the reason names
            // FillSnapshotAccessInfo as the call to make first.
            Assert.False(w.ReadFromSnapshot(first, Region, 0, 10, ref range));
            Assert.Contains("FillSnapshotAccessInfo", w.GetLastErrorString());

            // A snapshot with no block written reads as zeros.
            string empty = WriteSnapshot(w, new Dictionary<int, byte[]>());
            Assert.True(w.FillSnapshotAccessInfo(empty, Region), w.GetLastErrorString());
            range = null;
            Assert.True(w.ReadFromSnapshot(empty, Region, 0, 2 * BlockSize, ref range), w.GetLastErrorString());
            Assert.Equal(new byte[2 * BlockSize], range);
            Assert.Empty(w.ListChangedSnapshotBlocks(empty, empty, Region, out blockSize, out volumeSize));   // nothing changed, sizes still given
            // Block size 512 and volume size 1 are still set though the list is empty.
            Assert.Equal(new long[] { BlockSize, 1 }, new[] { blockSize, volumeSize });

            // Access info cannot be filled for an unknown snapshot, and the reason is the
            // not-found one.
            Assert.False(w.FillSnapshotAccessInfo(Unknown, Region));
            Assert.Matches(NotFound, w.GetLastErrorString());
        }
    }
}
