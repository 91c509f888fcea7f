using System.Collections.Generic;

namespace JalneBex.Utils
{
    /// <summary>
    /// A set whose items have no order; safe to use from several threads.
    /// </summary>
    public class UnorderedSet<T>
    {
        private readonly HashSet<T> _items = new HashSet<T>();

        public bool Add(T item)
        {
            lock (_items)
                return _items.Add(item);
        }

        public bool Contains(T item)
        {
            lock (_items)
                return _items.Contains(item);
        }
    }
}
