// Stand-in for DrWPF.Windows.Data.ObservableSortedDictionary<TKey,TValue>.
// Written from the project's callers only (Recording.cs, AppWindow.cs): they build it from a
// comparer and a dictionary and hand it to the main window's ListView, which enumerates the
// key/value pairs. The dictionary is only built, never changed, so its change events are never raised;
// the interfaces stay for WPF.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DrWPF.Windows.Data
{
    public class ObservableSortedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly IComparer<DictionaryEntry> _comparer;
        private readonly List<KeyValuePair<TKey, TValue>> _entries = new List<KeyValuePair<TKey, TValue>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableSortedDictionary(IComparer<DictionaryEntry> comparer, IDictionary<TKey, TValue> dictionary)
        {
            // The comparer is set before any entry is inserted: each insert sorts with it.
            _comparer = comparer;
            if (dictionary != null)
            {
                foreach (KeyValuePair<TKey, TValue> entry in dictionary)
                {
                    Insert(entry);
                }
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Puts the entry at its sorted place (after any entry the comparer ranks equal).
        private void Insert(KeyValuePair<TKey, TValue> entry)
        {
            DictionaryEntry key = new DictionaryEntry(entry.Key, entry.Value);
            int lo = 0;
            int hi = _entries.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_comparer.Compare(new DictionaryEntry(_entries[mid].Key, _entries[mid].Value), key) <= 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            _entries.Insert(lo, entry);
        }
    }
}
