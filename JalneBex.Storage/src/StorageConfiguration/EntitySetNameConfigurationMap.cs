namespace JalneBex.Storage.StorageConfiguration
{
	using System;
	using System.Configuration;
	using JalneBex.Storage.Resources;

	// Configuration map of entity types to entity set names
	public class EntitySetNameConfigurationMap : ConfigurationElementCollection
	{
		/// <summary>
		/// Returns all entity keys or an empty array.
		/// </summary>
		public Type[] AllKeys
		{
			// Keys are the Type objects from GetElementKey; the copy throws if any key is not a
			// Type.
			get{ return ObjectArrayToTypeArray(BaseGetAllKeys()); }
		}

		/// <summary>
		/// Returns element by key or null.
		/// </summary>
		/// <param name="entityType">Entity key.</param>
		/// <returns>Returns element by key or null.</returns>
		public new EntitySetNameConfigurationElement this[Type entityType]
		{
			// Hides the base indexer and casts the result; an unknown type gives null.
			get { return (EntitySetNameConfigurationElement)BaseGet(entityType); }
		}

		/// <summary>
		/// Returns true, so adding a duplicate element throws.
		/// </summary>
		protected override bool ThrowOnDuplicate
		{
			get { return true; }
		}

		/// <summary>
		/// Creates a new element.
		/// </summary>
		/// <returns> <see cref="EntitySetNameConfigurationElement"/>. </returns>
		protected override ConfigurationElement CreateNewElement()
		{
			return new EntitySetNameConfigurationElement();
		}

		/// <summary>
		/// Gets a key from an element.
		/// </summary>
		/// <param name="element">An element.</param>
		/// <returns><see cref="EntitySetNameConfigurationElement.EntityType"/> as key for the specified element.</returns>
		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((EntitySetNameConfigurationElement)element).EntityType;
		}

		/// <summary>
		/// Adds a new element.
		/// </summary>
		/// <param name="newElement">The new element.</param>
		/// <returns>Updated configuration collection.</returns>
		public EntitySetNameConfigurationMap Add(EntitySetNameConfigurationElement newElement)
		{
			// This explicit check lets the duplicate error name the type; ThrowOnDuplicate backs
			// it up.
			if (BaseGet(newElement.EntityType) == null)
			{
				BaseAdd(newElement);
			}
			else
			{
				throw new InvalidOperationException(string.Format(Text.configuration_element_exists, newElement.EntityType.FullName));
			}
			return this;
		}

		/// <summary>
		/// Creates and adds a new element.
		/// </summary>
		/// <param name="entityType">An entity type.</param>
		/// <param name="entitySetName">An entity set name.</param>
		/// <returns>Updated configuration collection.</returns>
		public EntitySetNameConfigurationMap Add(Type entityType, string entitySetName)
		{
			Add(new EntitySetNameConfigurationElement{EntityType = entityType, EntitySetName = entitySetName});
			return this;
		}

		/// <summary>
		/// Adds a new element or replaces an existing one.
		/// </summary>
		/// <param name="entityType">An entity type.</param>
		/// <param name="entitySetName">An entity set name.</param>
		/// <returns>Updated configuration collection.</returns>
		public EntitySetNameConfigurationMap AddOrReplace(Type entityType, string entitySetName)
		{
			// Removing first avoids the duplicate exception that Add would throw.
			if (BaseGet(entityType) != null) BaseRemove(entityType);
			return Add(entityType, entitySetName);
		}

		/// <summary>
		/// Clears the configuration collection.
		/// </summary>
		/// <returns>Updated configuration collection.</returns>
		public EntitySetNameConfigurationMap Clear()
		{
			BaseClear();
			return this;
		}

		/// <summary>
		/// Deletes an element from the configuration collection.
		/// </summary>
		/// <param name="entityType">An entity type which reference the element to delete an element.</param>
		/// <returns>Updated configuration collection.</returns>
		public EntitySetNameConfigurationMap Remove(Type entityType)
		{
			BaseRemove(entityType);
			return this;
		}

		// Converts an object array to Type array
		private static Type[] ObjectArrayToTypeArray(object[] objectArray)
		{
			// For three keys this gives a Type[3] holding the same Type objects in the same order.
			var result = new Type[objectArray.Length];
			objectArray.CopyTo(result, 0);
			return result;
		}
	}
}
