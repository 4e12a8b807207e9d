/*
 * Steps through a List<SInstanceTypeInfoLib>: GetEnumerator wraps the list's enumerator, MoveNext
 * advances it and Current returns the element reached.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SInstanceTypeInfoLibEnumerator
    {
        private List<SInstanceTypeInfoLib>.Enumerator enumerator;
        private static SInstanceTypeInfoLibEnumerator GetEnumerator(List<SInstanceTypeInfoLib> lst)
        {
            SInstanceTypeInfoLibEnumerator sInstanceTypeInfoLibEnumerator = new SInstanceTypeInfoLibEnumerator();
            sInstanceTypeInfoLibEnumerator.enumerator = lst.GetEnumerator();
            return sInstanceTypeInfoLibEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Valid only after MoveNext has returned true.
        /// </summary>
        private SInstanceTypeInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
