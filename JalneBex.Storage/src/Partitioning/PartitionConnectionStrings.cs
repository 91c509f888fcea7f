/*
 * Holds a partition's connection strings keyed by subpartition name and round-trips them through
 * JSON with JavaScriptSerializer.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Web.Script.Serialization;

namespace JalneBex.Storage.Partitioning
{
    public class PartitionConnectionStrings : Dictionary<string, string>
    {
        #region Properties

        /// <summary>
        /// The key GetSubpartition uses when a context type has no subpartition attribute.
        /// </summary>
        public const string Default = ".";
        public const string Query = "Query";
        public const string Command = "Command";
        public const string Olap = "Olap";

        #endregion

        #region Methods

        public static PartitionConnectionStrings CreateFrom(string input)
        {
            // Blank input gives null, while the JSON literal null gives an empty instance.
            if(string.IsNullOrWhiteSpace(input))
                return null;

            return new JavaScriptSerializer().Deserialize<PartitionConnectionStrings>(input) ?? new PartitionConnectionStrings();
        }

        public string Serialize()
        {
            return new JavaScriptSerializer().Serialize(this);
        }

        #endregion
    }
}
