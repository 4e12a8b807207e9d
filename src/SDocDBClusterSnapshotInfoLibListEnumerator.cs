using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDocDBClusterSnapshotInfoLibListEnumerator
    {
        private List<SDocDBClusterSnapshotInfoLib>.Enumerator enumerator;

        private static SDocDBClusterSnapshotInfoLibListEnumerator GetEnumerator(List<SDocDBClusterSnapshotInfoLib> lst)
        {
            SDocDBClusterSnapshotInfoLibListEnumerator sSnapInfoLibListEnumerator = new SDocDBClusterSnapshotInfoLibListEnumerator();
            sSnapInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sSnapInfoLibListEnumerator;
        }

        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SDocDBClusterSnapshotInfoLib Current()
        {
            return enumerator.Current;
        }
    } 
}
