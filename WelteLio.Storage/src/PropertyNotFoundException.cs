/*
 * Exception for a property name that cannot be found, keeping the name in PropertyName; because it
 * derives from InvalidOperationException, handlers for that type also catch it.
 */
using System;
using System.Runtime.Serialization;

namespace WelteLio.Storage
{
    public class PropertyNotFoundException : InvalidOperationException
    {
        public string PropertyName { get; set; }

        public PropertyNotFoundException() { }
        public PropertyNotFoundException(string propertyName, string message) : base(message) { PropertyName = propertyName; }
        public PropertyNotFoundException(string propertyName, string message, Exception innerException) : base(message, innerException) { PropertyName = propertyName; }
        protected PropertyNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
