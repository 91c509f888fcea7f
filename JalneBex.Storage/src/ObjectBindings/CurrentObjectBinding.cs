/*
 * Gives static access to one ICurrentObjectBindingsProvider that keeps an object per key within a
 * scope such as a call context, web request or thread. The provider is chosen once from storage
 * configuration. When Provider is null, every operation degrades to no binding: GetObject always
 * calls the creator, Bind does nothing, HasBind is false and Unbind returns null.
 */
using System;
using JalneBex.Storage.StorageConfiguration;

namespace JalneBex.Storage.ObjectBindings
{
    public static class CurrentObjectBinding
    {
        #region Constructors

        /// <summary>
        /// Runs once per AppDomain on first use; None, or any other value, leaves Provider null.
        /// </summary>
        static CurrentObjectBinding()
        {
            switch(LorrafenStorageConfiguration.Current.CurrentObjectBinding)
            {
                case CurrentObjectBindingType.Call:
                    Provider = new CurrentObjectBindingsCallProvider();
                    break;

                case CurrentObjectBindingType.Web:
                    Provider = new CurrentObjectBindingsWebProvider();
                    break;

                case CurrentObjectBindingType.ThreadStatic:
                    Provider = new CurrentObjectBindingsThreadStaticProvider();
                    break;
            }            
        }

        #endregion

        #region Properties

        /// <summary>
        /// Replacing the provider does not carry existing bindings over; lookups afterwards only
        /// see the new provider's scope.
        /// </summary>
        public static ICurrentObjectBindingsProvider Provider { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Example: the first call for key K finds nothing, calls the creator, binds the result and
        /// returns it; a second call in the same scope returns that object without calling the
        /// creator.
        /// </summary>
        public static object GetObject(object key, Func<object> creator)
        {
            if(Provider == null)
                return creator();

            var context = Provider.GetObjectContext(key);

            if(context != null)
                return context;

            context = creator();

            // A null result is not bound, so the next call tries the creator again.
            if(context != null)
                Provider.Bind(key, context);

            return context;
        }

        public static void Bind(object key, object context)
        {
            if(Provider == null)
                return;

            Provider.Bind(key, context);
        }

        public static bool HasBind(object key)
        {
            return Provider != null && Provider.HasBind(key);
        }

        public static object Unbind(object key)
        {
            return Provider == null ? null : Provider.Unbind(key);
        }

        #endregion
    }
}
