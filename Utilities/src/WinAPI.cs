/*
 * Declares the native Windows call that reads a firmware table, along with packed layouts for
 * reading the SMBIOS data it returns. The RSMB provider selects the raw SMBIOS table. The buffer
 * it fills starts with a RawSMBIOSData header, whose Length gives the size of the structure table
 * that follows. Each structure in that table begins with the fields in SMBIOSHEADER, and
 * OEMString, TORRITIXCallingInterface and TokenEntry map particular structure types onto the same
 * bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeWrapper
{
    public static class WinAPI
    {
        public enum Provider : uint
        {
            /// <summary>
            /// Provider signature passed as the first argument of GetSystemFirmwareTable.
            /// </summary>
            RSMB = 0x52534D42
        }

        /// <summary>
        /// The header that GetSystemFirmwareTable puts before the raw SMBIOS structure table.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RawSMBIOSData
        {
            public byte Used20CallingMethod;
            public byte SMBIOSMajorVersion;
            public byte SMBIOSMinorVersion;
            public byte DmiRevision;
            public uint Length;
        }

        /// <summary>
        /// Pack = 1 leaves no padding between fields, so each struct matches the byte layout of the
        /// firmware data and can be read straight from the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SMBIOSHEADER
        {
            public byte Type;
            /// <summary>
            /// Length covers only the formatted part of a structure. Under the SMBIOS standard, a
            /// set of strings ending in two zero bytes follows it.
            /// </summary>
            public byte Length;
            public ushort Handle;
        }

        /// <summary>
        /// Type 11 structure: the header, then the number of OEM strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct OEMString
        {
            public byte Type;
            public byte Length;
            public ushort Handle;
            public byte Count;
        }

        /// <summary>
        /// Type 218 calling-interface structure; its token entries follow it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TORRITIXCallingInterface
        {
            public byte Type;
            public byte Length;
            public ushort Handle;
            public ushort CommandIOAddress;
            public byte CommandIOCode;
            public uint SupportedCommands;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TokenEntry
        {
            public ushort TokenID;
            public ushort Location;
            public ushort Value;
        }

        /// <summary>
        /// SetLastError lets the caller read the Windows error through Marshal.GetLastWin32Error
        /// after a failure. When the buffer is too small, the call returns the size it needs.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern int GetSystemFirmwareTable(Provider firmwareTableProviderSignature, int firmwareTableID, IntPtr firmwareTableBuffer, int bufferSize);
    }
}
