/*
 * Orders instance types by CPU count, then by memory.
 */
using CVVSWrapperLibManaged;
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    class SInstancetypeInfoLibComparer: IComparer<SInstanceTypeInfoLib>
    {
        public int Compare(SInstanceTypeInfoLib lhs, SInstanceTypeInfoLib rhs)
        {
            // Equal uuids compare as equal regardless of size. For example, 2 CPUs against 4 CPUs
            // gives -1, and equal CPUs with 4096 MB against 8192 MB also gives -1.
            if (lhs.uuid == rhs.uuid)
                return 0;
            else if (rhs.noOfCpu == lhs.noOfCpu)
            {
                if (rhs.memoryInMB > lhs.memoryInMB)
                    return -1;
                else if (rhs.memoryInMB < lhs.memoryInMB)
                    return 1;
                else
                    return 0;
            }
            else if (rhs.noOfCpu > lhs.noOfCpu)
                return -1;
            else
                return 1;
        }
    }
}
