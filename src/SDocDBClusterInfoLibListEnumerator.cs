/*
 * Walks a List<SDocDBClusterInfoLib>: GetEnumerator captures the list's enumerator, MoveNext
 * advances it and Current reads the element reached.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDocDBClusterInfoLibListEnumerator
    {
        /// <summary>
        /// Kept in a non-readonly field because the enumerator is a struct that MoveNext changes in
        /// place.
        /// </summary>
        private List<SDocDBClusterInfoLib>.Enumerator enumerator;

        private static SDocDBClusterInfoLibListEnumerator GetEnumerator(List<SDocDBClusterInfoLib> lst)
        {
            SDocDBClusterInfoLibListEnumerator sDocDBClusterInfoLibListEnumerator = new SDocDBClusterInfoLibListEnumerator();
            sDocDBClusterInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sDocDBClusterInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SDocDBClusterInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
