/*
 * Keeps the binding map in HttpContext.Current.Items so that bindings last for one request. The
 * first map access in a request subscribes to the application's EndRequest. At request end, bound
 * ObjectContext values are disposed and the map is cleared.
 */
using System;
using System.Collections;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Web;
using JalneBex.Storage.Resources;

namespace JalneBex.Storage.ObjectBindings
{
    public class CurrentObjectBindingsWebProvider : MapBasedCurrentObjectBindingsProvider
    {
        private const string EventAttachedFlagKey = "CurrentObjectBindingsWebProvider.Event";
        private const string ContextMapKey = "CurrentObjectBindingsWebProvider.Map";

        /// <summary>
        /// Unsubscribes and clears the flag before disposing, so the handler acts at most once per
        /// request. Bound objects that are not ObjectContext are dropped from Items without being
        /// disposed.
        /// </summary>
        private static void ApplicationInstance_EndRequest(object sender, EventArgs e)
        {
            if (HttpContext.Current.Items[EventAttachedFlagKey] == null)
                return;

            HttpContext.Current.ApplicationInstance.EndRequest -= ApplicationInstance_EndRequest;
            HttpContext.Current.Items[EventAttachedFlagKey] = null;

            var map = HttpContext.Current.Items[ContextMapKey] as IDictionary;

            if(map == null)
                return;

            foreach(var context in map.Values.OfType<ObjectContext>())
                context.Dispose();

            HttpContext.Current.Items[ContextMapKey] = null;
        }

        protected override IDictionary GetMap()
        {
            // Outside a request there is no place to keep bindings, so lookups fail instead of
            // returning null.
            if(HttpContext.Current == null)
                throw new InvalidOperationException(Text.application_is_not_running_in_web_context);

            // The flag in Items limits the subscription to one per request; its value only has to
            // be non-null.
            if(HttpContext.Current.Items[EventAttachedFlagKey] == null)
            {
                HttpContext.Current.ApplicationInstance.EndRequest += ApplicationInstance_EndRequest;
                HttpContext.Current.Items[EventAttachedFlagKey] = "$";
            }

            return HttpContext.Current.Items[ContextMapKey] as IDictionary;
        }

        protected override void SetMap(IDictionary map)
        {
            HttpContext.Current.Items[ContextMapKey] = map;
        }
    }
}
