/*
 * Reads the raw SMBIOS table through GetSystemFirmwareTable and walks its structures to extract
 * three things: the text inside "1[...]" in an OEM string (type 11), whether a type 218 structure
 * lists token 32783, and two short strings from a type 208 structure. Each table reader calls
 * GetSystemFirmwareTable twice: first with a null buffer to learn the size, then into an
 * AllocHGlobal buffer. It then moves from structure to structure by adding the header's Length and
 * skipping the double-zero end of its string set. isValidDataSpace bounds the reads in two of the
 * readers, and each return after the allocation frees the buffer first.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using NativeWrapper;

namespace Utilities
{
    public static class SMbios_utils
    {
        /// <summary>
        /// Returns string number stringIndex (1-based, as SMBIOS numbers them) from a run of
        /// null-terminated ANSI strings. An index below 1 returns an empty string.
        /// </summary>
        public static string getBIOSTableString(IntPtr startPtr, int stringIndex)
        {
            string BIOSTable = string.Empty;
            // Each pass reads one string and steps past it and its zero byte, so after stringIndex
            // passes BIOSTable holds the wanted string; e.g. with "abc\0de\0" and index 2, pass 1
            // reads "abc" and moves 4 bytes, and pass 2 returns "de".
            for (int i = 1;i<=stringIndex; i++)
            {
                BIOSTable = Marshal.PtrToStringAnsi(startPtr);
                // startPtr is a by-value IntPtr, so advancing it leaves the caller's pointer
                // unchanged.
                startPtr += BIOSTable.Length + 1;
            }
            return BIOSTable;
        }

        public static string getPlatformID()
        {
            WinAPI.RawSMBIOSData rawSMbiosData;
            WinAPI.SMBIOSHEADER SMbiosHeader;
            WinAPI.OEMString oemString;

            int firmWareBufferSize;
            try
            {
                // With a null buffer and size 0 the call only reports how many bytes the whole
                // table needs; a missing DLL or entry point makes the method return an empty
                // string.
                firmWareBufferSize = WinAPI.GetSystemFirmwareTable(WinAPI.Provider.RSMB, 0, IntPtr.Zero, 0);
            }
            catch (DllNotFoundException)
            {
                Log.Error("getPlatformID Dll not found");
                return string.Empty;
            }
            catch (EntryPointNotFoundException)
            {
                Log.Error("getPlatformID EntryPoint not found");
                return string.Empty;
            }
            // A size of zero or less means there is no table to read.
            if (firmWareBufferSize <= 0)
            {
                Log.Error("getPlatformID GetSystemFirmwareTable return illegal size:" + firmWareBufferSize);
                return string.Empty;
            }
            IntPtr _pointerWholeStarter = Marshal.AllocHGlobal(firmWareBufferSize);
            // The second call fills the buffer; a nonzero last Win32 error afterwards is treated
            // as failure, and the buffer is freed before returning.
            WinAPI.GetSystemFirmwareTable(WinAPI.Provider.RSMB, 0, _pointerWholeStarter, firmWareBufferSize);
            if (Marshal.GetLastWin32Error() != 0)
            { 
                Log.Error(string.Format("getPlatformID GetSystemFirmwareTable failed Get Last Win32 Error {0}", Marshal.GetLastWin32Error()));
                Marshal.FreeHGlobal(_pointerWholeStarter);
                return string.Empty;
            }

            // Only the header's Length field is used, to bound the scan.
            rawSMbiosData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(_pointerWholeStarter, typeof(WinAPI.RawSMBIOSData));
            // Structures begin 8 bytes in, after the header that GetSystemFirmwareTable puts
            // before the table data.
            IntPtr start = new IntPtr(_pointerWholeStarter.ToInt64() + 8);
            // The scan bound is the buffer start plus the table length from the header.
            IntPtr lastOffset = new IntPtr(_pointerWholeStarter.ToInt64() + rawSMbiosData.Length);
            // The loop continues only while a whole structure header fits before the bound.
            while (isValidDataSpace(start, typeof(WinAPI.SMBIOSHEADER), lastOffset))
            {
                SMbiosHeader = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(start, typeof(WinAPI.SMBIOSHEADER));
                // Type 11 is the SMBIOS OEM Strings structure; the code reads its string count
                // from the Count field.
                if (SMbiosHeader.Type.Equals(11))
                {
                    oemString = (WinAPI.OEMString)Marshal.PtrToStructure(start, typeof(WinAPI.OEMString));

                    // The strings start right after the formatted area, whose size is the header's
                    // Length byte.
                    IntPtr BIOSStart = start + oemString.Length;
                    string BIOSString = string.Empty;
                    // OEM strings are numbered 1 to Count.
                    for (int i=1;i<=oemString.Count;i++)
                    {
                        // Each call rescans from the first string, so string i costs i reads.
                        BIOSString = getBIOSTableString(BIOSStart, i);
                        // Only strings starting with "1" are tried. The greedy group takes
                        // everything between "1[" and the last "]", so "1[AB]" gives "AB" and
                        // "1[a]b]" gives "a]b". The first match found in any type 11 structure is
                        // returned.
                        if (BIOSString.StartsWith("1"))
                        {
                            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"1\[(.*)\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            System.Text.RegularExpressions.Match match = regex.Match(BIOSString);
                            if (match.Success)
                            {
                                Marshal.FreeHGlobal(_pointerWholeStarter);
                                return match.Groups[1].ToString();
                            }
                        }
                    }
                }
                // Every structure, of any type, is skipped the same way: past its formatted area,
                // then a scan for two zero bytes in a row. For example, with Length 5 and strings
                // "AB\0\0", the zeros are found at start+7 and the next structure is at start+9;
                // with no strings ("\0\0"), it is at start+7.
                IntPtr last = start + SMbiosHeader.Length;

                while (true)
                {
                    byte b1 = Marshal.ReadByte(last);
                    byte b2 = Marshal.ReadByte(last + 1);
                    if (b1 == 0 && b2 == 0)
                    {
                        break;
                    }
                    last = last + 1;
                }
                // Step over the two terminating zeros to reach the next structure.
                last = last + 2;
                start = last;
            }
            // No OEM string matched, so an empty string is returned.
            Marshal.FreeHGlobal(_pointerWholeStarter);
            return string.Empty;
        }
        /// <summary>
        /// Uses the same two-call pattern as getPlatformID, but with the caller's provider and
        /// table ID. Every failure path returns false.
        /// </summary>
        public static bool isExcaliburCapableBIOS(WinAPI.Provider provider, int table)
        {
            WinAPI.RawSMBIOSData rawSMbiosData;
            WinAPI.SMBIOSHEADER SMbiosHeader;
            WinAPI.TokenEntry tokenEntry;

            int firmWareBufferSize;
            try
            {
                firmWareBufferSize = WinAPI.GetSystemFirmwareTable(provider, table, IntPtr.Zero, 0);
            }
            catch(DllNotFoundException)
            {
                Log.Error("isExcaliburCapableBIOS Dll not found");
                return false;
            }
            catch(EntryPointNotFoundException)
            {
                Log.Error("isExcaliburCapableBIOS EntryPoint not found");
                return false;
            }
            if (firmWareBufferSize <= 0)
            {
                Log.Error("isExcaliburCapableBIOS GetSystemFirmwareTable return illegal size:" + firmWareBufferSize);
                return false;
            }
            IntPtr _pointerWholeStarter = Marshal.AllocHGlobal(firmWareBufferSize);
            WinAPI.GetSystemFirmwareTable(provider, table, _pointerWholeStarter, firmWareBufferSize);
            if (Marshal.GetLastWin32Error() != 0)
            {
                Log.Error(string.Format("isExcaliburCapableBIOS GetSystemFirmwareTable failed. Last Win32 Error {0}", Marshal.GetLastWin32Error()));
                Marshal.FreeHGlobal(_pointerWholeStarter);
                return false;
            }

            rawSMbiosData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(_pointerWholeStarter, typeof(WinAPI.RawSMBIOSData));
            IntPtr start = new IntPtr(_pointerWholeStarter.ToInt64() + Marshal.SizeOf(typeof(WinAPI.RawSMBIOSData)));
            IntPtr lastOffset = new IntPtr(start.ToInt64() + rawSMbiosData.Length);

            while (isValidDataSpace(start, typeof(WinAPI.SMBIOSHEADER), lastOffset))
            {
                SMbiosHeader = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(start, typeof(WinAPI.SMBIOSHEADER));
                // Type 218 is in the SMBIOS OEM-specific range (128–255). Its formatted area is
                // read as a TORRITIXCallingInterface followed by a list of token entries.
                if (SMbiosHeader.Type.Equals(218))
                {
                    // If the interface does not fit, this break ends the whole scan, and the
                    // method returns false.
                    if (!isValidDataSpace(start, typeof(WinAPI.TORRITIXCallingInterface), lastOffset))
                    {
                        Log.Error(string.Format("isExcaliburCapableBIOS tried to access illegal address TORRITIXCallingInterface! " +
                              "offset:{0}, lastoffset:{1}, SMbiosHeader.Type:{2}, WholeStarter:{3}",
                              start.ToInt64() - _pointerWholeStarter.ToInt64(), lastOffset.ToInt64() - _pointerWholeStarter.ToInt64(),
                              SMbiosHeader.Type, _pointerWholeStarter.ToInt64())
                              );
                        break;
                    }
                    WinAPI.TORRITIXCallingInterface TORRITIXCallingInterface = (WinAPI.TORRITIXCallingInterface)Marshal.PtrToStructure(start, typeof(WinAPI.TORRITIXCallingInterface));
                    // The first token entry lies directly after the interface structure.
                    IntPtr tokenEntry_offset = start + Marshal.SizeOf(typeof(WinAPI.TORRITIXCallingInterface));
                    tokenEntry = (WinAPI.TokenEntry)Marshal.PtrToStructure(tokenEntry_offset, typeof(WinAPI.TokenEntry));
                    // If the first entry does not fit, the break leaves the outer loop, and the
                    // result is false.
                    if (!isValidDataSpace(tokenEntry_offset, typeof(WinAPI.TokenEntry), lastOffset))
                    {
                        Log.Error(string.Format("isExcaliburCapableBIOS tried to access illegal address TokenEntry1 ! " +
                                "tokenEntry_offset:{0}, lastoffset:{1}, tokenEntry.TokenID:{2}, WholeStarter:{3}",
                                tokenEntry_offset.ToInt64() - _pointerWholeStarter.ToInt64(), lastOffset.ToInt64() - _pointerWholeStarter.ToInt64(),
                                tokenEntry.TokenID, _pointerWholeStarter.ToInt64())
                                );
                        break;
                    }
                    // The list ends at token ID 0xFFFF (ushort.MaxValue). Each entry is checked to
                    // fit before its ID is tested, and entries are stepped 6 bytes apart.
                    while (!tokenEntry.TokenID.Equals(ushort.MaxValue))
                    {
                        if (!isValidDataSpace(tokenEntry_offset, typeof(WinAPI.TokenEntry), lastOffset))
                        {
                            Log.Error(string.Format("isExcaliburCapableBIOS tried to access illegal address TokenEntry2 ! " +
                                    "tokenEntry_offset:{0}, lastoffset:{1}, tokenEntry.TokenID:{2}, WholeStarter:{3}",
                                    tokenEntry_offset.ToInt64() - _pointerWholeStarter.ToInt64(), lastOffset.ToInt64() - _pointerWholeStarter.ToInt64(),
                                    tokenEntry.TokenID, _pointerWholeStarter.ToInt64())
                                    );
                            // This break only leaves the token loop; scanning goes on with the
                            // next structure.
                            break;
                        }
                        // Finding token 32783 ends the search with true after the buffer is freed.
                        if (tokenEntry.TokenID.Equals((ushort)32783))
                        {
                            Marshal.FreeHGlobal(_pointerWholeStarter);
                            return true;
                        }
                        tokenEntry_offset += 6;
                        tokenEntry = (WinAPI.TokenEntry)Marshal.PtrToStructure(tokenEntry_offset, typeof(WinAPI.TokenEntry));
                    }
                }
                IntPtr offset = start + SMbiosHeader.Length;
                // This runs exactly once, because the break at its end always leaves it.
                while (true)
                {
                    byte byte1 = Marshal.ReadByte(offset);
                    byte byte2 = Marshal.ReadByte(offset + 1);
                    // A zero followed by a nonzero byte is logged as fatal, but scanning goes on.
                    if (byte1 == byte.MinValue&& byte2 != byte.MinValue)
                    {
                        Log.Fatal(String.Format("isExcaliburCapableBIOS start offset 1st byte is 0 but 2nd isn't 0! start offset: {0}, byte2: {1}, WholeStarter:{2}",
                            offset.ToInt64() - _pointerWholeStarter.ToInt64(), byte2, _pointerWholeStarter.ToInt64()));
                    }

                    // Advance one byte while either byte is nonzero, i.e. until two zeros appear
                    // in a row.
                    while ((byte1|byte2)!=byte.MinValue)
                    {
                        offset = offset + 1;
                        // If offset+1 passes the bound, the search stops. start then lands at
                        // least two bytes past lastOffset, so the outer size check fails and the
                        // whole scan ends.
                        if (offset.ToInt64() + 1 > lastOffset.ToInt64())
                        {
                            Log.Fatal(String.Format("isExcaliburCapableBIOS tried to access illegal address when skip double 0 in loop! "+
                            "string_offset:{0}, lastoffset:{1}, byte1:{2}, byte2:{3}, WholeStarter:{4}",
                            offset.ToInt64() - _pointerWholeStarter.ToInt64(), lastOffset.ToInt64() - _pointerWholeStarter.ToInt64(), byte1, byte2, _pointerWholeStarter.ToInt64())
                            );
                            break;
                        }
                        byte1 = Marshal.ReadByte(offset);
                        byte2 = Marshal.ReadByte(offset + 1);
                    }
                    break;
                }
                // Step over the two zeros to the next structure.
                offset = offset + 2;
                start = offset;
            }
            Marshal.FreeHGlobal(_pointerWholeStarter);
            return false;
        }

        /// <summary>
        /// Fills both outputs from the first type 208 structure found. Both stay empty when the
        /// table cannot be read or no type 208 structure exists.
        /// </summary>
        public static void GetManufacturingDate(out string manufacture_date, out string first_poweron_date)
        {
            WinAPI.RawSMBIOSData rawSMbiosData;
            WinAPI.SMBIOSHEADER SMbiosHeader;

            WinAPI.Provider provider = WinAPI.Provider.RSMB;
            manufacture_date = string.Empty;
            first_poweron_date = string.Empty;
            int firmWareBufferSize;
            if ((firmWareBufferSize = WinAPI.GetSystemFirmwareTable(provider, 0, IntPtr.Zero, 0)) <= 0)
            {
                return;
            }
            IntPtr _pointerWholeStarter = Marshal.AllocHGlobal(firmWareBufferSize);
            WinAPI.GetSystemFirmwareTable(provider, 0, _pointerWholeStarter, firmWareBufferSize);
            if (Marshal.GetLastWin32Error() != 0)
            {
                Log.Error(string.Format("GetManufacturingDate GetSystemFirmwareTable failed {0}", Marshal.GetLastWin32Error()));
                Marshal.FreeHGlobal(_pointerWholeStarter);
                return;
            }

            rawSMbiosData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(_pointerWholeStarter, typeof(WinAPI.RawSMBIOSData));
            // As in getPlatformID, structures start 8 bytes into the buffer, and the bound is the
            // buffer start plus Length.
            IntPtr start = new IntPtr(_pointerWholeStarter.ToInt64() + 8);
            IntPtr lastOffset = new IntPtr(_pointerWholeStarter.ToInt64() + rawSMbiosData.Length);
            // The loop runs while start is before the bound.
            while (start.ToInt64() < lastOffset.ToInt64())
            {
                byte[] aBDate = new byte[1];
                SMbiosHeader = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(start, typeof(WinAPI.SMBIOSHEADER));
                if (SMbiosHeader.Type.Equals(208))
                {
                    // Move 16 bytes from the structure's first byte; the first field is read from
                    // there.
                    start = start + 16;
                    // Reads at most 8 bytes, one at a time, stopping at a zero byte; each byte is
                    // decoded on its own and appended.
                    while (manufacture_date.Length < 8)
                    {
                        Marshal.Copy(start, aBDate, 0, 1);
                        if (aBDate[0] == byte.MinValue)
                        {
                            break;
                        }
                        manufacture_date += Encoding.UTF8.GetString(aBDate, 0, 1);
                        start += 1;
                    }
                    // Skip one byte: the terminator if one was found, otherwise the byte after the
                    // eighth character. The second field starts there.
                    start += 1;
                    while (first_poweron_date.Length < 8)
                    {
                        Marshal.Copy(start, aBDate, 0, 1);
                        if (aBDate[0] == byte.MinValue)
                        {
                            break;
                        }
                        first_poweron_date += Encoding.UTF8.GetString(aBDate, 0, 1);
                        start += 1;
                    }
                    start += 1;
                    // Only the first type 208 structure is used.
                    break;
                }
                // Non-208 structures are skipped past their formatted area and their double-zero
                // string terminator.
                IntPtr last = start + SMbiosHeader.Length;
                while (true)
                {
                    byte b1 = Marshal.ReadByte(last);
                    byte b2 = Marshal.ReadByte(last + 1);
                    if (b1 == 0 && b2 == 0)
                    {
                        break;
                    }
                    last = last + 1;
                }
                last = last + 2;
                start = last;
            }
            Marshal.FreeHGlobal(_pointerWholeStarter);
            return;
        }
        /// <summary>
        /// True when a structure of targetType starting at startOffset ends at or before
        /// lastOffset; e.g. start 100 and size 4 fit a bound of 104 but not one of 103.
        /// </summary>
        static bool isValidDataSpace(IntPtr startOffset ,Type targetType, IntPtr lastOffset)
        {
            return (startOffset.ToInt64() + Marshal.SizeOf(targetType)) <= lastOffset.ToInt64();
        }
    }
}
