/*
 * Adds IDbSet<T> properties to a CodeDOM proxy class, one for each collection-like property of an
 * interface type. AddProperties walks the interface's public instance properties. GenerateProperty
 * decides from each property type whether to emit a property and with what element type.
 * GenerateBackingFieldProperty then adds a private field and a get/set property over it to
 * ProxyClass.
 */
using System;
using System.CodeDom;
using System.Data.Entity;
using System.Reflection;

namespace JalneBex.Storage.Repository
{
    public class ContextPropertyGenerator
    {
        public ContextPropertyGenerator(Type repositoryType, string contextType, CodeTypeDeclaration proxyClass)
        {
            InterfaceType = repositoryType;
            ContextType = contextType;
            ProxyClass = proxyClass;
        }

        public Type InterfaceType { get; private set; }
        public string ContextType { get; private set; }
        public CodeTypeDeclaration ProxyClass { get; private set; }

        public void AddProperties()
        {
            // An indexer throws at the point it is reached, so properties handled earlier in the
            // loop have already been added to ProxyClass. Properties whose type GenerateProperty
            // does not recognise produce null and are skipped.
            foreach(var interfaceProperty in InterfaceType.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public))
                if(interfaceProperty.GetIndexParameters().Length != 0)
                    throw new InvalidOperationException("Cannot create proxy. The indexer properties are not supported.");
                else
                {
                    var property = GenerateProperty(interfaceProperty);
                    if(property != null)
                        ProxyClass.Members.Add(property);
                }
        }

        /// <summary>
        /// A generic type with one argument qualifies when RepositoryPropertyGenerator accepts its
        /// generic definition. A non-generic type qualifies when IsPropertyArray returns an element
        /// type. Generic types with more than one argument, and every other case, yield null.
        /// </summary>
        CodeMemberProperty GenerateProperty(PropertyInfo interfaceProperty)
        {
            var interfacePropertyType = interfaceProperty.PropertyType;
            if(interfacePropertyType.IsGenericType)
            {
                var parameters = interfacePropertyType.GetGenericArguments();
                if(parameters.Length == 1)
                {
                    var genericType = interfacePropertyType.GetGenericTypeDefinition();
                    if(RepositoryPropertyGenerator.IsPropertyGenericQueryable(genericType) || RepositoryPropertyGenerator.IsPropertyGenericCollection(genericType))
                        return GenerateBackingFieldProperty(interfacePropertyType.GetGenericArguments()[0], interfaceProperty.Name);
                }
            }
            else
            {
                var arrayType = RepositoryPropertyGenerator.IsPropertyArray(interfacePropertyType);
                if(arrayType != null)
                    return GenerateBackingFieldProperty(arrayType, interfaceProperty.Name);
            }

            return null;
        }

        /// <summary>
        /// For a qualifying property Orders with element type Order, this emits a private field
        /// _Orders of type IDbSet&lt;Order&gt;, plus a public IDbSet&lt;Order&gt; Orders whose
        /// getter returns this._Orders and whose setter stores the value there. The emitted type is
        /// IDbSet&lt;T&gt; whatever the interface property's own type was.
        /// </summary>
        CodeMemberProperty GenerateBackingFieldProperty(Type genericParameterTypes, string propertyName)
        {
            var backingFieldName = '_' + propertyName;

            var result = new CodeMemberProperty
            {
                Attributes = MemberAttributes.Public,
                HasGet = true,
                HasSet = true,
                Name = propertyName,
            };

            var dbSetType = typeof(IDbSet<>).MakeGenericType(genericParameterTypes);
            result.Type = new CodeTypeReference(dbSetType);

            AddBackingField(backingFieldName, dbSetType);

            result.GetStatements.Add(
                new CodeMethodReturnStatement(
                    new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), backingFieldName)));

            result.SetStatements.Add(
                new CodeAssignStatement(
                    new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), backingFieldName),
                    new CodePropertySetValueReferenceExpression()));

            return result;
        }

        void AddBackingField(string name, Type type)
        {
            var field = new CodeMemberField
            {
                Attributes = MemberAttributes.Private,
                Name = name,
                Type = new CodeTypeReference(type),
            };

            ProxyClass.Members.Add(field);
        }
    }
}
