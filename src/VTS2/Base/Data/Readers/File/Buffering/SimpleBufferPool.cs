using System;
using System.Collections.Concurrent;
using System.Threading;

namespace VTS2.Base.Data.Readers.File.Buffering
{
    /// <summary>
    /// Lends byte[bufferSize] buffers, at most maxMem / bufferSize (at least one) at once. A taker
    /// waits while none is free; buffers given back are lent again.
    /// </summary>
    public class SimpleBufferPool
    {
        private readonly ConcurrentBag<byte[]> _free = new ConcurrentBag<byte[]>();
        private readonly SemaphoreSlim _lendable;
        private readonly CancellationToken _cancellationToken;
        private readonly int _bufferSize;

        public SimpleBufferPool(int a_bufferSize, long a_maxMem, CancellationToken a_cancellationToken)
        {
            _bufferSize = a_bufferSize;
            Capacity = (int)Math.Clamp(a_maxMem / a_bufferSize, 1, int.MaxValue);
            _lendable = new SemaphoreSlim(Capacity);
            _cancellationToken = a_cancellationToken;
        }

        /// <summary>How many buffers can be lent at once.</summary>
        public int Capacity { get; }

        /// <summary>Waits for a free buffer; throws OperationCanceledException when cancelled.</summary>
        public byte[] Take()
        {
            _lendable.Wait(_cancellationToken);
            return _free.TryTake(out var buffer) ? buffer : new byte[_bufferSize];
        }

        public void Return(byte[] a_buffer)
        {
            _free.Add(a_buffer);
            _lendable.Release();
        }
    }
}
