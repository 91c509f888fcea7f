/*
 * Disposes the wrapped context once, if it implements IDisposable, and clears the reference; later
 * calls only set the flag again.
 */
using System;

namespace JalneBex.Storage.Repository
{
    public class DisposableBase<TContext> : IDisposable where TContext: class
    {
        private bool _disposed;
        protected TContext InnerContext;

        public void Dispose()
        {
            if (!_disposed && (InnerContext != null))
            {
                var innerDisposable = InnerContext as IDisposable;
                if (innerDisposable != null)
                {
                    innerDisposable.Dispose();
                }

                InnerContext = null;
            }

            _disposed = true;
        }
    }
}
