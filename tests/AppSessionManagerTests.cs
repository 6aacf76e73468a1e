/*
 * Checks session storage against a temp folder with a Guid in its name. xUnit makes a new class
 * instance per test, so each test gets its own folder. The tests cover ids persisting across new
 * manager instances, renewal replacing the stored id, export and deletion of the session file, and
 * the fallback to the application folder when the folder is null. Dispose quietly removes the
 * folder and its export sibling.
 */
using Utilities;
using Xunit;

namespace Tests
{
    public class AppSessionManagerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sessions-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            FileUtils.DeleteDirQuietly(_folder, true);
            FileUtils.DeleteDirQuietly(_folder + "-export", true);
        }

        [Fact]
        public void SessionIdsAreKeptForTheNextInstance()
        {
            var first = new AppSessionManager();
            first.Initialize(_folder);
            string id = first.GetApplicationSessionId("App1");
            // The pattern requires exactly 32 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{32}$", id);
            Assert.Equal(id, first.GetApplicationSessionId("App1"));

            var second = new AppSessionManager();
            second.Initialize(_folder);
            Assert.Equal(id, second.GetApplicationSessionId("App1"));
            // Passing true asks for a new id. The third instance then shows the new id was written
            // to the file, not only held in memory.
            string renewed = second.GetApplicationSessionId("App1", true);
            Assert.NotEqual(id, renewed);

            var third = new AppSessionManager();
            third.Initialize(_folder);
            Assert.Equal(renewed, third.GetApplicationSessionId("App1"));
        }

        [Fact]
        public void SessionFileIsExportedAndRemoved()
        {
            var manager = new AppSessionManager();
            manager.Initialize(_folder);
            manager.GetApplicationSessionId("App1");
            string copy = Path.Combine(_folder + "-export", "copy.xml");

            // An empty target path is reported as false rather than thrown.
            Assert.False(manager.ExportCurrentSessionFile(""));
            Assert.True(manager.ExportCurrentSessionFile(copy));
            Assert.Equal(File.ReadAllText(manager.CurrentSessionFileFullPath), File.ReadAllText(copy));

            // Only the session file goes: what else the folder holds stays.
            string other = Path.Combine(_folder, "other.txt");
            File.WriteAllText(other, "kept");
            Assert.True(manager.DelCurrentSessionXMLFile());
            Assert.False(File.Exists(manager.CurrentSessionFileFullPath));
            Assert.True(File.Exists(other));
        }

        [Fact]
        public void AnInvalidFolderFallsBackToTheApplicationFolder()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_session_info.xml");
            try
            {
                // This uses the shared Instance, so it changes process-wide state. The finally
                // block deletes the fallback file so later runs start without it.
                AppSessionManager.Instance.Initialize(null);
                string id = AppSessionManager.Instance.GetApplicationSessionId("App1");
                Assert.Contains(id, File.ReadAllText(file));
            }
            finally
            {
                FileUtils.DeleteFileQuietly(file);
            }
        }
    }
}
