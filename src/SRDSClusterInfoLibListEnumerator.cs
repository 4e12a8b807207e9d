/*
 * Walks a List<SRDSClusterInfoLib> one element at a time: GetEnumerator captures the enumerator,
 * MoveNext advances it and Current reads the element.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SRDSClusterInfoLibListEnumerator
    {
        private List<SRDSClusterInfoLib>.Enumerator enumerator;

        private static SRDSClusterInfoLibListEnumerator GetEnumerator(List<SRDSClusterInfoLib> lst)
        {
            SRDSClusterInfoLibListEnumerator sRDSClusterInfoLibListEnumerator = new SRDSClusterInfoLibListEnumerator();
            sRDSClusterInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sRDSClusterInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Meaningful only after MoveNext has returned true.
        /// </summary>
        private SRDSClusterInfoLib Current()
        {
            return enumerator.Current;
        }

    }
}
