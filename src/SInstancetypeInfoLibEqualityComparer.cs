/*
 * Treats two instance types as equal only when both have the same non-empty uuid.
 */
using CVVSWrapperLibManaged;
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    class SInstancetypeInfoLibEqualityComparer : IEqualityComparer<SInstanceTypeInfoLib>
    {
        public bool Equals(SInstanceTypeInfoLib lhs, SInstanceTypeInfoLib rhs)
        {
            bool retVal = false;

            // An empty or null uuid never matches, not even the same value on both sides.
            if (!string.IsNullOrEmpty(lhs.uuid) && !string.IsNullOrEmpty(rhs.uuid))
            {
                retVal = string.Compare(lhs.uuid, rhs.uuid) == 0;
            }

            return retVal;
        }

        public int GetHashCode(SInstanceTypeInfoLib obj)
        {
            // The hash comes from the struct's ToString() text, not from uuid.
            return obj.ToString().GetHashCode();
        }
    }
}
