/*
 * Restores a table from backup blocks stored as compressed XML. RestoreBlock downloads one block,
 * inflates it and loads a document whose Block root holds Batch elements, each sent as one batch
 * through a new table context. Each entity keeps its saved Atom entry, and the WritingEntity
 * handler swaps the generated properties for the saved ones. If a batch fails because an entity
 * already exists, its entities go through InsertOrUpdateBatch instead.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Microsoft.WindowsAzure.StorageClient;
using JalneBex.Storage.DataServicesUtils;
using WelteLio.Backup.Impl;
using WelteLio.Storage;

namespace WelteLio.Backup
{
    public class XmlTableRestore : TableRestoreBase
    {
        /// <summary>
        /// Atom and data services namespaces, used to find entries, properties and key fields.
        /// </summary>
        public static readonly XNamespace AtomNamespace = "http://www.w3.org/2005/Atom";
        public static readonly XNamespace AstoriaDataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public static readonly XNamespace AstoriaMetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        public XmlTableRestore(TableBackupBlobNameProvider blobNameProvider, string tableName)
            : base(blobNameProvider, tableName)
        {}

        protected override void RestoreBlock(CloudTableClient tableClient, ListBlockItem block, HttpWebRequest request)
        {
            XDocument xdoc;

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var raw = response.GetResponseStream())
            using (var buffer = DefaultBackupAccountProvider.Default.CreateBuffer())
            using (var compressed = buffer.InflateStream(raw))
                xdoc = XDocument.Load(new XmlTextReader(compressed));

            // A document without a Block root restores nothing.
            var blockNode = xdoc.Element("Block");
            if (blockNode == null)
                return;

            foreach (var batchNode in blockNode.Elements("Batch"))
                ExecuteBatch(tableClient, batchNode);
        }

        protected override TableServiceContext CreateTableContext(CloudTableClient tableClient)
        {
            var tableContext = base.CreateTableContext(tableClient);

            tableContext.WritingEntity += OnWritingEntity;

            return tableContext;
        }

        void ExecuteBatch(CloudTableClient tableClient, XContainer batchNode)
        {
            // A new context per batch keeps each batch's entities apart; CreateTableContext also
            // hooks OnWritingEntity.
            var entityTableContext = CreateTableContext(tableClient);

            var entries = batchNode.Elements(AtomNamespace + "entry");
            foreach (var entry in entries)
            {
                var properties = entry.Elements(AtomNamespace + "content").Elements(AstoriaMetadataNamespace + "properties").FirstOrDefault();
                var partitionKeyNode = properties.Element(AstoriaDataNamespace + "PartitionKey");
                var rowKeyNode = properties.Element(AstoriaDataNamespace + "RowKey");
                var timestampNode = properties.Element(AstoriaDataNamespace + "Timestamp");
                // A missing key field becomes an empty string and a missing Timestamp the current
                // UTC time; the whole entry is kept for OnWritingEntity.
                var entity = new XmlBackupEntity
                    {
                        PartitionKey = partitionKeyNode != null ? partitionKeyNode.Value : string.Empty,
                        RowKey = rowKeyNode != null ? rowKeyNode.Value : string.Empty,
                        Timestamp = timestampNode != null ? DateTime.Parse(timestampNode.Value) : DateTime.UtcNow,
                        EntryElement = entry
                    };

                entityTableContext.AddObject(TableName, entity);
            }

            try
            {
                // Sends the added entities as a batch, retrying with an exponential policy.
                entityTableContext.BatchWithRetries(TableStorageUtils.RetryExponential(), true);
            }
            catch (Exception ex)
            {
                // Track if the exception is becuase the entity already exists

                if (!DataServiceDbContext.IsEntityAlreadyExistException(ex))
                    throw;

                // Retries the context's tracked entities through InsertOrUpdateBatch.
                InsertOrUpdateBatch(tableClient, entityTableContext.Entities);
            }
        }

        /// <summary>
        /// Runs as each entity is serialized: removes the generated properties element and, for an
        /// XmlBackupEntity, adds the one from its saved entry, so other entity types are written
        /// without properties.
        /// </summary>
        static void OnWritingEntity(object sender, ReadingWritingEntityEventArgs args)
        {
            var content = args.Data.Element(AtomNamespace + "content");

            if (content == null)
                return;

            var xmlBackupEntity = args.Entity as XmlBackupEntity;

            var properties = content.Element(AstoriaMetadataNamespace + "properties");
            if (properties != null)
                properties.Remove();

            if (xmlBackupEntity == null)
                return;

            var newProperties = xmlBackupEntity.EntryElement.Elements(AtomNamespace + "content")
                .Elements(AstoriaMetadataNamespace + "properties").FirstOrDefault();

            // XContainer.Add ignores null, so an entry without saved properties leaves content
            // empty.
            content.Add(newProperties);
        }
    }
}
