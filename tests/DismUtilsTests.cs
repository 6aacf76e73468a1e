/*
 * Drives DismUtils against the in-memory DISM stub, using a fresh temp folder per test. It covers
 * mounting and unmounting by mount folder or by image file, and removing mounts by path prefix. It
 * also covers adding drivers and packages through an offline session, and failing after the API is
 * shut down. Dispose unmounts everything under the test folder before deleting it, because the
 * stub's mount list is static and would otherwise carry over into the next test.
 */
using Microsoft.Dism;
using Utilities;
using Xunit;

namespace Tests
{
    public class DismUtilsTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("dism-").FullName;
        /// <summary>
        /// DismUtils is a singleton, so every test shares one instance and its API initialization.
        /// </summary>
        private readonly DismUtils _dism = DismUtils.Instance;

        public void Dispose()
        {
            _dism.CleanupWimPoint(_root);
            Directory.Delete(_root, true);
        }

        private string Touch(params string[] parts)
        {
            // The parts become nested subfolders, which are created first so WriteAllText does not
            // fail.
            string path = Path.Combine(_root, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        private static bool IsMounted(string mountPath)
        {
            // Compares the stored path string exactly, so it must be spelled as it was when
            // mounted.
            return DismApi.GetMountedImages().Any(m => m.MountPath == mountPath);
        }

        [Fact]
        public void ImagesAreMountedAndUnmounted()
        {
            string image = Touch("install.wim");
            string mount = Path.Combine(_root, "mount");

            Assert.True(_dism.MountImage(image, mount, false));
            // The mount folder did not exist before, so MountImage creates it, which the stub's
            // existence check needs.
            Assert.True(Directory.Exists(mount));
            Assert.True(IsMounted(mount));
            Assert.False(_dism.MountImage(Path.Combine(_root, "missing.wim"), Path.Combine(_root, "m2"), false));
            Assert.False(_dism.MountImage("", mount, false));

            Assert.True(_dism.UnmountImage(mount, false));
            Assert.False(IsMounted(mount));
            // Unmounting a folder that holds no image returns false instead of throwing.
            Assert.False(_dism.UnmountImage(mount, false));

            Assert.True(_dism.MountImage(image, mount, true));
            Assert.True(_dism.UnmountImageFile(image));
            Assert.False(IsMounted(mount));
            // Unmounting by image file still returns true when nothing from that file is mounted.
            Assert.True(_dism.UnmountImageFile(image));
        }

        [Fact]
        public void CleanupWimPointRemovesOnlyMountsUnderThePrefix()
        {
            string image = Touch("install.wim");
            string stale = Path.Combine(_root, "wim_stale");
            string kept = Path.Combine(_root, "keep");
            Assert.True(_dism.MountImage(image, stale, false));
            Assert.True(_dism.MountImage(image, kept, false));

            // The argument is treated as a path prefix. wim_stale starts with it and is unmounted
            // with its folder deleted, while keep does not and stays mounted.
            _dism.CleanupWimPoint(Path.Combine(_root, "wim_"));

            Assert.False(IsMounted(stale));
            Assert.False(Directory.Exists(stale));
            Assert.True(IsMounted(kept));
        }

        [Fact]
        public void DriversAndPackagesAreAddedThroughASession()
        {
            string mount = Path.Combine(_root, "mount");
            Assert.True(_dism.MountImage(Touch("install.wim"), mount, false));
            // A missing folder gives a null session rather than an exception.
            Assert.Null(_dism.OpenSessionForWimImage(Path.Combine(_root, "missing")));
            DismSession session = _dism.OpenSessionForWimImage(mount);
            Assert.NotNull(session);

            string inf = Touch("drivers", "net.inf");
            Touch("drivers", "a", "usb.inf");
            Touch("drivers", "a", "b", "disk.inf");
            Touch("drivers", "readme.txt");
            Assert.True(_dism.AddDriver(session, inf, false));
            Assert.False(_dism.AddDriver(session, Path.Combine(_root, "missing.inf"), false));
            var progress = new List<int>();
            _dism.AddDriver(session, Path.Combine(_root, "drivers"), false, true, progress.Add);
            // The three .inf files across the subfolders are counted and readme.txt is not. The
            // reported percents match done * 100 / 3 in integer division: 33, 66, 100.
            Assert.Equal(new[] { 33, 66, 100 }, progress);

            Assert.True(_dism.AddPackage(session, Touch("update.cab")));
            Assert.False(_dism.AddPackage(session, Path.Combine(_root, "missing.cab")));
            Assert.True(_dism.CommitImage(session));
            // A null session is reported as false.
            Assert.False(_dism.CommitImage(null));

            Assert.True(_dism.CloseSessionForWimImage(session));
            // The stub rejects a closed session, so the same driver add that succeeded earlier now
            // fails.
            Assert.False(_dism.AddDriver(session, inf, false));
        }

        [Fact]
        public void NothingWorksAfterCleanup()
        {
            // After Cleanup the shared instance fails every call until DismApi is initialized
            // again.
            _dism.Cleanup();
            try
            {
                Assert.False(_dism.MountImage(Touch("install.wim"), Path.Combine(_root, "mount"), false));
            }
            finally
            {
                // DismUtils initializes the API once; put it back for the other tests.
                DismApi.Initialize(DismLogLevel.LogErrors);
            }
        }
    }
}
