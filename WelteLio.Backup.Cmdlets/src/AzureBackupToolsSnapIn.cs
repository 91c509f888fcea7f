using System.ComponentModel;
using System.Management.Automation;
namespace WelteLio.Backup.Cmdlets
{
    /// <summary>
    /// Snapin for Azure Backup Services using Windows PowerShell.
    /// </summary>
    [RunInstaller(true)]
    public class AzureBackupToolsSnapIn : PSSnapIn
    {
        /// <summary>
        /// Gets the description of this Windows PowerShell snap-in.
        /// </summary>
        public override string Description
        {
            // This text appears in the Description column of Get-PSSnapin -Registered output.
            get
            {
                return "Provides a Windows Powershell interface for Azure Backup Services.";
            }
        }

        /// <summary>
        /// Gets the name of this Windows PowerShell snap-in.
        /// </summary>
        public override string Name
        {
            get
            {
                // Scripts load the snap-in by this name with Add-PSSnapin, so renaming it breaks
                // any script that loads it.
                return "AzureBackupToolsSnapIn";
            }
        }

        /// <summary>
        /// Gets the vendor of this Windows PowerShell snap-in.
        /// </summary>
        public override string Vendor
        {
            get
            {
                return "Lorrafen Labs Project.";
            }
        }
    }
}
