/*
 * Walks a List<VMHardDisk> through its enumerator, created by GetEnumerator, advanced by MoveNext
 * and read by Current.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{  
    public class VMHardDiskListEnumerator
    {
        private List<VMHardDisk>.Enumerator enumerator;

        private static VMHardDiskListEnumerator GetEnumerator(List<VMHardDisk> lst)
        {
            VMHardDiskListEnumerator vMHardDiskListEnumerator = new VMHardDiskListEnumerator();
            vMHardDiskListEnumerator.enumerator = lst.GetEnumerator();
            return vMHardDiskListEnumerator;
        }

        /// <summary>
        /// Returns false past the last disk; throws InvalidOperationException if the list changed.
        /// </summary>
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private VMHardDisk Current()
        {
            return enumerator.Current;
        }

    }   
}
