/*
 * Walks a List<string> through its enumerator: GetEnumerator creates it, MoveNext advances it and
 * Current reads it.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public class StringEnumerator
    {
        private List<string>.Enumerator enumerator;

        private static StringEnumerator GetEnumerator(List<string> lst)
        {
            StringEnumerator stringEnumerator = new StringEnumerator();
            stringEnumerator.enumerator = lst.GetEnumerator();
            return stringEnumerator;
        }
        private bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Meaningful only after MoveNext has returned true.
        /// </summary>
        private string Current()
        {
            return enumerator.Current;
        }

    } 
}
