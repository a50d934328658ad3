/*
 * Merges two sorted dictionaries into a new one and leaves both sources unchanged; keys are
 * ordered by the key type's default comparer.
 */
using System.Collections.Generic;

namespace Dordetia.Common
{
    public class DordetiaSortedDictionary<K, V> : SortedDictionary<K, V>
    {
        public DordetiaSortedDictionary<K, V> AddSort(DordetiaSortedDictionary<K, V> docabsdic) {

            DordetiaSortedDictionary<K, V> sset = new DordetiaSortedDictionary<K, V>();

            foreach (KeyValuePair<K, V> item in this)
            {
                sset.Add(item.Key, item.Value);
            }

            foreach (KeyValuePair<K, V> item in docabsdic)
            {
                // A key present in both dictionaries makes Add throw here.
                sset.Add(item.Key, item.Value);
            }

            return sset;
        }

    }
}
