using System;
using System.Collections;
using System.Collections.Generic;

namespace JalneBex.Utils {
    /// <summary>
    /// Provides a custom name/value collection that supports one or more objects per one key
    /// </summary>
	[Serializable]
	public class CustomNameValueCollection : IDictionary<string, object> {
        /// <summary>
        /// A value is either the single object stored for a key or a List&lt;object&gt; of all
        /// values added under it.
        /// </summary>
        readonly Dictionary<string, object> _inner;

        /// <summary>
        /// Initializes a new instance of the Dictionary&lt;TKey, TValue&gt; class that is empty, has the default initial capacity, and uses the default equality comparer for the key type.
        /// </summary>
	    public CustomNameValueCollection()                                                                                          { _inner = new Dictionary<string, object>(); }

        /// <summary>
        /// Initializes a new instance of the Dictionary&lt;TKey, TValue&gt; class that is empty, has the specified initial capacity, and uses the default equality comparer for the key type.
        /// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">capacity is less than 0.</exception>
        public CustomNameValueCollection(int capacity)                                                                              { _inner = new Dictionary<string, object>(capacity); }

        /// <summary>
        /// Initializes a new instance of the Dictionary&lt;TKey, TValue&gt; class that is empty, has the default initial capacity, and uses the specified IEqualityComparer&lt;TKey&gt;.
        /// </summary>
		public CustomNameValueCollection(IEqualityComparer<string> comparer)                                                        { _inner = new Dictionary<string, object>(comparer); }

        /// <summary>
        /// Initializes a new instance of the Dictionary&lt;TKey, TValue&gt; class that is empty, has the specified initial capacity, and uses the specified IEqualityComparer&lt;TKey&gt;.
        /// </summary>
		/// <exception cref="System.ArgumentOutOfRangeException">capacity is less than 0.</exception>
        public CustomNameValueCollection(int capacity, IEqualityComparer<string> comparer)                                          { _inner = new Dictionary<string, object>(capacity, comparer); }

        /// <summary>
        /// Initializes a new instance of the Dictionary&lt;TKey, TValue&gt; class that contains elements copied from the specified IDictionary&lt;TKey, TValue&gt; and that uses the default equality comparer for the key type.
        /// </summary>
		/// <exception cref="System.ArgumentNullException">dictionary is null.</exception>
		/// <exception cref="System.ArgumentException">dictionary contains one or more duplicate keys.</exception>
        public CustomNameValueCollection(IDictionary<string, object> dictionary)                                                    { _inner = new Dictionary<string, object>(dictionary); }

        /// <summary>
        /// Initializes a new instance of the Dictionary&lt;TKey, TValue&gt; class that contains elements copied from the specified System.Collections.Generic.IDictionary&lt;TKey, TValue&gt; and uses the specified IEqualityComparer&lt;TKey&gt;.
        /// </summary>
		/// <exception cref="System.ArgumentNullException">dictionary is null.</exception>
		/// <exception cref="System.ArgumentException">dictionary contains one or more duplicate keys.</exception>
        public CustomNameValueCollection(IDictionary<string, object> dictionary, IEqualityComparer<string> comparer)                { _inner = new Dictionary<string, object>(dictionary, comparer); }

        
        /// <summary>
        /// The first value is stored bare; the second turns the entry into a list holding both, and
        /// further values are appended. So the indexer getter returns either an object or a
        /// List&lt;object&gt; depending on how many values were added.
        /// </summary>
        private void AddImpl(string key, object value) {
            object current;
            if (!_inner.TryGetValue(key, out current))
				_inner.Add(key, value);
			else {
                // A value that is itself a List<object> is indistinguishable from the collection's
                // own list, so a later add appends into it.
                var currentList = current as List<object>;
                if (currentList == null) {
					currentList = new List<object> { current };
					_inner[key] = currentList;
                }

                // currentList is the instance stored in _inner, so appending updates the entry in
                // place.
                currentList.Add(value);
            }
        }

		#region IDictionary<string, object> Implementation - Derived from _inner Dictionary
        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
		/// <returns>A System.Collections.Generic.IEnumerator&lt;T&gt; that can be used to iterate through the collection.</returns>
		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _inner.GetEnumerator(); }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
		/// <returns>An System.Collections.IEnumerator object that can be used to iterate through the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Adds the specified key/value pair; a value under an existing key is appended to that key's values.
        /// </summary>
        public void Add(KeyValuePair<string, object> item) { AddImpl(item.Key, item.Value); }


        /// <summary>
        /// Removes all keys and values from the Dictionary&lt;TKey, TValue&gt;.
        /// </summary>
        public void Clear() { _inner.Clear(); }


        /// <summary>
        /// Determines whether the Dictionary&lt;TKey, TValue&gt; contains a specific value.
        /// </summary>
		/// <returns>true if item is found in the Dictionary&lt;TKey, TValue&gt;; otherwise, false.</returns>
        public bool Contains(KeyValuePair<string, object> item) { return ((IDictionary<string, object>)_inner).Contains(item); }


        /// <summary>
        /// Copies the elements of the ICollection to an System.Array, starting at a particular System.Array index.
        /// </summary>
		/// <exception cref="System.ArgumentNullException">The array is multidimensional.-or-The array does not have zero-based indexing.-or-The number of elements in the source System.Collections.Generic.ICollection&lt;T&gt; is greater than the available space from index to the end of the destination array.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="arrayIndex"/> is less than 0.</exception>
		/// <exception cref="System.ArgumentException">The type of the source System.Collections.Generic.ICollection&lt;T&gt; cannot be cast automatically to the type of the destination array.</exception>
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { ((IDictionary<string, object>)_inner).CopyTo(array, arrayIndex); }


        /// <summary>
        /// Removes the value with the specified key from the Dictionary&lt;TKey, TValue&gt;.
        /// </summary>
        /// <returns>true if the element is successfully removed; otherwise, false. This method also returns false if item is not found in the original Dictionary&lt;TKey, TValue&gt;.</returns>
		/// <exception cref="System.ArgumentNullException">key is null.</exception>
        public bool Remove(KeyValuePair<string, object> item) { return ((IDictionary<string, object>)_inner).Remove(item); }


        /// <summary>
        /// Gets the number of key/value pairs contained in the Dictionary&lt;TKey, TValue&gt;.
        /// </summary>
		/// <returns>The number of key/value pairs contained in the Dictionary&lt;TKey, TValue&gt;.</returns>
        public int Count { get { return _inner.Count; } }

        /// <summary>
        /// Gets a value indicating whether the Dictionary&lt;TKey, TValue&gt; is read-only.
        /// </summary>
		public bool IsReadOnly { get { return false; } }


        /// <summary>
        /// Determines whether the Dictionary&lt;TKey, TValue&gt; contains the specified key.
        /// </summary>
		/// <returns>true if the Dictionary&lt;TKey, TValue&gt; contains an element with the specified key; otherwise, false.</returns>
		/// <exception cref="System.ArgumentNullException">key is null.</exception>
        public bool ContainsKey(string key) { return _inner.ContainsKey(key); }


        /// <summary>
        /// Adds the specified key and value to the dictionary; a value under an existing key is appended to that key's values.
        /// </summary>
		/// <exception cref="System.ArgumentNullException">key is null.</exception>
        public void Add(string key, object value) { AddImpl(key, value); }

		/// <summary>
        /// Removes the value with the specified key from the Dictionary&lt;TKey, TValue&gt;.
        /// </summary>
        /// <returns>true if the element is successfully removed; otherwise, false. This method also returns false if key is not found in the original Dictionary&lt;TKey, TValue&gt;.</returns>
		/// <exception cref="System.ArgumentNullException">key is null.</exception>
        public bool Remove(string key) { return _inner.Remove(key); }


        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <returns>true if the Dictionary&lt;TKey, TValue&gt; contains an element with the specified key; otherwise, false.</returns>
		/// <exception cref="System.ArgumentNullException">key is null.</exception>
        public bool TryGetValue(string key, out object value) { return _inner.TryGetValue(key, out value); }


        /// <summary>
        /// Gets or sets the value associated with the specified key.
        /// </summary>
		/// <exception cref="System.ArgumentNullException">key is null.</exception>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">The property is retrieved and key does not exist in the collection.</exception>
		public object this[string key] { get { return _inner[key]; } set { AddImpl(key, value); } }


        /// <summary>
        /// Gets an ICollection&lt;T&gt; containing the keys of the Dictionary&lt;TKey, TValue&gt;.
        /// </summary>
		/// <returns>An ICollection&lt;T&gt; containing the keys of the Dictionary&lt;TKey, TValue&gt;.</returns>
        public ICollection<string> Keys { get { return _inner.Keys; } }

        /// <summary>
        /// Gets an ICollection&lt;T&gt; containing the values in the Dictionary&lt;TKey, TValue&gt;.
        /// </summary>
		/// <returns>An ICollection&lt;T&gt; containing the values in the Dictionary&lt;TKey, TValue&gt;.</returns>
        public ICollection<object> Values { get { return _inner.Values; } }
        #endregion
	}
}
