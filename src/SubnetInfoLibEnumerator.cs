/*
 * Steps through a List<SubnetInfoLib> one element at a time: GetEnumerator captures the
 * enumerator, MoveNext advances it, Current reads it.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SubnetInfoLibEnumerator
    {
        /// <summary>
        /// A struct enumerator in a mutable field, so MoveNext updates this stored copy.
        /// </summary>
        private List<SubnetInfoLib>.Enumerator enumerator;

        private static SubnetInfoLibEnumerator GetEnumerator(List<SubnetInfoLib> lst)
        {
            SubnetInfoLibEnumerator subnetInfoLibEnumerator = new SubnetInfoLibEnumerator();
            subnetInfoLibEnumerator.enumerator = lst.GetEnumerator();
            return subnetInfoLibEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SubnetInfoLib Current()
        {
            return enumerator.Current;
        }

    }
}
