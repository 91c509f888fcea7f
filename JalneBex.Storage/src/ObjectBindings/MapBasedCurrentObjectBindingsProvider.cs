/*
 * Implements binding on top of an IDictionary that subclasses fetch and store in their own scope.
 * The map is created only when the first binding is set. A missing key and a key bound to null
 * both read as unbound, because the Hashtable indexer returns null for absent keys.
 */
using System.Collections;

namespace JalneBex.Storage.ObjectBindings
{
    public abstract class MapBasedCurrentObjectBindingsProvider : ICurrentObjectBindingsProvider
    {
        protected abstract IDictionary GetMap();
        protected abstract void SetMap(IDictionary map);

        public object GetObjectContext(object key)
        {
            var map = GetMap();
            return map == null ? null : map[key];
        }

        public bool HasBind(object key)
        {
            // A key bound to null counts as not bound.
            return GetObjectContext(key) != null;
        }

        public void Bind(object key, object context)
        {
            Set(key, context);
        }

        public object Unbind(object key)
        { 
            // Stores null rather than removing the key and returns the object that was bound
            // before.
            return Set(key, null);
        }

        private object Set(object key, object context)
        {
            var map = GetMap();
            object old = null;

            // A new map cannot hold an earlier value, so old stays null on the first set.
            if(map == null)
            {
                map = new Hashtable();
                SetMap(map);
            }
            else
                old = map[key];

            map[key] = context;

            return old;
        }
    }
}
