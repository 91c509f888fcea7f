/*
 * Groups entities read from a shared State into batches of at most 100 entities with one partition
 * key and about 3.5 MB in total. A batch also ends when adding the next entity would overflow the
 * current block.
 */
using System.Collections.Generic;

namespace WelteLio.Backup.Impl
{
    public class Batch
    {
        private const int MaxEntityCount = 100;
        /// <summary>
        /// (4096 - 512) * 1024 = 3,670,016 bytes.
        /// </summary>
        private const int MaxBatchSize = (4 * 1024 - 512) * 1024; // backup table max block size, minus estimated overhead

        private readonly State _state;

        public Batch(State state)
        {
            _state = state;
        }

        public IEnumerable<BackupEntity> Entities
        {
            get
            {
                var batchSize = 0;
                var entityCount = 0;
                string lastPartitionKeySeen = null;

                // The sequence is lazy and consumes State as it goes, so each enumeration starts
                // where the last one stopped.
                for(var entity = _state.GetNextEntity(); entity != null; entity = _state.GetNextEntity())
                {
                    if(lastPartitionKeySeen == null)
                    {
                        lastPartitionKeySeen = entity.PartitionKey;
                    }
            
                    var approxEntitySize = entity.GetApproxEntitySize();

                    // The partition key compared is the first entity's. CurrentBlockSize is only
                    // read here, never updated.
                    if(entityCount >= MaxEntityCount
                       ||
                       !string.Equals(entity.PartitionKey, lastPartitionKeySeen)
                       ||
                       batchSize + approxEntitySize > MaxBatchSize
                       ||
                       _state.CurrentBlockSize + approxEntitySize > _state.MaxBlockSize)
                    {
                        // The entity that ends a batch is stored in LookAheadEntity rather than
                        // yielded. An entity that is too large for either size limit on its own
                        // ends the batch before anything is yielded.
                        _state.LookAheadEntity = entity;

                        yield break;
                    }

                    ++entityCount;
                    batchSize += approxEntitySize;

                    yield return entity;
                }
            }
        }
    }
}
