/*
 * Checks the static Log against the text of Utilities.log in the test's base directory. Nothing is
 * written while IsEnabled is false, and each level writes its label and formatted message while it
 * is true. A fresh GUID marker tags every message, so lines from other runs are filtered out, and
 * the finally block leaves logging disabled for later tests.
 */
using Utilities;
using Xunit;

namespace Tests
{
    public class LogTests
    {
        /// <summary>
        /// Reads the whole log while the logger may still hold it open, which FileShare.ReadWrite
        /// allows; a log not yet created reads as empty.
        /// </summary>
        private static string LogText()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Utilities.log");
            if (!File.Exists(file))
            {
                return string.Empty;
            }
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void EachLevelIsWrittenOnlyWhileEnabled()
        {
            string marker = Guid.NewGuid().ToString("N");
            try
            {
                Log.IsEnabled = false;
                Log.Error("disabled " + marker);
                Assert.DoesNotContain(marker, LogText());

                Log.IsEnabled = true;
                Log.Debug("debug {0}", marker);
                Log.Info("info {0}", marker);
                Log.Warn("warn {0}", marker);
                Log.Error("error {0}", marker);
                Log.Fatal("fatal {0} {1}", marker, 42);
                Log.InfoIf(false, "skipped {0}", marker);
                Log.WarnIf(true, "warnif {0}", marker);
            }
            finally
            {
                Log.IsEnabled = false;
            }

            // Splitting on '\n' and keeping marked lines leaves them in write order. InfoIf with
            // false adds none, so six lines are expected, with INFO and WARN padded to five
            // characters.
            string[] lines = LogText().Split('\n').Where(l => l.Contains(marker)).ToArray();
            Assert.Collection(lines,
                l => Assert.Contains("DEBUG debug " + marker, l),
                l => Assert.Contains("INFO  info " + marker, l),
                l => Assert.Contains("WARN  warn " + marker, l),
                l => Assert.Contains("ERROR error " + marker, l),
                l => Assert.Contains("FATAL fatal " + marker + " 42", l),
                l => Assert.Contains("WARN  warnif " + marker, l));
        }
    }
}
