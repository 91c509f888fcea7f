/*
 * Reads and edits the typed properties of one Atom entry in the ADO.NET data-services format. Both
 * constructors find the entry's content/m:properties element once, and every later call works on
 * that element. Reads go through AsString, which returns null for elements marked m:null="true";
 * typed reads and writes convert through the shared static Converters. Every write first checks
 * IsProtectedProperty and returns false instead of throwing, and keeps the m:type attribute in
 * step through SetTypeAttribute. Edits change the XElement tree in place, so an entry passed to
 * the XElement constructor is changed for its caller too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;
using JalneBex.Storage.DataServicesUtils;
using JalneBex.Utils.AutoMapping;
using JalneBex.Utils.AutoMapping.Impl;
using WelteLio.Storage.Resources;

namespace WelteLio.Storage
{
    public class AtomAccessor
    {
        public static readonly XNamespace AtomNamespace = "http://www.w3.org/2005/Atom";
        public static readonly XNamespace AstoriaDataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public static readonly XNamespace AstoriaMetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        public XElement EntryNode { get; private set; }
        public XElement PropertiesNode { get; private set; }
        public bool ProtectBaseProperties { get; set; }
        /// <summary>
        /// Static and shared: replacing it changes conversion for every accessor in the process.
        /// </summary>
        public static DefaultConverterFactory Converters { get; set;  }

        static AtomAccessor()
        {
            Converters = new DefaultConverterFactory();
        }

        public AtomAccessor(string xml)
        {
            using(var reader = new StringReader(xml))
            {
                // The document root must be an Atom entry element; Element only looks at the root,
                // not at anything deeper.
                EntryNode = XDocument.Load(reader).Element(AtomNamespace + "entry");
            }
            Initialize();
        }

        public AtomAccessor(XElement entryNode)
        {
            EntryNode = entryNode;
            // Must run after EntryNode is set, because it searches beneath it for the properties
            // element.
            Initialize();
        }

        public string AsString(string propertyName)
        {
            // The lookup is an exact, case-sensitive match of the name in the data namespace.
            var propertyNode = PropertiesNode.Element(AstoriaDataNamespace + propertyName);
            if(propertyNode == null)
                throw new PropertyNotFoundException(propertyName, "");

            if(propertyNode.HasAttributes && IsValueNull(propertyNode))
                return null;

            return propertyNode.Value;
        }

        public string AsString<TEntity, TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression)
        {
            return AsString(GetPropertyInfo(propertyExpression).Name);
        }

        public T GetValue<T>(string propertyName)
        {
            // A null property gives default(T), so GetValue<int> returns 0 for a property marked
            // null; use a nullable T to tell the two apart.
            var value = AsString(propertyName);
            if(value != null)
                return Converters.ConvertTo<T>(value);

            return default(T);
        }

        public TProperty GetValue<TEntity, TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression)
        {
            return GetValue<TProperty>(GetPropertyInfo(propertyExpression).Name);
        }

        public IDictionary<string, object> GetAllValues()
        {
            var allValues = new Dictionary<string, object>();

            // Children outside the data namespace are skipped by TryGetValue, and a repeated local
            // name keeps the last value seen.
            foreach(var node in PropertiesNode.Elements())
            {
                object value;
                if(!TryGetValue(node, out value))
                    continue;

                allValues[node.Name.LocalName] = value;
            }

            return allValues;
        }

        /// <summary>
        /// Returns false when the property is protected or absent; it never creates an element.
        /// </summary>
        public bool Update(string propertyName, string value, Type asType)
        {
            if(IsProtectedProperty(propertyName))
                return false;

            var propertyNode = PropertiesNode.Element(AstoriaDataNamespace + propertyName);
            return propertyNode != null && Update(propertyNode, value, asType);
        }

        public bool Update<T>(string propertyName, T value)
        {
            // The static type T, not the runtime type of value, picks the m:type, so a T outside
            // SetTypeAttribute's list throws there.
            return Update(propertyName, Converters.ConvertTo<string>(value), typeof(T));
        }

        public bool Update<TEntity, TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression, TProperty value)
        {
            return Update(GetPropertyInfo(propertyExpression).Name, Converters.ConvertTo<string>(value), typeof(TProperty));
        }

        public bool Add(string propertyName, string value, Type asType)
        {
            if(IsProtectedProperty(propertyName))
                return false;

            // This holds the full namespaced XName, not just the local part.
            var localName = AstoriaDataNamespace + propertyName;
            var propertyNode = PropertiesNode.Element(localName);
            if(propertyNode != null)
                return false;

            if(value == null)
            {
                // The empty string is needed because SetElementValue with null would remove the
                // element instead of creating it; the null state is carried by m:null.
                PropertiesNode.SetElementValue(localName, "");
                propertyNode = PropertiesNode.Element(localName);
                propertyNode.SetAttributeValue(AstoriaMetadataNamespace + "null", "true");
            }
            else
            {
                PropertiesNode.SetElementValue(localName, value);
                propertyNode = PropertiesNode.Element(localName);
            }

            // Here a null asType or string clears m:type, so an added string property carries no
            // type attribute.
            SetTypeAttribute(propertyNode, asType);

            return true;
        }

        public bool Add<T>(string propertyName, T value)
        {
            return Add(propertyName, Converters.ConvertTo<string>(value), typeof(T));
        }

        public bool Add<TEntity, TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression, TProperty value)
        {
            return Add(GetPropertyInfo(propertyExpression).Name, Converters.ConvertTo<string>(value), typeof(TProperty));
        }

        public bool AddOrUpdate(string propertyName, string value, Type asType)
        {
            if(IsProtectedProperty(propertyName))
                return false;

            // Add returns false when the element already exists, and only then does Update
            // overwrite it.
            return Add(propertyName, value, asType) || Update(propertyName, value, asType);
        }

        public bool AddOrUpdate<T>(string propertyName, T value)
        {
            return AddOrUpdate(propertyName, Converters.ConvertTo<string>(value), typeof(T));
        }

        public bool AddOrUpdate<TEntity, TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression, TProperty value)
        {
            return AddOrUpdate(GetPropertyInfo(propertyExpression).Name, Converters.ConvertTo<string>(value), typeof(TProperty));
        }

        public bool Remove(string propertyName)
        {
            if(IsProtectedProperty(propertyName))
                return false;

            var propertyNode = PropertiesNode.Element(AstoriaDataNamespace + propertyName);
            if(propertyNode == null)
                return false;

            propertyNode.Remove();

            return true;
        }

        public bool Remove<TEntity, TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression)
        {
            return Remove(GetPropertyInfo(propertyExpression).Name);
        }

        public static MemberInfo GetPropertyInfo<TEntity, TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression)
        {
            // The body must be a plain member access, so a lambda with a cast such as x =>
            // (object)x.Id is wrapped in a Convert node and is rejected.
            var memberExpression = propertyExpression.Body as MemberExpression;

            // Fields are rejected too; only properties pass.
            if(memberExpression == null || memberExpression.Member.MemberType != MemberTypes.Property)
                throw new ArgumentException(Text.expression_must_be_property, "propertyExpression");

            return memberExpression.Member;
        }

        protected void Initialize()
        {
            // Key columns are protected by default; set this to false after construction to edit
            // them.
            ProtectBaseProperties = true;

            // If several properties elements exist, only the first is used.
            PropertiesNode = EntryNode.Elements(AtomNamespace + "content").Elements(AstoriaMetadataNamespace + "properties").FirstOrDefault();
            if(PropertiesNode == null)
                throw new InvalidOperationException(Text.cannot_find_properties_node);
        }

        protected bool IsProtectedProperty(string propertyName)
        {
            // Names are compared exactly, so "rowkey" is not protected.
            return ProtectBaseProperties && (propertyName == "PartitionKey" || propertyName == "RowKey" || propertyName == "Timestamp");
        }

        protected bool Update(XElement propertyNode, string value, Type asType)
        {
            if(value == null)
            {
                // Content that is only whitespace is left as it is; only real text is cleared.
                if(!string.IsNullOrWhiteSpace(propertyNode.Value))
                    propertyNode.SetValue("");

                propertyNode.SetAttributeValue(AstoriaMetadataNamespace + "null", "true");
            }
            else
            {
                propertyNode.SetValue(value);
                // Setting the attribute to null removes it, so a property that was null becomes
                // non-null.
                propertyNode.SetAttributeValue(AstoriaMetadataNamespace + "null", null);
            }

            // Unlike Add, a null asType leaves any existing m:type untouched.
            if(asType != null)
                SetTypeAttribute(propertyNode, asType);

            return true;
        }

        protected static bool IsValueNull(XElement propertyNode)
        {
            var isNullAttribute = propertyNode.Attribute(AstoriaMetadataNamespace + "null");
            // The match ignores case, so "TRUE" counts as null; any other value, such as "false",
            // does not.
            return isNullAttribute != null && string.Compare(isNullAttribute.Value, "true", StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        protected static bool TryGetValue(XElement element, out object value)
        {
            // Returning false makes GetAllValues skip the element instead of reporting it.
            if(element.Name.Namespace != AstoriaDataNamespace)
            {
                value = null;
                return false;
            }

            if(IsValueNull(element))
            {
                value = null;
                return true;
            }

            // Without m:type the raw text is returned as a string; for example m:type="Edm.Int32"
            // with text "42" yields a boxed int 42 through Converters.
            var typeAttribute = element.Attribute(AstoriaMetadataNamespace + "type");
            if(typeAttribute == null)
                value = element.Value;
            else if(string.Compare(typeAttribute.Value, "Edm.DateTime", StringComparison.InvariantCultureIgnoreCase) == 0)
                value = Converters.ConvertTo<DateTime>(element.Value);
            else if(string.Compare(typeAttribute.Value, "Edm.Guid", StringComparison.InvariantCultureIgnoreCase) == 0)
                value = Converters.ConvertTo<Guid>(element.Value);
            else if(string.Compare(typeAttribute.Value, "Edm.Int32", StringComparison.InvariantCultureIgnoreCase) == 0)
                value = Converters.ConvertTo<int>(element.Value);
            else if(string.Compare(typeAttribute.Value, "Edm.Int64", StringComparison.InvariantCultureIgnoreCase) == 0)
                value = Converters.ConvertTo<long>(element.Value);
            else if(string.Compare(typeAttribute.Value, "Edm.Boolean", StringComparison.InvariantCultureIgnoreCase) == 0)
                value = Converters.ConvertTo<bool>(element.Value);
            else if(string.Compare(typeAttribute.Value, "Edm.Double", StringComparison.InvariantCultureIgnoreCase) == 0)
                value = Converters.ConvertTo<double>(element.Value);
            else if(string.Compare(typeAttribute.Value, "Edm.Binary", StringComparison.InvariantCultureIgnoreCase) == 0)
                value = Converters.ConvertTo<byte[]>(element.Value);
            else
                value = element.Value;

            // An m:type not listed above also falls back to the raw string rather than failing.
            return true;
        }

        protected static void SetTypeAttribute(XElement element, Type asType)
        {
            // An untyped element is treated as a string, so string clears the attribute instead of
            // writing a type name.
            if(asType == null || asType == typeof(string))
            {
                element.SetAttributeValue(AstoriaMetadataNamespace + "type", null);
                return;
            }

            string asTypeName;

            // Nullable and non-nullable forms map to the same Edm name; byte[] is the only
            // reference type mapped, and any other type, such as float or decimal, throws.
            if(asType == typeof(DateTime) || asType == typeof(DateTime?))
                asTypeName = "Edm.DateTime";
            else if(asType == typeof(Guid) || asType == typeof(Guid?))
                asTypeName = "Edm.Guid";
            else if(asType == typeof(int) || asType == typeof(int?))
                asTypeName = "Edm.Int32";
            else if(asType == typeof(long) || asType == typeof(long?))
                asTypeName = "Edm.Int64";
            else if(asType == typeof(bool) || asType == typeof(bool?))
                asTypeName = "Edm.Boolean";
            else if(asType == typeof(double) || asType == typeof(double?))
                asTypeName = "Edm.Double";
            else if(asType == typeof(byte[]))
                asTypeName = "Edm.Binary";
            else
                throw new InvalidOperationException(string.Format(Text.unknown_type, asType, element.Name.LocalName));
                
            element.SetAttributeValue(AstoriaMetadataNamespace + "type", asTypeName);
        }
    }
}
