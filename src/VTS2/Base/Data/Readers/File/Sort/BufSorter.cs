using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VTS2.Base.Data.Readers.File.Buffering;

namespace VTS2.Base.Data.Readers.File.Sort
{
    public class SomethingToTellEventArgs : EventArgs
    {
        public SomethingToTellEventArgs(string a_message, bool a_isImportant)
        {
            Message = a_message;
            IsImportant = a_isImportant;
        }

        public string Message { get; }
        public bool IsImportant { get; }
    }

    /// <summary>
    /// Sorts one file's records by their keys. The file is read in chunks that are sorted in
    /// parallel, then merged into the output: straight from memory when all chunks fit in the read
    /// pool, else through temporary run files merged MergeWays at a time.
    /// </summary>
    public class BufSorter
    {
        // A run file holds each record as its length, its key's offset in it and the key's length
        // (Int32, little endian), then the record with its terminator.
        private const int RunRecordHeader = 12;

        private readonly RecordComparer _comparer;
        private readonly IComparer<Cursor> _mergeOrder;
        private byte[] _rt, _rh, _ht, _km, _kt, _sep;
        private long _inputLength, _partitionSize, _read, _written;
        private int _levels, _runCount;
        private bool _done;

        public BufSorter(string a_inputFile, RecordComparer a_comparer)
        {
            InputFile = a_inputFile;
            _comparer = a_comparer;
            // Equal keys come from the source that is first in input order.
            _mergeOrder = Comparer<Cursor>.Create((x, y) =>
            {
                var r = _comparer.Compare(x.Key, y.Key);
                return r != 0 ? r : x.Order.CompareTo(y.Order);
            });
        }

        public event EventHandler<SomethingToTellEventArgs> SomethingToTell;

        public ChunkReaderSettings Config { get; set; }
        public string InputFile { get; }
        public string UniqID { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Per mille: reading fills the first half; the merge passes and the final write share the
        /// second.
        /// </summary>
        public int Progress1k => _done ? 1000 : (int)Math.Min(999, 500 * _read / Math.Max(1, _inputLength) + (_levels == 0 ? 0 : 500 * _written / (Math.Max(1, _inputLength) * _levels)));

        public void Sort(CancellationToken a_cancellationToken)
        {
            var c = Config;
            byte[] Bytes(string a_str) => string.IsNullOrEmpty(a_str) ? Array.Empty<byte>() : c.Encoding.GetBytes(a_str);
            _rt = Bytes(c.RecordTerminator);
            _rh = Bytes(c.RecordHeader);
            _ht = Bytes(c.HeaderTerminator);
            _km = Bytes(c.KeyMarker);
            _kt = Bytes(c.KeyTerminator);
            _sep = Bytes(c.Separator);

            var pool = c.ReadBufferPool;
            var held = new List<Chunk>();
            var runs = new List<string>();
            var tasks = new List<Task>();
            var external = c.ForceExternal;
            var chunkCount = 0;
            byte[] header;

            using (var dop = new SemaphoreSlim(c.ReadingDop > 0 ? c.ReadingDop : int.MaxValue))
            using (var input = new FileStream(InputFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1))
            {
                _inputLength = input.Length;
                header = ReadHeader(input, pool);

                // Each chunk is read from where the last whole record of the one before ended.
                for (long pos = header.Length; pos < _inputLength; chunkCount++)
                {
                    if (!external && !c.DryRun && held.Count == pool.Capacity)
                    {
                        // The pool lends no more: the chunks held so far go to run files, and so will the rest.
                        external = true;
                        foreach (var h in held)
                        {
                            h.Sorted.Wait(a_cancellationToken);
                            WriteRun(h, NewRunPath(runs));
                            pool.Return(h.Buffer);
                        }

                        held.Clear();
                    }

                    dop.Wait(a_cancellationToken);
                    var buffer = pool.Take();
                    var count = (int)Math.Min(buffer.Length, _inputLength - pos);
                    input.Position = pos;
                    input.ReadExactly(buffer, 0, count);
                    var chunk = Split(buffer, count, pos + count == _inputLength);
                    if (chunk.End == 0) throw new InvalidOperationException($"The record at byte {pos} does not fit into a --readBuf buffer of {buffer.Length} bytes.");

                    _read = pos += chunk.End;
                    var run = external && !c.DryRun ? NewRunPath(runs) : null;
                    if (!external && !c.DryRun) held.Add(chunk);
                    chunk.Sorted = Task.Run(() =>
                    {
                        try
                        {
                            SortChunk(chunk);
                            if (run != null) WriteRun(chunk, run);
                        }
                        finally
                        {
                            if (run != null || c.DryRun) pool.Return(buffer);
                            dop.Release();
                        }
                    });
                    tasks.Add(chunk.Sorted);
                }

                Task.WaitAll(tasks.ToArray(), a_cancellationToken);
            }

            if (c.DryRun)
            {
                Tell($"{chunkCount} chunks read and sorted; dry run, nothing written.", false);
                _done = true;
                return;
            }

            var runCount = runs.Count;
            var passes = 0;
            if (external) runs = MergeDown(runs, a_cancellationToken, out passes);
            else _levels = 1;

            var outputPath = string.IsNullOrEmpty(c.OutputPath) ? InputFile : Path.Combine(Directory.CreateDirectory(c.OutputPath).FullName, Path.GetFileName(InputFile));
            _partitionSize = c.PartitionSize > 0 ? c.PartitionSize : c.PartitionCount > 0 ? _inputLength / c.PartitionCount : 0;
            using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                output.Write(header);
                Merge(external ? OpenRuns(runs) : held.Select(h => (Cursor)new ChunkCursor(h)).ToList(), output, false, header.Length);
            }

            foreach (var h in held) pool.Return(h.Buffer);

            Tell(external ? $"{chunkCount} chunks read; sorted through {runCount} temporary runs in {passes + 1} merge passes." : $"{chunkCount} chunks read; sorted in memory.", false);
            if (external && c.DontDeleteTmp) Tell($"Temporary files kept in {c.TempDir}", true);
            _done = true;
        }

        private void Tell(string a_message, bool a_isImportant)
        {
            SomethingToTell?.Invoke(this, new SomethingToTellEventArgs(a_message, a_isImportant));
        }

        /// <summary>
        /// The bytes up to and including the header terminator's first occurrence within the first
        /// read buffer; none when there is no terminator or it is not found.
        /// </summary>
        private byte[] ReadHeader(FileStream a_input, SimpleBufferPool a_pool)
        {
            if (_ht.Length == 0) return Array.Empty<byte>();

            var buffer = a_pool.Take();
            try
            {
                var at = buffer.AsSpan(0, a_input.ReadAtLeast(buffer, buffer.Length, false)).IndexOf(_ht);
                if (at >= 0) return buffer.AsSpan(0, at + _ht.Length).ToArray();

                Tell("Header terminator not found: the whole file is sorted.", true);
                return Array.Empty<byte>();
            }
            finally
            {
                a_pool.Return(buffer);
            }
        }

        /// <summary>
        /// Splits the buffer into whole records. A record ends with the record terminator or, with a
        /// record header, at the next header; at the end of the file the rest is the last record.
        /// </summary>
        private Chunk Split(byte[] a_buffer, int a_count, bool a_atEnd)
        {
            var records = new List<Record>();
            var mark = _rh.Length > 0 ? _rh : _rt;
            int start = 0, from = 0, at;
            while ((at = a_buffer.AsSpan(from, a_count - from).IndexOf(mark)) >= 0)
            {
                at += from;
                var end = _rh.Length > 0 ? at : at + mark.Length;
                if (end > start) records.Add(NewRecord(a_buffer, start, end - start, at - start, false));
                start = end;
                from = at + mark.Length;
            }

            if (a_atEnd && start < a_count)
            {
                // Without its terminator the last record would run into the next one in the output.
                records.Add(NewRecord(a_buffer, start, a_count - start, a_count - start, _rh.Length == 0));
                start = a_count;
            }

            return new Chunk { Buffer = a_buffer, Records = records.ToArray(), End = start };
        }

        /// <summary>
        /// Finds the key within the record's body (the record without its terminator): the CSV
        /// field, then what follows the key marker, less the key offset, up to the key terminator,
        /// at most the key length.
        /// </summary>
        private Record NewRecord(byte[] a_buffer, int a_start, int a_length, int a_bodyLength, bool a_addTerminator)
        {
            var c = Config;
            int keyStart = a_start, keyLength = a_bodyLength;
            void Skip(int a_bytes)
            {
                keyStart += a_bytes;
                keyLength -= a_bytes;
            }
            int Find(byte[] a_what) => a_buffer.AsSpan(keyStart, keyLength).IndexOf(a_what);

            if (_sep.Length > 0 && c.KeySeparatedPosition >= 0)
            {
                for (var i = 0; i < c.KeySeparatedPosition; i++)
                {
                    var at = Find(_sep);
                    Skip(at < 0 ? keyLength : at + _sep.Length);
                }

                var end = Find(_sep);
                if (end >= 0) keyLength = end;
            }

            if (_km.Length > 0)
            {
                var at = Find(_km);
                Skip(at < 0 ? keyLength : at + _km.Length);
            }

            Skip(Math.Min(c.KeyOffset, keyLength));
            if (_kt.Length > 0)
            {
                var at = Find(_kt);
                if (at >= 0) keyLength = at;
            }

            if (c.KeyLength > 0) keyLength = Math.Min(keyLength, c.KeyLength);
            return new Record { Start = a_start, Length = a_length, KeyStart = keyStart, KeyLength = keyLength, AddTerminator = a_addTerminator };
        }

        private void SortChunk(Chunk a_chunk)
        {
            var b = a_chunk.Buffer;
            Array.Sort(a_chunk.Records, (x, y) =>
            {
                var r = _comparer.Compare(b.AsSpan(x.KeyStart, x.KeyLength), b.AsSpan(y.KeyStart, y.KeyLength));
                return r != 0 ? r : x.Start.CompareTo(y.Start);
            });
        }

        private string NewRunPath(List<string> a_runs)
        {
            var path = Path.Combine(Config.TempDir, UniqID + "_" + Interlocked.Increment(ref _runCount) + ".run");
            a_runs?.Add(path);
            return path;
        }

        private void WriteRun(Chunk a_chunk, string a_path)
        {
            using (var run = new FileStream(a_path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                Merge(new List<Cursor> { new ChunkCursor(a_chunk) }, run, true);
        }

        private List<Cursor> OpenRuns(IEnumerable<string> a_paths)
        {
            return a_paths.Select(p => (Cursor)new RunCursor(p, Config.MergeBufferPool, Config.DontDeleteTmp)).ToList();
        }

        /// <summary>
        /// Merges groups of runs into longer runs, pass after pass, until the final merge can take
        /// them all at once.
        /// </summary>
        private List<string> MergeDown(List<string> a_runs, CancellationToken a_cancellationToken, out int a_passes)
        {
            var pool = Config.MergeBufferPool;
            if (pool.Capacity < 2) throw new InvalidOperationException("--maxMem must hold at least two --mergeBuf buffers to merge temporary runs.");

            var ways = Math.Max(2, Math.Min(Config.MergeWays, pool.Capacity));
            a_passes = 0;
            for (var n = a_runs.Count; n > ways; n = (n + ways - 1) / ways) a_passes++;
            _levels = a_passes + 1;

            // Each merge holds up to 'ways' merge buffers, so no more merges run at once than the
            // pool can serve together.
            var options = new ParallelOptions { CancellationToken = a_cancellationToken, MaxDegreeOfParallelism = Math.Min(Config.MergingDop > 0 ? Config.MergingDop : int.MaxValue, pool.Capacity / ways) };
            while (a_runs.Count > ways)
            {
                var groups = a_runs.Chunk(ways).ToArray();
                var merged = groups.Select(g => NewRunPath(null)).ToList();
                Parallel.For(0, groups.Length, options, i =>
                {
                    using (var run = new FileStream(merged[i], FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                        Merge(OpenRuns(groups[i]), run, true);
                });
                a_runs = merged;
            }

            return a_runs;
        }

        /// <summary>
        /// Writes the records of the sorted sources in key order, to a run file or to the output,
        /// where a_position is the output's length so far and partitions are reported.
        /// </summary>
        private void Merge(List<Cursor> a_sources, Stream a_output, bool a_isRun, long a_position = 0)
        {
            var writer = new BinaryWriter(a_output);
            var queue = new PriorityQueue<Cursor, Cursor>(_mergeOrder);
            long partitionStart = 0;
            try
            {
                for (var i = 0; i < a_sources.Count; i++)
                {
                    a_sources[i].Order = i;
                    if (a_sources[i].MoveNext()) queue.Enqueue(a_sources[i], a_sources[i]);
                }

                while (queue.TryDequeue(out var source, out _))
                {
                    var r = source.Current;
                    var length = r.Length + (r.AddTerminator ? _rt.Length : 0);
                    if (a_isRun)
                    {
                        writer.Write(length);
                        writer.Write(r.KeyStart - r.Start);
                        writer.Write(r.KeyLength);
                    }
                    else if (_partitionSize > 0 && a_position - partitionStart >= _partitionSize)
                    {
                        Config.PartitionOffsetsOut.Add(partitionStart = a_position);
                    }

                    writer.Write(source.Buffer, r.Start, r.Length);
                    if (r.AddTerminator) writer.Write(_rt);
                    a_position += length;
                    // Runs written while reading count as reading.
                    if (_levels > 0) Interlocked.Add(ref _written, length);
                    if (source.MoveNext()) queue.Enqueue(source, source);
                }

                writer.Flush();
            }
            finally
            {
                foreach (var s in a_sources) s.Dispose();
            }
        }

        private struct Record
        {
            public int Start, Length, KeyStart, KeyLength;
            public bool AddTerminator;
        }

        private sealed class Chunk
        {
            public byte[] Buffer;
            public Record[] Records;
            public int End;
            public Task Sorted;
        }

        /// <summary>
        /// A source of sorted records for a merge; Current lies in Buffer.
        /// </summary>
        private abstract class Cursor : IDisposable
        {
            public byte[] Buffer;
            public Record Current;
            public int Order;

            public ReadOnlySpan<byte> Key => Buffer.AsSpan(Current.KeyStart, Current.KeyLength);

            public abstract bool MoveNext();

            public virtual void Dispose()
            {
            }
        }

        private sealed class ChunkCursor : Cursor
        {
            private readonly Record[] _records;
            private int _next;

            public ChunkCursor(Chunk a_chunk)
            {
                Buffer = a_chunk.Buffer;
                _records = a_chunk.Records;
            }

            public override bool MoveNext()
            {
                if (_next == _records.Length) return false;
                Current = _records[_next++];
                return true;
            }
        }

        /// <summary>
        /// Reads a run file through a buffer from the merge pool; a record longer than that buffer
        /// gets an array of its own.
        /// </summary>
        private sealed class RunCursor : Cursor
        {
            private readonly string _path;
            private readonly FileStream _file;
            private readonly SimpleBufferPool _pool;
            private readonly byte[] _pooled;
            private readonly bool _keep;
            private int _pos, _end;

            public RunCursor(string a_path, SimpleBufferPool a_pool, bool a_keep)
            {
                _path = a_path;
                _pool = a_pool;
                _keep = a_keep;
                _pooled = a_pool.Take();
                _file = new FileStream(a_path, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
            }

            public override bool MoveNext()
            {
                if (!Fill(RunRecordHeader)) return false;

                var head = _pooled.AsSpan(_pos);
                var length = BinaryPrimitives.ReadInt32LittleEndian(head);
                var keyOffset = BinaryPrimitives.ReadInt32LittleEndian(head.Slice(4));
                var keyLength = BinaryPrimitives.ReadInt32LittleEndian(head.Slice(8));
                _pos += RunRecordHeader;
                var start = 0;
                if (Fill(length))
                {
                    Buffer = _pooled;
                    start = _pos;
                    _pos += length;
                }
                else
                {
                    Buffer = new byte[length];
                    var have = _end - _pos;
                    Array.Copy(_pooled, _pos, Buffer, 0, have);
                    _file.ReadExactly(Buffer, have, length - have);
                    _pos = _end = 0;
                }

                Current = new Record { Start = start, Length = length, KeyStart = start + keyOffset, KeyLength = keyLength };
                return true;
            }

            /// <summary>
            /// Makes a_count bytes readable at _pos, unless they are more than the buffer holds or
            /// the file ends first.
            /// </summary>
            private bool Fill(int a_count)
            {
                if (_end - _pos >= a_count) return true;
                if (a_count > _pooled.Length) return false;

                Array.Copy(_pooled, _pos, _pooled, 0, _end - _pos);
                _end -= _pos;
                _pos = 0;
                _end += _file.ReadAtLeast(_pooled.AsSpan(_end), a_count - _end, false);
                return _end >= a_count;
            }

            public override void Dispose()
            {
                _file.Dispose();
                _pool.Return(_pooled);
                if (!_keep) System.IO.File.Delete(_path);
            }
        }
    }
}
