/*
 * Provides PowerShell cmdlets that start blob container and table backups and restores by sending
 * messages over a bus, not by doing the work in-process. Each cmdlet gets the connection string
 * and Force from the abstract base. In ProcessRecord it checks ShouldProcess, asks for
 * confirmation unless Force is set, then creates a bus with GetBus. Backup cmdlets send a trigger
 * message naming a configuration, while restore cmdlets pass the bus to a restore trigger along
 * with the current UTC time. GetBus writes the connection string into static factory state, so the
 * string set most recently is the one in effect.
 */
using System;
using System.Management.Automation;
using WelteLio.Backup.Service.Blobs;
using WelteLio.Backup.Service.Tables;
using WelteLio.Messaging;
using WelteLio.Storage;
using Microsoft.WindowsAzure;

namespace WelteLio.Backup.Cmdlets
{
    /// <summary>
    /// Base for the messaging cmdlets; GetBus relies on StorageAccountConnectionString, so
    /// subclasses call it only from ProcessRecord, after parameter binding.
    /// </summary>
    public abstract class MessageCmdletBase:Cmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Target storage account connection string.")]
        [ValidateNotNullOrEmpty]
        [Alias("conn")]
        public string StorageAccountConnectionString { get; set; }

        /// <summary>
        /// When true, the ShouldContinue prompt is skipped, but ShouldProcess is still checked, so
        /// -WhatIf still prevents any send.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public bool Force { get; set; }

        /// <summary>
        /// Creates a new bus client on each call, after pointing the storage factory at this
        /// cmdlet's connection string.
        /// </summary>
        public IBus GetBus()
        {
            // Static assignment shared by the whole process, so it affects every later user of the
            // factory, not just this bus.
            AzureStorageAccountFactory.DefaultConnectionString = StorageAccountConnectionString;
            // Registers the factory's publisher as the storage SDK's process-wide configuration
            // setting publisher.
            CloudStorageAccount.SetConfigurationSettingPublisher(AzureStorageAccountFactory.GetConfigurationSettingPublisher());
            return new BusClient();
        }
    }

    [Cmdlet("Backup", "Conatiner", SupportsShouldProcess = true)]
    public class BackupContainer : MessageCmdletBase
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Configuration name to be used.")]
        [ValidateNotNullOrEmpty]
        public string Configuration { get; set; }

        protected override void ProcessRecord()
        {
            try
            {
                // With an empty target this honours -WhatIf and -Confirm; under -WhatIf it returns
                // false and nothing is sent.
                if (ShouldProcess(""))
                {
                    // Force short-circuits the condition, so ShouldContinue is never called and
                    // unattended scripts see no prompt.
                    if (Force || ShouldContinue(string.Format("Do you want to backup containers using {0} configuration?", Configuration), ""))
                    {
                        var bus = GetBus();
                        bus.Send(new BlobContainerBackupTriggerMessage()
                                 {
                                     BackupConfiguration = Configuration
                                 });
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported as non-terminating, so when input comes from the pipeline the next
                // record is still processed.
                WriteError(new ErrorRecord(ex, string.Empty, ErrorCategory.InvalidOperation, null));
            }
        }
    }

    [Cmdlet("Backup", "Table", SupportsShouldProcess = true)]
    public class BackupTable : MessageCmdletBase
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Configuration name to be used.")]
        [ValidateNotNullOrEmpty]
        public string Configuration { get; set; }

        protected override void ProcessRecord()
        {
            try
            {
                if (ShouldProcess(""))
                {
                    if (Force || ShouldContinue(string.Format("Do you want to backup tables using {0} configuration?", Configuration), ""))
                    {
                        var bus = GetBus();
                        bus.Send(new TableBackupTriggerMessage()
                        {
                            BackupConfiguration = Configuration
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, string.Empty, ErrorCategory.InvalidOperation, null));
            }
        }
    }

    [Cmdlet("Restore", "Container", SupportsShouldProcess = true)]
    public class RestoreContainer : MessageCmdletBase
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Container name with backup.")]
        [ValidateNotNullOrEmpty]
        public string BaseContainer { get; set; }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Original container name which to restore.")]
        [ValidateNotNullOrEmpty]
        public string OriginalContainer { get; set; }
        
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Number of threads to be used to restore container.")]
        public int MaxDegreeOfParallelism { get; set; }
        
        public RestoreContainer()
        {
            // Runs before parameter binding, so 4 is used only when MaxDegreeOfParallelism is
            // omitted.
            MaxDegreeOfParallelism = 4;
        }

        protected override void ProcessRecord()
        {
            try
            {
                if (ShouldProcess(""))
                {
                    if (Force || ShouldContinue(string.Format("Do you want to restore {0} container?", BaseContainer), ""))
                    {
                        // The bus is created only after confirmation, and OriginalContainer is
                        // wrapped in a one-element array for the trigger.
                        BlobContainerRestoreTrigger.Trigger(BaseContainer, DateTime.UtcNow, MaxDegreeOfParallelism, GetBus(), new[] { OriginalContainer });
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, string.Empty, ErrorCategory.InvalidOperation, null));
            }
        }
    }

    [Cmdlet("Restore", "Table", SupportsShouldProcess = true)]
    public class RestoreTable: MessageCmdletBase
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Container name with table's backup.")]
        [ValidateNotNullOrEmpty]
        public string Container { get; set; }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Table name to be restored.")]
        [ValidateNotNullOrEmpty]
        public string Table { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Number of threads to be used to restore table.")]
        public int MaxDegreeOfParallelism { get; set; }
        
        public RestoreTable()
        {
            MaxDegreeOfParallelism = 4;
        }

        protected override void ProcessRecord()
        {
            try
            {
                if (ShouldProcess(""))
                {
                    if (Force || ShouldContinue(string.Format("Do you want to restore {0} table?", Table), ""))
                    {
                        // The parallelism setting travels inside a single job for the named table,
                        // not as a separate trigger argument as in the container restore.
                        var jobs = new[]
                        {
                            new TableRestoreJob()
                            {
                                TableName = Table,
                                MaxDegreeOfParallelism = MaxDegreeOfParallelism
                            }
                        };
                        // Like the container restore, this passes the current UTC time and a
                        // freshly created bus.
                        TableRestoreTrigger.Trigger(Container, DateTime.UtcNow, GetBus(), jobs);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, string.Empty, ErrorCategory.InvalidOperation, null));
            }
        }
    }
}
