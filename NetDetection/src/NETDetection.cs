/*
 * Reads the installed .NET Framework version from the local machine registry and hands it back as
 * UTF-16 text in a buffer supplied by the caller. GetNETVersion tries a fixed list of keys in
 * order and stops at the first one with a string "Version" value. GetRegistryValue performs each
 * lookup. MQLString reads and writes the shared unmanaged buffer as zero-terminated UTF-16. The
 * buffer always ends up holding either a version, "Not Found" or "Detection Error".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;

namespace NetDetection
{
    public class Export
    {
        /// <summary>
        /// Returns true only when the value exists and its registry kind equals kind. Otherwise it
        /// returns false and leaves data at default(T). Convert.ChangeType throws if the value
        /// cannot become T, and that exception reaches the caller.
        /// </summary>
        private static bool GetRegistryValue<T>(
            RegistryHive              hive,
            string                    key,
            string                    value,
            RegistryValueKind         kind,
            out T                     data)
        {
            var success = false;
            data = default(T);
            // An empty machine name makes OpenRemoteBaseKey open the hive on the local computer.
            using (var regKey = RegistryKey.OpenRemoteBaseKey(hive, string.Empty))
            {
                if (regKey == null) return success;
                using (var subKey = regKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (subKey == null) return success;
                    if (subKey.GetValue(value, null) == null) return success;
                    // A "Version" stored as a DWORD or another non-string kind is rejected here,
                    // so only string values are reported.
                    if (subKey.GetValueKind(value) != kind) return success;

                    var val = subKey.GetValue(value, null);
                    if (val != null)
                    {
                        data = (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
                        success = true;
                    }
                }
            }
            return success;
        }
        public static void GetNETVersion(IntPtr value)
        {
            var pReturnString = new MQLString(value);
            // The buffer is emptied before any registry access, so stale text from an earlier call
            // is never left in front of the new result.
            pReturnString.SetStr(string.Empty);
            try
            {

                // The list order decides which version is reported when several of these keys hold
                // one, because the loop returns at the first hit.
                List<string> detectionKeys = new List<string>();
                detectionKeys.Add(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client");
                detectionKeys.Add(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5");
                detectionKeys.Add(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0\Setup");
                detectionKeys.Add(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727");
                detectionKeys.Add(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v1.1.4322");
                detectionKeys.Add(@"SOFTWARE\Microsoft\Active Setup\Installed Components\{78705f0d-e8db-4b2d-8193-982bdda15ecd}");
                detectionKeys.Add(@"SOFTWARE\Microsoft\Active Setup\Installed Components\{FDC11A6F-17D1-48f9-9EA3-9051954BAA24}");
                string version = string.Empty;
                var success = false;
                foreach (string key in detectionKeys)
                {
                    Console.WriteLine("Reading " + key);
                    // A failed lookup resets version to null, so the second console line then
                    // prints False with an empty version.
                    success = GetRegistryValue(RegistryHive.LocalMachine, key, "Version", RegistryValueKind.String, out version);
                    Console.WriteLine("{0} {1}", success, version);
                    if (success)
                    {
                        pReturnString.SetStr(version);
                        return;
                    }
                }
                // The value name "3705" under the v1.0 policy key is looked up last, so it is read
                // only when no key of the list above holds a version.
                success = GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\.NETFramework\Policy\v1.0", "3705", RegistryValueKind.String, out version);
                if (success)
                {
                    pReturnString.SetStr(version);
                    return;
                }
                pReturnString.SetStr("Not Found");
            }
            catch (Exception)
            {
                pReturnString.SetStr("Detection Error");
            }
        }
    }

    [Serializable]
    public class MQLString
    {
        /// <summary>
        /// Points to memory owned by the caller, which this class neither allocates nor frees.
        /// </summary>
        private readonly IntPtr _intPtr;

        public MQLString(IntPtr pointer)
        {
            _intPtr = pointer;
        }
        /// <summary>
        /// Counts bytes up to the first two-byte zero and decodes only those bytes. For "ab",
        /// stored as 61 00 62 00 00 00, len stops at 4 and the result is "ab".
        /// </summary>
        public string GetString()
        {
            int length;
            byte[] strBytes;

            var len = 0;
            while (true)
            {
                // Each two-byte character is checked for zero as a whole, so the scan moves
                // forward one character at a time.
                if (Marshal.ReadInt16(_intPtr, len) == 0)
                {
                    length = len;
                    break;
                }
                len += sizeof(char);
            }

            strBytes = new byte[length];
            for (var i = 0; i < length; i++) strBytes[i] = Marshal.ReadByte(_intPtr, i);

            return Encoding.Unicode.GetString(strBytes);
        }

        /// <summary>
        /// Writes the text byte by byte with no length check against the buffer.
        /// </summary>
        public void SetStr(string value)
        {
            var strByte = Encoding.Unicode.GetBytes(value);
            for (var i = 0; i < strByte.Length; i++)
                Marshal.WriteByte(_intPtr, i, strByte[i]);
            // A two-byte zero character is written right after the text, so "abc" takes bytes 0
            // to 5 and the zero lands at offsets 6 and 7. The caller's buffer must hold at least
            // twice the text length plus two bytes.
            Marshal.WriteInt16(_intPtr, strByte.Length, 0);
        }
    }
}
