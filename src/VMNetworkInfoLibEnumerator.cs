/*
 * Walks a List<VMNetworkInfoLib> by holding its enumerator, created in GetEnumerator and then
 * advanced by MoveNext and read by Current.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class VMNetworkInfoLibEnumerator
    {
        /// <summary>
        /// Kept in a non-readonly field because MoveNext changes the struct in place.
        /// </summary>
        private List<VMNetworkInfoLib>.Enumerator enumerator;
        private static VMNetworkInfoLibEnumerator GetEnumerator(List<VMNetworkInfoLib> lst)
        {
            VMNetworkInfoLibEnumerator vMNetworkInfoLibEnumerator = new VMNetworkInfoLibEnumerator();
            vMNetworkInfoLibEnumerator.enumerator = lst.GetEnumerator();
            return vMNetworkInfoLibEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private VMNetworkInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
