// Stand-in for PowerShell's System.Management.Automation, which does not run on Mono: the members the
// cmdlets of WelteLio.Backup.Cmdlets use. The host exe (stubs/PowerShell/Host) binds the parameters, answers
// ShouldProcess and ShouldContinue (-WhatIf, -Confirm, prompts on standard input), calls
// ProcessRecord and prints the errors the cmdlet writes.
using System;
using System.Collections.Generic;

namespace System.Management.Automation
{
    public enum ErrorCategory
    {
        InvalidOperation = 8,
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; private set; }
        public string NounName { get; private set; }
        public bool SupportsShouldProcess { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool Mandatory { get; set; }
        public bool ValueFromPipelineByPropertyName { get; set; }
        public string HelpMessage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullOrEmptyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AliasAttribute : Attribute
    {
        public AliasAttribute(params string[] aliasNames)
        {
            AliasNames = aliasNames;
        }

        public IList<string> AliasNames { get; private set; }
    }

    public abstract class PSSnapIn
    {
        public abstract string Name { get; }
        public abstract string Vendor { get; }
        public abstract string Description { get; }
    }

    /// <summary>
    /// What the host answers for a cmdlet: the -WhatIf and -Confirm switches, the prompts, the
    /// errors written.
    /// </summary>
    public interface ICommandRuntime
    {
        bool ShouldProcess(string target);
        bool ShouldContinue(string query, string caption);
        void WriteError(ErrorRecord errorRecord);
    }

    public abstract class Cmdlet
    {
        public ICommandRuntime CommandRuntime { get; set; }

        protected virtual void ProcessRecord()
        {
        }

        public bool ShouldProcess(string target)
        {
            return CommandRuntime.ShouldProcess(target);
        }

        public bool ShouldContinue(string query, string caption)
        {
            return CommandRuntime.ShouldContinue(query, caption);
        }

        public void WriteError(ErrorRecord errorRecord)
        {
            CommandRuntime.WriteError(errorRecord);
        }
    }
}
