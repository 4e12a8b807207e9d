using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SRDSClusterSnapshotInfoLibListEnumerator
    {
        private List<SRDSClusterSnapshotInfoLib>.Enumerator enumerator;

        private static SRDSClusterSnapshotInfoLibListEnumerator GetEnumerator(List<SRDSClusterSnapshotInfoLib> lst)
        {
            SRDSClusterSnapshotInfoLibListEnumerator sSnapInfoLibListEnumerator = new SRDSClusterSnapshotInfoLibListEnumerator();
            sSnapInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sSnapInfoLibListEnumerator;
        }

        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SRDSClusterSnapshotInfoLib Current()
        {
            return enumerator.Current;
        }
    } 
}
