/*
 * Steps through a List<VMNetworkCardInfoLib>: GetEnumerator wraps the list's enumerator, then
 * MoveNext advances it and Current returns the element reached.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class VMNetworkCardInfoLibEnumerator
    {
        private List<VMNetworkCardInfoLib>.Enumerator enumerator;

        private static VMNetworkCardInfoLibEnumerator GetEnumerator(List<VMNetworkCardInfoLib> lst)
        {
           VMNetworkCardInfoLibEnumerator vMNetworkCardInfoLibEnumerator = new VMNetworkCardInfoLibEnumerator();
           vMNetworkCardInfoLibEnumerator.enumerator = lst.GetEnumerator();
           return vMNetworkCardInfoLibEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Defined only after MoveNext has returned true.
        /// </summary>
        private VMNetworkCardInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
