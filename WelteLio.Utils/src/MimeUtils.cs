using System.IO;
using System.Web;

namespace WelteLio.Utils
{
    public static class MimeUtils
    {
        /// <summary>
        /// The content type by the file name's extension; application/octet-stream when unknown.
        /// </summary>
        public static string GetContentType(string fileName, Stream stream)
        {
            var contentType = string.IsNullOrEmpty(fileName) ? null : MimeMapping.GetMimeMapping(fileName);
            return string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }
    }
}
