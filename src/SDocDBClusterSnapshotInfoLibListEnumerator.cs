/*
 * Steps through a List<SDocDBClusterSnapshotInfoLib>: GetEnumerator wraps the list's enumerator,
 * then MoveNext advances it and Current returns the element it points to.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDocDBClusterSnapshotInfoLibListEnumerator
    {
        private List<SDocDBClusterSnapshotInfoLib>.Enumerator enumerator;

        private static SDocDBClusterSnapshotInfoLibListEnumerator GetEnumerator(List<SDocDBClusterSnapshotInfoLib> lst)
        {
            SDocDBClusterSnapshotInfoLibListEnumerator sDocDBClusterSnapshotInfoLibListEnumerator = new SDocDBClusterSnapshotInfoLibListEnumerator();
            sDocDBClusterSnapshotInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sDocDBClusterSnapshotInfoLibListEnumerator;
        }

        /// <summary>
        /// Returns false once the end is passed; throws InvalidOperationException if the list was
        /// modified since GetEnumerator.
        /// </summary>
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
