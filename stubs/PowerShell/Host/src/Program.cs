// Stand-in for the PowerShell host, which does not run on Mono. It loads a snap-in assembly, finds
// the cmdlet by Verb-Noun, binds "-Name value" arguments (aliases too, "$true"/"$false" for bool),
// refuses a missing mandatory parameter or an empty validated one, honours -WhatIf and -Confirm,
// asks ShouldContinue prompts on standard input, calls ProcessRecord and prints the errors written.
// Usage: PSHost.exe <snap-in assembly> <Verb-Noun> [-Name value ...] [-WhatIf] [-Confirm]
// Exit code: 0, or 1 when the command was refused or wrote an error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;

namespace PSHost
{
    public class Program : ICommandRuntime
    {
        private readonly string _command;
        private readonly bool _whatIf;
        private readonly bool _confirm;

        public Program(string command, bool whatIf, bool confirm)
        {
            _command = command;
            _whatIf = whatIf;
            _confirm = confirm;
        }

        public bool Failed { get; private set; }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: PSHost.exe <snap-in assembly> <Verb-Noun> [-Name value ...] [-WhatIf] [-Confirm]");
                return 1;
            }

            var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(Cmdlet).IsAssignableFrom(t) && !t.IsAbstract &&
                t.GetCustomAttributes(typeof(CmdletAttribute), false).Cast<CmdletAttribute>()
                    .Any(a => string.Equals(a.VerbName + "-" + a.NounName, args[1], StringComparison.OrdinalIgnoreCase)));
            if (type == null)
                return Refuse(string.Format("The term '{0}' is not recognized as the name of a cmdlet.", args[1]));

            var cmdlet = (Cmdlet)Activator.CreateInstance(type);
            var parameters = type.GetProperties().Where(p => p.IsDefined(typeof(ParameterAttribute), true)).ToList();
            var bound = new HashSet<PropertyInfo>();
            bool whatIf = false, confirm = false;

            for (var i = 2; i < args.Length; i++)
            {
                // Positional arguments are refused here, unlike PowerShell, which binds them to
                // parameters declared with a Position.
                if (!args[i].StartsWith("-"))
                    return Refuse(string.Format("A positional parameter cannot be found that accepts argument '{0}'.", args[i]));
                var name = args[i].Substring(1).TrimEnd(':');
                if (name.Equals("WhatIf", StringComparison.OrdinalIgnoreCase)) { whatIf = true; continue; }
                if (name.Equals("Confirm", StringComparison.OrdinalIgnoreCase)) { confirm = true; continue; }

                // Only a full name or alias matches here, unlike PowerShell, which also accepts an
                // unambiguous prefix of a parameter name.
                var property = parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    p.GetCustomAttributes(typeof(AliasAttribute), true).Cast<AliasAttribute>().Any(a => a.AliasNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))));
                if (property == null)
                    return Refuse(string.Format("A parameter cannot be found that matches parameter name '{0}'.", name));

                // a bool without a value is a switch
                var hasValue = i + 1 < args.Length && !(property.PropertyType == typeof(bool) && args[i + 1].StartsWith("-"));
                var text = hasValue ? args[++i] : "$true";
                try
                {
                    property.SetValue(cmdlet, Convert(text, property.PropertyType), null);
                }
                catch (FormatException)
                {
                    return Refuse(string.Format("Cannot convert value \"{0}\" to type \"{1}\" of parameter '{2}'.", text, property.PropertyType, property.Name));
                }
                bound.Add(property);
            }

            var missing = parameters.Where(p => !bound.Contains(p) && p.GetCustomAttributes(typeof(ParameterAttribute), true).Cast<ParameterAttribute>().Any(a => a.Mandatory)).Select(p => p.Name).ToList();
            if (missing.Count > 0)
                return Refuse(string.Format("Cannot process command because of one or more missing mandatory parameters: {0}.", string.Join(" ", missing)));

            foreach (var property in bound.Where(p => p.IsDefined(typeof(ValidateNotNullOrEmptyAttribute), true)))
                if (string.IsNullOrEmpty(property.GetValue(cmdlet, null) as string))
                    return Refuse(string.Format("Cannot validate argument on parameter '{0}'. The argument is null or empty.", property.Name));

            var host = new Program(args[1], whatIf, confirm);
            cmdlet.CommandRuntime = host;
            // Only ProcessRecord runs, unlike PowerShell, which calls BeginProcessing before it
            // and EndProcessing after it.
            type.GetMethod("ProcessRecord", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmdlet, null);
            return host.Failed ? 1 : 0;
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(bool))
            {
                var value = text.TrimStart('$').ToLowerInvariant();
                if (value != "true" && value != "false" && value != "1" && value != "0")
                    throw new FormatException();
                return value == "true" || value == "1";
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static int Refuse(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }

        public bool ShouldProcess(string target)
        {
            if (_whatIf)
            {
                Console.WriteLine("What if: Performing the operation \"{0}\" on target \"{1}\".", _command, target);
                return false;
            }
            return !_confirm || Ask(string.Format("Are you sure you want to perform this action?\nPerforming the operation \"{0}\" on target \"{1}\".", _command, target), "Confirm");
        }

        public bool ShouldContinue(string query, string caption)
        {
            return Ask(query, caption);
        }

        private static bool Ask(string query, string caption)
        {
            if (!string.IsNullOrEmpty(caption))
                Console.WriteLine(caption);
            Console.Write(query + " [Y] Yes  [N] No (default is \"Y\"): ");
            var answer = (Console.ReadLine() ?? "n").Trim();
            return answer.Length == 0 || answer.StartsWith("y", StringComparison.OrdinalIgnoreCase);
        }

        public void WriteError(ErrorRecord errorRecord)
        {
            Failed = true;
            Console.Error.WriteLine("{0} : {1}", _command, errorRecord.Exception.Message);
        }
    }
}
