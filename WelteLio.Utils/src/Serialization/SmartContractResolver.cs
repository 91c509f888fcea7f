/*
 * Extends Json.NET's default contract resolution in three ways. NameValueCollection types become
 * object contracts handled by NameValueCollectionConverter, and MailAddress gets
 * MailAddressConverter. Registered types lose indexer properties and properties that have no
 * setter. The registry is static, so a registration applies to every resolver instance, including
 * the ones DefaultJsonSerializer creates on each call.
 */
namespace WelteLio.Utils.Serialization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using JalneBex.Utils;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public class SmartContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Shared by all instances; types are added through AddToPropertyStrippingList and looked
        /// up only in GetSerializableMembers.
        /// </summary>
        private static readonly UnorderedSet<Type> PropertyStrippingList = new UnorderedSet<Type>();

        public static void AddToPropertyStrippingList(Type type)
        {
            PropertyStrippingList.Add(type);
        }

        /// <summary>
        /// This overridden method will recursively inspect all members on all objects 
        /// using reflection, and will return any NameValueCollection items as plain
        /// objects, including any embedded child objects.
        /// </summary>
        /// <param name="objectType">The type of the member</param>
        /// <returns>JsonContract list of items within the object, or the Name Value Collection converter</returns>
        protected override JsonContract CreateContract(Type objectType)
        {
            // Json.NET would otherwise act on the collection's IEnumerable implementation and
            // build an array contract. An object contract lets the converter from
            // ResolveContractConverter write the key-value object form.
            return IsNameValueCollection(objectType) ? CreateObjectContract(objectType) : base.CreateContract(objectType);
        }

        protected override JsonConverter ResolveContractConverter(Type objectType)
        {
            if (IsNameValueCollection(objectType))
                return new NameValueCollectionConverter();

            if (IsMailAddress(objectType))
                return new MailAddressConverter();

            return base.ResolveContractConverter(objectType);
        }

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            // No reflected members such as Count or AllKeys are listed for these types, because
            // the converter writes all of their content.
            if (IsNameValueCollection(objectType))
                return new List<MemberInfo>();

            var list = base.GetSerializableMembers(objectType);

            if (IsInStrippingList(objectType))
                TryStripProperties(list);

            return list;
        }

        protected virtual bool IsNameValueCollection(Type objectType)
        {
            return NameValueCollectionConverter.IsNameValueCollection(objectType);
        }

        protected virtual bool IsMailAddress(Type objectType)
        {
            return MailAddressConverter.IsMailAddress(objectType);
        }

        protected virtual void TryStripProperties(List<MemberInfo> originalList)
        {
            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (var i = originalList.Count - 1; i >= 0; i--)
            {
                var member = originalList[i];
                if (member.MemberType != MemberTypes.Property)
                    continue;
                var property = (PropertyInfo)member;
                // Collection-typed properties other than string are kept even without a setter,
                // because Json.NET can fill an existing collection in place.
                if (property.PropertyType != typeof(string) && property.PropertyType.IsImplementingInterface(typeof(IEnumerable)))
                    continue;
                // GetSetMethod(true) also finds private setters, so int Id { get; private set; }
                // stays while string Name { get; } and indexers are removed. Fields are never
                // touched.
                if (property.GetIndexParameters().Length > 0 || property.GetSetMethod(true) == null)
                    originalList.RemoveAt(i);
            }
        }

        protected virtual bool IsInStrippingList(Type objectType)
        {
            return PropertyStrippingList.Contains(objectType);
        }
    }
}
