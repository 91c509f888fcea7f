/*
 * Entity shape for XML backups: the usual keys and timestamp, plus the raw feed entry XML, which
 * carries every other property untyped.
 */
using System.Data.Services.Common;
using System.Xml.Linq;
using JalneBex.Storage.DataServicesUtils;

namespace WelteLio.Backup.Impl
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public class XmlBackupEntity : ISimpleEntity
    {
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public System.DateTime Timestamp { get; set; }

        public XElement EntryElement { get; set; }
    }
}
