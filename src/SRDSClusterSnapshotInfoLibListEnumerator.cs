/*
 * Steps through a List<SRDSClusterSnapshotInfoLib>: GetEnumerator wraps the list's own enumerator,
 * then MoveNext advances it and Current returns the snapshot info it points to.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SRDSClusterSnapshotInfoLibListEnumerator
    {
        /// <summary>
        /// A struct enumerator held in a mutable field, so MoveNext advances this stored copy.
        /// </summary>
        private List<SRDSClusterSnapshotInfoLib>.Enumerator enumerator;

        private static SRDSClusterSnapshotInfoLibListEnumerator GetEnumerator(List<SRDSClusterSnapshotInfoLib> lst)
        {
            SRDSClusterSnapshotInfoLibListEnumerator sRDSClusterSnapshotInfoLibListEnumerator = new SRDSClusterSnapshotInfoLibListEnumerator();
            sRDSClusterSnapshotInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sRDSClusterSnapshotInfoLibListEnumerator;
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
