/*
 * Exposes the Azure role environment through IRoleEnvironmentProvider by passing each member
 * straight to the static RoleEnvironment API. Default returns a replacement provider when one has
 * been assigned, and otherwise a shared instance of this class.
 */
using System.Collections.Generic;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace WelteLio.Utils
{
    public class DefaultRoleEnvironmentProvider: IRoleEnvironmentProvider
    {
        static IRoleEnvironmentProvider _default;

        public static IRoleEnvironmentProvider Default
        {
            // Assigning null brings back the built-in instance. The nested class's static
            // constructor runs on first access, so that instance is created lazily and only once
            // per application domain.
            get { return _default ?? Nested.NestedDefault; }
            set { _default = value; }
        }

        private static class Nested
        {
            internal static IRoleEnvironmentProvider NestedDefault { get; private set; }

            static Nested()
            {
                NestedDefault = new DefaultRoleEnvironmentProvider();
            }
        }

        public RoleInstance CurrentRoleInstance 
        {
            get { return RoleEnvironment.CurrentRoleInstance; }
        }

        public string DeploymentId
        {
            get { return RoleEnvironment.DeploymentId;}
        }

        public IDictionary<string, Role> Roles
        {
            get { return RoleEnvironment.Roles; }
        }

        public string GetConfigurationSettingValue(string configurationSettingName)
        {
            return RoleEnvironment.GetConfigurationSettingValue(configurationSettingName);
        }

        public LocalResource GetLocalResource(string localResourceName)
        {
            return RoleEnvironment.GetLocalResource(localResourceName);
        }

        public void RequestRecycle()
        {
            RoleEnvironment.RequestRecycle();
        }
    }
}
