/*
 * Writes raw SMBIOS structures to a temporary file, names it in SMBIOS_TABLE through libc setenv,
 * and checks what SMbios_utils reads back: the platform ID from OEM strings, strings by number, a
 * token search, manufacturing dates and platform-specific settings. Structure builds one structure
 * in the standard layout, and OemStrings and Tokens fill it for types 11 and 218. Serve joins the
 * structures and ends the table with a type 127 structure. Dispose unsets the variable and deletes
 * the file.
 */
using System.Runtime.InteropServices;
using System.Text;
using NativeWrapper;
using Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Serves raw SMBIOS tables that the tests write through the kernel32 stand-in (SMBIOS_TABLE).
    /// </summary>
    public class SmbiosTests : IDisposable
    {
        // Environment.SetEnvironmentVariable does not reach the native getenv on Linux.
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnv(string name, string value, int overwrite);

        [DllImport("libc", EntryPoint = "unsetenv")]
        private static extern int UnsetEnv(string name);

        private readonly string _table = Path.GetTempFileName();

        public void Dispose()
        {
            UnsetEnv("SMBIOS_TABLE");
            File.Delete(_table);
        }

        private static byte[] Structure(byte type, byte[] formatted, params string[] strings)
        {
            // The header is type, length and a two-byte handle, and length counts only the header
            // and formatted area. So OemStrings("OEM System", "1[0A1B]") gives length 5, then the
            // two strings, each ending in zero.
            var bytes = new List<byte> { type, (byte)(4 + formatted.Length), 0x10, 0x00 };
            bytes.AddRange(formatted);
            foreach (string s in strings)
            {
                bytes.AddRange(Encoding.ASCII.GetBytes(s));
                bytes.Add(0);
            }
            // An empty string set still needs two zero bytes, so one extra zero goes before the
            // final terminator.
            if (strings.Length == 0)
            {
                bytes.Add(0);
            }
            bytes.Add(0);
            return bytes.ToArray();
        }

        private static byte[] OemStrings(params string[] strings)
        {
            return Structure(11, new[] { (byte)strings.Length }, strings);
        }

        private static byte[] Tokens(params ushort[] ids)
        {
            // CommandIOAddress, CommandIOCode, SupportedCommands, then 6-byte token entries.
            var formatted = new List<byte> { 0xB2, 0x00, 0xB2, 0x01, 0, 0, 0 };
            // Each token adds its ID in the byte order BitConverter uses plus four fixed bytes. So
            // three tokens give a formatted area of 7 + 18 = 25 bytes and a length of 29.
            foreach (ushort id in ids)
            {
                formatted.AddRange(BitConverter.GetBytes(id));
                formatted.AddRange(new byte[] { 0x20, 0x00, 0x01, 0x00 });
            }
            return Structure(218, formatted.ToArray());
        }

        private void Serve(params byte[][] structures)
        {
            byte[] endOfTable = Structure(127, new byte[0]);
            File.WriteAllBytes(_table, structures.Append(endOfTable).SelectMany(s => s).ToArray());
            // The overwrite flag 1 replaces a path set by an earlier call in the same test.
            SetEnv("SMBIOS_TABLE", _table, 1);
        }

        [Fact]
        public void PlatformIdComesFromTheLastOfTwoOemStrings()
        {
            Serve(Structure(0, new byte[14], "Vendor", "1.2.3"), OemStrings("OEM System", "1[0A1B]"));
            Assert.Equal("0A1B", SMbios_utils.getPlatformID());
        }

        [Fact]
        public void PlatformIdIsEmptyWithoutAMatchingStringOrTable()
        {
            Serve(OemStrings("OEM System", "2[0A1B]", "5[x]"));
            // Neither "2[...]" nor "5[...]" supplies the ID, and a path to no file also gives an
            // empty string.
            Assert.Equal("", SMbios_utils.getPlatformID());

            SetEnv("SMBIOS_TABLE", Path.Combine(Path.GetTempPath(), "no-such-table"), 1);
            Assert.Equal("", SMbios_utils.getPlatformID());
        }

        [Fact]
        public void TableStringsAreNumberedFromOne()
        {
            IntPtr strings = Marshal.StringToHGlobalAnsi("first\0second\0");
            try
            {
                Assert.Equal("first", SMbios_utils.getBIOSTableString(strings, 1));
                Assert.Equal("second", SMbios_utils.getBIOSTableString(strings, 2));
                // Index 0 names no string and gives an empty string.
                Assert.Equal("", SMbios_utils.getBIOSTableString(strings, 0));
            }
            finally
            {
                Marshal.FreeHGlobal(strings);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExcaliburCapableWhenToken800FPrecedesTheEnd(bool hasToken)
        {
            // Both lists end in 0xFFFF and differ only in the middle ID, so the result turns on
            // 0x800F alone.
            ushort[] ids = hasToken ? new ushort[] { 0x0001, 0x800F, 0xFFFF } : new ushort[] { 0x0001, 0x800E, 0xFFFF };
            Serve(OemStrings("OEM System"), Tokens(ids));
            Assert.Equal(hasToken, SMbios_utils.isExcaliburCapableBIOS(WinAPI.Provider.RSMB, 0));
        }

        [Fact]
        public void ManufacturingDatesAreReadFromType208()
        {
            // Twelve zero bytes come before the two null-terminated dates, all inside the
            // formatted area.
            byte[] formatted = new byte[12].Concat(Encoding.ASCII.GetBytes("20240115\0" + "20240301\0")).ToArray();
            Serve(OemStrings("OEM System"), Structure(208, formatted));
            SMbios_utils.GetManufacturingDate(out string made, out string firstPowerOn);
            Assert.Equal("20240115", made);
            Assert.Equal("20240301", firstPowerOn);

            // Without a type 208 structure both outputs are empty strings.
            Serve(OemStrings("OEM System"));
            SMbios_utils.GetManufacturingDate(out made, out firstPowerOn);
            Assert.Equal("", made);
            Assert.Equal("", firstPowerOn);
        }

        [Fact]
        public void SettingsOfThisPlatformWinOverAny()
        {
            Serve(OemStrings("OEM System", "1[0A1B]"));
            string file = Path.Combine(Path.GetDirectoryName(_table), Path.GetFileName(_table) + ".xml");
            File.WriteAllText(file, SettingsTests.SettingsXml(
                SettingsTests.Platform("0a1b", "mode=platform") + SettingsTests.Platform("any", "mode=any", "other=any")));
            try
            {
                SysSosSettingsParser.ReSetFile(file);
                var parser = new TestSettingsParser();
                // The platform is named in lowercase while the OEM string has it in uppercase, so
                // the match ignores case; keys the platform lacks fall back to the "any" platform.
                Assert.Equal("platform", parser.GetValue("mode"));
                Assert.Equal("any", parser.GetValue("other"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
