/*
 * Keeps entities in one in-memory List per entity type, created at construction from the sets the
 * base context discovers. Add, attach, delete and query all work directly on those lists. Every
 * entity type must resolve to key properties through EntityKeyHelper, or construction and
 * MarkAsModified throw, and that lookup goes through a static cache shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using JalneBex.Storage.Resources;
using JalneBex.Utils;

namespace JalneBex.Storage.DataServicesUtils
{
	// Minimum functionality local database context. It is not supposed to be a substitution
	// of a data service client context implementation, but replacement for testing and stuff.
	public class InMemoryDbContext : DbSetContextBase<object>, IDataServiceContextWrapper, IDisposable
	{
		/// <summary>
		/// Keyed by exact entity type, and each value is a List of that type, so an instance of a
		/// subclass does not find its base type's list.
		/// </summary>
		private readonly IDictionary<Type, IList> _dbSetDataMap = new Dictionary<Type, IList>();

		public InMemoryDbContext() : base(typeof(DataServiceDbSet<>))
		{
			InitializeSets(DiscoveredSets);
		}

		public void Dispose()
		{}

		// Creates set on this context. Initialize the gives backing field on this class with data sets.
		void InitializeSets(IEnumerable<DbSetInfo> discoveredSets)
		{
			foreach(var discoveredSet in discoveredSets)
			{
				var set = Activator.CreateInstance(discoveredSet.SetImplType, this);
				discoveredSet.Setter.Invoke(this, new[] { set });
				var entityType = discoveredSet.GenericArgument;
				VerifyThatKeyIsDefined(entityType);
				// If two discovered sets have the same entity type, the later one replaces the
				// earlier list.
				_dbSetDataMap[entityType] = Activator.CreateInstance(typeof(List<>).MakeGenericType(entityType), true) as IList;
			}
		}

		public virtual int SaveChanges()
		{
			// Adds and deletes already change the lists, so nothing is pending and every call
			// returns -1.
			return -1;
		}

		public void MarkAsModified(object entity)
		{
			VerifyEntityArgument(entity);
			VerifyThatKeyIsDefined(entity.GetType());
		}

		public void AddObject(string entitySetName, object entity)
		{
			// entitySetName is only checked for being non-blank; the target list is chosen by the
			// entity's runtime type.
			VerifyArguments(entitySetName, entity);
			var entityList = GetEntityList(entity.GetType());
			// Contains uses the entity's equality, so an equal but distinct instance also counts
			// as already attached.
			if (entityList.Contains(entity)) throw new InvalidOperationException(Text.entity_already_attached);
			entityList.Add(entity);
		}

		public void AttachTo(string entitySetName, object entity)
		{
			AddObject(entitySetName, entity);
		}

		public void AttachTo(string entitySetName, object entity, string etag)
		{
			// The etag is ignored.
			AttachTo(entitySetName, entity);
		}

		public void DeleteObject(object entity)
		{
			VerifyEntityArgument(entity);

			var entityList = GetEntityList(entity.GetType());
			if (!entityList.Contains(entity)) throw new InvalidOperationException(Text.object_is_not_being_tracked);
			entityList.Remove(entity);
		}

		public IQueryable<T> CreateQuery<T>(string entitySetName)
		{
			VerifyEntitySetArgument(entitySetName);
			// The backing list is a List<T>, so AsQueryable yields an IQueryable<T> over its live
			// contents, and later adds show up in queries made earlier.
			return GetEntityList(typeof(T)).AsQueryable() as IQueryable<T>;
		}

		public IDbSet<T> CreateDbSet<T>() where T : class
		{
			// Make sure that the type is registered with this context.
			GetEntityList(typeof(T));
			return new DataServiceDbSet<T>(this);
		}

		private IList GetEntityList(Type type)
		{
			IList entityList;
			if (_dbSetDataMap.TryGetValue(type, out entityList)) return entityList;
			throw new ArgumentException(Text.unknown_entity);
		}

		private static void VerifyArguments(string entitySetName, object entity)
		{
			VerifyEntityArgument(entity);
			VerifyEntitySetArgument(entitySetName);
		}

		private static void VerifyEntityArgument(object entity)
		{
			if (entity == null)
				throw new ArgumentNullException("entity");
		}

		private static void VerifyEntitySetArgument(string entitySetName)
		{
			if (string.IsNullOrWhiteSpace(entitySetName))
				throw new ArgumentException(Text.entitysetname_empty, "entitySetName");
		}

		private static void VerifyThatKeyIsDefined(Type type)
		{
			// Throws only when EntityKeyHelper finds no key, for example a type Order with no
			// DataServiceKey, no [Key] property and no OrderId property.
			if (EntityKeyNames.FetchOrCreateItem(type, () => EntityKeyHelper.GetKeyProperties(type)) == null)
				throw new ArgumentException(string.Format(Text.no_key_defined_on_entity, type.FullName));
		}

		private static readonly SynchronizedCache<Type, IList<PropertyInfo>> EntityKeyNames = new SynchronizedCache<Type, IList<PropertyInfo>>();
	}
}
