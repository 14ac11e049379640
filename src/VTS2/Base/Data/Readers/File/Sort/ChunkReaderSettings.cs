using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using VTS2.Base.Data.Readers.File.Buffering;

namespace VTS2.Base.Data.Readers.File.Sort
{
    /// <summary>
    /// What BufSorter needs to know of a file's format, its memory and its output.
    /// </summary>
    public class ChunkReaderSettings
    {
        public const int DefaultMergeWays = 16;

        public Encoding Encoding { get; set; } = Encoding.ASCII;

        public long MaxMem { get; set; }
        public int ReadBuf { get; set; }
        public int MergeBuf { get; set; }
        public int ReadingDop { get; set; }
        public int MergingDop { get; set; }
        public int MergeWays { get; set; }

        public string HeaderTerminator { get; set; }
        public int KeyOffset { get; set; }
        public int KeyLength { get; set; }
        public string KeyMarker { get; set; }
        public string KeyTerminator { get; set; }
        public string Separator { get; set; }
        public int KeySeparatedPosition { get; set; }
        public bool IsNumericCmp { get; set; }
        public string RecordTerminator { get; set; }
        public string RecordHeader { get; set; }

        public short PartitionCount { get; set; }
        public int PartitionSize { get; set; }

        public bool DontDeleteTmp { get; set; }
        public bool ForceExternal { get; set; }
        public string TempDir { get; set; }
        public bool DryRun { get; set; }
        public string OutputPath { get; set; }

        public SimpleBufferPool ReadBufferPool { get; set; }
        public SimpleBufferPool MergeBufferPool { get; set; }

        /// <summary>Offsets in the sorted output where a partition begins, added as it is written.</summary>
        public ObservableCollection<long> PartitionOffsetsOut { get; } = new ObservableCollection<long>();

        public override string ToString()
        {
            // One setting a line, with CR, LF and TAB shown as the escapes that the options take.
            return string.Join(Environment.NewLine, GetType().GetProperties().Where(p => p.Name != nameof(PartitionOffsetsOut))
                .Select(p => p.Name + " = " + (p.GetValue(this) is Encoding e ? e.WebName : Convert.ToString(p.GetValue(this))).Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t")));
        }
    }
}
