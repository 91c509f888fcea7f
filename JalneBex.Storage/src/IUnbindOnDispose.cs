/*
 * Lets a factory tell a disposable context whether disposing it unbinds it.
 */
using System;

namespace JalneBex.Storage
{
    public interface IUnbindOnDispose : IDisposable
    {
        bool UnbindOnDispose { get; set; }
    }
}
