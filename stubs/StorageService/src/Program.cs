// Stand-in for the Windows Azure storage service, on loopback: the Table service's Atom protocol
// (tables, queries, inserts, updates, merges, deletes, $batch change sets, the service's error codes)
// and reads of blobs at their URIs (GET with Range), over the data folder that the Windows Azure SDK
// stand-in (stubs/WindowsAzure) uses. Any account: the first path segment names it.
// Usage: StorageService.exe [blobPort] [tablePort]   (default 10000 10002)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace StorageService
{
    public static class Program
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private const int PageSize = 1000;
        private static readonly Dictionary<string, TableStore> Accounts = new Dictionary<string, TableStore>();

        public static void Main(string[] args)
        {
            var blobPort = args.Length > 0 ? int.Parse(args[0]) : 10000;
            var tablePort = args.Length > 1 ? int.Parse(args[1]) : 10002;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + blobPort + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + tablePort + "/");
            listener.Start();
            Console.WriteLine("Storage service stand-in: blobs on 127.0.0.1:{0}, tables on 127.0.0.1:{1}, data in {2}",
                blobPort, tablePort, Microsoft.WindowsAzure.StandIn.LocalStorage.DataFolder);
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(context, context.Request.Url.Port == blobPort));
            }
        }

        /// <summary>
        /// No request is authenticated and the Authorization header is never read, unlike the
        /// storage service, which rejects table requests lacking a valid Shared Key signature.
        /// </summary>
        private static void Serve(HttpListenerContext context, bool blob)
        {
            var response = context.Response;
            try
            {
                var segments = context.Request.Url.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 2);
                var account = segments[0];
                var path = segments.Length > 1 ? segments[1] : "";
                if (blob)
                    ServeBlob(context, account, path);
                else
                {
                    var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var result = Table(account, context.Request.HttpMethod, path, context.Request.Url.Query, context.Request.Headers, body,
                        context.Request.Url.GetLeftPart(UriPartial.Authority) + "/" + account + "/");
                    Write(response, result);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try { Write(response, Error(500, "InternalError", e.Message)); } catch (Exception) { }
            }
        }

        private static void ServeBlob(HttpListenerContext context, string account, string path)
        {
            // Every HTTP method is answered as a read here, and no Content-Type, ETag or
            // Last-Modified header is sent. The Blob service, by contrast, accepts writes and
            // returns those headers when a blob is read.
            var response = context.Response;
            var client = new CloudBlobClient("http://127.0.0.1/" + account, new StorageCredentialsAccountAndKey(account, ""));
            byte[] content;
            try
            {
                var stream = client.GetBlobReference(Uri.UnescapeDataString(path)).OpenRead();
                content = new byte[stream.Length];
                stream.Read(content, 0, content.Length);
            }
            catch (StorageClientException e)
            {
                Write(response, Error(404, e.ExtendedErrorInformation.ErrorCode, e.Message));
                return;
            }

            long start = 0, end = content.Length - 1;
            var range = Regex.Match(context.Request.Headers["Range"] ?? context.Request.Headers["x-ms-range"] ?? "", @"bytes=(\d+)-(\d*)");
            if (range.Success)
            {
                start = long.Parse(range.Groups[1].Value);
                if (range.Groups[2].Value.Length > 0)
                    end = Math.Min(end, long.Parse(range.Groups[2].Value));
                // A start beyond the blob's end gives a 206 with an empty body here, unlike the
                // Blob service, which answers 416.
                response.StatusCode = 206;
                response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", start, end, content.Length));
            }
            response.ContentLength64 = Math.Max(0, end - start + 1);
            response.OutputStream.Write(content, (int)start, (int)response.ContentLength64);
            response.Close();
        }

        private class Result
        {
            public int Status = 200;
            public string ContentType = "application/atom+xml;charset=utf-8";
            public string Body = "";
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        private static void Write(HttpListenerResponse response, Result result)
        {
            response.StatusCode = result.Status;
            // No x-ms-request-id header is sent, unlike the storage service, which adds one to
            // every response.
            response.AddHeader("DataServiceVersion", "1.0;");
            foreach (var header in result.Headers)
                response.AddHeader(header.Key, header.Value);
            var bytes = Encoding.UTF8.GetBytes(result.Body);
            if (bytes.Length > 0)
                response.ContentType = result.ContentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static Result Error(int status, string code, string message)
        {
            return new Result
            {
                Status = status,
                ContentType = "application/xml",
                Body = new XDocument(new XElement(M + "error", new XElement(M + "code", code),
                    new XElement(M + "message", new XAttribute(XNamespace.Xml + "lang", "en-US"), message))).ToString()
            };
        }

        private static TableStore Store(string account)
        {
            lock (Accounts)
            {
                TableStore store;
                if (!Accounts.TryGetValue(account, out store))
                    Accounts[account] = store = new TableStore(account);
                return store;
            }
        }

        /// <summary>
        /// One request of the Table service (also each operation of a $batch change set).
        /// </summary>
        private static Result Table(string account, string method, string path, string query, System.Collections.Specialized.NameValueCollection headers, string body, string baseUri)
        {
            var store = Store(account);
            try
            {
                if (path == "$batch")
                    return Batch(account, headers["Content-Type"], body, baseUri);

                var match = Regex.Match(Uri.UnescapeDataString(path), @"^([^(]+)(?:\((.*)\))?$");
                var set = match.Groups[1].Value;
                var keys = match.Groups[2].Value;
                var options = System.Web.HttpUtility.ParseQueryString(query ?? "");
                lock (store.SyncRoot)
                {
                    if (set == "Tables")
                        return Tables(store, method, keys, body, baseUri);

                    var ifMatch = headers["If-Match"];
                    if (method == "GET" && keys.Length == 0)
                        return Query(store, set, options, baseUri);

                    string partitionKey = null, rowKey = null;
                    if (keys.Length > 0)
                    {
                        var key = Regex.Match(keys, @"^PartitionKey='((?:[^']|'')*)',RowKey='((?:[^']|'')*)'$");
                        if (!key.Success)
                            return Error(400, "InvalidInput", "The key predicate is not valid: " + keys);
                        partitionKey = key.Groups[1].Value.Replace("''", "'");
                        rowKey = key.Groups[2].Value.Replace("''", "'");
                    }

                    switch (method)
                    {
                        case "GET":
                        {
                            var entity = store.Get(set, partitionKey, rowKey);
                            var result = Document(EntryXml(set, entity, baseUri));
                            result.Headers["ETag"] = entity.ETag;
                            return result;
                        }
                        case "POST":
                        {
                            var entity = ParseEntry(body);
                            store.Insert(set, entity);
                            store.Save(set);
                            var result = Document(EntryXml(set, entity, baseUri));
                            result.Status = 201;
                            result.Headers["ETag"] = entity.ETag;
                            result.Headers["Location"] = baseUri + EditLink(set, entity);
                            return result;
                        }
                        case "PUT":
                        case "MERGE":
                        {
                            var entity = ParseEntry(body);
                            entity.PartitionKey = partitionKey;
                            entity.RowKey = rowKey;
                            store.Update(set, entity, ifMatch, method == "MERGE");
                            store.Save(set);
                            var result = new Result { Status = 204 };
                            result.Headers["ETag"] = entity.ETag;
                            return result;
                        }
                        case "DELETE":
                            store.Delete(set, partitionKey, rowKey, ifMatch);
                            store.Save(set);
                            return new Result { Status = 204 };
                    }
                    return Error(405, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb.");
                }
            }
            catch (ServiceException e)
            {
                return Error(e.Status, e.Code, e.Message);
            }
        }

        private static Result Tables(TableStore store, string method, string keys, string body, string baseUri)
        {
            switch (method)
            {
                case "GET":
                    var feed = Feed("Tables", baseUri);
                    foreach (var name in store.TableNames)
                        feed.Add(TableEntry(name, baseUri));
                    return Document(feed);
                case "POST":
                    var tableName = XDocument.Parse(body).Descendants(D + "TableName").First().Value;
                    store.CreateTable(tableName);
                    return new Result { Status = 201, Body = new XDocument(TableEntry(tableName, baseUri)).ToString() };
                case "DELETE":
                    store.DeleteTable(keys.Trim('\''));
                    return new Result { Status = 204 };
            }
            return Error(405, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb.");
        }

        /// <summary>
        /// $filter and $top, at most PageSize rows a response; the rest is reached through the
        /// continuation headers (NextPartitionKey, NextRowKey).
        /// </summary>
        private static Result Query(TableStore store, string set, System.Collections.Specialized.NameValueCollection options, string baseUri)
        {
            var filter = Filter.Parse(options["$filter"]);
            var top = options["$top"] != null ? int.Parse(options["$top"]) : PageSize;
            IEnumerable<Entity> rows = store.Table(set).Values;
            if (options["NextPartitionKey"] != null)
            {
                var from = TableStore.Key(options["NextPartitionKey"], options["NextRowKey"] ?? "");
                rows = rows.Where(e => string.CompareOrdinal(TableStore.Key(e), from) >= 0);
            }
            var matches = rows.Where(filter).Take(Math.Min(top, PageSize) + 1).ToList();

            var feed = Feed(set, baseUri);
            foreach (var entity in matches.Take(Math.Min(top, PageSize)))
                feed.Add(EntryXml(set, entity, baseUri));
            var result = Document(feed);
            if (matches.Count > PageSize && top > PageSize)
            {
                result.Headers["x-ms-continuation-NextPartitionKey"] = matches[PageSize].PartitionKey;
                result.Headers["x-ms-continuation-NextRowKey"] = matches[PageSize].RowKey;
            }
            return result;
        }

        private static Result Document(XElement root)
        {
            return new Result { Body = new XDeclaration("1.0", "utf-8", "yes") + Environment.NewLine + root };
        }

        private static XElement Feed(string title, string baseUri)
        {
            return new XElement(Atom + "feed", new XAttribute(XNamespace.Xml + "base", baseUri),
                new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Atom + "title", new XAttribute("type", "text"), title),
                new XElement(Atom + "id", baseUri + title),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(Atom + "link", new XAttribute("rel", "self"), new XAttribute("title", title), new XAttribute("href", title)));
        }

        private static XElement TableEntry(string name, string baseUri)
        {
            return new XElement(Atom + "entry", new XAttribute(XNamespace.Xml + "base", baseUri),
                new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Atom + "id", baseUri + "Tables('" + name + "')"),
                new XElement(Atom + "title", new XAttribute("type", "text")),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", "Tables"), new XAttribute("href", "Tables('" + name + "')")),
                new XElement(Atom + "category", new XAttribute("term", "TableServiceEntities"), new XAttribute("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme")),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"),
                    new XElement(M + "properties", new XElement(D + "TableName", name))));
        }

        private static string EditLink(string set, Entity entity)
        {
            return set + "(PartitionKey='" + Uri.EscapeDataString(entity.PartitionKey.Replace("'", "''")) +
                   "',RowKey='" + Uri.EscapeDataString(entity.RowKey.Replace("'", "''")) + "')";
        }

        private static XElement EntryXml(string set, Entity entity, string baseUri)
        {
            var properties = new XElement(M + "properties",
                new XElement(D + "PartitionKey", entity.PartitionKey),
                new XElement(D + "RowKey", entity.RowKey),
                new XElement(D + "Timestamp", new XAttribute(M + "type", "Edm.DateTime"), entity.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")));
            foreach (var property in entity.Properties)
            {
                var element = new XElement(D + property.Key);
                if (property.Value.Type != null)
                    element.Add(new XAttribute(M + "type", property.Value.Type));
                if (property.Value.Value == null)
                    element.Add(new XAttribute(M + "null", "true"));
                else
                    element.Value = property.Value.Value;
                properties.Add(element);
            }
            return new XElement(Atom + "entry", new XAttribute(XNamespace.Xml + "base", baseUri),
                new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XAttribute(M + "etag", entity.ETag),
                new XElement(Atom + "id", baseUri + EditLink(set, entity)),
                new XElement(Atom + "title", new XAttribute("type", "text")),
                new XElement(Atom + "updated", entity.Timestamp.ToString("o")),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", set), new XAttribute("href", EditLink(set, entity))),
                new XElement(Atom + "category", new XAttribute("term", set), new XAttribute("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme")),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), properties));
        }

        private static Entity ParseEntry(string body)
        {
            var entity = new Entity();
            var properties = XDocument.Parse(body).Descendants(M + "properties").FirstOrDefault();
            if (properties == null)
                throw new ServiceException(400, "InvalidInput", "The entry has no properties.");
            foreach (var element in properties.Elements())
            {
                var name = element.Name.LocalName;
                var isNull = (string)element.Attribute(M + "null") == "true";
                if (name == "PartitionKey") entity.PartitionKey = element.Value;
                else if (name == "RowKey") entity.RowKey = element.Value;
                else if (name != "Timestamp")
                {
                    var type = (string)element.Attribute(M + "type");
                    entity.Properties[name] = new Property { Type = type == "Edm.String" ? null : type, Value = isNull ? null : element.Value };
                }
            }
            return entity;
        }

        /// <summary>
        /// A $batch of change sets: each change set is applied whole or not at all; a failed one
        /// answers with the failing operation's error.
        /// </summary>
        private static Result Batch(string account, string contentType, string body, string baseUri)
        {
            // Operations of one change set may span tables and partition keys and be of any number
            // here. The Table service requires a single table and partition key and at most 100
            // operations per change set.
            var responseBoundary = "batchresponse_" + Guid.NewGuid().ToString("N");
            var output = new StringBuilder();
            foreach (var part in Parts(contentType, body))
            {
                var changeSetBoundary = "changesetresponse_" + Guid.NewGuid().ToString("N");
                var responses = new List<string>();
                var store = Store(account);
                lock (store.SyncRoot)
                {
                    var tables = new Dictionary<string, List<Entity>>();
                    foreach (var operation in Parts(part.Item1["Content-Type"], part.Item2))
                    {
                        var request = operation.Item2.Replace("\r\n", "\n");
                        var head = request.Substring(0, request.IndexOf("\n\n", StringComparison.Ordinal) + 1);
                        var requestBody = request.Substring(head.Length).TrimStart('\n');
                        var lines = head.Split('\n');
                        var requestLine = lines[0].Split(' ');
                        var requestHeaders = new System.Collections.Specialized.NameValueCollection();
                        foreach (var line in lines.Skip(1).Where(l => l.Contains(":")))
                            requestHeaders[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();

                        var uri = new Uri(requestLine[1]);
                        var path = uri.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 2)[1];
                        var set = Uri.UnescapeDataString(path).Split('(')[0];
                        if (!tables.ContainsKey(set))
                            tables[set] = store.Table(set).Values.Select(Clone).ToList();

                        var result = Table(account, requestLine[0], path, uri.Query, requestHeaders, requestBody, baseUri);
                        var text = new StringBuilder();
                        text.Append("Content-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\n");
                        text.AppendFormat("HTTP/1.1 {0} {1}\r\n", result.Status, ((HttpStatusCode)result.Status).ToString());
                        if (requestHeaders["Content-ID"] != null)
                            text.Append("Content-ID: " + requestHeaders["Content-ID"] + "\r\n");
                        foreach (var header in result.Headers)
                            text.Append(header.Key + ": " + header.Value + "\r\n");
                        text.Append("DataServiceVersion: 1.0;\r\n");
                        if (result.Body.Length > 0)
                            text.Append("Content-Type: " + result.ContentType + "\r\n");
                        text.Append("\r\n").Append(result.Body).Append("\r\n");

                        if (result.Status >= 400)
                        {
                            // undo the change set
                            foreach (var table in tables)
                            {
                                var rows = store.Table(table.Key);
                                rows.Clear();
                                foreach (var entity in table.Value)
                                    rows[TableStore.Key(entity)] = entity;
                                store.Save(table.Key);
                            }
                            responses.Clear();
                            responses.Add(text.ToString());
                            break;
                        }
                        responses.Add(text.ToString());
                    }
                }

                output.Append("--" + responseBoundary + "\r\n");
                output.Append("Content-Type: multipart/mixed; boundary=" + changeSetBoundary + "\r\n\r\n");
                foreach (var response in responses)
                    output.Append("--" + changeSetBoundary + "\r\n").Append(response);
                output.Append("--" + changeSetBoundary + "--\r\n");
            }
            output.Append("--" + responseBoundary + "--\r\n");
            return new Result { Status = 202, ContentType = "multipart/mixed; boundary=" + responseBoundary, Body = output.ToString() };
        }

        private static Entity Clone(Entity entity)
        {
            return new Entity
            {
                PartitionKey = entity.PartitionKey, RowKey = entity.RowKey, ETag = entity.ETag, Timestamp = entity.Timestamp,
                Properties = entity.Properties.ToDictionary(p => p.Key, p => p.Value)
            };
        }

        /// <summary>
        /// The parts of a multipart body: each part's headers and its body.
        /// </summary>
        private static IEnumerable<Tuple<System.Collections.Specialized.NameValueCollection, string>> Parts(string contentType, string body)
        {
            var boundary = Regex.Match(contentType ?? "", @"boundary=([^;\s]+)").Groups[1].Value.Trim('"');
            if (boundary.Length == 0)
                throw new ServiceException(400, "InvalidInput", "The multipart body has no boundary.");
            var text = body.Replace("\r\n", "\n");
            foreach (var chunk in text.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
            {
                if (chunk.StartsWith("--"))
                    break;
                var part = chunk.TrimStart('\n');
                var split = part.IndexOf("\n\n", StringComparison.Ordinal);
                var headers = new System.Collections.Specialized.NameValueCollection();
                foreach (var line in part.Substring(0, split).Split('\n').Where(l => l.Contains(":")))
                    headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                var partBody = part.Substring(split + 2);
                yield return Tuple.Create(headers, partBody.EndsWith("\n") ? partBody.Substring(0, partBody.Length - 1) : partBody);
            }
        }
    }
}
