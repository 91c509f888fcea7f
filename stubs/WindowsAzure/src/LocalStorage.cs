// Stand-in for the Windows Azure SDK 1.x: the storage service's blobs and queues are kept in a data
// folder on this machine, one sub-folder per account. The folder is named by the environment
// variable BACKEND_STORAGE_DATA (default: <temp>/backend-storage). The table service is reached over
// HTTP (stubs/StorageService serves it from the same folder).
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Microsoft.WindowsAzure.StandIn
{
    public static class LocalStorage
    {
        public const string DataFolderVariable = "BACKEND_STORAGE_DATA";

        public static string DataFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(DataFolderVariable);
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "backend-storage") : folder;
            }
        }

        public static string AccountFolder(string account, string kind)
        {
            return Path.Combine(Path.Combine(DataFolder, account), kind);
        }

        /// <summary>
        /// Any name as one file name: letters, digits, '-', '_' and '.' stay, every other byte is "~xx".
        /// </summary>
        public static string Encode(string name)
        {
            var builder = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(name))
            {
                var c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || (c == '.' && builder.Length > 0))
                    builder.Append(c);
                else
                    builder.Append('~').Append(b.ToString("x2"));
            }
            return builder.ToString();
        }

        public static string Decode(string fileName)
        {
            var bytes = new MemoryStream();
            for (var i = 0; i < fileName.Length; i++)
            {
                if (fileName[i] == '~')
                {
                    bytes.WriteByte(Convert.ToByte(fileName.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.WriteByte((byte)fileName[i]);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public static T ReadJson<T>(string path) where T : class
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }

        /// <summary>
        /// Writes through a temporary file, so a reader sees the old or the new text, never a part.
        /// </summary>
        public static void WriteJson(string path, object value)
        {
            WriteAtomically(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }

        public static void WriteAtomically(string path, byte[] content)
        {
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, content);
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }
    }
}
