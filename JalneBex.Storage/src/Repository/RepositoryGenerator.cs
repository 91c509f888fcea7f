/*
 * Generates repository classes at runtime with CodeDOM from a repository interface and a context
 * type, and compiles them through CompileHelper. In repository-only mode the generated class
 * implements the interface and takes an existing context instance. In repository-plus-context mode
 * a subclass of the context is generated in the same assembly, and the repository's InnerContext
 * field is typed to that subclass. Property and method bodies come from the generator classes,
 * which run for the interface itself and for each inherited interface except IDisposable. Results
 * go into a static cache under a key built from the interface name, the mode and the context type
 * name, and the CreateInstance methods build instances with Activator.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalneBex.Storage.DataServicesUtils;
using JalneBex.Utils;

namespace JalneBex.Storage.Repository
{
    public class RepositoryGenerator
    {
        /// <summary>
        /// Every generated class name starts with this, e.g. interface IOrderRepo yields
        /// _REPO_repoIOrderRepo and _REPO_ctxIOrderRepo.
        /// </summary>
        public const string Prefix = "_REPO_";
        /// <summary>
        /// Used as text in the field declaration, the constructor assignment and the Dispose
        /// snippet, so all three must keep the same name.
        /// </summary>
        public const string ContextFieldName = "InnerContext";
        public const string ContextCtorParamName = "context";

        public RepositoryGenerator(System.Type interfaceType, System.Type contextType)
        {
            RepositoryType = interfaceType;
            ContextType = contextType;
        }

        public System.Type RepositoryType
        {
            get;
            private set;
        }

        public System.Type ContextType
        {
            get;
            private set;
        }

        /// <summary>
        /// Repository-only mode keys the cache on the runtime type of the passed context and hands
        /// that same instance to the generated constructor; a null context throws at GetType.
        /// </summary>
        public static T CreateInstance<T>(object context)
        {
            var generator = new RepositoryGenerator(typeof(T), context.GetType()).Generate(context);

            return (T)System.Activator.CreateInstance(generator.RepositoryType, context);
        }

        /// <summary>
        /// Fails when the generated context has no parameterless constructor, which happens if the
        /// base context has a public string constructor but no public parameterless one.
        /// </summary>
        public static T CreateInstance<T>(System.Type baseContextType)
        {
            var cachedType = new RepositoryGenerator(typeof(T), baseContextType).Generate();

            var context = System.Activator.CreateInstance(cachedType.ContextType, true);

            return (T)System.Activator.CreateInstance(cachedType.RepositoryType, context);
        }

        public static T CreateInstance<T>(System.Type baseContextType, string connectionString)
        {
            var cachedType = new RepositoryGenerator(typeof(T), baseContextType).Generate();

            // A null, empty or whitespace connection string skips creating a context, so the
            // repository is constructed with a null InnerContext.
            var context = string.IsNullOrWhiteSpace(connectionString) 
                ? null
                : System.Activator.CreateInstance(cachedType.ContextType, connectionString);

            return (T)System.Activator.CreateInstance(cachedType.RepositoryType, context);
        }

        public CachedType Generate(object context)
        {
            // The &only& and &both& markers keep the two modes apart, e.g.
            // IOrderRepo&only&OrderCtx versus IOrderRepo&both&OrderCtx for the same pair of types.
            return Cache.FetchOrCreateItem(RepositoryType.FullName + "&only&" + context.GetType().FullName, GenerateOnlyRepository);
        }

        public CachedType Generate()
        {
            return Cache.FetchOrCreateItem(RepositoryType.FullName + "&both&" + ContextType.FullName, GenerateRepositoryAndContext);
        }

        public class CachedType
        {
            public System.Type RepositoryType { get; set; }

            public System.Type ContextType { get; set; }
        }

        /// <summary>
        /// Static, so entries are shared by all generator instances and all CreateInstance paths.
        /// </summary>
        private static readonly SynchronizedCache<string, CachedType> Cache
            = new SynchronizedCache<string, CachedType>();

        private CachedType GenerateOnlyRepository()
        {
            var compileHelper = new CompileHelper(RepositoryType.Namespace);
            var repositoryTypeInfo = GenerateStandaloneRepositoryType(compileHelper, Prefix + "repo" + RepositoryType.Name);

            // Get all referencing assemblies
            GetReferencingAssemblies(RepositoryType, compileHelper.ReferencedAssemblies);

            var compiledAssembly = compileHelper.Compile("csharp", true);

            // ContextType stays null in this mode, because callers supply their own context
            // object.
            return new CachedType { RepositoryType = compiledAssembly.GetType(repositoryTypeInfo.FullClassName) };
        }

        private CachedType GenerateRepositoryAndContext()
        {
            var compileHelper = new CompileHelper(RepositoryType.Namespace);

            // Generated first because the repository's field and constructor need the context's
            // FullClassName.
            var contextTypeInfo = GenerateContextType(compileHelper, Prefix + "ctx" + RepositoryType.Name);

            var repositoryTypeInfo = GenerateRepositoryType(compileHelper, Prefix + "repo" + RepositoryType.Name, contextTypeInfo.FullClassName);

            // Get all referencing assemblies
            GetReferencingAssemblies(ContextType, compileHelper.ReferencedAssemblies);
            GetReferencingAssemblies(RepositoryType, compileHelper.ReferencedAssemblies);

            // Both classes compile into one assembly, so the repository can refer to the generated
            // context type by name.
            var compiledAssembly = compileHelper.Compile("csharp", true);

            return new CachedType
                {
                    RepositoryType = compiledAssembly.GetType(repositoryTypeInfo.FullClassName),
                    ContextType = compiledAssembly.GetType(contextTypeInfo.FullClassName),
                };
        }

        /// <summary>
        /// Adds all references to the assembly of <paramref name="forType"/> and any assemblies it references
        /// </summary>
        private static void GetReferencingAssemblies(Type forType, ICollection<string> referencedAssemblies)
        {
            GetReferencingAssemblies(forType.Assembly, referencedAssemblies);
        }

        private static void GetReferencingAssemblies(Assembly forAssembly, ICollection<string> referencedAssemblies)
        {
            // The root is added unconditionally, and the Contains check before each recursion
            // stops cycles and repeat visits, e.g. A→B→A only walks B once.
            referencedAssemblies.Add(forAssembly.Location);

            foreach (var assembly in forAssembly.GetReferencedAssemblies())
            {
                // Loads each reference by name; an assembly that cannot be resolved makes this
                // throw.
                var referencedAssembly = System.Reflection.Assembly.Load(assembly);

                if (referencedAssemblies.Contains(referencedAssembly.Location) == false)
                    GetReferencingAssemblies(referencedAssembly, referencedAssemblies);
            }
        }

        private TypeCompileHelper GenerateContextType(CompileHelper compileHelper, string className)
        {
            var compilableProxyClass = new TypeCompileHelper(compileHelper, className);

            var proxyClass = compilableProxyClass.TypeDeclaration;

            // Deriving from ContextType keeps the base behaviour, and the generated class only
            // adds constructors and properties.
            proxyClass.BaseTypes.Add(ContextType);

            // Once the string constructor is declared, C# no longer supplies an implicit default
            // constructor, so this explicit one keeps parameterless creation possible.
            TryAddContextParameterlessConstructor(ContextType, proxyClass);
            TryAddContextConstructorWithConnectionString(ContextType, proxyClass);

            new ContextPropertyGenerator(RepositoryType, ContextType.FullName, proxyClass).AddProperties();

            // For an interface, GetInterfaces returns every inherited interface, so properties
            // declared on base interfaces are generated too.
            foreach (var @interface in RepositoryType.GetInterfaces().Where(@interface => @interface != typeof(IDisposable)))
                new ContextPropertyGenerator(@interface, ContextType.FullName, proxyClass).AddProperties();

            return compilableProxyClass;
        }

        private TypeCompileHelper GenerateRepositoryType(CompileHelper compileHelper, string className, string contextTypeName)
        {
            var compilableProxyClass = new TypeCompileHelper(compileHelper, className);

            var proxyClass = compilableProxyClass.TypeDeclaration;

            // Only the interface is added as a base type, so the generated class has no base class
            // and implements the interface directly.
            proxyClass.BaseTypes.Add(new CodeTypeReference(RepositoryType));

            AddContextField(proxyClass, contextTypeName);
            
            // IDisposable is left out of the loops below, and Dispose is supplied here instead.
            if (RepositoryType.IsImplementingInterface(typeof (IDisposable)))
                AddDisposableSupport(proxyClass);

            // This constructor's single context parameter matches the one argument passed by
            // Activator.CreateInstance in CreateInstance.
            AddRepositoryConstructor(proxyClass, contextTypeName);
            
            new RepositoryPropertyGenerator(RepositoryType, ContextType.FullName, proxyClass).AddProperties();
            new RepositoryMethodGenerator(RepositoryType, ContextType, proxyClass).AddMethods();

            foreach (var @interface in RepositoryType.GetInterfaces().Where(@interface => @interface != typeof(IDisposable)))
            {
                new RepositoryPropertyGenerator(@interface, ContextType.FullName, proxyClass).AddProperties();
                new RepositoryMethodGenerator(@interface, ContextType, proxyClass).AddMethods();
            }
            
            return compilableProxyClass;
        }

        private TypeCompileHelper GenerateStandaloneRepositoryType(CompileHelper compileHelper, string className)
        {
            var compilableProxyClass = new TypeCompileHelper(compileHelper, className);

            var proxyClass = compilableProxyClass.TypeDeclaration;

            // C# requires the base class to come before interfaces, so DisposableBase goes in
            // first. No InnerContext field is declared in that branch, so the generated
            // constructor's assignment needs the base class to provide a member with that name.
            if (RepositoryType.IsImplementingInterface(typeof(IDisposable)))
                proxyClass.BaseTypes.Add(typeof(DisposableBase<>).MakeGenericType(ContextType));
            else
                AddContextField(proxyClass, ContextType.FullName);

            proxyClass.BaseTypes.Add(new CodeTypeReference(RepositoryType));

            AddRepositoryConstructor(proxyClass, ContextType.FullName);
            
            new RepositoryPropertyGenerator(RepositoryType, ContextType.FullName, proxyClass).AddProperties();
            new RepositoryMethodGenerator(RepositoryType, ContextType, proxyClass).AddMethods();

            foreach (var @interface in RepositoryType.GetInterfaces().Where(@interface => @interface != typeof(IDisposable)))
            {
                new RepositoryPropertyGenerator(@interface, ContextType.FullName, proxyClass).AddProperties();
                new RepositoryMethodGenerator(@interface, ContextType, proxyClass).AddMethods();
            }

            return compilableProxyClass;
        }

        private static void AddDisposableSupport(CodeTypeDeclaration proxyClass)
        {
            var disposedField = new CodeMemberField
                {
                    Attributes = MemberAttributes.Private,
                    Name = "_disposed",
                    Type = new CodeTypeReference(typeof(bool)),
                };
            
            proxyClass.Members.Add(disposedField);

            // A public Dispose with a void return implicitly implements IDisposable.Dispose on the
            // generated class.
            var disposeMethod = new CodeMemberMethod
                {
                    Attributes = MemberAttributes.Public,
                    Name = "Dispose",
                    ReturnType = new CodeTypeReference(typeof(void)),
                };

            // A second call does nothing. The context is disposed only if it implements
            // IDisposable, and the field is then cleared so the repository drops its reference.
            disposeMethod.Statements.Add(new CodeSnippetStatement(
                "if (_disposed == false)" +
                "{" +
                    "if (" + ContextFieldName + " != null)" +
                    "{" +
                        "var disposable = " + ContextFieldName + " as IDisposable;" +
                        "if (disposable != null)" +
                            "disposable.Dispose();" +
                        "" + ContextFieldName + " = null;" +
                    "}" +
                "}" +
                "" +
                "_disposed = true;"
            ));
            
            proxyClass.Members.Add(disposeMethod);
        }

        private static void AddContextField(CodeTypeDeclaration proxyClass, string contextTypeName)
        {
            var contextField = new CodeMemberField
            {
                Attributes = MemberAttributes.Private,
                Name = ContextFieldName,
                Type = new CodeTypeReference(contextTypeName),
            };

            proxyClass.Members.Add(contextField);
        }

        private static void AddRepositoryConstructor(CodeTypeDeclaration proxyClass, string contextTypeName)
        {
            var ctor = new CodeConstructor
                {
                    Attributes = MemberAttributes.Public,
                };

            // The parameter name must match ContextCtorParamName, because the assignment below
            // refers to it by that name.
            ctor.Parameters.Add(new CodeParameterDeclarationExpression(contextTypeName, ContextCtorParamName));

            var contextFieldReference = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), ContextFieldName);

            ctor.Statements.Add(new CodeAssignStatement(contextFieldReference, new CodeArgumentReferenceExpression(ContextCtorParamName)));

            proxyClass.Members.Add(ctor);
        }

        private static void TryAddContextParameterlessConstructor(Type baseClass, CodeTypeDeclaration derivedClass)
        {
            // GetConstructor with EmptyTypes finds only public constructors, so a base class with
            // just a protected parameterless constructor gets no explicit one here.
            if (baseClass.GetConstructor(System.Type.EmptyTypes) == null)
                return;

            var ctor = new CodeConstructor
                {
                    Attributes = MemberAttributes.Public,
                };

            derivedClass.Members.Add(ctor);
        }

        private static void TryAddContextConstructorWithConnectionString(Type baseClass, CodeTypeDeclaration derivedClass)
        {
            if (baseClass.GetConstructor(new[] { typeof(string) }) == null)
                return;

            var ctor = new CodeConstructor
                {
                    Attributes = MemberAttributes.Public,
                };

            // The generated constructor forwards its argument to base(connectionString), which is
            // what the connection-string CreateInstance calls through Activator.
            ctor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "connectionString"));

            ctor.BaseConstructorArgs.Add(new CodeVariableReferenceExpression("connectionString"));

            derivedClass.Members.Add(ctor);
        }
    }
}
