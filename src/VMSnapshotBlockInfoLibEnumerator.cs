using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class VMSnapshotBlockInfoLibEnumerator
    {
        private List<SSnapshotBlockInfoLib>.Enumerator enumerator;

        private static VMSnapshotBlockInfoLibEnumerator GetEnumerator(List<SSnapshotBlockInfoLib> lst)
        {
            VMSnapshotBlockInfoLibEnumerator vMHardDiskListEnumerator = new VMSnapshotBlockInfoLibEnumerator();
            vMHardDiskListEnumerator.enumerator = lst.GetEnumerator();
            return vMHardDiskListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SSnapshotBlockInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
