/*
 * Configuration element that pairs an entity type with an entity set name; the type is stored
 * wrapped in TypeAndName and converted from text by TypeAndNameConverter.
 */
namespace JalneBex.Storage.StorageConfiguration
{
	using System;
	using System.ComponentModel;
	using System.Configuration;

	// Represents a configuration element that maps an entity type to an entity set name
	public class EntitySetNameConfigurationElement : ConfigurationElement
	{
		private const string EntityTypeProperty = "entityType";
		private const string EntitySetNameProperty = "entitySetName";

		/// <summary>
		/// Serves as the collection key, so each entity type may appear only once in a map of these
		/// elements.
		/// </summary>
		[ConfigurationProperty(EntityTypeProperty, IsKey = true, IsRequired = true)]
		[TypeConverter(typeof(TypeAndNameConverter))]
		public Type EntityType
		{
			get { return ((TypeAndName)this[EntityTypeProperty]).Type; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				this[EntityTypeProperty] = new TypeAndName(value);
			}
		}

		[ConfigurationProperty(EntitySetNameProperty, IsRequired = true)]
		public string EntitySetName
		{
			get { return (string)this[EntitySetNameProperty]; }
			set { this[EntitySetNameProperty] = value; }
		}
	}
}
