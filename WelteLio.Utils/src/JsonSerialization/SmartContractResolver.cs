/*
 * Json.NET contract resolver that handles name-value collections and mail addresses specially and
 * can drop certain properties from chosen types. NameValueCollection types get an object contract
 * with no members plus a dedicated converter, so that converter alone decides their JSON. For
 * types registered in a static, process-wide list, indexers and setter-less non-collection
 * properties are removed from the members the base resolver would serialize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using JalneBex.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace WelteLio.Utils.JsonSerialization
{
    /// <summary>
    /// Aggressive contract resolver, used by <see cref="DefaultJsonSerializer"/>.
    /// The resolver handles read only properties, non-serializable classes such as <see cref="Type"/>, but does not serialize type information.
    /// It is possible to add a type to a special list using <see cref="AddToPropertyStrippingList"/> in order to strip some properties.
    /// </summary>
    public class SmartContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// The list is static and shared by every resolver instance, so one registration affects
        /// every serialization that goes through this resolver type.
        /// </summary>
        private static readonly UnorderedSet<Type> PropertyStrippingList = new UnorderedSet<Type>();

        /// <summary>
        /// Adds the specified type to the list of classes that properties should be stripped off.
        /// </summary>
        /// <param name="type">The type to be added to the stripping list.</param>
        public static void AddToPropertyStrippingList(Type type)
        {
            PropertyStrippingList.Add(type);
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            // An enumerable type would otherwise get a collection contract. Forcing an object
            // contract pairs it with the converter attached in ResolveContractConverter.
            if (!IsNameValueCollection(objectType))
                return base.CreateContract(objectType);
            return CreateObjectContract(objectType);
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
            // An empty member list leaves the object contract nothing to write, so the converter
            // handles the whole value.
            if (IsNameValueCollection(objectType))
                return new List<MemberInfo>();

            var originalList = base.GetSerializableMembers(objectType);

            if (IsInStrippingList(objectType))
                TryStripProperties(originalList);

            return originalList;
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
            // Walking from the end means RemoveAt never shifts entries that are still to be
            // visited.
            for (var index = originalList.Count - 1; index >= 0; index--)
            {
                var member = originalList[index];
                if (member.MemberType != MemberTypes.Property)
                    continue;

                var property = (PropertyInfo)member;
                // Strings and non-enumerable properties are removed when they are indexers or have
                // no setter at all, and GetSetMethod(true) also finds private setters. For
                // example, string Name { get; } is dropped and int Count { get; private set; } is
                // kept. A get-only List<int> is also kept, because it is enumerable.
                if (property.PropertyType == typeof(string) || !property.PropertyType.IsImplementingInterface(typeof(IEnumerable)))
                    if (property.GetIndexParameters().Length > 0 || property.GetSetMethod(true) == null)
                        originalList.RemoveAt(index);
            }
        }

        protected virtual bool IsInStrippingList(Type objectType)
        {
            return PropertyStrippingList.Contains(objectType);
        }
    }
}
