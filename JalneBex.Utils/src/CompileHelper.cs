using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalneBex.Utils.Resources;

namespace JalneBex.Utils
{
    /// <summary>
    /// Holds one code namespace and the assembly files it needs, and compiles them together.
    /// </summary>
    public class CompileHelper
    {
        public CompileHelper(string nameSpace)
        {
            Namespace = nameSpace;
            CodeNamespace = new CodeNamespace(nameSpace);
            // generated code names IDisposable and other System types without a prefix
            CodeNamespace.Imports.Add(new CodeNamespaceImport("System"));
            ReferencedAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Namespace { get; private set; }
        public CodeNamespace CodeNamespace { get; private set; }

        /// <summary>
        /// Assembly file paths; a path is kept once.
        /// </summary>
        public ICollection<string> ReferencedAssemblies { get; private set; }

        public Assembly Compile(string language, bool generateInMemory)
        {
            var unit = new CodeCompileUnit();
            unit.Namespaces.Add(CodeNamespace);

            var parameters = new CompilerParameters(ReferencedAssemblies.ToArray()) { GenerateInMemory = generateInMemory };

            using (var provider = CodeDomProvider.CreateProvider(language))
            {
                var results = provider.CompileAssemblyFromDom(parameters, unit);
                if (results.Errors.HasErrors)
                    throw new InvalidOperationException(string.Format(Text.compile_errors,
                        string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Select(e => e.ToString()))));

                return results.CompiledAssembly;
            }
        }
    }
}
