// Stand-in for the Windows Azure SDK 1.x (Microsoft.WindowsAzure.ServiceRuntime) off Azure: no role
// is running, settings come from the application's appSettings.
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public class RoleEnvironmentException : Exception
    {
        public RoleEnvironmentException(string message) : base(message) { }
    }

    public abstract class RoleInstance
    {
        public abstract string Id { get; }
    }

    public class Role
    {
    }

    public class LocalResource
    {
    }

    internal class MachineRoleInstance : RoleInstance
    {
        /// <summary>
        /// Stable for this machine.
        /// </summary>
        public override string Id { get { return Environment.MachineName; } }
    }

    public static class RoleEnvironment
    {
        /// <summary>
        /// Always false here, unlike the SDK, which reports true when the code runs inside the
        /// Azure role environment.
        /// </summary>
        public static bool IsAvailable { get { return false; } }

        public static string DeploymentId { get { return "deployment(" + Environment.MachineName + ")"; } }

        public static RoleInstance CurrentRoleInstance { get { return new MachineRoleInstance(); } }

        public static IDictionary<string, Role> Roles { get { return new Dictionary<string, Role>(); } }

        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            var value = ConfigurationManager.AppSettings[configurationSettingName];
            if (value == null)
                throw new RoleEnvironmentException("The setting is not defined: " + configurationSettingName);
            return value;
        }

        public static LocalResource GetLocalResource(string localResourceName)
        {
            throw new RoleEnvironmentException("No local resource is defined off Azure: " + localResourceName);
        }

        /// <summary>
        /// Does nothing here, unlike the SDK, which asks for the current role instance to be
        /// recycled.
        /// </summary>
        public static void RequestRecycle()
        {
        }
    }
}
