namespace JalneBex.Storage.Repository
{
	using System;
	using System.Data.Entity;
	using System.Linq;
	using System.CodeDom;
	using System.Collections.Generic;
	using System.Reflection;

	// This class is used to generate the repository proxy singleton properties.
	public class RepositoryPropertyGenerator
	{
		/// <summary>
		/// contextType must be the full type name, because GenerateProperty compares it with
		/// Type.FullName.
		/// </summary>
		public RepositoryPropertyGenerator(Type repositoryType, string contextType, CodeTypeDeclaration proxyClass)
		{
			InterfaceType = repositoryType;
			ContextType = contextType;
			ProxyClass = proxyClass;
		}

		// Gets the interface type of the proxy
		public Type InterfaceType { get; private set; }

		// Gets the full name of the context type
		public string ContextType { get; private set; }

		// Gets the CodeDom class type that represent the proxy
		public CodeTypeDeclaration ProxyClass { get; private set; }

		// Adds properties to the proxy that corresponds to the interface properties 
		public void AddProperties()
		{
			// Every property, including indexers, is emitted; an indexer throws before anything is
			// added for it.
			foreach (var interfaceProperty in InterfaceType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy))
			{
				var proxyProperty = new CodeMemberProperty
				{
					Attributes = MemberAttributes.Public,
					HasGet = interfaceProperty.CanRead,
					HasSet = interfaceProperty.CanWrite,
					Type = new CodeTypeReference(interfaceProperty.PropertyType),
					Name = interfaceProperty.Name
				};
				if (interfaceProperty.GetIndexParameters().Length == 0)
				{
					GenerateProperty(proxyProperty, interfaceProperty);
				}
				else
				{
					throw new InvalidOperationException("Cannot create proxy. The indexer properties are not supported.");
				}

				ProxyClass.Members.Add(proxyProperty);
			}
		}

		public static bool IsPropertyGenericQueryable(Type genericTypeDefinition)
		{
			return genericTypeDefinition == typeof(IDbSet<>) || genericTypeDefinition == typeof(IQueryable<>);
		}
		
		public static bool IsPropertyGenericCollection(Type genericTypeDefinition)
		{
			return genericTypeDefinition == typeof(ICollection<>) || genericTypeDefinition == typeof(IEnumerable<>) || genericTypeDefinition == typeof(List<>);
		}

		public static Type IsPropertyArray(Type interfacePropertyType)
		{
			if (interfacePropertyType.IsArray && interfacePropertyType.GetArrayRank() == 1)
			{
				var elementType = interfacePropertyType.GetElementType();
				if (!elementType.IsValueType && (elementType.IsClass || elementType.IsInterface)) return elementType;
			}
			return null;
		}

		// Generate proxy property code for the interface properties using conversion rules
		private void GenerateProperty(CodeMemberProperty memberProperty, PropertyInfo interfaceProperty)
		{
			var propertyType = interfaceProperty.PropertyType;
			// Generic types with more than one argument, or ones that aren't queryable or
			// collection types, fall through to a backing field.
			if (propertyType.IsGenericType)
			{
				var types = propertyType.GetGenericArguments();
				if (types.Length == 1)
				{
					var genericType = propertyType.GetGenericTypeDefinition();

					if (IsPropertyGenericQueryable(genericType)) // Either IQueryable<> or IDbSet<>
					{
						// Copy the set in the main context 
						GenerateDirectContextProxyProperty(memberProperty, interfaceProperty);
						return;
					}
					if (IsPropertyGenericCollection(genericType))
					{
						// The collection is copied via Enumerable.ToList, so changes to the
						// returned list don't reach the context.
						GenerateCollectionContextProxyProperty(memberProperty, interfaceProperty, "ToList");
						return;
					}
				}
			}
			else
			{
				// A property typed as the context itself returns the proxy's InnerContext field.
				if (propertyType.FullName == ContextType)
				{
					// Copy the proxy context
					GenerateBackingFieldProperty(memberProperty, "InnerContext");
					return;
				}
				// Only single-dimension arrays of reference types are copied with ToArray; other
				// arrays use a backing field.
				if (IsPropertyArray(propertyType) != null)
				{
					GenerateCollectionContextProxyProperty(memberProperty, interfaceProperty, "ToArray");
					return;
				}
			}

			// Store the copy of the property in the proxy class
			var backingFieldName = "_" + interfaceProperty.Name;
			AddBackingField(backingFieldName, interfaceProperty.PropertyType);
			GenerateBackingFieldProperty(memberProperty, backingFieldName);
		}

		// Generate the property implementation that delegates the implementation to the property in the 
		// inner context
		private static void GenerateDirectContextProxyProperty(CodeMemberProperty memberProperty, PropertyInfo interfaceProperty)
		{
			if (memberProperty.HasGet)
			{
				memberProperty.GetStatements.Add(new CodeMethodReturnStatement(
					new CodeCastExpression(interfaceProperty.PropertyType.FullName,
						new CodePropertyReferenceExpression(
							new CodeFieldReferenceExpression(
								new CodeThisReferenceExpression(), "InnerContext"),
							interfaceProperty.Name))));
			}
			if (memberProperty.HasSet)
			{
				// throw new NotImplementedException()
				memberProperty.SetStatements.Add(new CodeThrowExceptionStatement(new CodeObjectCreateExpression(
					new CodeTypeReference(typeof(NotImplementedException)))));
			}
		}
		/// <summary>
		/// The conversion method is an Enumerable extension called statically, e.g.
		/// Enumerable.ToArray(this.InnerContext.Items).
		/// </summary>
		private static void GenerateCollectionContextProxyProperty(CodeMemberProperty memberProperty, PropertyInfo interfaceProperty, string conversionMethod)
		{
			if (memberProperty.HasGet)
			{
				memberProperty.GetStatements.Add(new CodeMethodReturnStatement(
					new CodeMethodInvokeExpression(
						new CodeTypeReferenceExpression(typeof(Enumerable)), conversionMethod,
						new CodePropertyReferenceExpression(
							new CodeFieldReferenceExpression(
								new CodeThisReferenceExpression(), "InnerContext"),
							interfaceProperty.Name))));
			}
			if (memberProperty.HasSet)
			{
				// throw new NotImplementedException()
				memberProperty.SetStatements.Add(new CodeThrowExceptionStatement(new CodeObjectCreateExpression(
					new CodeTypeReference(typeof(NotImplementedException)))));
			}
		}
		
		// Generate proxy property code with backing field
		private static void GenerateBackingFieldProperty(CodeMemberProperty memberProperty, string backingFieldName)
		{
			if (memberProperty.HasGet)
			{
				memberProperty.GetStatements.Add(new CodeMethodReturnStatement(
					new CodeFieldReferenceExpression(
						new CodeThisReferenceExpression(), backingFieldName)));
			}
			if (memberProperty.HasSet)
			{
				memberProperty.SetStatements.Add(new CodeAssignStatement(
					new CodeFieldReferenceExpression(
						new CodeThisReferenceExpression(), backingFieldName),
					new CodePropertySetValueReferenceExpression()));
			}
		}
		
		// Adds a backing field to the proxy class in order to memorize the proxy object.
		private void AddBackingField(string name, Type type)
		{
			var methodField = new CodeMemberField
			{
				Attributes = MemberAttributes.Private,
				Name = name,
				Type = new CodeTypeReference(type)
			};
			ProxyClass.Members.Add(methodField);
		}
	}
}
