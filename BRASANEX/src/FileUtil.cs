/*
 * Finds the processes that hold a file open by asking Windows' Restart Manager through P/Invoke.
 * WhoIsLocking starts a session and registers the one path. It calls RmGetList once to learn how
 * many entries are needed and again to fill an RM_PROCESS_INFO array, then turns each process ID
 * into a Process. The structs mirror the native layouts that RmGetList fills in place, and the
 * session is ended on every path once it has started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BRASANEX
{
    public static class FileUtil
    {
        private const int RmRebootReasonNone = 0;
        private const int ErrorMoreData = 234;
        /// <summary>
        /// These are lengths in characters; the +1 on the key buffer and on each SizeConst leaves
        /// room for the terminating zero character.
        /// </summary>
        private const int CchRmSessionKey = 32;
        private const int CchRmMaxAppName = 255;
        private const int CchRmMaxSvcName = 63;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>
        /// Asks Windows' Restart Manager which processes hold the file. Never throws: where the
        /// query fails, as off Windows, the processes found so far (none) are returned.
        /// </summary>
        public static List<Process> WhoIsLocking(string path)
        {
            // The list is created before anything can fail, so every exit, the catch-all included,
            // returns this same list, possibly partly filled.
            List<Process> processes = new List<Process>();
            try
            {
                uint handle;
                // The session key is written into this buffer and never read. A nonzero result
                // means no session exists, so nothing has to be ended and the inner finally is not
                // reached.
                if (RmStartSession(out handle, 0, new StringBuilder(CchRmSessionKey + 1)) != 0)
                    return processes;
                try
                {
                    // Only this one path is registered, so the list covers only processes using
                    // this file.
                    if (RmRegisterResources(handle, 1, new string[] { path }, 0, null, 0, null) != 0)
                        return processes;
                    uint needed;
                    uint count = 0;
                    uint reasons = RmRebootReasonNone;
                    // The first call, with no room, tells how many entries the list needs.
                    if (RmGetList(handle, out needed, ref count, null, ref reasons) != ErrorMoreData)
                        return processes;
                    // When no process holds the file, the first call succeeds instead of asking
                    // for more room, so it ends above with the empty list. Otherwise needed sizes
                    // the array: with 2 holders the array has two entries and count is 2 for the
                    // second call.
                    RM_PROCESS_INFO[] infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    if (RmGetList(handle, out needed, ref count, infos, ref reasons) != 0)
                        return processes;
                    // The second call sets count to the number of entries it filled, so only those
                    // are read.
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // The process has ended since the list was made.
                        }
                    }
                }
                finally
                {
                    // This sits in finally so that each early return after RmStartSession still
                    // ends the session.
                    RmEndSession(handle);
                }
            }
            catch (Exception)
            {
            }
            // Any exception is swallowed here, such as DllNotFoundException where rstrtmgr.dll
            // cannot be loaded, and the list gathered so far is returned.
            return processes;
        }
    }
}
