/*
 * Marks a property with a name, stored as given (null included) and returned unchanged by Name.
 */
using System;

namespace JalneBex.Utils.AutoMapping.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class QueryParameterNameAttribute : Attribute
    {
        private readonly string _name;

        public QueryParameterNameAttribute(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }
}
