/*
 * Resolves the table (entity set) name for a CLR type and caches it per type in a shared cache.
 * Resolution tries the configured entitySetNameMap first, then table attributes, then the type's
 * short name. The configuration section is read once in the static constructor, so changes made to
 * it after first use are not seen.
 */
using System;
using System.Data.Linq.Mapping;
using System.Reflection;
using JalneBex.Storage.StorageConfiguration;
using JalneBex.Utils;

namespace JalneBex.Storage.DataServicesUtils
{
    /// <summary>
    /// Map entity type name into table name
    /// </summary>
    public static class EntityToSetNameMap
    {
        private static readonly SynchronizedCache<Type, string> TypeToNameMap;
        private static readonly EntitySetNameConfigurationMap EntitySetConfiguration;

        static EntityToSetNameMap()
        {
            TypeToNameMap = new SynchronizedCache<Type, string>();

            // When the section is absent, EntitySetConfiguration stays null and ExtractSetName
            // skips the configuration step.
            var configurationSection = LorrafenStorageConfiguration.GetDefaultSection();
            if (configurationSection != null)
            {
                EntitySetConfiguration = configurationSection.EntitySetNameMap;
            }
        }

        public static string ResolveEntityToSetName(object entity)
        {
            return ResolveEntityTypeToSetName(entity.GetType());
        }

        /// <summary>
        /// The name is computed on the first request for a type and reused for every later request.
        /// </summary>
        public static string ResolveEntityTypeToSetName(Type entityType)
        {
            return TypeToNameMap.FetchOrCreateItem(entityType, 
                () =>
                    {
                        return ExtractSetName(entityType);
                    });
        }

        private static string ExtractSetName(Type entityType)
        {
            // Order:
            // - configuration file
            // - based on type/properties by order of importance:
            //   - linq attribute
            //   - entity attribute
            // - by type name

            if (EntitySetConfiguration != null)
            {
                var entitySetName = EntitySetConfiguration[entityType];
                if (entitySetName != null && !string.IsNullOrWhiteSpace(entitySetName.EntitySetName))
                {
                    return entitySetName.EntitySetName;
                }
            }

            string attributeName = null;
            var tableAttribute = GetTableAttribute<TableAttribute>(entityType);
            if (tableAttribute != null)
            {
                attributeName = tableAttribute.Name;
            }

            // The data-annotations attribute is read second and overwrites the LINQ one, so when
            // both are present its name wins.
            var entityAttribute = GetTableAttribute<System.ComponentModel.DataAnnotations.Schema.TableAttribute>(entityType);
            if (entityAttribute != null)
            {
                attributeName = entityAttribute.Name;
            }

            // A name that is null or whitespace falls back to the short type name, for example
            // "Customer" for a class named Customer.
            if (string.IsNullOrWhiteSpace(attributeName))
            {
                return entityType.Name;
            }

            return attributeName;
        }

        /// <summary>
        /// Returns the first matching attribute, inherited ones included, or null when there is
        /// none.
        /// </summary>
        private static T GetTableAttribute<T>(Type info) where T : class
        {
            var customAttributes = info.GetCustomAttributes(typeof(T), true);
            if (customAttributes.Length <= 0)
            {
                return null;
            }

            return customAttributes[0] as T;
        }
    }
}
