/*
 * Disposable context contract: save pending changes, and refresh one entity or a collection with a
 * RefreshMode or straight from the store.
 */
using System;
using System.Collections;
using System.Data.Entity.Core.Objects;

namespace JalneBex.Storage
{
    public interface IRelationalContextBase: IDisposable
    {
        void SaveChanges();
        void Refresh(RefreshMode refreshMode, IEnumerable collection);
        void Refresh(RefreshMode refreshMode, object entity);
        void RefreshFromStore(IEnumerable collection);
        void RefreshFromStore(object entity);
    }
}
