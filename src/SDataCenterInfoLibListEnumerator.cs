/*
 * Steps through a List<SDataCenterInfoLib> by holding its enumerator, which GetEnumerator creates
 * and MoveNext and Current then advance and read.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDataCenterInfoLibListEnumerator
    {
        private List<SDataCenterInfoLib>.Enumerator enumerator;
        private static SDataCenterInfoLibListEnumerator GetEnumerator(List<SDataCenterInfoLib> lst)
        {
           SDataCenterInfoLibListEnumerator sDataCenterInfoLibListEnumerator = new SDataCenterInfoLibListEnumerator();
           sDataCenterInfoLibListEnumerator.enumerator = lst.GetEnumerator();
           return sDataCenterInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Gives a defined element only after MoveNext has returned true.
        /// </summary>
        private SDataCenterInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
