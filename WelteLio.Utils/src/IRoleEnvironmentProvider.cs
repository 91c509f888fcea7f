/*
 * Exposes the RoleEnvironment's current instance, deployment id, roles, settings, local resources
 * and recycle request as instance members.
 */
using System.Collections.Generic;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace WelteLio.Utils
{
    public interface IRoleEnvironmentProvider
    {
        RoleInstance CurrentRoleInstance { get; }
        string DeploymentId { get; }
        IDictionary<string, Role> Roles { get; }
        string GetConfigurationSettingValue(string configurationSettingName);
        LocalResource GetLocalResource(string localResourceName);
        void RequestRecycle();
    }
}
