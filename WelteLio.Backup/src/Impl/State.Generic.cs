/*
 * Keeps the cursor over one range's query during a backup. GetNextEntity hands out the entities
 * that pass the filter, each wrapped in TWrapperEntity. A settable lookahead slot is served before
 * the iterator advances. The buffer from the backup account provider holds the block being built.
 * HasCompleted becomes true only when the iterator is exhausted and the lookahead slot is empty.
 * TableBackupBase creates one State per range inside a using, so the buffer is released when that
 * range ends.
 */
using System;
using System.Collections.Generic;
using WelteLio.Backup.Interfaces;
using WelteLio.Utils;
using JalneBex.Storage.DataServicesUtils;
using WelteLio.Storage;

namespace WelteLio.Backup.Impl
{
    public class State<TWrapperEntity> : IState where TWrapperEntity : IBackupEntityWrapper
    {
        protected static readonly NLog.Logger Log = LogHelper.GetCurrentAssemblyLogger();

        public State(IEnumerable<ISimpleEntity> query, Func<ISimpleEntity, bool> entityFilter, int maxBlockSize)
        {
            _queryIterator = query.GetEnumerator();
            _entityFilter = entityFilter;
            MaxBlockSize = maxBlockSize;

            Buffer = DefaultBackupAccountProvider.Default.CreateBuffer();
            Buffer.MaxBlockSize = maxBlockSize;
        }

        public IBuffer Buffer { get; private set; }

        public int MaxBlockSize { get; private set; }

        /// <summary>
        /// An entity placed here comes back from the next GetNextEntity before the query moves on,
        /// and until then HasCompleted stays false.
        /// </summary>
        public IBackupEntityWrapper LookAheadEntity { get; set; }

        public bool HasCompleted
        {
            get
            {
                return _queryIterator == null && LookAheadEntity == null;
            }
        }

        public long CurrentBlockSize
        {
            get
            {
                return Buffer.ApproxLength;
            }
        }

        public void Dispose()
        {
            // A second Dispose finds the buffer already null and returns.
            if (Buffer == null)
            {
                return;
            }

            Buffer.Dispose();
            Buffer = null;
        }

        public IBackupEntityWrapper GetNextEntity()
        {
            IBackupEntityWrapper entity = null;

            // A pending lookahead entity is always returned first and the slot is cleared, so it
            // is not handed out twice.
            if (LookAheadEntity != null)
            {
                entity = LookAheadEntity;
                LookAheadEntity = null;
            }
            else if (_queryIterator != null)
            {
                if (MoveIteratorToNext())
                {
                    // Activator needs a public constructor on TWrapperEntity that accepts the
                    // current entity, as JsonBackupEntityWrapper<TEntity> and
                    // XmlBackupEntityWrapper provide.
                    entity = Activator.CreateInstance(typeof(TWrapperEntity), _queryIterator.Current) as IBackupEntityWrapper;
                }
                else
                {
                    // A null iterator marks the query as finished, so later calls return null
                    // without calling MoveNext again.
                    _queryIterator = null;
                }
            }

            return entity;
        }

        private bool MoveIteratorToNext()
        {
            try
            {
                while (_queryIterator.MoveNext())
                {
                    // Entities the filter rejects are skipped silently, so one call may read many
                    // rows before it returns.
                    if (_entityFilter(_queryIterator.Current))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                var error = TableStorageUtils.ExtractAtsError(e);

                // PropertyIsTooLong ends the range quietly, as if the query had run out, so later
                // entities in the range are not backed up; any other error, a transient server
                // error too, is logged and rethrown.
                if (error != AtsError.PropertyIsTooLong)
                {
                    LogHelper.LogExceptionDetails(Log, e);
                    throw;
                }
            }

            return false;
        }

        private IEnumerator<ISimpleEntity> _queryIterator;
        private readonly Func<ISimpleEntity, bool> _entityFilter;
    }
}
