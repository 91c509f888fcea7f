/*
 * Holds an instance obtained from an ITypeProvider. On Dispose it hands the instance back through
 * Release and then disposes it if it implements IDisposable.
 */
using System;

namespace WelteLio.Utils
{
    public class TransientObjectWrapper<T> : IDisposable where T : class
    {
        public T Instance { get; set; }

        public ITypeProvider Container { get; set; }

        public virtual void Dispose()
        {
            // With no container, nothing is released or disposed. Both properties are cleared at
            // the end, so repeated Dispose calls do nothing.
            if (Container == null)
                return;

            if(Instance != null)
                Container.Release(Instance);

            var disposableInstance = Instance as IDisposable;
            if(disposableInstance != null)
                disposableInstance.Dispose();

            Instance = null;
            Container = null;
        }
    }
}
