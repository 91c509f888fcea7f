/*
 * Streams backup entities from a query through a filter and owns the buffer they are written into.
 * GetNextEntity first returns a pushed-back LookAheadEntity, then the next entity that passes the
 * filter. When the query ends, it drops the iterator, which together with an empty look-ahead
 * makes HasCompleted true. Disposing releases the buffer.
 */
using System;
using System.Collections.Generic;
using WelteLio.Backup.Interfaces;
using WelteLio.Storage;
using NLog;

namespace WelteLio.Backup.Impl
{
    public class State : IDisposable
    {
        protected static readonly Logger Log = WelteLio.Utils.LogHelper.GetCurrentAssemblyLogger();

        private IEnumerator<BackupEntity> _queryIterator;
        private readonly Func<BackupEntity, bool> _entityFilter;

        public IBuffer Buffer { get; private set; }

        public int MaxBlockSize { get; private set; }

        /// <summary>
        /// A caller can push back an entity that did not fit. GetNextEntity returns it before
        /// reading the query again.
        /// </summary>
        public BackupEntity LookAheadEntity { get; set; }

        public bool HasCompleted
        {
            get { return _queryIterator == null && LookAheadEntity == null; }
        }

        public long CurrentBlockSize
        {
            get { return Buffer.ApproxLength; }
        }

        public State(IEnumerable<BackupEntity> query, Func<BackupEntity, bool> entityFilter, int maxBlockSize) :
            this(query, entityFilter, maxBlockSize, DefaultBackupAccountProvider.Default.CreateBuffer())
        {
        }

        public State(IEnumerable<BackupEntity> query, Func<BackupEntity, bool> entityFilter, int maxBlockSize, IBuffer buffer)
        {
            _queryIterator = query.GetEnumerator();

            _entityFilter = entityFilter;

            MaxBlockSize = maxBlockSize;

            Buffer = buffer;

            // The buffer receives the same block size limit as this state.
            Buffer.MaxBlockSize = maxBlockSize;
        }

        /// <summary>
        /// Later calls find Buffer null and do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Buffer == null)
                return;

            Buffer.Dispose();

            Buffer = null;
        }

        /// <summary>
        /// Returns null once the query is exhausted. After that only a newly set LookAheadEntity
        /// yields anything.
        /// </summary>
        public BackupEntity GetNextEntity()
        {
            BackupEntity entity = null;

            if (LookAheadEntity != null)
            {
                entity = LookAheadEntity;

                LookAheadEntity = null;
            }
            else if (_queryIterator != null)
            {
                if (MoveIteratorToNext())
                {
                    entity = _queryIterator.Current;
                }
                else
                {
                    _queryIterator = null;
                }
            }

            return entity;
        }

        /// <summary>
        /// Entities the filter rejects are skipped. PreConditionFailed and NoEntityFound errors end
        /// the query as if it had no more rows. Any other error is logged and rethrown.
        /// </summary>
        private bool MoveIteratorToNext()
        {
            try
            {
                while (_queryIterator.MoveNext())
                {
                    if (_entityFilter(_queryIterator.Current))
                        return true;
                }
            }
            catch (Exception e)
            {
                var error = TableStorageUtils.ExtractAtsError(e);

                if (error != AtsError.PreConditionFailed && error != AtsError.NoEntityFound)
                {
                    Log.ErrorException(String.Empty, e);

                    throw;
                }
            }

            return false;
        }
    }
}
