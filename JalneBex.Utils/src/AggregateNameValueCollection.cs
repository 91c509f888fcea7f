/*
 * Presents an ordered array of non-generic dictionaries as one read-only string-keyed dictionary.
 * Key lookups search the dictionaries in array order and take the first one that holds the key.
 * Enumeration, Keys and Values walk every dictionary in turn, so a key held by several
 * dictionaries appears several times. Members that would change the contents throw
 * InvalidOperationException, and so do Count and CopyTo.
 */
namespace JalneBex.Utils
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Resources;

    public class AggregateNameValueCollection : IDictionary<string, object>
    {
        /// <summary>
        /// Kept by reference, so later changes to the array or to its dictionaries show through
        /// every member.
        /// </summary>
        private readonly IDictionary[] _dictionaries;

        public AggregateNameValueCollection(IDictionary[] dictionaries)
        {
            _dictionaries = dictionaries;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return new EnumeratorImpl(_dictionaries);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(KeyValuePair<string, object> item)
        {
            throw new InvalidOperationException(Text.the_collection_is_readonly);
        }

        public void Clear()
        {
            throw new InvalidOperationException(Text.the_collection_is_readonly);
        }

        /// <summary>
        /// Unlike TryGetValue, this checks the value in every dictionary that holds the key, not
        /// only the first. With [{a:1},{a:2}], the pair (a,2) is found even though this[a] returns
        /// 1. A null value matches only a null item.Value.
        /// </summary>
        public bool Contains(KeyValuePair<string, object> item)
        {
            foreach(var value in from dictionary in _dictionaries where dictionary.Contains(item.Key) select dictionary[item.Key])
            {
                if(value == null)
                {
                    if(item.Value == null)
                    {
                        return true;
                    }

                    continue;
                }

                if(value.Equals(item.Value))
                {
                    return true;
                }
            }

            return false;
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            throw new InvalidOperationException(Text.the_copyto_is_meaningless);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            throw new InvalidOperationException(Text.the_collection_is_readonly);
        }

        public int Count
        {
            get { throw new InvalidOperationException(Text.the_count_is_meaningless); }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool ContainsKey(string key)
        {
            return _dictionaries.Any(dictionary => dictionary.Contains(key));
        }

        public void Add(string key, object value)
        {
            throw new InvalidOperationException(Text.the_collection_is_readonly);
        }

        public bool Remove(string key)
        {
            throw new InvalidOperationException(Text.the_collection_is_readonly);
        }

        /// <summary>
        /// Returns the value from the earliest dictionary in the array that contains the key. With
        /// [{a:1},{a:2}] the result is 1. On a miss, value is left null.
        /// </summary>
        public bool TryGetValue(string key, out object value)
        {
            value = null;

            foreach(var dictionary in _dictionaries.Where(dictionary => dictionary.Contains(key)))
            {
                value = dictionary[key];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Getting a missing key throws KeyNotFoundException instead of returning null, which is
        /// how a present key holding null is told apart from an absent key.
        /// </summary>
        public object this[string key]
        {
            get
            {
                object value;

                if(!TryGetValue(key, out value))
                {
                    throw new KeyNotFoundException();
                }

                return value;
            }
            set
            {
                throw new InvalidOperationException(Text.the_collection_is_readonly);
            }
        }

        /// <summary>
        /// Builds a new list on each call, so editing it has no effect on the collection.
        /// Non-string keys are dropped and duplicates across dictionaries are kept. Unlike the
        /// enumerator, empty or whitespace string keys are kept.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                var list = new List<string>();

                foreach(var dictionary in _dictionaries)
                {
                    list.AddRange(dictionary.Keys.OfType<string>());
                }

                return list;
            }
        }

        /// <summary>
        /// Yields one value per string key per dictionary, in the same order as Keys.
        /// </summary>
        public ICollection<object> Values
        {
            get
            {
                return
                (
                    from dictionary in _dictionaries
                    from key in dictionary.Keys.OfType<string>()
                    select dictionary[key]
                ).ToList();
            }
        }

        /// <summary>
        /// Holds one inner enumerator per dictionary, all created up front. _index points at the
        /// inner enumerator that is currently being drained.
        /// </summary>
        private class EnumeratorImpl : IEnumerator<KeyValuePair<string, object>>
        {
            private readonly List<IEnumerator> _dictionaries;
            private int _index;

            public EnumeratorImpl(IEnumerable<IDictionary> dictionaries)
            {
                _dictionaries = new List<IEnumerator>(dictionaries.Count());
                
                foreach(var dictionary in dictionaries)
                {
                    _dictionaries.Add(dictionary.GetEnumerator());
                }

                _index = 0;
                Current = new KeyValuePair<string, object>();
            }

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                while(_index < _dictionaries.Count)
                {
                    // Each inner enumerator is expected to yield DictionaryEntry items, as
                    // non-generic IDictionary enumerators do.
                    while(_dictionaries[_index].MoveNext())
                    {
                        var entry = ((DictionaryEntry)_dictionaries[_index].Current);
                        var key = entry.Key as string;

                        // Null keys, non-string keys and empty or whitespace keys are skipped
                        // rather than yielded.
                        if(string.IsNullOrWhiteSpace(key))
                        {
                            continue;
                        }

                        Current = new KeyValuePair<string, object>(key, entry.Value);
                        return true;
                    }

                    // Once an inner enumerator is exhausted, moving to the next one is permanent.
                    // After the last one, every further call returns false and Current keeps the
                    // last pair.
                    _index++;
                }

                return false;
            }

            /// <summary>
            /// Rewinds every inner enumerator as well as the index, so a later pass starts again
            /// from the first dictionary.
            /// </summary>
            public void Reset()
            {
                _index = 0;
                Current = new KeyValuePair<string, object>();

                foreach(var dictionary in _dictionaries)
                {
                    dictionary.Reset();
                }
            }

            public KeyValuePair<string, object> Current { get; private set; }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
        }
    }
}
