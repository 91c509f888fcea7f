/*
 * Generates CodeDOM methods for a proxy class, implementing each ordinary public method of an
 * interface by calling a matching method on a context type. AddMethods copies the signature, and
 * GenerateMethodBody asks FindSource where to send the call. The result is either
 * this.InnerContext.Method(args) or this.InnerContext.SetProperty.Method(args). Names in the Add,
 * Remove or Attach groups may fall back to an IDbSet<T> or DbSet<T> property of the context whose
 * element type equals the single parameter type; other names must match a context method. An
 * unresolvable method aborts generation with InvalidOperationException.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.CodeDom;
using System.Collections.Generic;

namespace JalneBex.Storage.Repository
{
    public class RepositoryMethodGenerator
    {
        /// <summary>
        /// Groups of names treated as synonyms: an interface method named by any entry may map to a
        /// context method named by any other entry in the same group. Names are compared
        /// case-insensitively. The first entry of the Add, Remove and Attach groups is the method
        /// called when falling back to a set property.
        /// </summary>
        public static readonly string[] SaveMethodNames = new[] {"SaveChanges", "Save", "Persist", "Commit"};
        public static readonly string[] MarkAsModifiedMethodNames = new[] {"MarkAsModified"};
        public static readonly string[] AddMethodNames = new[] {"Add", "AddObject"};
        public static readonly string[] RemoveMethodNames = new[] { "Remove", "Delete", "RemoveObject", "DeleteObject" };
        public static readonly string[] AttachMethodNames = new[] { "Attach", "AttachObject" };

        public RepositoryMethodGenerator(Type interfaceType, Type contextType, CodeTypeDeclaration proxyClass)
        {
            InterfaceType = interfaceType;
            ContextType = contextType;
            ProxyClass = proxyClass;
        }

        public Type InterfaceType { get; private set; }
        public Type ContextType { get; private set; }
        public CodeTypeDeclaration ProxyClass { get; private set; }

        public void AddMethods()
        {
            // The SpecialName filter leaves out property and event accessors, so only ordinary
            // methods get generated bodies.
            foreach(var interfaceMethod in InterfaceType.GetMethods(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public).Where(mi => (mi.Attributes & MethodAttributes.SpecialName) != MethodAttributes.SpecialName))
            {
                var result = new CodeMemberMethod
                {
                    Attributes = MemberAttributes.Public,
                    Name = interfaceMethod.Name,
                    ReturnType = new CodeTypeReference(interfaceMethod.ReturnType),
                };

                foreach(var parameter in interfaceMethod.GetParameters())
                    result.Parameters.Add(new CodeParameterDeclarationExpression(parameter.ParameterType, parameter.Name));

                // Each parameter keeps its interface name, because the body passes arguments by
                // those names.
                var methodBody = GenerateMethodBody(interfaceMethod);

                // A void method gets the call as a bare statement; any other return type returns
                // the call's value.
                if(interfaceMethod.ReturnType == typeof(void))
                    result.Statements.Add(methodBody);
                else
                    result.Statements.Add(new CodeMethodReturnStatement(methodBody));

                ProxyClass.Members.Add(result);
            }
        }

        /// <summary>
        /// Generated calls target this.InnerContext, so the proxy class must have a member of that
        /// name. When the resolved source is a set property, the call goes through it, for example
        /// this.InnerContext.Orders.Remove(order).
        /// </summary>
        CodeMethodInvokeExpression GenerateMethodBody(MethodInfo interfaceMethod)
        {
            string objectReferenceName;
            string methodName;

            if(!FindSource(interfaceMethod, out objectReferenceName, out methodName))
                throw new InvalidOperationException(string.Format("Cannot create proxy. The method {0} cannot be resolved.", interfaceMethod.Name));

            return objectReferenceName == "InnerContext"
                ? new CodeMethodInvokeExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), objectReferenceName), methodName, interfaceMethod.GetParameters().Select(p => new CodeArgumentReferenceExpression(p.Name)).ToArray())
                : new CodeMethodInvokeExpression(new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "InnerContext"), objectReferenceName), methodName, interfaceMethod.GetParameters().Select(p => new CodeArgumentReferenceExpression(p.Name)).ToArray());
        }

        /// <summary>
        /// Picks the name group by case-insensitive match. Save and MarkAsModified names resolve
        /// only on the context, while Add, Remove and Attach names may also use a set property. Any
        /// other name must match a context method with the same name and parameter types, with no
        /// synonyms.
        /// </summary>
        bool FindSource(MethodInfo interfaceMethod, out string objectReferenceName, out string methodName)
        {
            var originalName = interfaceMethod.Name;

            if(IsOneOfThem(originalName, SaveMethodNames))
                return FindSourceOnlyOnContext(interfaceMethod, originalName, SaveMethodNames, out objectReferenceName, out methodName);

            if(IsOneOfThem(originalName, MarkAsModifiedMethodNames))
                return FindSourceOnlyOnContext(interfaceMethod, originalName, MarkAsModifiedMethodNames, out objectReferenceName, out methodName);

            if(IsOneOfThem(originalName, AddMethodNames))
                return FindSource(interfaceMethod, originalName, AddMethodNames, out objectReferenceName, out methodName);

            if(IsOneOfThem(originalName, RemoveMethodNames))
                return FindSource(interfaceMethod, originalName, RemoveMethodNames, out objectReferenceName, out methodName);

            if(IsOneOfThem(originalName, AttachMethodNames))
                return FindSource(interfaceMethod, originalName, AttachMethodNames, out objectReferenceName, out methodName);

            return FindSourceOnlyOnContext(interfaceMethod, originalName, null, out objectReferenceName, out methodName);
        }

        /// <summary>
        /// Example: the interface has Delete(Order o), and the context has no Delete, Remove,
        /// RemoveObject or DeleteObject taking an Order but does have a property
        /// IDbSet&lt;Order&gt; Orders. The context lookup fails, the single parameter type Order
        /// finds Orders, and the call becomes Orders.Remove. A matching context method is always
        /// preferred, and a method with other than one parameter throws instead of falling back.
        /// </summary>
        bool FindSource(MethodInfo interfaceMethod, string originalName, IList<string> possibleNames, out string objectReferenceName, out string methodName)
        {
            if(FindSourceOnlyOnContext(interfaceMethod, originalName, possibleNames, out objectReferenceName, out methodName))
                return true;

            var parameters = interfaceMethod.GetParameters();
            if(parameters.Length != 1)
                throw new InvalidOperationException(string.Format("Cannot create proxy. The method {0} must contain one parameter for entity.", interfaceMethod.Name));

            var set = FindDbSet(parameters[0].ParameterType);
            if(set == null)
                return false;

            objectReferenceName = set.Name;
            methodName = possibleNames[0];
            return true;
        }

        /// <summary>
        /// Returns the first public instance property, in reflection order, whose type is
        /// IDbSet&lt;T&gt; or DbSet&lt;T&gt; with T exactly equal to entityType. A property typed
        /// with a base class or an interface of the entity does not match.
        /// </summary>
        PropertyInfo FindDbSet(Type entityType)
        {
            foreach(var contextProperty in ContextType.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public))
            {
                var contextPropertyType = contextProperty.PropertyType;
                if(contextPropertyType.IsGenericType)
                {
                    var parameters = contextPropertyType.GetGenericArguments();
                    if(parameters.Length == 1 && parameters[0] == entityType)
                    {
                        var genericType = contextPropertyType.GetGenericTypeDefinition();
                        if(genericType == typeof(IDbSet<>) || genericType == typeof(DbSet<>))
                            return contextProperty;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries originalName first, then the other names in the group. objectReferenceName is
        /// always InnerContext here. methodName comes back in the context method's own spelling, or
        /// null when nothing matches.
        /// </summary>
        bool FindSourceOnlyOnContext(MethodInfo interfaceMethod, string originalName, IEnumerable<string> possibleNames, out string objectReferenceName, out string methodName)
        {
            objectReferenceName = "InnerContext";

            var parameters = interfaceMethod.GetParameters();

            if((methodName = FindMethodBySignature(ContextType, originalName, parameters)) != null)
                return true;

            if(possibleNames == null)
                return false;

            foreach(var possibleName in possibleNames.Where(possibleName => possibleName != originalName))
                if((methodName = FindMethodBySignature(ContextType, possibleName, parameters)) != null)
                    return true;

            return false;
        }

        /// <summary>
        /// Names match regardless of case, but parameters must agree in count and in exact type
        /// position by position, so Add(Order) does not match AddObject(string, object). Returning
        /// method.Name makes the generated call use the context's own casing.
        /// </summary>
        static string FindMethodBySignature(IReflect type, string name, IList<ParameterInfo> parameters)
        {
            foreach(var method in type.GetMethods(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public).Where(mi => (mi.Attributes & MethodAttributes.SpecialName) != MethodAttributes.SpecialName))
                if(string.Compare(name, method.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    var contextMethodParameters = method.GetParameters();
                    if(parameters.Count == contextMethodParameters.Length)
                        if(!contextMethodParameters.Where((t, i) => parameters[i].ParameterType != t.ParameterType).Any())
                            return method.Name;
                }

            return null;
        }

        static bool IsOneOfThem(string target, IEnumerable<string> match)
        {
            return match.Any(s => string.Compare(target, s, StringComparison.InvariantCultureIgnoreCase) == 0);
        }
    }
}
