using System;
using System.Collections.Generic;
using System.Threading;

namespace JalneBex.Utils
{
    /// <summary>
    /// Provides light-weight thread-safe wrapper over c dictionary for rapid read access with low cost write
    /// </summary>
    /// <typeparam name="TKey">A type of a key - typically a string</typeparam>
    /// <typeparam name="TValue">A type of a value to store</typeparam>
    public class SynchronizedCache<TKey, TValue>
    {
        /// <summary>
        /// Only ever touched under _locker; Dictionary itself is not safe for concurrent readers
        /// and writers.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _internalCache = new Dictionary<TKey, TValue>();
        private readonly ReaderWriterLockSlim _locker = new ReaderWriterLockSlim();

        /// <summary>
        /// First tries to find a value, if not found creates one by calling creator.
        /// </summary>
        public TValue FetchOrCreateItem(TKey key, Func<TValue> creator)
        {
            _locker.EnterReadLock();

            TValue value;

            try
            {
                if (_internalCache.TryGetValue(key, out value)) return value;
            }
            finally
            {
                _locker.ExitReadLock();
            }

            // The creator runs outside any lock, so two threads missing the same key may both call
            // it; only the first result is stored and the loser's value is dropped.
            var created = creator();

            _locker.EnterWriteLock();

            try
            {
                // Re-check under the write lock: another thread may have stored the key since the
                // read lock was released, and its value wins.
                if (_internalCache.TryGetValue(key, out value)) return value;

                _internalCache[key] = created;

                return created;
            }
            finally
            {
                _locker.ExitWriteLock();
            }
        }
        
        /// <summary>
        /// Tries to find an item. Returns default(TValue) if the item was not fund.
        /// </summary>
        public TValue FetchOrDefault(TKey key)
        {
            _locker.EnterReadLock();

            try
            {
                return _internalCache.TryGetValue(key, out TValue value) ? value : default;
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Finds a stored value or throws an exception in case of miss
        /// </summary>
        public TValue Fetch(TKey key)
        {
            _locker.EnterReadLock();

            try
            {
                // Throws KeyNotFoundException on a miss; the finally block still releases the read
                // lock.
                return _internalCache[key];
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Sets or overrides an item and return previously stored value or null of there was no previous values.
        /// </summary>
        public TValue SetOrOverride(TKey key, TValue value)
        {
            _locker.EnterWriteLock();

            try
            {
                // For reference types default is null; for value types the caller cannot tell a
                // missing key from a stored default.
                if (!_internalCache.TryGetValue(key, out TValue held))
                    held = default;

                _internalCache[key] = value;
                return held;
            }
            finally
            {
                _locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Clears the whole cache. Use this method only from main thread to avoid concurrency issues.
        /// </summary>
        public void Clear()
        {
            _locker.EnterWriteLock();

            try
            {
                _internalCache.Clear();
            }
            finally
            {
                _locker.ExitWriteLock();
            }
        }
    }
}
