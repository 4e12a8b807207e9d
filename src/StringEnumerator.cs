using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class StringEnumerator
    {
        private List<string>.Enumerator enumerator;

        private static StringEnumerator GetEnumerator(List<string> lst)
        {
            StringEnumerator vMHardDiskListEnumerator = new StringEnumerator();
            vMHardDiskListEnumerator.enumerator = lst.GetEnumerator();
            return vMHardDiskListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private string Current()
        {
            return enumerator.Current;
        }

    } 
}
