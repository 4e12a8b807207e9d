/*
 * Walks a List<SDocDBInstanceInfoLib> by holding its enumerator, created in GetEnumerator and then
 * advanced by MoveNext and read by Current.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDocDBInstanceInfoLibListEnumerator
    {
        private List<SDocDBInstanceInfoLib>.Enumerator enumerator;

        private static SDocDBInstanceInfoLibListEnumerator GetEnumerator(List<SDocDBInstanceInfoLib> lst)
        {
            SDocDBInstanceInfoLibListEnumerator sDocDBInstanceInfoLibListEnumerator = new SDocDBInstanceInfoLibListEnumerator();
            sDocDBInstanceInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sDocDBInstanceInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Defined only after MoveNext has returned true; before that or past the end its value is
        /// not meaningful.
        /// </summary>
        private SDocDBInstanceInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
