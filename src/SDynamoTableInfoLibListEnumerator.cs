/*
 * Steps through a List<SDynamoTableInfoLib>: GetEnumerator captures the list's enumerator,
 * MoveNext advances it and Current reads the element.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
   public class SDynamoTableInfoLibListEnumerator
    {
       /// <summary>
       /// A struct enumerator in a mutable field, so each MoveNext updates this stored copy.
       /// </summary>
       private List<SDynamoTableInfoLib>.Enumerator enumerator;
       private static SDynamoTableInfoLibListEnumerator GetEnumerator(List<SDynamoTableInfoLib> lst)
       {
           SDynamoTableInfoLibListEnumerator sDynamoTableInfoLibListEnumerator = new SDynamoTableInfoLibListEnumerator();
           sDynamoTableInfoLibListEnumerator.enumerator = lst.GetEnumerator();
           return sDynamoTableInfoLibListEnumerator;
       }
       private bool MoveNext()
       {
           return enumerator.MoveNext();
       }
       private SDynamoTableInfoLib Current()
       {
           return enumerator.Current;
       }
     
    }
}
