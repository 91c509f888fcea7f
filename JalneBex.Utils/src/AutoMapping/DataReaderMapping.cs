using System.Collections.Generic;
using System.Data;

namespace JalneBex.Utils.AutoMapping {
	/// <summary>
	/// Provides helper extension methods to aid with mapping data reader rows to POCOs
	/// </summary>
	public static class DataReaderMapping {
		/// <summary>
		/// Creates and maps a new instance of POCO type from the specified data reader row
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="row"></param>
		/// <returns></returns>
		public static T ConvertTo<T>(this IDataRecord row) where T : class {
			var columns = new Dictionary<string, object>();

			// A repeated column name keeps the last column's value; null fields arrive as
			// DBNull.Value.
			for(var i = 0; i < row.FieldCount; i++)
				columns[row.GetName(i)] = row[i];

			return UriMapper.Default.Map<T>(columns);
		}

		/// <summary>
		/// Iterates through the remaining rows from the specified data reader
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static List<T> ToList<T>(this IDataReader reader) where T : class {
			var results = new List<T>();

			// Leaves the reader past its last row.
			while(reader.Read())
				results.Add(ConvertTo<T>(reader));

			return results;
		}

		/// <summary>
		/// Enumerates through the remaining rows from the specified data reader
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static IEnumerable<T> EnumerateRows<T>(this IDataReader reader) where T : class {
			// Rows are read only as the sequence is walked, so the reader must stay open until
			// then; walking it again does not restart.
			while(reader.Read())
				yield return ConvertTo<T>(reader);
		}
	}
}
