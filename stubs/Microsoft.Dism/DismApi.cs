// Stand-in for the managed DISM API that Utilities.DismUtils calls. The Windows image-servicing
// service is replaced by plain bookkeeping in memory: mounts and sessions are recorded and the
// arguments are checked against the file system, but no image content is read or written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors = 0
    }

    public class DismProgress
    {
        public int Current { get; internal set; }
        public int Total { get; internal set; }
    }

    public delegate void DismProgressCallback(DismProgress progress);

    public class DismMountedImageInfo
    {
        public string ImageFilePath { get; internal set; }
        public string MountPath { get; internal set; }
    }

    public class DismSession
    {
        internal bool IsOpen { get; set; }
    }

    public static class DismApi
    {
        private static readonly object _sync = new object();
        private static readonly List<DismMountedImageInfo> _mounts = new List<DismMountedImageInfo>();
        private static bool _initialized;

        public static void Initialize(DismLogLevel logLevel)
        {
            _initialized = true;
        }

        public static void Shutdown()
        {
            _initialized = false;
        }

        public static void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismProgressCallback progress, object userData)
        {
            lock (_sync)
            {
                EnsureInitialized();
                Require(File.Exists(imageFilePath), "The image file does not exist: " + imageFilePath);
                Require(Directory.Exists(mountPath), "The mount folder does not exist: " + mountPath);
                Require(FindMount(mountPath) == null, "The mount folder is in use: " + mountPath);
                Require(imageIndex >= 1, "The image index must be 1 or more.");
                _mounts.Add(new DismMountedImageInfo { ImageFilePath = imageFilePath, MountPath = mountPath });
            }
            // This stub reports progress once, at completion, while the library reports it
            // repeatedly as the mount proceeds.
            progress?.Invoke(new DismProgress { Current = 100, Total = 100 });
        }

        public static List<DismMountedImageInfo> GetMountedImages()
        {
            lock (_sync)
            {
                EnsureInitialized();
                return new List<DismMountedImageInfo>(_mounts);
            }
        }

        public static void UnmountImage(string mountPath, bool commitChanges, DismProgressCallback progress, object userData)
        {
            lock (_sync)
            {
                EnsureInitialized();
                DismMountedImageInfo mount = FindMount(mountPath);
                Require(mount != null, "No image is mounted at " + mountPath);
                _mounts.Remove(mount);
            }
        }

        public static DismSession OpenOfflineSession(string imagePath)
        {
            EnsureInitialized();
            Require(Directory.Exists(imagePath), "The image folder does not exist: " + imagePath);
            return new DismSession { IsOpen = true };
        }

        public static void CloseSession(DismSession session)
        {
            EnsureOpen(session);
            session.IsOpen = false;
        }

        public static void AddDriver(DismSession session, string driverPath, bool forceUnsigned)
        {
            EnsureOpen(session);
            bool isInf = File.Exists(driverPath) && string.Equals(Path.GetExtension(driverPath), ".inf", StringComparison.OrdinalIgnoreCase);
            Require(isInf || Directory.Exists(driverPath), "The driver is not an .inf file or folder: " + driverPath);
        }

        public static void AddPackage(DismSession session, string packagePath, bool ignoreCheck, bool preventPending)
        {
            EnsureOpen(session);
            Require(File.Exists(packagePath) || Directory.Exists(packagePath), "The package does not exist: " + packagePath);
        }

        public static void CommitImage(DismSession session, bool discardChanges, DismProgressCallback progress, object userData)
        {
            EnsureOpen(session);
        }

        private static DismMountedImageInfo FindMount(string mountPath)
        {
            string fullPath = Path.GetFullPath(mountPath).TrimEnd(Path.DirectorySeparatorChar);
            return _mounts.FirstOrDefault(m => Path.GetFullPath(m.MountPath).TrimEnd(Path.DirectorySeparatorChar) == fullPath);
        }

        private static void EnsureOpen(DismSession session)
        {
            EnsureInitialized();
            Require(session != null && session.IsOpen, "The session is not open.");
        }

        private static void EnsureInitialized()
        {
            Require(_initialized, "DismApi is not initialized.");
        }

        /// <summary>
        /// Every failure in this stub throws InvalidOperationException, unlike the Microsoft.Dism
        /// library, which throws its own DismException types.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
