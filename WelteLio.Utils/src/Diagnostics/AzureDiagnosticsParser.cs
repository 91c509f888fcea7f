/*
 * Turns one or more named AzureDiagnostics configuration sections into a
 * DiagnosticMonitorConfiguration, and can start the diagnostic monitor with it. Section names are
 * resolved to sections and the missing ones are dropped. Every remaining section is then applied,
 * in order, onto a single Configuration object. That object comes from the monitor's default
 * initial configuration unless a caller set it first. Later sections overwrite scalar values from
 * earlier ones, while data-source lists are cleared once and then appended to.
 * ApplyNewConfiguration passes the Configuration property to DiagnosticMonitor.Start as it stands,
 * so it belongs after a successful Parse.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Diagnostics;

namespace WelteLio.Utils.Diagnostics
{
    /// <summary>
    ///     AzureDiagnosticsParser's purpose is to retrieve relevant sections from app/web configuration and to apply them to a new <see cref="DiagnosticMonitorConfiguration" />.
    /// </summary>
    public class AzureDiagnosticsParser
    {
        /// <summary>
        ///     Default constructor.
        /// </summary>
        public AzureDiagnosticsParser()
        {
            // This is the default setting name for the storage connection string. It is passed
            // unchanged to DiagnosticMonitor.Start and can be replaced through the property before
            // applying.
            DiagnosticsStorageAccountConfigurationSettingName = "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";
        }

        /// <summary>
        ///     Instructs the parser to retrieve new configuration, and to apply it to the current configuration, thus changing the logging levels at runtime.
        /// </summary>
        /// <param name="sectionNames">The application/web configuration names of the desired <see cref="AzureDiagnostics" /> sections.</param>
        /// <returns>True if configuration was applied, false if no sections were found.</returns>
        public static bool ParseAndApply(params string[] sectionNames)
        {
            var parser = new AzureDiagnosticsParser();

            // Parse returns null both when no name resolves to a section and when the sections
            // found change nothing. In either case the monitor is not restarted and false is
            // returned.
            if (parser.Parse(sectionNames) == null)
                return false;

            parser.ApplyNewConfiguration();
            return true;
        }

        /// <summary>
        ///     Instructs the parser to retrieve new configuration.
        /// </summary>
        /// <param name="sectionNames">The application/web configuration names of the desired <see cref="AzureDiagnostics" /> sections.</param>
        /// <returns>A new <see cref="DiagnosticMonitorConfiguration" /> with the new configuration, or null if no sections were found.</returns>
        public DiagnosticMonitorConfiguration Parse(params string[] sectionNames)
        {
            // Sections are fetched in the order the names are given, which is also the order they
            // are applied. A later name therefore wins on conflicting values.
            var sections = sectionNames
                .Select(AzureDiagnostics.GetSection)
                .Where(section => section != null)
                .ToArray();

            if (sections.Length == 0)
                return null;

            return Parse(sections);
        }

        /// <summary>
        ///     Instructs the parser to retrieve new configuration.
        /// </summary>
        /// <param name="sections">One or more <see cref="AzureDiagnostics" /> sections.</param>
        /// <returns>A new <see cref="DiagnosticMonitorConfiguration" /> with the new configuration, or null if no sections were found.</returns>
        public DiagnosticMonitorConfiguration Parse(IEnumerable<AzureDiagnostics> sections)
        {
            // Reusing a Configuration that is already set lets repeated Parse calls, or a starting
            // point supplied by the caller, build on earlier changes instead of starting over from
            // the defaults.
            if (Configuration == null)
                Configuration = GetCurrentConfiguration();

            // A fresh set is created on every call. A list cleared in an earlier call is cleared
            // again by the first section in this call that defines it.
            var clearedDataSources = new HashSet<object>();
            var applied = false;

            foreach (var section in sections)
                if (section.Parse(Configuration, clearedDataSources))
                    applied = true;

            // Configuration stays assigned even when null is returned, so a later
            // ApplyNewConfiguration would still start the monitor with it.
            return applied ? Configuration : null;
        }

        /// <summary>
        ///     Get or sets the application/web configuration setting name that holds the diagnostics storage account connection string.
        /// </summary>
        public string DiagnosticsStorageAccountConfigurationSettingName { get; set; }

        /// <summary>
        ///     Gets or sets the a new <see cref="DiagnosticMonitorConfiguration" /> with the new configuration.
        /// </summary>
        public DiagnosticMonitorConfiguration Configuration { get; set; }

        /// <summary>
        ///     Applies a new configuration. This will instruct Windows Azure Diagnostics to re-read the configuration and change levels accordingly.
        /// </summary>
        public virtual void ApplyNewConfiguration()
        {
            DiagnosticMonitor.Start(DiagnosticsStorageAccountConfigurationSettingName, Configuration);
        }

        /// <summary>
        ///     Gets the current <see cref="DiagnosticMonitorConfiguration" />.
        /// </summary>
        /// <returns>Current <see cref="DiagnosticMonitorConfiguration" />.</returns>
        protected virtual DiagnosticMonitorConfiguration GetCurrentConfiguration()
        {
            // This method is overridable, so a subclass can start from something other than the
            // default initial configuration.
            return DiagnosticMonitor.GetDefaultInitialConfiguration();
        }
    }
}
