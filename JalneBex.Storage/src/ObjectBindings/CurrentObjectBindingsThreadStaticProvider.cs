/*
 * Keeps the binding map in a thread-static field, so each thread has its own bindings.
 */
using System;
using System.Collections;

namespace JalneBex.Storage.ObjectBindings
{
    public class CurrentObjectBindingsThreadStaticProvider : MapBasedCurrentObjectBindingsProvider
    {
        /// <summary>
        /// Starts null on every thread; a pooled thread keeps its map from earlier work until
        /// something rebinds or clears it.
        /// </summary>
        [ThreadStatic]
        private static IDictionary _map;

        protected override IDictionary GetMap()
        {
            return _map;
        }

        protected override void SetMap(IDictionary map)
        {
            _map = map;
        }
    }
}
