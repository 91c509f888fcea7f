/*
 * Copies property values between an object of type T and other objects by matching property names.
 * The constructor fetches T's parsed type and clones its property map, so the Ignoring methods
 * change only this instance's map and never the cached ParsedType. To, From and the static helpers
 * all route through Copy. Copy lets NameResolver match source values to the target's properties,
 * using the configured fuzzy resolver, and then sets each matched target property. Ignoring must
 * be called before To, From or ToNew to affect them, because each copy reads the map as it is at
 * that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using JalneBex.Utils.AutoMapping.Helpers;
using JalneBex.Utils.AutoMapping.Interfaces;
using JalneBex.Utils.Resources;

namespace JalneBex.Utils.AutoMapping
{
    public class TypeAutoMap<T> where T : class
    {
        public TypeAutoMap(TypeMapper mapper, T source)
        {
            Mapper = mapper;
            Instance = source;

            InitialTypeInfo = Mapper.GetParsedTypeInfo(typeof(T));
            InitialPropertyMap = InitialTypeInfo.ClonePropertyDictionary();
        }

        public T Instance { get; private set; }
        
        private TypeMapper Mapper { get; set; }
        private ParsedType InitialTypeInfo { get; set; }
        private IDictionary<string, ParsedPropertyBase> InitialPropertyMap { get; set; }

        /// <summary>
        /// Copies from Instance into target. Only properties still in the filtered map are read,
        /// and all of target's parsed properties can receive values.
        /// </summary>
        public TypeAutoMap<T> To(object target)
        {
            Copy(InitialPropertyMap, Instance, Mapper.GetParsedTypeInfo(target.GetType()).PropertyMap, target, Mapper.Configuration.FuzzyNameResolver);
            return this;
        }

        /// <summary>
        /// The reverse direction: all of target's properties are read, and only those still in the
        /// filtered map are written into Instance.
        /// </summary>
        public TypeAutoMap<T> From(object target)
        {
            Copy(Mapper.GetParsedTypeInfo(target.GetType()).PropertyMap, target, InitialPropertyMap, Instance, Mapper.Configuration.FuzzyNameResolver);
            return this;
        }

        public TNew ToNew<TNew>() where TNew : class
        {
            // The true argument allows a non-public parameterless constructor.
            var toNew = Activator.CreateInstance(typeof(TNew), true) as TNew;
            To(toNew);
            return toNew;
        }

        /// <summary>
        /// Builds a new map holding the properties for which ignore returns false, keyed by
        /// QueryParameterName, and then replaces the old map instead of editing it.
        /// </summary>
        public TypeAutoMap<T> Ignoring(Func<PropertyInfo, bool> ignore)
        {
            var map = InitialTypeInfo.CreatePropertyDictionary();

            foreach (var property in InitialPropertyMap.Values.Where(x => !ignore(x.PropertyInfo)))
                map.Add(property.QueryParameterName, property);

            InitialPropertyMap = map;

            return this;
        }

        /// <summary>
        /// Drops properties whose DeclaringType is exactly TIgnore. Properties that T declares
        /// itself, or inherits from types other than TIgnore, stay.
        /// </summary>
        public TypeAutoMap<T> Ignoring<TIgnore>()
        {
            var map = InitialTypeInfo.CreatePropertyDictionary();

            foreach (var property in InitialPropertyMap.Values.Where(x => x.PropertyInfo.DeclaringType != typeof(TIgnore)))
                map.Add(property.QueryParameterName, property);

            InitialPropertyMap = map;

            return this;
        }

        public TypeAutoMap<T> Ignoring<TProperty>(Expression<Func<T, TProperty>> action)
        {
            // Only a plain member access such as x => x.Name passes. When TProperty is object and
            // the property is a value type, the body is a conversion rather than a
            // MemberExpression, so it is rejected.
            var memberExpression = action.Body as MemberExpression;

            if(memberExpression == null || memberExpression.Member.MemberType != MemberTypes.Property)
                throw new ArgumentException(Text.expression_must_be_property, "action");

            // The map is keyed by query parameter name, which may differ from the member name, so
            // the entries are found by their property; a property not in the map is ignored.
            foreach (var key in InitialPropertyMap.Where(x => x.Value.PropertyInfo.Name == memberExpression.Member.Name).Select(x => x.Key).ToList())
                InitialPropertyMap.Remove(key);

            return this;
        }

        /// <summary>
        /// Static form of To for any pair of objects: source is read through usingMap's filtered
        /// map, and target through its own parsed type.
        /// </summary>
        protected internal static void CopyTo(TypeAutoMap<T> usingMap, object source, object target)
        {
            usingMap.Copy(usingMap.InitialPropertyMap, source, usingMap.Mapper.GetParsedTypeInfo(target.GetType()).PropertyMap, target, usingMap.Mapper.Configuration.FuzzyNameResolver);
        }

        /// <summary>
        /// Here the filtered map describes target, the object being written, while source is read
        /// through its own parsed type.
        /// </summary>
        protected internal static void CopyFrom(TypeAutoMap<T> usingMap, object target, object source)
        {
            usingMap.Copy(usingMap.Mapper.GetParsedTypeInfo(source.GetType()).PropertyMap, source, usingMap.InitialPropertyMap, target, usingMap.Mapper.Configuration.FuzzyNameResolver);
        }
  
        protected void Copy(IDictionary<string, ParsedPropertyBase> sourceMap, object sourceInstance, IDictionary<string, ParsedPropertyBase> targetMap, object targetInstance, IFuzzyNameResolver nameResolver)
        {
            var resolver = new NameResolver(TypeMapper.Materialize(sourceMap, sourceInstance), targetInstance, null, targetMap, nameResolver);
            resolver.Resolve();

            ParsedPropertyBase property;

            // Each resolved key is looked up in targetMap, and keys missing there are skipped
            // without error.
            foreach (var resolved in resolver.ResolvedPropertyNames)
                if(targetMap.TryGetValue(resolved.Key, out property))
                {
                    // With SkipCollections set, collection properties on the target are left
                    // untouched.
                    if(Mapper.SkipCollections && property.IsCollection)
                        continue;

                    try
                    {
                        property.SetValue(targetInstance, resolved.Value);
                    }
                    catch(Exception)
                    {
                        // When SupressConversionExceptions is set, a failing converter or setter
                        // leaves that one property as it was and the loop continues. Otherwise the
                        // first failure ends the copy, and properties set before it keep their new
                        // values.
                        if(!Mapper.SupressConversionExceptions)
                            throw;
                    }
                }
        }
    }
}
