/*
 * Checks how MQLString writes text into unmanaged memory and what GetNETVersion leaves there. The
 * buffers are filled beforehand, with 0xFF bytes or a long string, so that a missing terminator or
 * a leftover tail would change what GetString reads back. Each buffer is freed in finally.
 */
using System;
using System.Runtime.InteropServices;
using NetDetection;
using Xunit;

namespace Tests
{
    public class NetDetectionTests
    {
        [Fact]
        public void SetStrEndsTheTextWithAZeroCharacter()
        {
            IntPtr buffer = Marshal.AllocHGlobal(64);
            try
            {
                // Every byte starts as 0xFF, so the zero read below can only come from SetStr.
                for (int i = 0; i < 64; i++)
                    Marshal.WriteByte(buffer, i, 0xFF);
                MQLString text = new MQLString(buffer);
                text.SetStr("4.8");

                Assert.Equal("4.8", text.GetString());
                // "4.8" takes 6 bytes as two-byte characters, so offset 6 must hold a zero
                // character.
                Assert.Equal(0, Marshal.ReadInt16(buffer, 6));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void GetNETVersionOverwritesTheBuffer()
        {
            IntPtr buffer = Marshal.AllocHGlobal(256);
            try
            {
                MQLString text = new MQLString(buffer);
                // 100 characters are written first, so the shorter result only reads back as it is
                // if GetNETVersion ends its text with a terminator.
                text.SetStr(new string('x', 100));

                Export.GetNETVersion(buffer);

                // Mono has no RegistryKey.OpenRemoteBaseKey, so off Windows the catch answers.
                Assert.Equal("Detection Error", text.GetString());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
