/*
 * Gives each block a random Base64 GUID as its id and yields batches from the shared State until
 * the block is full or the input ends.
 */
using System;
using System.Collections.Generic;

namespace WelteLio.Backup.Impl
{
  public class Block
  {
    public const int DefaultMaxBlockSize = 3984588;
    private readonly State _state;
    public string BlockId { get; private set; }

    public Block(State state)
    {
      _state = state;
      BlockId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    }

    public IEnumerable<Batch> Batches
    {
      get
      {
        while (!_state.HasCompleted && _state.CurrentBlockSize < _state.MaxBlockSize)
        {
          // Stops before the batch if the next look-ahead entity would take the block over
          // MaxBlockSize, so that entity starts the next block instead.
          if (_state.LookAheadEntity != null
              && _state.CurrentBlockSize + _state.LookAheadEntity.GetApproxEntitySize() > _state.MaxBlockSize)
            yield break;

          yield return new Batch(_state);
        }
      }
    }
  }
}
