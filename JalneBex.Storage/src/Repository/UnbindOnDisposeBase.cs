/*
 * Base for context wrappers that own an inner context. On first dispose the wrapper can remove its
 * binding from CurrentObjectBinding, then disposes the inner context; later disposals do nothing.
 */
using System;
using JalneBex.Storage.ObjectBindings;

namespace JalneBex.Storage.Repository
{
    public abstract class UnbindOnDisposeBase<TContext> : IUnbindOnDispose where TContext : class 
    {
        private bool _disposed;

        protected TContext InnerContext;

        protected UnbindOnDisposeBase()
        {
            // Defaults to true; ContextFactory overwrites it, and CreateContext sets it to false.
            UnbindOnDispose = true;
        }


        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if(_disposed)
                return;

            // With no inner context nothing is unbound or disposed, yet the object is still marked
            // disposed.
            if(InnerContext != null)
            {
                if(UnbindOnDispose)
                    CurrentObjectBinding.Unbind(GetType());

                var disposable = InnerContext as IDisposable;
                if(disposable != null)
                    disposable.Dispose();

                InnerContext = null;
            }
                        
            _disposed = true;
        }

        public bool UnbindOnDispose { get; set; }
    }
}
