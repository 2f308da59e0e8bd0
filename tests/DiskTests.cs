/*
 * Tests Disk against real files in a temporary folder. xUnit builds a fresh instance for each
 * test, so the constructor gives every test its own common and data folders and points Session at
 * them, and Dispose deletes them. Write creates data files with given lines, and Capture collects
 * what a call prints. The tests cover saving and reading lines, time windows, locked files, first
 * and last lines, ClosestFile's direction, clearing data and per-server time offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRASANEX;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Session's folders and the console are static, so every Disk test stands in this one class.
    /// Data files carry Windows' backslashes in their names, which Linux lists as Windows would
    /// list the dated folders: "data/2020\05\17.csv".
    /// </summary>
    public class DiskTests : IDisposable
    {
        private const string Mask = @"\.csv$";
        /// <summary>
        /// These are midnight UTC, in Unix seconds, of the days named in the test file names, 86400
        /// seconds apart; for example, 2020\05\17.csv is reported at May17.
        /// </summary>
        private const int May16 = 1589587200;
        private const int May17 = 1589673600;
        private const int May18 = 1589760000;

        private readonly string _common;
        private readonly string _data;

        public DiskTests()
        {
            // A GUID in the name keeps each test's folder apart from leftovers. The data folder
            // sits inside common, so deleting common removes everything.
            _common = Path.Combine(Path.GetTempPath(), "disk-tests-" + Guid.NewGuid().ToString("N"));
            _data = Path.Combine(_common, "data");
            Directory.CreateDirectory(_data);
            Session.CommonFolder = _common;
            Session.DataFolder = _data;
        }

        public void Dispose()
        {
            Directory.Delete(_common, true);
        }

        /// <summary>
        /// With no lines, the file is created empty. The full path is returned so that tests can
        /// compare it with Disk's results.
        /// </summary>
        private string Write(string name, params string[] lines)
        {
            string file = Path.Combine(_data, name);
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Console.Out is swapped so that Logger's lines land in the StringWriter. It is restored
        /// in finally, so a throwing action cannot leave the console redirected.
        /// </summary>
        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void SavedLinesReadBackThroughCommon()
        {
            // The file is saved under the resolved path but read through the "{Common}"
            // placeholder. A file that does not exist reads as an empty array, not an exception.
            Assert.True(Disk.SaveLinesToFile(Session.FullPath("{Common}/lines.csv"), new[] { "a", "b" }));
            Assert.Equal(new[] { "a", "b" }, Disk.ReadLinesSingleFile("{Common}/lines.csv"));
            Assert.Empty(Disk.ReadLinesSingleFile("{Common}/missing.csv"));
        }

        [Fact]
        public void ReadFilesKeepsMatchingFilesInTheWindow()
        {
            // Written against the window May16 to May18: 17.csv falls inside. The file under 17
            // takes its time from its own name, 1589680000. 15.csv lies before the window and
            // 18.csv at its end. The .txt file fails the mask, and the file in sub shows
            // subfolders are searched.
            string day = Write(@"2020\05\17.csv");
            string tick = Write(@"2020\05\17\1589680000.csv");
            Write(@"2020\05\17.txt");
            Write(@"2020\05\15.csv");
            Write(@"2020\05\18.csv");
            Directory.CreateDirectory(Path.Combine(_data, "sub"));
            string nested = Write(@"sub/2020\05\16.csv");

            List<string> files = new List<string>();
            List<int> times = new List<int>();
            Disk.ReadFiles("{Data}", files, times, Mask, May16, May18);

            // Both sides are sorted, so the order in which Disk lists files does not matter. The
            // expected set shows the window's start is included and its end excluded: May16 is
            // kept and May18 dropped.
            Assert.Equal(
                new[] { day + "=" + May17, tick + "=1589680000", nested + "=" + May16 }.OrderBy(s => s),
                files.Select((file, i) => file + "=" + times[i]).OrderBy(s => s));
        }

        [Fact]
        public void ReadLinesSkipsALockedFileAndReadsTheRest()
        {
            Write(@"2020\05\16.csv", "16a", "16b");
            string locked = Write(@"2020\05\17.csv", "17a");
            Write(@"2020\05\18.csv", "18a");

            string[] lines = null;
            string log;
            // The FileShare.None handle is held while ReadLines runs, so 17.csv cannot be opened.
            // Its lines are skipped and the IOException is logged. 18.csv is left out by the
            // window's end, which leaves only 16.csv's lines.
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                log = Capture(() => lines = Disk.ReadLines("{Data}", Mask, May16, May18));
            }

            Assert.Equal(new[] { "16a", "16b" }, lines);
            Assert.Contains("ERROR System.IO.IOException", log);
        }

        [Fact]
        public void FirstAndLastLinesComeFromTheEarliestAndLatestFiles()
        {
            // With only a non-matching file, both calls give null.
            Write("notes.txt", "not data");
            Assert.Null(Disk.FirstLine("{Data}", Mask));
            Assert.Null(Disk.LastLine("{Data}", Mask));

            Write(@"2020\05\17.csv", "17a", "17b");
            Write(@"2020\05\16.csv", "16a", "16b");
            Write(@"2020\05\17\1589680000.csv", "tick a", "tick b");

            // The first line comes from 16.csv. The last comes from the file named 1589680000,
            // which is later than 17.csv's midnight.
            Assert.Equal("16a", Disk.FirstLine("{Data}", Mask));
            Assert.Equal("tick b", Disk.LastLine("{Data}", Mask));
        }

        [Fact]
        public void ClosestFileFollowsTheDirection()
        {
            string before = Write(@"2020\05\16.csv");
            string after = Write(@"2020\05\18.csv");
            // One second before May17 sits between the two files. Direction -1 picks the earlier
            // file and 1 the later one. When nothing lies after the time, the result is null and
            // closestTime is -1.
            int time = May17 - 1;
            int closestTime;

            Assert.Equal(before, Disk.ClosestFile("{Data}", -1, Mask, time, out closestTime));
            Assert.Equal(May16, closestTime);
            Assert.Equal(after, Disk.ClosestFile("{Data}", 1, Mask, time, out closestTime));
            Assert.Equal(May18, closestTime);
            Assert.Equal(after, Disk.ClosestFile("{Data}", 0, Mask, May17 + 1, out closestTime));
            Assert.Null(Disk.ClosestFile("{Data}", 1, Mask, May18 + 1, out closestTime));
            Assert.Equal(-1, closestTime);
        }

        [Fact]
        public void ClearAllDataKeepsTheTimeOffsets()
        {
            // This resolves to {Common}/Files/brasanex.com/ inside the test's temporary common
            // folder.
            string root = Session.FullPath(API.AllAPIPath());
            Directory.CreateDirectory(Path.Combine(root, "EURUSD", "2020"));
            File.WriteAllText(Path.Combine(root, "time_offsets.csv"), "server=3600");

            Disk.ClearAllData();

            // ClearAllData removes the symbol folders but leaves time_offsets.csv in place.
            Assert.Empty(Directory.GetDirectories(root));
            Assert.True(File.Exists(Path.Combine(root, "time_offsets.csv")));
        }

        [Fact]
        public void TimeOffsetsAreKeptPerServer()
        {
            Directory.CreateDirectory(Session.FullPath(API.AllAPIPath()));

            // Capture keeps whatever SaveTimeOffset prints out of the test output.
            Capture(() =>
            {
                Disk.SaveTimeOffset(3600, "Live");
                Disk.SaveTimeOffset(7200, "Demo");
            });

            Assert.Equal(3600, Disk.GetServerTimeOffset("Live"));
            Assert.Equal(7200, Disk.GetServerTimeOffset("Demo"));
            // A server with no saved offset gives -1.
            Assert.Equal(-1, Disk.GetServerTimeOffset("Other"));
        }
    }
}
