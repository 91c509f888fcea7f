/*
 * Describes one slice of a table for backup: a half-open partition key interval plus an optional
 * Timestamp window. A null bound means the slice is open on that side. FromKeyRange turns sorted
 * boundary keys into adjacent slices that cover every partition key once. ApplyRange then adds the
 * matching Where clauses to a BackupEntity query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelteLio.Backup.Interfaces;
using Newtonsoft.Json;
using System.Web;

namespace WelteLio.Backup.Impl
{
    [Serializable]
    public class PartitionKeyRange : ITableRange
    {
        /// <summary>
        /// GuidRanges16 holds 15 boundaries, GuidRanges32 holds 31 and GuidRanges64 holds 63, so
        /// FromKeyRange makes 16, 32 or 64 ranges from them.
        /// </summary>
        public static readonly string[] GuidRanges16 = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "a", "b", "c", "d", "e", "f" };

        public static readonly string[] GuidRanges32 =
            {
                "08", "10", "18", "20", "28", "30", "38", "40", "48", "50", "58", "60", "68",
                "70", "78", "80", "88", "90", "98", "a0", "a8", "b0", "b8", "c0", "c8",
                "d0", "d8", "e0", "e8", "f0", "f8"
            };

        public static readonly string[] GuidRanges64 =
            {
                "04", "08", "0c", "10", "14", "18", "1c", "20", "24", "28", "2c", "30", "34", "38", "3c", "40",
                "44", "48", "4c", "50", "54", "58", "5c", "60", "64", "68", "6c", "70", "74", "78", "7c", "80",
                "84", "88", "8c", "90", "94", "98", "9c", "a0", "a4", "a8", "ac", "b0", "b4", "b8", "bc", "c0",
                "c4", "c8", "cc", "d0", "d4", "d8", "dc", "e0", "e4", "e8", "ec", "f0", "f4", "f8", "fc"
            };

        public string Min { get; private set; }

        public string Max { get; private set; }

        public DateTime? ModifiedFromInclusive { get; private set; }

        public DateTime? ModifiedToExclusive { get; private set; }

        public PartitionKeyRange(string min, string max)
        {
            Min = min;

            Max = max;
        }

        public PartitionKeyRange(string min, string max, DateTime modifiedFromInclusive)
        {
            Min = min;

            Max = max;

            ModifiedFromInclusive = modifiedFromInclusive;
        }

        [JsonConstructor]
        public PartitionKeyRange(string min, string max, DateTime? modifiedFromInclusive, DateTime? modifiedToExclusive)
        {
            Min = min;

            Max = max;

            ModifiedFromInclusive = modifiedFromInclusive;

            ModifiedToExclusive = modifiedToExclusive;
        }

        /// <summary>
        /// Array.Sort reorders the passed array itself. For keys {"b","a"} the result is (null,a),
        /// (a,b) and (b,null). An empty array gives the single range (null,null), which covers the
        /// whole table.
        /// </summary>
        public static IList<ITableRange> FromKeyRange(string[] keys, DateTime? modifiedFromInclusive = null, DateTime? modifiedToExclusive = null)
        {
            Array.Sort(keys, StringComparer.InvariantCulture);

            var ranges = new List<ITableRange> { new PartitionKeyRange(null, keys.Length > 0 ? keys[0] : null, modifiedFromInclusive, modifiedToExclusive) };

            int i;

            for (i = 1; i < keys.Length; i++)
            {
                ranges.Add(new PartitionKeyRange(keys[i - 1], keys[i], modifiedFromInclusive, modifiedToExclusive));
            }

            if (keys.Length > 0)
                ranges.Add(new PartitionKeyRange(keys[keys.Length - 1], null, modifiedFromInclusive, modifiedToExclusive));

            return ranges;
        }

        /// <summary>
        /// The input must be an IQueryable&lt;BackupEntity&gt;, or the cast throws. Min is
        /// inclusive and Max is exclusive, so two adjacent ranges from FromKeyRange never match the
        /// same key.
        /// </summary>
        public IQueryable ApplyRange(IQueryable input)
        {
            var query = (IQueryable<BackupEntity>)input;

            if (Min != null)
            {
                query = query.Where(entity => entity.PartitionKey.CompareTo(Min) >= 0);
            }

            if (Max != null)
            {
                query = query.Where(entity => entity.PartitionKey.CompareTo(Max) < 0);
            }

            if (ModifiedFromInclusive != null)
            {
                query = query.Where(entity => entity.Timestamp >= ModifiedFromInclusive);
            }

            if (ModifiedToExclusive != null)
            {
                query = query.Where(entity => entity.Timestamp < ModifiedToExclusive);
            }

            return query;
        }

        public override string ToString()
        {
            // The range ("a", null) gives "a.to.null", URL-encoded.
            return HttpUtility.UrlEncode((Min ?? "null") + ".to." + (Max ?? "null"));
        }
    }
}
