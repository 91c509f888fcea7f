namespace JalneBex.Storage.DataServicesUtils
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.Data.Services.Common;
	using System.Linq;
	using System.Reflection;
	using Resources;

	// Provides services that extract the entity key property information from an entity type.
	public static class EntityKeyHelper
	{
		/// <summary>
		/// Key lookup order: DataServiceKey names first, then [Key] properties, then a property
		/// named type name plus "Id". Returns null when none match.
		/// </summary>
		public static IList<PropertyInfo> GetKeyProperties(Type entityType)
		{
			var keyAttributes = entityType.GetCustomAttributes(typeof(DataServiceKeyAttribute), true);
			if (keyAttributes.Length > 0)
			{
				var properties = new List<PropertyInfo>();
				// Only the first DataServiceKey attribute is used; a key name with no matching
				// property throws rather than falling through.
				foreach (var key in ((DataServiceKeyAttribute)keyAttributes[0]).KeyNames)
				{
					var property = TryGetProperty(entityType, key);
					if (property == null)
						throw new InvalidOperationException(string.Format(Text.no_matching_property_for_key, key, entityType));
					properties.Add(property);
				}

				// An attribute listing no names ends up at the "Id" fallback below.
				if(properties.Count > 0) return properties;
			}
			else
			{
				// if key is not specified, just iterate properties looking for an System.ComponentModel.DataAnnotations.KeyAttribute
				var annotatedProperties = (from PropertyInfo property in entityType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
										   where property.GetCustomAttributes(typeof(KeyAttribute), true).Any()
										   select property).ToArray();
				if (annotatedProperties.Length > 0) return annotatedProperties;
			}

			// For a type Order this looks for "OrderId", matched case-insensitively, so "ORDERID"
			// also qualifies.
			var equallyNamedProperty = TryGetProperty(entityType, entityType.Name + "Id");
			return equallyNamedProperty != null ? new[] { equallyNamedProperty } : null;
		}

		// Returns the PropertyInfo instance by its name.
		// It uses reflection technique which is resource intensive. If this is used in
		// perf critical spot please cache the information.
		private static PropertyInfo TryGetProperty(IReflect type, string propertyName)
		{
			// Non-public properties and inherited ones count too, so a private key property is
			// still found.
			return type.GetProperty(propertyName, 
				BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
		}
	}
}
