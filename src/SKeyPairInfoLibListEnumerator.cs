/*
 * Steps through a List<SKeyPairInfoLib> by holding its enumerator, created in GetEnumerator,
 * advanced by MoveNext and read by Current.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SKeyPairInfoLibListEnumerator
    {
        private List<SKeyPairInfoLib>.Enumerator enumerator;

        private static SKeyPairInfoLibListEnumerator GetEnumerator(List<SKeyPairInfoLib> lst)
        {
            SKeyPairInfoLibListEnumerator sKeyPairInfoLibListEnumerator = new SKeyPairInfoLibListEnumerator();
            sKeyPairInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sKeyPairInfoLibListEnumerator;
        }
        /// <summary>
        /// Returns false after the last element; throws InvalidOperationException if the list was
        /// changed.
        /// </summary>
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SKeyPairInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
