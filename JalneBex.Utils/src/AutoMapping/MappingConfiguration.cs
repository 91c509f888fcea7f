/*
 * Holds the settings a mapping run reads, seeded with defaults by the constructor and changed
 * through chained Configure calls that each return the same instance. The default attribute pool
 * starts with five attribute values, and Configure(Attribute) adds further entries to that same
 * pool. The string encoder and fuzzy name resolver stay null until they are configured.
 */
using System;
using JalneBex.Utils.AutoMapping.Helpers;
using JalneBex.Utils.AutoMapping.Impl;
using JalneBex.Utils.AutoMapping.Interfaces;
using JalneBex.Utils.AutoMapping.Attributes;

namespace JalneBex.Utils.AutoMapping
{
    public class MappingConfiguration
    {
        public MappingConfiguration()
        {
            TreatByteArrayAsScalarType = true;
            // The converter factory is also what ConvertToStringHelper depends on, so replacing it
            // through Configure changes how values are turned into strings.
            ConverterFactory = new DefaultConverterFactory();
            DefaultAttributes = new DefaultAttributePool();

            DefaultAttributes.Add(new AllPropertiesRequiredAttribute(false));
            DefaultAttributes.Add(new DestinationPropertyMustExistAttribute(false));
            DefaultAttributes.Add(new CaseSensitivePropertyMappingNameAttribute(false));
            DefaultAttributes.Add(new SkipUnsupportedTypesAttribute(true));
            // Collection adding is off by default here, even though the attribute's parameterless
            // constructor turns it on.
            DefaultAttributes.Add(new TryAddToCollectionAttribute(false));
        }

        public bool TreatByteArrayAsScalarType { get; set; }
        public IStringEncoder StringEncoder { get; private set; }
        public IConverterFactory ConverterFactory { get; private set; }
        public IFuzzyNameResolver FuzzyNameResolver { get; private set; }

        internal DefaultAttributePool DefaultAttributes { get; private set; }

        public MappingConfiguration Configure(Attribute defaultAttribute)
        {
            DefaultAttributes.Add(defaultAttribute);
            return this;
        }

        public MappingConfiguration Configure(IConverterFactory factory)
        {
            ConverterFactory = factory;
            return this;
        }

        public MappingConfiguration Configure(IStringEncoder stringEncoder)
        {
            StringEncoder = stringEncoder;
            return this;
        }

        public MappingConfiguration Configure(IFuzzyNameResolver fuzzyNameResolver)
        {
            FuzzyNameResolver = fuzzyNameResolver;
            return this;
        }

        /// <summary>
        /// Asks the current converter factory for a converter that targets string and casts
        /// whatever it returns to string, so it relies on the factory supplying such a converter.
        /// </summary>
        public string ConvertToStringHelper(object value)
        {
            return (string)ConverterFactory.TryGetConverter(typeof (string)).Invoke(value);
        }
    }
}
