/*
 * Walks a List<SInventoryInfoLib>: GetEnumerator captures the list's enumerator, then MoveNext
 * advances it and Current reads it.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SInventoryInfoLibListEnumerator
    {
        /// <summary>
        /// Kept in a non-readonly field because MoveNext must change the struct enumerator in
        /// place.
        /// </summary>
        private List<SInventoryInfoLib>.Enumerator enumerator;

        private static SInventoryInfoLibListEnumerator GetEnumerator(List<SInventoryInfoLib> lst)
        {
            SInventoryInfoLibListEnumerator sInventoryInfoLibListEnumerator = new SInventoryInfoLibListEnumerator();
            sInventoryInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sInventoryInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SInventoryInfoLib Current()
        {
            return enumerator.Current;
        }

    }        
}
