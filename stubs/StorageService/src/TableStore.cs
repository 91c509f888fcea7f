// Stand-in for the Windows Azure storage service: the tables of one account, kept in memory and
// written to the data folder (<account>/tables/<encoded table>.json) after each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.StandIn;

namespace StorageService
{
    /// <summary>
    /// Holds each table's entities in memory, sorted by an ordinal key made of the partition key, a
    /// zero character and the row key, after reading every table file in the account folder at
    /// construction. A table's file is written only by CreateTable and Save. Nothing here takes a
    /// lock; SyncRoot exposes the table map for callers to lock on.
    /// </summary>
    public class Property
    {
        public string Type;   // Edm type, null for Edm.String
        public string Value;  // null for a null value
    }

    public class Entity
    {
        public string PartitionKey, RowKey, ETag;
        public DateTime Timestamp;
        public Dictionary<string, Property> Properties = new Dictionary<string, Property>();
    }

    public class ServiceException : Exception
    {
        public ServiceException(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        public int Status { get; private set; }
        public string Code { get; private set; }
    }

    public class TableStore
    {
        private readonly string _folder;
        private readonly Dictionary<string, SortedDictionary<string, Entity>> _tables = new Dictionary<string, SortedDictionary<string, Entity>>(StringComparer.OrdinalIgnoreCase);

        public TableStore(string account)
        {
            _folder = LocalStorage.AccountFolder(account, "tables");
            Directory.CreateDirectory(_folder);
            foreach (var file in Directory.GetFiles(_folder, "*.json"))
            {
                var entities = LocalStorage.ReadJson<List<Entity>>(file) ?? new List<Entity>();
                _tables[LocalStorage.Decode(Path.GetFileNameWithoutExtension(file))] = new SortedDictionary<string, Entity>(entities.ToDictionary(Key), StringComparer.Ordinal);
            }
        }

        public object SyncRoot { get { return _tables; } }

        /// <summary>
        /// Orders by partition key, then row key.
        /// </summary>
        public static string Key(Entity entity)
        {
            return Key(entity.PartitionKey, entity.RowKey);
        }

        public static string Key(string partitionKey, string rowKey)
        {
            return partitionKey + "\u0000" + rowKey;
        }

        public IEnumerable<string> TableNames { get { return _tables.Keys.OrderBy(n => n, StringComparer.Ordinal).ToList(); } }

        public void CreateTable(string name)
        {
            if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0]) || !name.All(char.IsLetterOrDigit) || name.Length < 3 || name.Length > 63)
                throw new ServiceException(400, "InvalidResourceName", "The specifed resource name contains invalid characters.");
            if (_tables.ContainsKey(name))
                throw new ServiceException(409, "TableAlreadyExists", "The table specified already exists.");
            _tables[name] = new SortedDictionary<string, Entity>(StringComparer.Ordinal);
            Save(name);
        }

        public void DeleteTable(string name)
        {
            Table(name);
            File.Delete(PathOf(name));
            _tables.Remove(name);
        }

        public SortedDictionary<string, Entity> Table(string name)
        {
            SortedDictionary<string, Entity> table;
            if (!_tables.TryGetValue(name, out table))
                throw new ServiceException(404, "TableNotFound", "The table specified does not exist.");
            return table;
        }

        public Entity Get(string table, string partitionKey, string rowKey)
        {
            Entity entity;
            if (!Table(table).TryGetValue(Key(partitionKey, rowKey), out entity))
                throw new ServiceException(404, "ResourceNotFound", "The specified resource does not exist.");
            return entity;
        }

        /// <summary>
        /// Unlike the service, where a change lasts once it succeeds, Insert, Update and Delete
        /// change only memory here. The table file keeps its old rows until Save is called.
        /// </summary>
        public void Insert(string table, Entity entity)
        {
            var rows = Table(table);
            if (entity.PartitionKey == null || entity.RowKey == null)
                throw new ServiceException(400, "PropertiesNeedValue", "The values are not specified for all properties in the entity.");
            if (rows.ContainsKey(Key(entity)))
                throw new ServiceException(409, "EntityAlreadyExists", "The specified entity already exists.");
            Stamp(entity);
            rows[Key(entity)] = entity;
        }

        /// <summary>
        /// Replaces, or with merge adds to, the stored properties; ifMatch is "*" or the stored ETag.
        /// </summary>
        public Entity Update(string table, Entity entity, string ifMatch, bool merge)
        {
            var stored = Get(table, entity.PartitionKey, entity.RowKey);
            CheckETag(stored, ifMatch);
            if (merge)
                foreach (var property in stored.Properties.Where(p => !entity.Properties.ContainsKey(p.Key)))
                    entity.Properties[property.Key] = property.Value;
            Stamp(entity);
            Table(table)[Key(entity)] = entity;
            return entity;
        }

        public void Delete(string table, string partitionKey, string rowKey, string ifMatch)
        {
            var stored = Get(table, partitionKey, rowKey);
            CheckETag(stored, ifMatch);
            Table(table).Remove(Key(stored));
        }

        public void Save(string table)
        {
            LocalStorage.WriteJson(PathOf(table), Table(table).Values.ToList());
        }

        private string PathOf(string table)
        {
            var canonical = _tables.Keys.FirstOrDefault(k => string.Equals(k, table, StringComparison.OrdinalIgnoreCase)) ?? table;
            return Path.Combine(_folder, LocalStorage.Encode(canonical) + ".json");
        }

        private static void CheckETag(Entity stored, string ifMatch)
        {
            if (!string.IsNullOrEmpty(ifMatch) && ifMatch != "*" && ifMatch != stored.ETag)
                throw new ServiceException(412, "UpdateConditionNotSatisfied", "The update condition specified in the request was not satisfied.");
        }

        private static void Stamp(Entity entity)
        {
            entity.Timestamp = DateTime.UtcNow;
            entity.Properties.Remove("Timestamp");
            entity.ETag = "W/\"datetime'" + Uri.EscapeDataString(entity.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")) + "'-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "\"";
        }
    }
}
