/*
 * Holds a single MEF composition container, built once per AppDomain from extension assemblies on
 * disk, and an extension method that satisfies an object's imports from it. Composition failures
 * are logged as warnings rather than thrown.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using NLog;

namespace WelteLio.Utils
{
    public static class ExtensionManager
    {
        static readonly Logger Log;
        static readonly CompositionContainer CompositionContainer;

        static ExtensionManager()
        {
            Log = LogHelper.GetCurrentAssemblyLogger();

            // The catalog scans RelativeSearchPath when one is set, and the base directory
            // otherwise, loading the assemblies that match WelteLio.Extensions.*. The scan happens
            // once here, during type initialization, so files added later are not picked up.
            var aggregateCatalog = new AggregateCatalog
                {
                    Catalogs =
                        {
                            new DirectoryCatalog(
                                string.IsNullOrWhiteSpace(
                                    global::System.AppDomain.CurrentDomain.RelativeSearchPath)
                                    ? global::System.AppDomain.CurrentDomain.BaseDirectory
                                    : global::System.AppDomain.CurrentDomain.RelativeSearchPath,
                                     "WelteLio.Extensions.*"),
                        }
                };

            CompositionContainer = new CompositionContainer(aggregateCatalog);
        }

        public static void ComposePartsFor(this object instance)
        {
            try
            {
                AttributedModelServices.ComposeParts(CompositionContainer, instance);
            }
            catch (CompositionException ex)
            {
                // The exception is swallowed, so the instance may be left with imports unset and
                // callers must cope with that.
                Log.WarnException(Resources.Text.composing_failed, ex);
            }
        }
    }
}
