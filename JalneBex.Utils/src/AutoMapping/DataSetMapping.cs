/*
 * Reads XML into a DataSet, picks one table by name and turns each of its rows into an object of
 * T. Each row becomes a dictionary from column name to cell value, which is handed to
 * UriMapper.Default.Map<T>. The four TableFromXmlToList overloads differ only in the XML source,
 * and each one runs through TableToList, ToList, EnumerateRows and ConvertTo in that order.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace JalneBex.Utils.AutoMapping
{
    /// <summary>
    /// Adds ability to perform objects mapping for data tables
    /// </summary>
    public static class DataSetMapping
    {
        static public List<T> TableFromXmlToList<T>(Stream stream, string tableName) where T : class
        {
            // The DataSet is disposed when the using block ends, so the rows must all be converted
            // before the method returns; ToList does that, whereas the lazy EnumerateRows would
            // not.
            using (var ds = new DataSet())
            {
                ds.ReadXml(stream);
                return ds.TableToList<T>(tableName);
            }
        }

        static public List<T> TableFromXmlToList<T>(string xmlFileName, string tableName) where T : class
        {
            using (var ds = new DataSet())
            {
                ds.ReadXml(xmlFileName);
                return ds.TableToList<T>(tableName);
            }
        }

        static public List<T> TableFromXmlToList<T>(TextReader reader, string tableName) where T : class
        {
            using (var ds = new DataSet())
            {
                ds.ReadXml(reader);
                return ds.TableToList<T>(tableName);
            }
        }

        static public List<T> TableFromXmlToList<T>(XmlReader reader, string tableName) where T : class
        {
            using (var ds = new DataSet())
            {
                ds.ReadXml(reader);
                return ds.TableToList<T>(tableName);
            }
        }

        static public List<T> TableToList<T>(this DataSet ds, string tableName) where T : class
        {
            // Tables[tableName] yields null for an unknown name, so a missing table fails in the
            // following ToList call.
            return ds.Tables[tableName].ToList<T>();
        }

        static public List<T> ToList<T>(this DataTable table) where T : class
        {
            return table.EnumerateRows<T>().ToList();
        }

        static public IEnumerable<T> EnumerateRows<T>(this DataTable table) where T : class
        {
            return table.Rows.Cast<DataRow>().Select(r => r.ConvertTo<T>());
        }

        static public T ConvertTo<T>(this DataRow row) where T : class
        {
            // Cells go into the dictionary as stored, so an empty cell arrives as DBNull.Value.
            return UriMapper.Default.Map<T>(row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]));
        }
    }
}
