/*
 * Builds a public CodeDOM class declaration and registers it in a CompileHelper's namespace right
 * away. The helper is either newly created or passed in, and sharing one lets several classes land
 * in the same namespace. Members added later to TypeDeclaration are part of that namespace because
 * the same object is held in both places.
 */
using System.CodeDom;
using System.Reflection;

namespace JalneBex.Utils
{
    public class TypeCompileHelper
    {
        public TypeCompileHelper(string nameSpace, string className)
        {
            CompileHelper = new CompileHelper(nameSpace);
            ClassName = className;
            // The full name joins the namespace and class name with a dot, so "My.Space" and "Gen"
            // give "My.Space.Gen".
            FullClassName = nameSpace + '.' + className;
            TypeDeclaration = new CodeTypeDeclaration(ClassName)
            {
                IsClass = true,
                TypeAttributes = TypeAttributes.Public
            };
            CompileHelper.CodeNamespace.Types.Add(TypeDeclaration);
        }

        public TypeCompileHelper(CompileHelper compileHelper, string className)
        {
            CompileHelper = compileHelper;
            ClassName = className;
            // The full name comes from the shared helper's Namespace, so it matches the namespace
            // the class is added to.
            FullClassName = compileHelper.Namespace + '.' + className;
            TypeDeclaration = new CodeTypeDeclaration(ClassName)
            {
                IsClass = true,
                TypeAttributes = TypeAttributes.Public
            };
            CompileHelper.CodeNamespace.Types.Add(TypeDeclaration);
        }

        public CompileHelper CompileHelper { get; private set; }
        public string ClassName { get; private set; }
        public string FullClassName { get; private set; }
        public CodeTypeDeclaration TypeDeclaration { get; private set; }
    }
}
