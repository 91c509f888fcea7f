/*
 * Groups blocks that share one State into a blob, yielding new Block objects until the state
 * reports completion or the per-blob cap is reached.
 */
using System.Collections.Generic;

namespace WelteLio.Backup.Impl
{
    public class Blob
    {
        public const int DefaultMaxBlocksInBlobs = 100;
        private readonly int _maxBlocksInBlobs;
        private readonly State _state;

        public Blob(State state, int maxBlocksInBlobs)
        {
            _state = state;
            _maxBlocksInBlobs = maxBlocksInBlobs;
        }

        public IEnumerable<Block> Blocks
        {
            get
            {
                var blockCount = 0;
                // The check runs before each yield, so completion reflects whatever earlier blocks
                // consumed. With the default cap, at most 100 blocks are produced.
                while (!_state.HasCompleted && blockCount < _maxBlocksInBlobs)
                {
                    blockCount++;
                    yield return new Block(_state);
                }
            }
        }
    }
}
