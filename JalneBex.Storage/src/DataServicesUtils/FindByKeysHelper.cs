namespace JalneBex.Storage.DataServicesUtils
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using JalneBex.Storage.Resources;
	using JalneBex.Utils;
	using JalneBex.Utils.AutoMapping;
	using JalneBex.Utils.AutoMapping.Impl;

	/// <summary>
	/// Builds and runs a key-equality query against any IQueryable for an entity type known only at
	/// run time.
	/// </summary>
	public static class FindByKeysHelper
	{
		// Reflection based conversion 
		public static DefaultConverterFactory Converters { get; private set; }

		/// <summary>
		/// Caches, per entity type, both the key properties and the closed Where method, so
		/// reflection runs once per type.
		/// </summary>
		private static readonly SynchronizedCache<Type, EntityKeyInfo> EntityCache;

		static FindByKeysHelper()
		{
			EntityCache = new SynchronizedCache<Type, EntityKeyInfo>();
			Converters = new DefaultConverterFactory();
		}

		public static object Find(Type entityType, IQueryable source, params object[] keyValues)
		{
			// use cached expression
			var key = EntityCache.FetchOrCreateItem(entityType, () => GetEntityInfo(entityType));
			// Reached when a type has no DataServiceKey, no [Key] property and no "<Name>Id"
			// property.
			if (key.KeyProperties == null) throw new ArgumentException(string.Format(Text.no_key_defined_on_entity, entityType.FullName));
			// Yields null when nothing matches and throws when more than one entity matches.
			return ExecuteGetUniqueExpression(key.WhereMethod, source, MakeGetUniqueWhereExpression(entityType, key.KeyProperties, keyValues));
		}

		private static EntityKeyInfo GetEntityInfo(Type entityType)
		{
			return new EntityKeyInfo
			{
				KeyProperties = EntityKeyHelper.GetKeyProperties(entityType),
				WhereMethod = MakeWhereFunc2Method(entityType)
			};
		}

		#region Helper methods

		// Returns Queryable.Where<Type>(IQueryable<Type> source, Func<Type, bool> predicate) MethodInfo as reflection object.
		private static MethodInfo MakeWhereFunc2Method(Type entityType)
		{
			foreach (var method in typeof(Queryable).GetMethods(BindingFlags.Static | BindingFlags.Public))
			{
				// Only the Where overload with an Expression<Func<T, bool>> predicate is wanted;
				// the overload taking an index has Func<T, int, bool> and is rejected by the bool
				// check.
				if (method.Name != "Where") continue;
				var parameters = method.GetParameters();
				if (parameters.Length != 2) continue;
				var parameter1Type = parameters[0].ParameterType;
				if (!parameter1Type.IsGenericType || !CompareTypes(parameter1Type, typeof(IQueryable<>))) continue;
				var parameter2Type = parameters[1].ParameterType;
				if (!parameter2Type.IsGenericType || !CompareTypes(parameter2Type, typeof(Expression<>))) continue;
				var genericTypes = parameter2Type.GetGenericArguments();
				if (genericTypes.Length != 1 || !CompareTypes(genericTypes[0], typeof(Func<,>))) continue;
				var funcGenericTypes = genericTypes[0].GetGenericArguments();
				if (funcGenericTypes.Length != 2 || funcGenericTypes[1] != typeof(bool)) continue;
				return method.MakeGenericMethod(new[] {entityType });
			}
			// Null here would make the later Invoke throw.
			return null;
		}

		// Compare types by name. It's required when using Type created from assembly loaded from different context.
		private static bool CompareTypes(Type left, Type right)
		{
			// Open generic definitions are compared by namespace, name and assembly rather than by
			// Type equality.
			return left.Namespace == right.Namespace && left.Name == right.Name && left.Assembly == right.Assembly;
		}

		// Executes the expression as Queryable.Where<entityType>(table, predicate) call and return the first item.
		// In case the returned collection does not return exactly one item exception is thrown.
		private static object ExecuteGetUniqueExpression(MethodInfo whereMethod, IQueryable source, Expression expression)
		{
			// cannot use generic call because the entity type does not exist at compile time.
			var result = whereMethod.Invoke(null, new object[] { source, expression }) as IEnumerable;

			// Zero matches gives null; the second MoveNext reads only far enough to prove
			// uniqueness.
			if (result == null) return null;
			var enumerator = result.GetEnumerator();
			// Disposing the enumerator closes the query's reader or response on every path.
			using (enumerator as IDisposable)
			{
				if (!enumerator.MoveNext()) return null;
				var returnValue = enumerator.Current;
				if (enumerator.MoveNext())
					throw new InvalidOperationException(Text.query_returned_more_than_entity);
				return returnValue;
			}
		}

		// Make the expression in form: entity => entity.Key1 == value1 && entity.Key2 == value2 
		private static Expression MakeGetUniqueWhereExpression(Type entityType, IList<PropertyInfo> properties, IList<object> values)
		{
			// Key values are positional: the i-th value is compared with the i-th key property, in
			// the order GetKeyProperties returns them.
			if (properties.Count != values.Count())
				throw new InvalidOperationException(Text.number_properties_doesn_match_values);
			if (properties.Count == 0)
				throw new InvalidOperationException(Text.zero_number_of_properties);

			var param = Expression.Parameter(entityType, "x");

			var equalities = new LinkedList<Expression>();
			for (var i = 0; i < properties.Count; ++i)
			{
				var property = properties[i];
				equalities.AddLast(
					Expression.MakeBinary(ExpressionType.Equal, // it's always equal
						Expression.Property(param, property),
						Expression.Constant(TryConvertValue(property, values[i]))));
			}

			// With keys A, B and C this yields x => x.A == a && (x.B == b && x.C == c).
			return Expression.Lambda(MakeChain(equalities.First), param);
		}

		// Creates expression in form: first && (second && third)
		// third might be null in this case this method returns expression: first && second
		private static Expression MakeChain(LinkedListNode<Expression> equalityNode)
		{
			// Null marks the end of the list, so the last equality is returned on its own, without
			// AndAlso.
			if (equalityNode == null) return null;
			var first = equalityNode.Value;
			var next = equalityNode.Next;
			var chain = MakeChain(next);
			return chain != null ? Expression.AndAlso(first, chain) : first;
		}

		/// <summary>
		/// A null key value throws NullReferenceException at GetType.
		/// </summary>
		private static object TryConvertValue(PropertyInfo property, object originalValue)
		{
			// no convert needed
			if (originalValue.GetType() == property.PropertyType) return originalValue;

			// When no converter exists, Expression.Equal can still throw at build time if the
			// operand types don't match.
			var converter = Converters.TryGetConverter(property.PropertyType);

			// can't find converter, will return original value and ussume that conversion will be happen by a provider
			if (converter == null) return originalValue;

			// convert value
			return converter(originalValue);
		}

		#endregion
	}
}
