/*
 * Walks a List<SHostInfoLib> one element at a time through the list's enumerator, created by
 * GetEnumerator and advanced by MoveNext.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SHostInfoLibListEnumerator
    {
        private List<SHostInfoLib>.Enumerator enumerator;

        private static SHostInfoLibListEnumerator GetEnumerator(List<SHostInfoLib> lst)
        {
            SHostInfoLibListEnumerator sHostInfoLibListEnumerator = new SHostInfoLibListEnumerator();
            sHostInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sHostInfoLibListEnumerator;
        }
        /// <summary>
        /// Returns false past the last host; throws InvalidOperationException if the list changed
        /// meanwhile.
        /// </summary>
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SHostInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
