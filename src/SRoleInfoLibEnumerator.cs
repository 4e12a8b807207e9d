/*
 * Walks a List<SRoleInfoLib> through its enumerator: GetEnumerator creates it, MoveNext advances
 * and Current reads the element.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SRoleInfoLibEnumerator
    {
        private List<SRoleInfoLib>.Enumerator enumerator;

        private static SRoleInfoLibEnumerator GetEnumerator(List<SRoleInfoLib> lst)
        {
            SRoleInfoLibEnumerator roleInfoLibEnumerator = new SRoleInfoLibEnumerator();
            roleInfoLibEnumerator.enumerator = lst.GetEnumerator();
            return roleInfoLibEnumerator;
        }

        /// <summary>
        /// Returns false past the end; throws InvalidOperationException if the list changed.
        /// </summary>
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SRoleInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
