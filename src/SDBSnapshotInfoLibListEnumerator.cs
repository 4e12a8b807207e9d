/*
 * Steps through a List<SDBSnapshotInfoLib>: GetEnumerator wraps the list's own enumerator, then
 * MoveNext and Current advance and read it.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDBSnapshotInfoLibListEnumerator
    {
        private List<SDBSnapshotInfoLib>.Enumerator enumerator;

        private static SDBSnapshotInfoLibListEnumerator GetEnumerator(List<SDBSnapshotInfoLib> lst)
        {
            SDBSnapshotInfoLibListEnumerator sDBSnapshotInfoLibListEnumerator = new SDBSnapshotInfoLibListEnumerator();
            sDBSnapshotInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sDBSnapshotInfoLibListEnumerator;
        }
        /// <summary>
        /// Returns false past the last element; throws InvalidOperationException if the list
        /// changed after GetEnumerator.
        /// </summary>
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SDBSnapshotInfoLib Current()
        {
            return enumerator.Current;
        }
    }
}
