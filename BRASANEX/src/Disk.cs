/*
 * Finds and reads dated CSV files in a folder tree laid out as year\month\day, and keeps a small
 * per-server table of time offsets in a CSV. Each file gets its date from its path: a
 * yyyy\mm\dd.csv name becomes a UTC-midnight time, and a yyyy\mm\dd\N.csv name uses N itself as
 * the time. ReadFiles walks the whole tree to collect matching files and their times, and
 * ReadLines and ClosestFile build on it. FirstFile and LastFile instead descend one level at a
 * time toward the earliest or latest folder, which FirstLine and LastLine rely on. Most methods
 * swallow exceptions and return whatever they gathered up to that point.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Linq;

namespace BRASANEX
{
    public class Disk
    {
        /// <summary>
        /// Returns the template string as is, with the {Data} placeholder left in place; it is not
        /// passed through Session.FullPath here.
        /// </summary>
        public static string DLLPath()
        {
            return "{Data}/MQL4/Libraries/BRASANEX.com/";
        }

        /// <summary>
        /// Resolves the path through Session.FullPath and returns every line. Only IOException is
        /// caught, so a read that fails partway returns the lines read so far, and other exception
        /// types reach the caller.
        /// </summary>
        public static string[] ReadLinesSingleFile(string file)
        {
            List<string> lines = new List<string>();
            try
            {
                file = Session.FullPath(file);
                using (StreamReader reader = new StreamReader(file))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                }
            }
            catch (IOException)
            {
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Writes the path exactly as given, with no Session.FullPath step, so callers must pass a
        /// resolved path. Any failure is reported only as false.
        /// </summary>
        public static bool SaveLinesToFile(string file, string[] lines)
        {
            try
            {
                File.WriteAllLines(file, lines);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the matching files in the half-open time range [t1, t2) through ReadFiles, then
        /// joins their lines in collection order: each folder's own files come before its
        /// subfolders. A file that cannot be read is logged and skipped, and the loop moves on to
        /// the next file.
        /// </summary>
        public static string[] ReadLines(string path, string mask, int t1 = -1, int t2 = -1)
        {

            List<string> Files = new List<string>();
            List<int> Times = new List<int>();

            ReadFiles(path, Files, Times, mask, t1, t2);

            List<string> AllLines = new List<string>();
            for (int i = 0; i < Files.Count; i++)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(Files[i]))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            AllLines.Add(line);
                        }
                    }
                }
                catch(Exception e)
                {
                    // check if exception is caused because file is already locked by another process
                    List<Process> lockingProcesses = FileUtil.WhoIsLocking( Files[i] );
                    if (lockingProcesses.Count > 0)
                        Logger.Error( "File {0} is locked by {1}", Files[i], string.Join(", ", lockingProcesses.Select(item => item.ProcessName).ToArray()) );
                    else
                        Logger.OnException(e);
                }
            }

            return AllLines.ToArray();
        }

        /// <summary>
        /// Recursive helper for FirstLine. If the folder holds any files at all, it picks the
        /// earliest dated one that matches the mask and stops; otherwise it moves into the earliest
        /// dated subfolder. The folder does not descend as long as it holds files, even when none
        /// of them match. originalPath stays fixed across calls so folder names can be read
        /// relative to the root.
        /// </summary>
        public static void FirstFile(string originalPath, string path, List<string> Files, string mask)
        {
            originalPath = Session.FullPath(originalPath);
            path = Session.FullPath(path);
            try
            {
                string[] _Files = Directory.GetFiles(path);
                if (_Files.Length > 0)
                {
                    int _minTime = 0;
                    string _file = "";

                    foreach (string file in _Files)
                    {
                        int _Time = 0;
                        // The mask is matched against the full file path, not just the file name.
                        MatchCollection m1 = new Regex(mask).Matches(file);
                        if (m1.Count > 0)
                        {
                            // A file matching the mask but neither date pattern keeps a time of 0
                            // and is never chosen. The date patterns expect backslash separators.
                            m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})\.csv$").Matches(file);
                            if (m1.Count > 0)
                            {
                                int year = int.Parse(m1[0].Groups[1].Value);
                                int month = int.Parse(m1[0].Groups[2].Value);
                                int day = int.Parse(m1[0].Groups[3].Value);
                                DateTime _dateTime = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
                                _Time = Utils.DateTimeToTimestamp(_dateTime);
                            }
                            else
                            {
                                // The digits before .csv are used directly as the time, so
                                // ...\03\15\500.csv scores 500 whatever its folders say. The
                                // folder year, month and day are parsed but not used. A digit run
                                // too long for an int throws, and the outer catch then ends the
                                // whole call with nothing added.
                                m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})\\(\d+)\.csv$").Matches(file);
                                if (m1.Count > 0)
                                {
                                    int year = int.Parse(m1[0].Groups[1].Value);
                                    int month = int.Parse(m1[0].Groups[2].Value);
                                    int day = int.Parse(m1[0].Groups[3].Value);
                                    _Time = int.Parse(m1[0].Groups[4].Value);
                                }
                            }
                        }
                        // The _minTime == 0 test lets the first dated file take the pick. A file
                        // that scored 0, because it failed the mask or the name patterns, is never
                        // picked.
                        if (_Time > 0 && (_Time < _minTime || _minTime == 0))
                        {
                            _minTime = _Time;
                            _file = file;
                        }
                    }
                    if (_file != "")
                        Files.Add(_file);
                }
                else
                {
                    // No files at this level, so subfolders are scored instead. A subfolder whose
                    // path does not end in a year, year\month or year\month\day pattern keeps 0
                    // and is skipped.
                    int _minTime = 0;
                    string _dir = "";
                    foreach (string dir in Directory.GetDirectories(path)) {
                        // Removing the root prefix leaves a relative path like 2020\03, so the
                        // anchored patterns below match only the tail of the folder path.
                        string _relativeDir = dir.Replace(originalPath, "");
                        int _Time = 0;
                        // The three patterns are tried in turn, and a later match overwrites an
                        // earlier one. For example, 2020 gives 1 Jan 2020, 2020\03 gives 1 Mar
                        // 2020, and 2020\03\15 gives 15 Mar 2020. A name like 2020\03 does not
                        // match the year-only pattern, because only two digits follow the last
                        // separator.
                        MatchCollection m1 = new Regex(@"(\d{4})$").Matches(_relativeDir);
                        if (m1.Count > 0)
                        {
                            int year = int.Parse(m1[0].Groups[1].Value);
                            
                            DateTime _dateTime = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            _Time = Utils.DateTimeToTimestamp(_dateTime);
                        }
                        m1 = new Regex(@"(\d{4})\\(\d{2})$").Matches(_relativeDir);
                        if (m1.Count > 0)
                        {
                            int year = int.Parse(m1[0].Groups[1].Value);
                            int month = int.Parse(m1[0].Groups[2].Value);

                            DateTime _dateTime = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
                            _Time = Utils.DateTimeToTimestamp(_dateTime);
                        }
                        m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})$").Matches(_relativeDir);
                        if (m1.Count > 0)
                        {
                            int year = int.Parse(m1[0].Groups[1].Value);
                            int month = int.Parse(m1[0].Groups[2].Value);
                            int day = int.Parse(m1[0].Groups[3].Value);

                            DateTime _dateTime = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
                            _Time = Utils.DateTimeToTimestamp(_dateTime);
                        }

                        // Because the comparison is strict, the first folder listed wins a tie.
                        if (_Time > 0 && (_Time < _minTime || _minTime == 0))
                        {
                            _minTime = _Time;
                            // The trailing separator is appended before recursing into the chosen
                            // folder.
                            _dir = dir + "\\";
                        }
                            
                    }
                    FirstFile(originalPath, _dir, Files, mask);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirror of FirstFile that picks the latest dated file or subfolder instead of the
        /// earliest. It follows the same descent, scoring and exception rules.
        /// </summary>
        public static void LastFile(string originalPath, string path, List<string> Files, string mask)
        {
            originalPath = Session.FullPath(originalPath);
            path = Session.FullPath(path);
            try
            {
                string[] _Files = Directory.GetFiles(path);
                if (_Files.Length > 0)
                {
                    int _maxTime = 0;
                    string _file = "";

                    foreach (string file in _Files)
                    {
                        int _Time = 0;
                        MatchCollection m1 = new Regex(mask).Matches(file);
                        if (m1.Count > 0)
                        {
                            m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})\.csv$").Matches(file);
                            if (m1.Count > 0)
                            {
                                int year = int.Parse(m1[0].Groups[1].Value);
                                int month = int.Parse(m1[0].Groups[2].Value);
                                int day = int.Parse(m1[0].Groups[3].Value);

                                DateTime _dateTime = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
                                _Time = Utils.DateTimeToTimestamp(_dateTime);
                            }
                            else
                            {
                                m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})\\(\d+)\.csv$").Matches(file);
                                if (m1.Count > 0)
                                {
                                    int year = int.Parse(m1[0].Groups[1].Value);
                                    int month = int.Parse(m1[0].Groups[2].Value);
                                    int day = int.Parse(m1[0].Groups[3].Value);
                                    _Time = int.Parse(m1[0].Groups[4].Value);
                                }
                            }
                        }
                        // Because the comparison is strict, a file scoring 0 is never picked, and
                        // on a tie the first file listed wins. If no file scores above 0, nothing is
                        // added.
                        if (_Time > _maxTime)
                        {
                            _maxTime = _Time;
                            _file = file;
                        }
                    }
                    if (_file != "")
                        Files.Add(_file);
                }
                else
                {
                    int _maxTime = 0;
                    string _dir = "";
                    foreach (string dir in Directory.GetDirectories(path))
                    {
                        string _relativeDir = dir.Replace(originalPath, "");
                        int _Time = 0;
                        MatchCollection m1 = new Regex(@"(\d{4})$").Matches(_relativeDir);
                        if (m1.Count > 0)
                        {
                            int year = int.Parse(m1[0].Groups[1].Value);

                            DateTime _dateTime = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            _Time = Utils.DateTimeToTimestamp(_dateTime);
                        }
                        m1 = new Regex(@"(\d{4})\\(\d{2})$").Matches(_relativeDir);
                        if (m1.Count > 0)
                        {
                            int year = int.Parse(m1[0].Groups[1].Value);
                            int month = int.Parse(m1[0].Groups[2].Value);

                            DateTime _dateTime = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
                            _Time = Utils.DateTimeToTimestamp(_dateTime);
                        }
                        // As in FirstFile, the most specific pattern that matches sets the time,
                        // so a day folder is scored by its full date.
                        m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})$").Matches(_relativeDir);
                        if (m1.Count > 0)
                        {
                            int year = int.Parse(m1[0].Groups[1].Value);
                            int month = int.Parse(m1[0].Groups[2].Value);
                            int day = int.Parse(m1[0].Groups[3].Value);

                            DateTime _dateTime = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
                            _Time = Utils.DateTimeToTimestamp(_dateTime);
                        }

                        // As with files, the first listed folder wins a tie, and folders scoring 0
                        // are never chosen.
                        if (_Time > _maxTime)
                        {
                            _maxTime = _Time;
                            _dir = dir + "\\";
                        }

                    }
                    LastFile(originalPath, _dir, Files, mask);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the first line of the earliest file found by FirstFile, searched from path as
        /// the root. It returns null when no file is found or the file is empty. Read errors are
        /// not caught here.
        /// </summary>
        public static string FirstLine(string path, string mask)
        {
            string ret = null;
            List<string> Files = new List<string>();
            FirstFile(path, path, Files, mask);
            if (Files.Count > 0)
            {
                string file = Files[0];
                using (StreamReader reader = new StreamReader(file))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The loop stops after one line, so only the opening line is read.
                        ret = line;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the whole of the latest file found by LastFile and keeps the last line it sees. It
        /// returns null when no file is found or the file is empty.
        /// </summary>
        public static string LastLine(string path, string mask)
        {
            string ret = null;
            List<string> Files = new List<string>();
            LastFile(path, path, Files, mask);
            if (Files.Count > 0)
            {
                // LastFile adds at most one entry, so the last index is the same as index 0 here.
                string file = Files[Files.Count - 1];
                using (StreamReader reader = new StreamReader(file))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        ret = line;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Scans every matching file in the tree and returns the one whose time is nearest to time.
        /// A direction of 0 allows either side, a negative direction allows only times at or before
        /// time, and a positive direction allows only times at or after it. It returns null, with
        /// closestTime left at -1, when no file qualifies.
        /// </summary>
        public static string ClosestFile(string path, int direction, string mask, int time, out int closestTime)
        {
            Logger.Info( "FOB {0} {1}", direction, Utils.TimestampToLocalDateTime(time) );
            closestTime = -1;

            string fileName = null;
            List<string> Files = new List<string>();
            List<int> Times = new List<int>();

            ReadFiles(path, Files, Times, mask, -1, -1);

            int difference = -1;
            for (int j = 0; j < Times.Count; j++)
            {
                int _time = Times[j];
                int _diff = Math.Abs(_time - time);
                // The check is <=, so a later entry wins a tie. With times 100 and 200, time 150
                // and direction 0, both are 50 away and 200 is kept. With direction -1, only 100
                // qualifies.
                if (difference == -1 || _diff <= difference)
                    if (direction == 0 || (direction < 0 && _time <= time) || (direction > 0 && _time >= time)
                    )
                    {
                        difference = _diff;
                        closestTime = _time;
                        fileName = Files[j];
                    }
            }

            return (difference == -1) ? null : fileName;
        }



        /// <summary>
        /// Depth-first walk that appends each matching file and its time to Files and Times at the
        /// same index, so the two lists stay parallel. t1 is inclusive and t2 exclusive, and -1
        /// turns either bound off. For example, t1=100 and t2=200 keep a file timed 100 but drop
        /// one timed 200.
        /// </summary>
        public static void ReadFiles(string path, List<string> Files, List<int> Times, string mask, int t1 = -1, int t2 = -1)
        {
            try
            {
                path = Session.FullPath(path);
                foreach(string file in Directory.GetFiles(path))
                {
                    MatchCollection m1 = new Regex(mask).Matches(file);
                    if (m1.Count > 0)
                    {
                        m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})\.csv$").Matches(file);
                        if (m1.Count > 0)
                        {
                            int year = int.Parse(m1[0].Groups[1].Value);
                            int month = int.Parse(m1[0].Groups[2].Value);
                            int day = int.Parse(m1[0].Groups[3].Value);
                            DateTime _dateTime = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
                            int _Time = Utils.DateTimeToTimestamp(_dateTime);
                            // A file matching the mask but neither date pattern is skipped
                            // silently.
                            if ((t1 == -1 || _Time >= t1) && (t2 == -1 || _Time < t2))
                            {
                                Times.Add(_Time);
                                Files.Add(file);
                            }
                        }
                        else
                        {
                            m1 = new Regex(@"(\d{4})\\(\d{2})\\(\d{2})\\(\d+)\.csv$").Matches(file);
                            if (m1.Count > 0)
                            {
                                int year = int.Parse(m1[0].Groups[1].Value);
                                int month = int.Parse(m1[0].Groups[2].Value);
                                int day = int.Parse(m1[0].Groups[3].Value);
                                int _Time = int.Parse(m1[0].Groups[4].Value);
                                if ((t1 == -1 || _Time >= t1) && (t2 == -1 || _Time < t2))
                                {
                                    Times.Add(_Time);
                                    Files.Add(file);
                                }
                            }
                        }


                    }
                }

                // Subfolders are walked after the folder's own files. An exception in a subfolder
                // stops only that subfolder's call, and the entries already added are kept.
                foreach (string dir in Directory.GetDirectories(path))
                {
                    ReadFiles(dir, Files, Times, mask, t1, t2);
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Recursively deletes every subfolder under the API.AllAPIPath root, but leaves files
        /// sitting directly in the root untouched. The first failure ends the loop silently, and
        /// folders already deleted stay deleted.
        /// </summary>
        public static void ClearAllData()
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(Session.FullPath(API.AllAPIPath()));
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    subDir.Delete(true);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Parses name=value lines into a map, and each line is also logged. A line that does not
        /// split into exactly two parts is skipped, including a name that itself holds an equals
        /// sign. A later duplicate name overwrites an earlier one. A value that is not an integer
        /// throws, and the pairs parsed before that line are still returned.
        /// </summary>
        public static Dictionary<string, int> ReadTimeOffsets()
        {
            Dictionary<string, int> offsets = new Dictionary<string, int>();
            try
            {
                string[] offsetsFile = ReadLinesSingleFile(Session.FullPath("{Common}/Files/brasanex.com/time_offsets.csv"));
                foreach (string offset in offsetsFile)
                {
                    Logger.Info("{0}", offset);
                    string[] offsetsSplit = offset.Split('=');
                    if (offsetsSplit.Length == 2)
                    {
                        offsets[offsetsSplit[0]] = int.Parse(offsetsSplit[1]);
                    }
                }
            }
            catch (Exception)
            {
            }
            return offsets;
        }

        /// <summary>
        /// Rewrites the whole offsets file: it reads the current map, sets or replaces the entry
        /// for this server, and writes every entry back in the dictionary's enumeration order. A
        /// failed write is ignored.
        /// </summary>
        public static void SaveTimeOffset(int offset, string server)
        {
            try
            {
                Dictionary<string, int> offsets = ReadTimeOffsets();
                offsets[server] = offset;
                string[] offsetsFileLines = new string[offsets.Count];
                int j = 0;
                foreach (KeyValuePair<string, int> entry in offsets)
                {
                    offsetsFileLines[j++] = entry.Key + "=" + entry.Value;
                }
                SaveLinesToFile(Session.FullPath("{Common}/Files/brasanex.com/time_offsets.csv"), offsetsFileLines);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns -1 for a server with no entry, so a stored offset of -1 cannot be told apart
        /// from a missing one.
        /// </summary>
        public static int GetServerTimeOffset(string server)
        {
            Dictionary<string, int> offsets = ReadTimeOffsets();
            if (!offsets.ContainsKey(server))
                return -1;
            return offsets[server];
        }
    }
}
