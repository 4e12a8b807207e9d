/*
 * Steps through a List<SVMInfoLib>: GetEnumerator wraps the list's enumerator, MoveNext advances
 * it and Current reads the element.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SVMInfoLibListEnumerator
    {
        private List<SVMInfoLib>.Enumerator enumerator;

        private static SVMInfoLibListEnumerator GetEnumerator(List<SVMInfoLib> lst)
        {
            SVMInfoLibListEnumerator sVMInfoLibListEnumerator = new SVMInfoLibListEnumerator();
            sVMInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sVMInfoLibListEnumerator;
        }

        /// <summary>
        /// Returns false after the last element; throws InvalidOperationException if the list was
        /// changed.
        /// </summary>
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }
        private SVMInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
