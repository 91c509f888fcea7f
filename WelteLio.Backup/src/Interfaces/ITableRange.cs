/*
 * A slice of a table. TableBackup casts the result of ApplyRange back to a DataServiceQuery, and
 * ToString text is used in progress record names.
 */
using System.Linq;

namespace WelteLio.Backup.Interfaces
{
    public interface ITableRange
    {
        IQueryable ApplyRange(IQueryable query);
        string ToString();
    }
}
