using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class SDocDBInstanceInfoLibListEnumerator
    {
        private List<SDocDBInstanceInfoLib>.Enumerator enumerator;

        private static SDocDBInstanceInfoLibListEnumerator GetEnumerator(List<SDocDBInstanceInfoLib> lst)
        {
            SDocDBInstanceInfoLibListEnumerator sDBInstanceInfoLibListEnumerator = new SDocDBInstanceInfoLibListEnumerator();
            sDBInstanceInfoLibListEnumerator.enumerator = lst.GetEnumerator();
            return sDBInstanceInfoLibListEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        private SDocDBInstanceInfoLib Current()
        {
            return enumerator.Current;
        }

    } 
}
