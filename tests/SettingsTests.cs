/*
 * Exercises SysSosSettingsParser on XML written into a fresh temporary folder per test: a base
 * sys_settings_sos.xml and an override whose name the parser builds. SettingsXml and Platform
 * assemble the documents, and ReSetFilePath or ReSetFile points the parser at the files. The
 * shared instance is then reloaded, or a new TestSettingsParser reads them. The tests cover which
 * file wins for settings and OS map entries, defaults for missing or unparsable values,
 * UpdateChecker.verifyManifest on unsigned and untrusted files, and SingletonBase making and
 * initializing one instance.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The protected constructor and OS map are meant for subclasses such as this one.
    /// </summary>
    public class TestSettingsParser : SysSosSettingsParser
    {
        /// <summary>
        /// Exposes the protected OS map list so the tests can assert on entries parsed from both
        /// files.
        /// </summary>
        public List<OSInfo> OSMaps => _OSMaps;
    }

    public class SettingsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("settings-").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        public static string SettingsXml(string platforms, string osmap = "")
        {
            return "<root><Object><settings>" + platforms + "</settings><osmap>" + osmap + "</osmap></Object></root>";
        }

        public static string Platform(string name, params string[] settings)
        {
            // Each "name=text" argument is split at '=' into one setting; for example
            // Platform("any", "mode=base") gives <platform name="any"><setting
            // name="mode">base</setting></platform>.
            return "<platform name=\"" + name + "\">" +
                string.Concat(settings.Select(s => s.Split('=')).Select(s => "<setting name=\"" + s[0] + "\">" + s[1] + "</setting>")) +
                "</platform>";
        }

        private string WriteBase(string xml)
        {
            string file = Path.Combine(_dir, "sys_settings_sos.xml");
            File.WriteAllText(file, xml);
            return file;
        }

        private void WriteOverride(string xml)
        {
            // ReSetFilePath names the override "data\sys_settings_sos.xml": on Linux one file name.
            File.WriteAllText(Path.Combine(_dir, "data\\sys_settings_sos.xml"), xml);
        }

        [Fact]
        public void OverrideFileBeatsTheBaseFile()
        {
            string baseFile = WriteBase(SettingsXml(Platform("any", "mode=base", "only.base=yes", "flag=maybe", "count=12")));
            WriteOverride(SettingsXml(Platform("any", "mode=override")));

            SysSosSettingsParser.ReSetFilePath(_dir);
            SysSosSettingsParser parser = SysSosSettingsParser.GetInstace();
            // GetInstace may return an instance that already read other files, so Reload makes it
            // read the files just set.
            parser.Reload();
            Assert.Equal("override", parser.GetValue("mode"));
            // Keys absent from the override still come from the base file, so the two are merged
            // key by key.
            Assert.Equal("yes", parser.GetValue("only.base"));
            Assert.Equal(12, parser.GetIntValue("count", 0));

            SysSosSettingsParser.ReSetFile(baseFile);
            parser.Reload();
            Assert.Equal("base", parser.GetValue("mode"));
        }

        [Fact]
        public void UnparsableAndMissingValuesGiveTheDefault()
        {
            WriteBase(SettingsXml(Platform("any", "flag=maybe", "count=twelve", "on=true")));
            SysSosSettingsParser.ReSetFilePath(_dir);
            // No Reload follows, so a new parser reads the files set just above.
            var parser = new TestSettingsParser();

            Assert.True(parser.GetBoolValue("on", false));
            // "maybe" and "twelve" do not parse, so the passed defaults come back, just as for a
            // missing key.
            Assert.True(parser.GetBoolValue("flag", true));
            Assert.Equal(7, parser.GetIntValue("count", 7));
            Assert.Equal(7, parser.GetIntValue("missing", 7));
            Assert.Equal("dflt", parser.GetValue("missing", "dflt"));
        }

        [Fact]
        public void AMissingFileLeavesEveryLookupAtItsDefault()
        {
            SysSosSettingsParser.ReSetFile(Path.Combine(_dir, "missing.xml"));
            var parser = new TestSettingsParser();

            // With no file, GetValue without a default gives null and the OS map is empty.
            Assert.Null(parser.GetValue("mode"));
            Assert.False(parser.GetBoolValue("on", false));
            Assert.Empty(parser.OSMaps);
        }

        [Fact]
        public void OSMapReadsBothFilesAndTheOverrideReplacesItsBaseEntry()
        {
            WriteBase(SettingsXml("",
                "<os index=\"1\" code=\"W10\" subcode=\"PRO\"><lang>en-us</lang><lang>fr-fr</lang><url signature=\"s1\">http://images/w10.wim</url></os>" +
                "<os index=\"2\" code=\"W10\" subcode=\"PRO\"><lang>ja-jp</lang></os>" +
                "<os code=\"W11\" subcode=\"HOME\"><url signature=\"s3\">http://images/w11a.wim</url><url signature=\"s4\">http://images/w11b.wim</url></os>"));
            WriteOverride(SettingsXml("", "<os index=\"1\" code=\"W10\" subcode=\"PRO\"><lang>de-de</lang></os>"));
            SysSosSettingsParser.ReSetFilePath(_dir);

            List<OSInfo> maps = new TestSettingsParser().OSMaps;

            // Base has three entries and the override one; the override entry with index 1
            // replaces its base entry wholly, so that entry's base locales and URL are gone.
            Assert.Equal(3, maps.Count);
            OSInfo first = maps.Single(o => o.Code == "W10" && o.Index == 1);
            Assert.Equal(new[] { "de-de" }, first.Locales);
            Assert.Empty(first.Wim);
            Assert.Equal(new[] { "ja-jp" }, maps.Single(o => o.Index == 2).Locales);
            OSInfo noIndex = maps.Single(o => o.Code == "W11");
            // An os element without an index attribute gets index 0.
            Assert.Equal(0, noIndex.Index);
            Assert.Equal("HOME", noIndex.SubCode);
            // Each url element becomes a Wim entry holding its signature attribute and its text,
            // in document order.
            Assert.Equal(new[] { "s3:http://images/w11a.wim", "s4:http://images/w11b.wim" }, noIndex.Wim.Select(w => w.Signature + ":" + w.Url));
        }

        [Fact]
        public void AnOSEntryWithANonNumericIndexDropsOnlyTheMapOfItsFile()
        {
            WriteBase(SettingsXml(Platform("any", "mode=base"), "<os index=\"1\" code=\"W10\" subcode=\"PRO\"/>"));
            WriteOverride(SettingsXml("", "<os index=\"first\" code=\"W11\" subcode=\"HOME\"/>"));
            SysSosSettingsParser.ReSetFilePath(_dir);

            var parser = new TestSettingsParser();
            // The override's index "first" is not a number, so its OS map is dropped while the
            // base map and settings are kept.
            Assert.Equal("base", parser.GetValue("mode"));
            Assert.Equal("W10", parser.OSMaps.Single().Code);
        }

        [Fact]
        public void VerifyManifestRefusesUnsignedAndUntrustedFiles()
        {
            string unsigned = WriteBase(SettingsXml(Platform("any", "mode=base")));
            Assert.False(UpdateChecker.verifyManifest(unsigned));

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(unsigned);
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Untrusted signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    var signedXml = new SignedXml(doc) { SigningKey = key };
                    // An empty reference URI with the enveloped transform signs the whole document
                    // except the signature element, and the certificate is carried in KeyInfo.
                    var reference = new Reference("");
                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    signedXml.AddReference(reference);
                    signedXml.KeyInfo = new KeyInfo();
                    signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                    signedXml.ComputeSignature();
                    doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
                }
            }
            string signedFile = Path.Combine(_dir, "signed.xml");
            doc.Save(signedFile);

            // The signature matches its key, but the self-signed certificate is not trusted, so
            // the manifest is refused; a missing file also gives false.
            Assert.False(UpdateChecker.verifyManifest(signedFile));
            Assert.False(UpdateChecker.verifyManifest(Path.Combine(_dir, "missing.xml")));
        }
    }

    public class SingletonBaseTests
    {
        private class Service : SingletonBase<Service>, IInitializable
        {
            /// <summary>
            /// Counts Initialize calls; the test expects exactly one when Instance is first made.
            /// </summary>
            public static int Initialized;

            private Service()
            {
            }

            public void Initialize()
            {
                Initialized++;
            }
        }

        [Fact]
        public void OneInstanceIsMadeAndInitializedOnce()
        {
            Service first = Service.Instance;
            Assert.Same(first, Service.Instance);
            Assert.Equal(1, Service.Initialized);
        }
    }
}
