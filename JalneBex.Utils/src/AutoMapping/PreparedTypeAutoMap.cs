/*
 * Wraps one TypeAutoMap<T> built without a source object, so its ignore rules are set once and
 * then reused for any number of source and target pairs. The Ignoring calls return this so they
 * can be chained, and the mapping methods pass the inner map to the static CopyTo and CopyFrom
 * together with the objects supplied.
 */
using System;
using System.Linq.Expressions;

namespace JalneBex.Utils.AutoMapping
{
    public class PreparedTypeAutoMap<T>
        where T : class
    {
        public PreparedTypeAutoMap(TypeMapper mapper)
        {
            // No source instance: MapTo and MapFrom hand in their own objects.
            InnerAutoMap = new TypeAutoMap<T>(mapper, null);
        }

        protected TypeAutoMap<T> InnerAutoMap { get; set; }

        public PreparedTypeAutoMap<T> Ignoring<TIgnore>()
        {
            InnerAutoMap.Ignoring<TIgnore>();
            
            return this;
        }

        public PreparedTypeAutoMap<T> Ignoring<TProperty>(Expression<Func<T, TProperty>> action)
        {
            InnerAutoMap.Ignoring(action);
            
            return this;
        }

        public TTarget MapTo<TTarget>(T source, TTarget target)
            where TTarget : class
        {
            TypeAutoMap<T>.CopyTo(InnerAutoMap, source, target);

            return target;
        }

        public TTarget MapToNew<TTarget>(T source)
            where TTarget : class
        {
            // Passing true lets Activator use a non-public parameterless constructor, and the "as"
            // cast hands that new object to MapTo.
            return MapTo(source, Activator.CreateInstance(typeof(TTarget), true) as TTarget);
        }

        /// <summary>
        /// Here T is the object being filled and TTarget supplies the values, the reverse of MapTo.
        /// </summary>
        public T MapFrom<TTarget>(T target, TTarget source)
            where TTarget : class
        {
            TypeAutoMap<T>.CopyFrom(InnerAutoMap, target, source);

            return target;
        }
    }
}
