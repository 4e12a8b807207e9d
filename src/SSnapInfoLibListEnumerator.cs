/*
 * Walks a List<SSnapInfoLib> by holding its enumerator, which GetEnumerator creates and MoveNext
 * and Current advance and read.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SSnapInfoLibListEnumerator
    {
        /// <summary>
        /// Non-readonly because MoveNext changes this struct enumerator in place.
        /// </summary>
        private List<SSnapInfoLib>.Enumerator enumerator;

        private static SSnapInfoLibListEnumerator GetEnumerator(List<SSnapInfoLib> lst)
        {
            SSnapInfoLibListEnumerator sSnapInfoLibListEnumerator = new SSnapInfoLibListEnumerator();
            sSnapInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sSnapInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SSnapInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
