/*
 * Steps through a List<SSnapshotBlockInfoLib>: GetEnumerator captures the list's enumerator,
 * MoveNext advances it and Current returns the block info reached.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class VMSnapshotBlockInfoLibEnumerator
    {
        private List<SSnapshotBlockInfoLib>.Enumerator enumerator;

        private static VMSnapshotBlockInfoLibEnumerator GetEnumerator(List<SSnapshotBlockInfoLib> lst)
        {
            VMSnapshotBlockInfoLibEnumerator vMSnapshotBlockInfoLibEnumerator = new VMSnapshotBlockInfoLibEnumerator();
            vMSnapshotBlockInfoLibEnumerator.enumerator = lst.GetEnumerator();
            return vMSnapshotBlockInfoLibEnumerator;
        }
        /// <summary>
        /// Returns false once the end is passed; throws InvalidOperationException if the list was
        /// modified since GetEnumerator.
        /// </summary>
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
