/*
 * Table entity keyed by PartitionKey and RowKey that keeps its raw Atom entry as an XElement,
 * which it wraps in an AtomAccessor on request.
 */
using System;
using System.Data.Services.Common;
using System.Xml.Linq;

namespace WelteLio.Storage
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public class XmlTableServiceEntity
    {
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public DateTime Timestamp { get; set; }
        
        public virtual XElement EntryElement { get; set; }

        public AtomAccessor GetAtomAccessor()
        {
            return new AtomAccessor(EntryElement);
        }
    }
}
