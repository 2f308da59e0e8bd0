/*
 * Runs the Disk lookups from the command line. It checks the arguments and points Session at the
 * given folders. It then prints each .csv file in the data folder with its time, the first and
 * last lines, and the file ClosestFile picks for TIME with direction 0. Last, it prints the
 * version text GetNETVersion writes into an unmanaged buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BRASANEX;
using NetDetection;

namespace Example
{
    /// <summary>
    /// Does the terminal's part: sets Session's folders, calls Disk on the data folder, and hands
    /// GetNETVersion a string buffer as a script does.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// This pattern keeps only names ending in .csv, so other files in the folder are skipped.
        /// </summary>
        private const string Mask = @"\.csv$";

        public static int Main(string[] args)
        {
            int time;
            // The program exits with 1 when there are fewer than three arguments or TIME is not an
            // integer.
            if (args.Length < 3 || !int.TryParse(args[2], out time))
            {
                Console.WriteLine("usage: Example.exe COMMON DATA TIME");
                return 1;
            }
            // These must be set before any Disk call, because the "{Data}" paths below are
            // resolved by replacing the placeholder with these folders.
            Session.CommonFolder = args[0];
            Session.DataFolder = args[1];

            List<string> files = new List<string>();
            List<int> times = new List<int>();
            // files and times are parallel lists, so times[i] is the time of files[i].
            Disk.ReadFiles("{Data}", files, times, Mask);
            for (int i = 0; i < files.Count; i++)
            {
                Console.WriteLine("file {0} {1}", times[i], files[i]);
            }
            Console.WriteLine("first line: {0}", Disk.FirstLine("{Data}", Mask));
            Console.WriteLine("last line: {0}", Disk.LastLine("{Data}", Mask));
            int closestTime;
            string closest = Disk.ClosestFile("{Data}", 0, Mask, time, out closestTime);
            Console.WriteLine("closest to {0}: {1} {2}", time, closestTime, closest);

            // The buffer is unmanaged memory that GetNETVersion writes into, and MQLString reads
            // it back. It is freed in finally even if either call throws.
            IntPtr buffer = Marshal.AllocHGlobal(512);
            try
            {
                Export.GetNETVersion(buffer);
                Console.WriteLine(".NET version: {0}", new MQLString(buffer).GetString());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return 0;
        }
    }
}
