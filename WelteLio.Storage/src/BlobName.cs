/*
 * Turns objects into blob paths and back: a subclass marks public properties with
 * BlobNamePartAttribute, and the full name is ContainerName followed by each marked value, joined
 * by "/" and lowercased. A NameProcessor is built by reflection once per concrete type and cached,
 * and it fixes the order of the parts: properties of base classes come before those of derived
 * classes, and within one declaring type they are sorted by the attribute's Index. Values are
 * written through the Converters table or ToString. They are read back through the Parsers table
 * or Convert.ChangeType, so both directions must agree for a name to round-trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WelteLio.Storage
{
    [Serializable]
    public abstract class BlobName
    {
        /// <summary>
        /// Contains "-" but no "/", so a formatted time stays a single name part; "ffff" keeps
        /// ten-thousandths of a second, and anything finer is lost on the way back.
        /// </summary>
        public const string DateFormatInBlobName = "yyyy-MM-dd-HH-mm-ss-ffff";

        /// <summary>
        /// Keyed by exact runtime type and filled only in the static constructor, so lookups need
        /// no locking; types without an entry fall back to ToString or Convert.ChangeType.
        /// </summary>
        private static readonly Dictionary<Type, Func<object, string>> Converters = new Dictionary<Type, Func<object, string>>();
        private static readonly Dictionary<Type, Func<string, object>> Parsers = new Dictionary<Type, Func<string, object>>();

        private static readonly JalneBex.Utils.SynchronizedCache<Type, NameProcessor> NameProcessors = new JalneBex.Utils.SynchronizedCache<Type, NameProcessor>();

        static BlobName()
        {
            Converters.Add(typeof(Guid), o => ((Guid)o).ToString());
            Parsers.Add(typeof(Guid), s => new Guid(s));

            // The value is converted to UTC before formatting, so the same instant gives the same
            // name whatever the machine's time zone.
            Converters.Add(typeof(DateTime), o => ((DateTime)o).ToUniversalTime().ToString(DateFormatInBlobName, CultureInfo.InvariantCulture));
            Parsers.Add(typeof(DateTime), s => DateTime.ParseExact(s, DateFormatInBlobName, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal));

            Converters.Add(typeof(DateTimeOffset), o => ((DateTimeOffset)o).UtcDateTime.ToString(DateFormatInBlobName, CultureInfo.InvariantCulture));
            Parsers.Add(typeof(DateTimeOffset), s => new DateTimeOffset(DateTime.SpecifyKind(DateTime.ParseExact(s, DateFormatInBlobName, CultureInfo.InvariantCulture), DateTimeKind.Utc)));
        }

        public string ContainerName { get; set; }

        /// <summary>
        /// Same parts as FullName but without the container prefix, for example "a/b" where
        /// FullName gives "container/a/b".
        /// </summary>
        public string Name { get { return GetNameProcessor(GetType()).MakeBlobNameOnly(this); } }

        public string FullName { get { return ToString(); } }

        public static T Parse<T>(string value) where T : BlobName
        {
            // The true argument lets Activator use a non-public parameterless constructor, so
            // subclasses can hide theirs and still be parsed.
            var result = (T) Activator.CreateInstance(typeof (T), true);
            result.Parse(value);
            return result;
        }

        public void Parse(string value)
        {
            GetNameProcessor(GetType()).Parse(this, value);
        }

        public override string ToString()
        {
            return GetNameProcessor(GetType()).MakeFullName(this);
        }

        private static NameProcessor GetNameProcessor(Type type)
        {
            return NameProcessors.FetchOrCreateItem(type, () => new NameProcessor(type));
        }

        private class NameProcessor
        {
            private const string Delimiter = "/";

            private PropertyInfo[] Properties { get; set; }

            public NameProcessor(IReflect type)
            {
                // Only properties carrying BlobNamePartAttribute become parts. Grouping by
                // DeclaringType and sorting with InheritanceComparer puts inherited parts first,
                // so a subclass appends parts after its base's parts and does not interleave with
                // them.
                Properties = 
                    type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
                        .Where(f => f.GetCustomAttributes(typeof(BlobNamePartAttribute), true).Any())
                        .GroupBy(f => f.DeclaringType)
                        .OrderBy(g => g.Key, new InheritanceComparer())
                        .Select(g => g.OrderBy(f => ((BlobNamePartAttribute)f.GetCustomAttributes(typeof (BlobNamePartAttribute), true).First()).Index))
                        .SelectMany(f => f)
                        .ToArray();
            }

            public string MakeFullName(BlobName instance)
            {
                // 1024 is only the starting capacity; longer names still build.
                var builder = new StringBuilder(instance.ContainerName, 1024);

                foreach (var property in Properties)
                {
                    builder.Append(Delimiter).Append(MakeValue(property.GetValue(instance, null)));
                }

                // Lowercasing covers the container and every part, so string parts read back by
                // Parse come out lowercase.
                return builder.ToString().ToLower();
            }

            public string MakeBlobNameOnly(BlobName instance)
            {
                var builder = new StringBuilder(1024);

                for (var i = 0; i < Properties.Length; i++)
                {
                    var property = Properties[i];

                    // The delimiter goes only between parts, so a type with a single part yields
                    // that value alone.
                    if (i > 0) builder.Append(Delimiter);
                    builder.Append(MakeValue(property.GetValue(instance, null)));
                }

                return builder.ToString().ToLower();
            }

            public void Parse(BlobName instance, string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentNullException("value");

                // Empty entries are dropped, so a leading, trailing or doubled "/" is ignored,
                // while a "/" inside a value splits it and changes the count.
                var parts = value.Split(new[] { Delimiter }, StringSplitOptions.RemoveEmptyEntries);

                // With two marked properties, "box/x/y" gives 3 parts and passes; "box/x" gives 2
                // and throws.
                if (parts.Length != (Properties.Length + 1))
                    throw new ArgumentException(Resources.Text.wrong_number_of_items, "value");

                // The first segment is always the container; segment i fills the property at
                // position i-1 in the same order MakeFullName used.
                instance.ContainerName = parts[0];

                for (var i = 1; i < parts.Length; i++)
                {
                    Properties[i-1].SetValue(instance, ParseValue(parts[i], Properties[i-1].PropertyType), null);
                }
            }

            private static string MakeValue(object value)
            {
                // Property values must be non-null, since GetType is called before anything else.
                var type = value.GetType();

                if(value is string)
                    return value as string;

                Func<object, string> converter;

                // The lookup uses the value's runtime type, so a boxed Guid or DateTime finds its
                // converter even when the property is declared as object.
                return !Converters.TryGetValue(type, out converter) 
                    ? value.ToString() 
                    : converter(value);
            }

            private static object ParseValue(string value, Type expectedType)
            {
                if (expectedType == typeof(string))
                    return value;

                Func<string, object> parser;

                // Lookup is by the declared property type, unlike MakeValue, so a property
                // declared as object takes the Convert.ChangeType path.
                return !Parsers.TryGetValue(expectedType, out parser)
                    ? Convert.ChangeType(value, expectedType)
                    : parser(value);
            }
        }

        private class InheritanceComparer : IComparer<Type>
        {
            public int Compare(Type x, Type y)
            {
                // Returns 1 when x derives from y, which sorts derived types after their bases.
                if (x.Equals(y))
                    return 0;

                return x.IsSubclassOf(y) ? 1 : -1;
            }
        }
    }
}
