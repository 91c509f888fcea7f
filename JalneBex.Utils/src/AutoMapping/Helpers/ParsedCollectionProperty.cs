/*
 * Maps a property whose value is a collection, in both directions. Initialize works out the
 * element type and item converter, the type to create (a CollectionType attribute may override the
 * declared one) and whether values are appended, and it rejects array shapes that the fill logic
 * cannot handle. MakeQueryParameter writes each item as a repeated name=value pair. SetValue
 * builds a new collection, or extends the current one, from a comma-separated string or an
 * enumerable, converts every item, and assigns the result through the setter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using JalneBex.Utils.AutoMapping.Attributes;
using JalneBex.Utils.AutoMapping.Interfaces;
using JalneBex.Utils.Resources;

namespace JalneBex.Utils.AutoMapping.Helpers
{
    public class ParsedCollectionProperty : ParsedPropertyBase
    {
        /// <summary>
        /// The element type and converter come from this type, not from any CollectionType
        /// attribute, so an override changes only what is instantiated.
        /// </summary>
        public ParsedCollectionProperty(Type collectionType)
        {
            CollectionType = collectionType;
        }

        public override bool IsCollection
        {
            get { return true; }
        }

        public Type ForcedCollectionType { get; protected set; }
        public Type CollectionType { get; protected set; }
        /// <summary>
        /// Set by GetConverterForCollectionItem during Initialize; SetCollectionValue reads it to
        /// decide whether a string is split.
        /// </summary>
        public Type UndelyingCollectionType { get; protected set; }
        public bool TryAddToCollection { get; protected set; }

        protected override ParsedPropertyBase Initialize(MappingConfiguration configuration, PropertyInfo info)
        {
            // When the base initialization returns null, null is returned at once and none of the
            // collection settings below are filled in.
            if(base.Initialize(configuration, info) == null)
                return null;

            ForcedCollectionType = GetCollectionTypeAttribute();
            // This also sets UndelyingCollectionType, so it must run before any SetValue call.
            Converter = GetConverterForCollectionItem(CollectionType);
            TryAddToCollection = Configuration.DefaultAttributes.Get<TryAddToCollectionAttribute>(PropertyInfo).TryAdd;

            // A CollectionType attribute overrides the declared type for instantiation, for
            // example to create a concrete list for an interface property.
            var type = ExtractInstantiableCollectionType();

            if(type.IsArray)
            {
                // Only single-rank arrays are handled, because SetCollectionValue fills them with
                // one index.
                if(type.GetArrayRank() != 1)
                    throw new MappingException(string.Format(Text.array_must_be_one_dimensional_in_type_0_for_property_1, PropertyInfo.DeclaringType.FullName, PropertyInfo.Name));

                // Arrays cannot be appended to, so combining them with TryAddToCollection is
                // rejected when the type is parsed.
                if(TryAddToCollection)
                    throw new MappingException(string.Format(Text.an_array_type_can_be_only_assigned_in_property_0_of_type_1, PropertyInfo.Name, PropertyInfo.DeclaringType.FullName));
            }

            // Returning this marks the property as usable; a rejected array shape throws instead
            // of returning null.
            return this;
        }

        public override string MakeQueryParameter(object thisObject, bool encode)
        {
            var builder = new StringBuilder(1024);

            // A null or non-enumerable value yields null rather than an empty string.
            var collection = GetValue(thisObject) as IEnumerable;

            if(collection == null)
                return null;

            foreach(var item in collection)
            {
                // Each item becomes its own name=value pair, for example Ids of 1 and 2 gives
                // Ids=1&Ids=2.
                if(builder.Length > 0)
                    builder.Append("&");

                var itemText = Configuration.ConvertToStringHelper(item);
                var encoder = Configuration.StringEncoder;

                // Without an encoder the encode flag has no effect and items are written as
                // converted.
                if(encoder != null)
                    builder.Append(QueryParameterName).Append("=").Append(encode ? encoder.Encode(itemText) : itemText);
                else
                    builder.Append(QueryParameterName).Append("=").Append(itemText);
            }

            return builder.ToString();
        }

        public override void SetValue(object thisObject, object value)
        {
            // With TryAddToCollection the current collection is passed in and extended; otherwise
            // a fresh one replaces it.
            SetMethod.Invoke(thisObject, TryAddToCollection ? new[] { SetCollectionValue(value, GetMethod.Invoke(thisObject, null)) } : new[] { SetCollectionValue(value, null) });
        }

        protected Func<object, object> GetConverterForCollectionItem(Type collectionType)
        {
            // For example, int[] gives int, List<int> gives int, a non-generic ArrayList gives
            // object, and Dictionary<string,int> gives its first argument, string.
            if(collectionType.IsArray)
                UndelyingCollectionType = collectionType.GetElementType();
            else if(!collectionType.IsGenericType)
                UndelyingCollectionType = typeof(object);
            else
                UndelyingCollectionType = collectionType.GetGenericArguments()[0];

            return Configuration.ConverterFactory.TryGetConverter(UndelyingCollectionType);
        }

        protected Type GetCollectionTypeAttribute()
        {
            var attr = DefaultAttributePool.GetAttribute<CollectionTypeAttribute>(PropertyInfo);

            if(attr == null)
                return null;

            return attr.CollectionType;
        }

        protected Type ExtractInstantiableCollectionType()
        {
            // With no attribute override, the declared property type is created.
            return ForcedCollectionType ?? PropertyType;
        }

        /// <summary>
        /// Empty parts are kept, so "a,,b" counts as 3; a null or non-enumerable value counts as 0
        /// and gives an empty array.
        /// </summary>
        protected static int GetItemCount(object value)
        {
            var s = value as string;

            // A string counts as comma-separated items, for example "1,2,3" sizes an array to 3.
            if(s != null)
                return s.Split(',').Length;

            var count = 0;

            var collection = value as IEnumerable;

            if(collection != null)
                count = collection.Cast<object>().Count();

            return count;
        }

        protected object SetCollectionValue(object value, object collection)
        {
            var collectionType = ExtractInstantiableCollectionType();
            MethodInfo addMethod = null;
            var isArray = collectionType.IsArray;

            // An existing collection, passed when appending, is reused as is; Initialize keeps
            // arrays from taking this path with one. Other types are created by full name from
            // their own assembly, which needs a parameterless constructor.
            if(collection == null)
                if(isArray)
                {
                    // The array is sized up front because items are written by index, not added. A
                    // string collection takes a text as one item, so its array has one element.
                    collection = Array.CreateInstance(collectionType.GetElementType(), value is string && UndelyingCollectionType == typeof(string) ? 1 : GetItemCount(value));
                    // Array.SetValue(object, int) takes the value first and the index second,
                    // matching the two-element argument arrays built below.
                    addMethod = collection.GetType().GetMethod("SetValue", new[] {typeof(object), typeof(int)});
                }
                else
                    collection = collectionType.Assembly.CreateInstance(collectionType.FullName);

            // The lookup uses the name only, so the runtime type must expose a single public Add.
            if (addMethod == null)
                addMethod = collection.GetType().GetMethod("Add");

            // The index advances only for arrays; Add calls ignore it.
            var index = 0;
            var text = value as string;

            if(text != null)
            {
                var encoder = Configuration.StringEncoder;

                // A comma-separated string is split only for non-string items; a string collection
                // receives the whole text as one item.
                if(UndelyingCollectionType != typeof(string))
                    foreach(var item in text.Split(','))
                    {
                        // Each piece is decoded after splitting, so an encoded comma inside an
                        // item is not split. For example, "1,2" into int[] calls Converter("1") at
                        // index 0 and Converter("2") at index 1.
                        if(encoder != null)
                            addMethod.Invoke(collection, isArray ? new[] { Converter(encoder.Decode(item)), index++ } : new[] { Converter(encoder.Decode(item)) });
                        else
                            addMethod.Invoke(collection, isArray ? new[] { Converter(item), index++ } : new[] { Converter(item) });
                    }
                else if(encoder != null)
                    addMethod.Invoke(collection, isArray ? new[] { Converter(encoder.Decode(text)), 0 } : new[] { Converter(encoder.Decode(text)) });
                else
                    addMethod.Invoke(collection, isArray ? new [] { Converter(text), 0 } : new[] { Converter(text) });
            }
            else
            {
                // A value that is neither a string nor enumerable adds nothing and leaves the
                // collection empty, or unchanged when appending.
                var enumerable = value as IEnumerable;

                if(enumerable != null)
                {
                    var encoder = Configuration.StringEncoder;

                    foreach(var item in enumerable)
                    {
                        var str = item as string;

                        // Only string items go through the decoder; other items go straight to the
                        // converter.
                        if(str != null)
                        {
                            if(encoder != null)
                                addMethod.Invoke(collection, isArray ? new[] { Converter(encoder.Decode(str)), index++ } : new[] { Converter(encoder.Decode(str)) });
                            else
                                addMethod.Invoke(collection, isArray ? new[] { Converter(str), index++ } : new[] { Converter(str) });
                        }
                        else
                            addMethod.Invoke(collection, isArray ? new[] { Converter(item), index++ } : new[] { Converter(item) });
                    }
                }
            }

            // When appending, this is the same instance that was passed in, and SetValue assigns
            // it back.
            return collection;
        }
    }
}
