/*
 * Steps through a List<SSecurityGroupInfoLib>: GetEnumerator captures the list's enumerator,
 * MoveNext advances it and Current returns the element reached.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SSecurityGroupInfoLibListEnumerator
    {
        private List<SSecurityGroupInfoLib>.Enumerator enumerator;

        private static SSecurityGroupInfoLibListEnumerator GetEnumerator(List<SSecurityGroupInfoLib> lst)
        {
            SSecurityGroupInfoLibListEnumerator sSecurityGroupInfoLibListEnumerator = new SSecurityGroupInfoLibListEnumerator();
            sSecurityGroupInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sSecurityGroupInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Gives a defined element only after MoveNext has returned true.
        /// </summary>
        private SSecurityGroupInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
