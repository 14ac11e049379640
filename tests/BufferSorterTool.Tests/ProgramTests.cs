/*
 * Tests the program end to end by starting its assembly under dotnet in a temporary folder of its
 * own, then checking the exit code, stdout, stderr and the files left there. Run appends
 * --tempDir=tmp to every call, so run files land in a tmp subfolder that tests can inspect. Sort
 * writes in.txt, requires exit code 0 and returns in.txt, which is sorted in place because no
 * output folder is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BufferSorterTool;
using VTS2.Base.Data.Readers.File.Sort;
using Xunit;

namespace BufferSorterTool.Tests
{
    /// <summary>
    /// Runs the program as a user does, in a folder of its own, on files made there.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("bufsorter").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private (int Code, string Out, string Err) Run(string a_stdin, params string[] a_args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(typeof(BufSorterProgram).Assembly.Location);
            foreach (var a in a_args.Append("--tempDir=tmp")) psi.ArgumentList.Add(a);
            // Both output streams are read asynchronously before waiting, so neither pipe can fill
            // and stall the child; after 60 seconds the whole process tree is killed.
            using var p = Process.Start(psi);
            p.StandardInput.Write(a_stdin);
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000)) p.Kill(true);
            p.WaitForExit();
            return (p.ExitCode, stdout.Result, err.Result);
        }

        private string Sort(string a_input, params string[] a_args)
        {
            File.WriteAllText(Path.Combine(_dir, "in.txt"), a_input);
            Assert.Equal(0, Run("", a_args.Append("in.txt").ToArray()).Code);
            return Read("in.txt");
        }

        private string Read(string a_name) => File.ReadAllText(Path.Combine(_dir, a_name));

        [Fact]
        public void WrongStartsStopWithTheirMessage()
        {
            var r = Run("");
            Assert.Equal(3, r.Code);
            Assert.Contains("No paths found in arguments", r.Err);
            Assert.Contains("--readBuf", r.Out);
            Assert.Contains("KEY TERMINATOR", Run("", "--km=id=", "x.txt").Err);
            Assert.Contains("'lots'", Run("", "--maxMem=lots", "x.txt").Err);
            Assert.Contains("nope.txt", Run("", "nope.txt").Err);
            Assert.Contains("\tutf-8\t", Run("", "--listEncodings").Out);
        }

        [Fact]
        public void OptionsAndPathsComeFromStdinToItsEnd()
        {
            File.WriteAllText(Path.Combine(_dir, "f.txt"), "b\r\na\r\n");
            // The option and the path come only from stdin here, the option's name and value split
            // by a tab; the sorted copy goes to out/f.txt and f.txt keeps its order.
            Assert.Equal(0, Run("--o\tout\nf.txt\n", "-c").Code);
            Assert.Equal("a\r\nb\r\n", Read("out/f.txt"));
            Assert.Equal("b\r\na\r\n", Read("f.txt"));
        }

        [Fact]
        public void WildcardSortsEachFile()
        {
            File.WriteAllText(Path.Combine(_dir, "f1.txt"), "b\r\na\r\n");
            // f2.txt lacks its final terminator, and the sorted file still ends with "\r\n" after
            // "d".
            File.WriteAllText(Path.Combine(_dir, "f2.txt"), "d\r\nc");
            Assert.Equal(0, Run("", "f?.txt").Code);
            Assert.Equal("a\r\nb\r\n", Read("f1.txt"));
            Assert.Equal("c\r\nd\r\n", Read("f2.txt"));
        }

        /// <summary>
        /// Keys: with --ko=2 --kl=2 they are "05", "01", "03"; "c;;" has no "id=", so its key is
        /// empty and sorts first; with --numeric the field after the first comma sorts -5, 9, 10,
        /// then "ab" before "no" as bytes; a header terminator that is not found sorts "H" in with
        /// the rest; with --rh=# "#2 b\nmore\n" is one record; with --kl=1 equal keys keep input
        /// order.
        /// </summary>
        [Theory]
        [InlineData("pear\r\napple\r\nfig", "apple\r\nfig\r\npear\r\n")]
        [InlineData("XX05a\nXX01z\nXX03m\n", "XX01z\nXX03m\nXX05a\n", "--rt=\\n", "--ko=2", "--kl=2")]
        [InlineData("a;id=3;\nb;id=1;\nc;;\n", "c;;\nb;id=1;\na;id=3;\n", "--rt=\\n", "--km=id=", "--kt=;")]
        [InlineData("x,10\ny,9\nz,no\nw,-5\nv,ab\n", "w,-5\ny,9\nx,10\nv,ab\nz,no\n", "--rt=\\n", "--s=,", "--ksp=1", "--numeric")]
        [InlineData("H\nc\nb\n", "H\nb\nc\n", "--rt=\\n", "--ht=\\n")]
        [InlineData("b\nH\nc\n", "H\nb\nc\n", "--rt=\\n", "--ht=#")]
        [InlineData("#2 b\nmore\n#1 a\n", "#1 a\n#2 b\nmore\n", "--rh=#")]
        [InlineData("b2\na2\nb1\na1\n", "a2\na1\nb2\nb1\n", "--rt=\\n", "--kl=1")]
        public void SortsByTheKey(string a_input, string a_expected, params string[] a_args)
        {
            Assert.Equal(a_expected, Sort(a_input, a_args));
            // The same cases must come out the same through temporary runs, with tiny read and
            // merge buffers and two-way merges.
            Assert.Equal(a_expected, Sort(a_input, a_args.Concat(new[] { "--forceExternal", "--readBuf=8", "--mergeBuf=1", "--maxMem=2", "--mergeWays=2" }).ToArray()));
        }

        [Fact]
        public void DryRunWritesNothing()
        {
            Assert.Equal("b\r\na\r\n", Sort("b\r\na\r\n", "-d"));
        }

        [Fact]
        public void RecordLongerThanReadBufferStopsTheSort()
        {
            // The record is 2002 bytes, larger than one 1024-byte read buffer, so no whole record
            // fits in the first chunk and the sort stops.
            File.WriteAllText(Path.Combine(_dir, "long.txt"), new string('x', 2000) + "\r\n");
            var r = Run("", "--readBuf=1K", "long.txt");
            Assert.NotEqual(0, r.Code);
            Assert.Contains("Problem sorting file long.txt", r.Err);
            Assert.Contains("--readBuf buffer of 1024 bytes", r.Err);
        }

        [Fact]
        public void TempRunsMergeToTheInMemoryResult()
        {
            // 7919 shares no factor with 20000, so the lines are the hex numbers 0 to 19999, each
            // once, about 93K in all.
            var lines = Enumerable.Range(0, 20000).Select(i => (i * 7919 % 20000).ToString("x") + "\n").ToArray();
            var expected = string.Concat(lines.OrderBy(l => l, StringComparer.Ordinal));
            Assert.Equal(expected, Sort(string.Concat(lines), "--rt=\\n", "--readBuf=8K", "--maxMem=32K", "--mergeWays=3", "--mergeBuf=4K"));
            // Run files are deleted once merged, unless --dontDeleteTmp keeps them, as in the next
            // call.
            Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "tmp")));
            Assert.Equal(expected, Sort(string.Concat(lines), "--rt=\\n", "--readBuf=8K", "--maxMem=8K", "--mergeBuf=4K", "--dontDeleteTmp"));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(_dir, "tmp")));
            // Only one 4K merge buffer fits into 4K, and merging runs needs at least two.
            Assert.Contains("--mergeBuf", Run("", "--rt=\\n", "--forceExternal", "--maxMem=4K", "--mergeBuf=4K", "in.txt").Err);
        }

        [Fact]
        public void PartitionsStartAtRecordsOfTheOutput()
        {
            // 389 shares no factor with 1000, so the lines are 0 to 999, each once: 3890 bytes,
            // and with --pc=4 a partition size of 972.
            var input = string.Concat(Enumerable.Range(0, 1000).Select(i => (i * 389 % 1000) + "\n"));
            File.WriteAllText(Path.Combine(_dir, "p.txt"), input);
            var byCount = Run("", "--rt=\\n", "--pc=4", "p.txt").Out;
            var output = Read("p.txt");
            var offsets = byCount.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => int.Parse(l.Substring("PARTITION@".Length))).ToArray();
            // The first partition starts at 0 and is not reported; records are at most 4 bytes, so
            // each boundary overshoots by at most 3 bytes and a fourth would start past the last
            // record.
            Assert.Equal(3, offsets.Length);
            Assert.All(offsets, o => Assert.Equal('\n', output[o - 1]));
            Assert.All(offsets.Select((o, i) => o - (i == 0 ? 0 : offsets[i - 1])), d => Assert.InRange(d, input.Length / 4, input.Length / 4 + 4));
            Assert.Equal(byCount, Run("", "--rt=\\n", "--pc=4", "--forceExternal", "--readBuf=1K", "--mergeWays=2", "p.txt").Out);
            // A partition size takes precedence over a partition count.
            Assert.Equal(Run("", "--rt=\\n", "--ps=100", "p.txt").Out, Run("", "--rt=\\n", "--ps=100", "--pc=2", "p.txt").Out);
        }

        [Fact]
        public void NumericKeysCompareAsNumbersThenAsBytes()
        {
            var numeric = new RecordComparer(Encoding.ASCII, true);
            int Cmp(RecordComparer a_comparer, string a_x, string a_y) => Math.Sign(a_comparer.Compare(Encoding.Latin1.GetBytes(a_x), Encoding.Latin1.GetBytes(a_y)));
            // Leading white space is allowed, so " 9" reads as 9; a number sorts before a
            // non-number, and two non-numbers compare as bytes, a prefix first.
            Assert.Equal(-1, Cmp(numeric, " 9", "10.5"));
            Assert.Equal(-1, Cmp(numeric, "-5", "3"));
            Assert.Equal(-1, Cmp(numeric, "100", "abc"));
            Assert.Equal(-1, Cmp(numeric, "ab", "abc"));
            var plain = new RecordComparer(Encoding.ASCII, false);
            // Plain keys compare unsigned bytes: '9' after '1', and 0xFF after 'a'.
            Assert.Equal(1, Cmp(plain, "9", "10"));
            Assert.Equal(1, Cmp(plain, "\u00ff", "a"));
        }
    }
}
