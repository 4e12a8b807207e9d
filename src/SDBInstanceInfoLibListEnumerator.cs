/*
 * Walks a List<SDBInstanceInfoLib> one element at a time: GetEnumerator captures the list's
 * enumerator, MoveNext advances it and Current reads the element reached.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDBInstanceInfoLibListEnumerator
    {
        /// <summary>
        /// A struct enumerator held in a mutable field, so MoveNext advances this stored copy.
        /// </summary>
        private List<SDBInstanceInfoLib>.Enumerator enumerator;

        private static SDBInstanceInfoLibListEnumerator GetEnumerator(List<SDBInstanceInfoLib> lst)
        {
            SDBInstanceInfoLibListEnumerator sDBInstanceInfoLibListEnumerator = new SDBInstanceInfoLibListEnumerator();
            sDBInstanceInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sDBInstanceInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SDBInstanceInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
