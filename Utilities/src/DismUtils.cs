/*
 * Wraps the Microsoft.Dism DismApi calls for mounting and unmounting Windows images, opening
 * sessions and injecting drivers and packages. The single instance initializes DismApi when
 * Instance is first read, and Cleanup shuts it down. The Lazy is not reset, so reading Instance
 * after Cleanup returns the same object without initializing again. Most methods catch library
 * exceptions, log them and return false or null instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Dism;

namespace Utilities
{
    public class DismUtils
    {        
        // Singleton
        private static readonly Lazy<DismUtils> lazy = new Lazy<DismUtils>(() => new DismUtils());
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first reads still construct one object
        /// and initialize DismApi once.
        /// </summary>
        public static DismUtils Instance { get { return lazy.Value; } }

        #region Public functions

        private DismUtils()
        {
            DismApi.Initialize(DismLogLevel.LogErrors);            
        }

        /// <summary>
        /// Call DismApi's shutdown to release resources
        /// </summary>
        public void Cleanup()
        {
            DismApi.Shutdown();
        }

        /// <summary>
        /// clean orphan mount point
        /// </summary>
        public void CleanupWimPoint(string prefix = null)
        {
            // GetMountedImages is outside any try, so its exceptions reach the caller.
            var mountedImages = DismApi.GetMountedImages();
            Log.Debug("list mount prefix:"+prefix);
            foreach (var image in mountedImages)
            {
                // A null or empty prefix selects every mounted image. Matching is a
                // case-insensitive string prefix, so C:\Mount also matches c:\mount2\x.
                if(string.IsNullOrEmpty(prefix)|| image.MountPath.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
                {
                    Log.Debug("clean mount point:" + image.MountPath);
                    // Changes are discarded. The non-recursive delete removes only an empty folder
                    // and leaves a non-empty one in place; both results are ignored.
                    UnmountImage(image.MountPath, false);                 
                    FileUtils.DeleteDirQuietly(image.MountPath);
                }
            }
        }
        #region Image mounting/unmounting

        /// <summary>
        /// Mount a WIM image
        /// </summary>
        /// <param name="imageFilePath">the image file to be mounted</param>
        /// <param name="targetPath">the path where the image be mounted</param>
        /// <param name="bIsReadOnly">whether the image is mounted as read only</param>
        /// <param name="index">index of an image in a wim file. note: not use 0 or negative value</param>
        /// <returns>whether this operation succeed</returns>
        public bool MountImage(string imageFilePath, string targetPath, bool bIsReadOnly, int index = 1, DismProgressCallback progressNotifier = null, object userData = null)
        {
            if (string.IsNullOrEmpty(imageFilePath) || string.IsNullOrEmpty(targetPath))
            {
                return false;
            }

            bool ret = false;
            //dism need the target path exists
            if (!Directory.Exists(targetPath))
            {
                // This creation is outside the try, so failing to create the folder throws to the
                // caller instead of returning false.
                Directory.CreateDirectory(targetPath);
            }

            try
            {
                DismApi.MountImage (imageFilePath, targetPath, index, bIsReadOnly, progressNotifier, userData);
                ret = true;
            }
            catch (Exception ex)
            {
                Log.Error("Got exception while mounting image:" + imageFilePath + ", description: " + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Unmount an image
        /// </summary>
        public bool UnmountImage(string mountPath, bool bCommitChanges, DismProgressCallback progressNotifier = null, object userData = null)
        {
            if(string.IsNullOrWhiteSpace(mountPath))
            {
                return false;
            }

            // Starts true and becomes false only if the library throws.
            bool ret = true;
            try
            {
                DismApi.UnmountImage(mountPath, bCommitChanges, progressNotifier, userData);
            }
            catch (Exception ex)
            {
                Log.Error("Got excepton while unmounting image at mount path " + mountPath + ", description: " + ex.Message);
                ret = false;
            }

            return ret;
        }


        public bool UnmountImageFile(string imagePath, bool bCommitChanges = false, DismProgressCallback progressNotifier = null, object userData = null)
        {
            var mountedImages = DismApi.GetMountedImages();
            // Paths are compared with ordinal, case-sensitive equality, so the argument has to
            // match the recorded image file path exactly.
            var info = mountedImages?.FirstOrDefault<DismMountedImageInfo>(x => x.ImageFilePath == imagePath);
            // An image that is not mounted, or a null list, counts as success and makes no call.
            return (info == null) || UnmountImage(info.MountPath, bCommitChanges, progressNotifier, userData);
        }

        /// <summary>
        /// Commit WIM image save
        /// </summary>
        public bool CommitImage(DismSession session, DismProgressCallback progressNotifier = null, object userData = null)
        {
            if(session == null)
            {
                return false;
            }

            bool ret = true;
            try
            {
                DismApi.CommitImage(session, false, progressNotifier, userData);
            }
            catch (Exception ex)
            {
                Log.Error("Got excepton while committing image, description: " + ex.Message);
                ret = false;
            }

            return ret;
        }

        #endregion //Image mounting/unmounting

        #region Session management

        /// <summary>
        /// Returns null on failure, so callers must check the result; a session that opens has to
        /// be closed with CloseSessionForWimImage.
        /// </summary>
        public DismSession OpenSessionForWimImage(string wimImagePath)
        {
            DismSession session = null;
            try
            {
                // DismApi.OpenOfflineSession takes the root folder of an offline Windows image,
                // such as a targetPath passed to MountImage.
                session = DismApi.OpenOfflineSession(wimImagePath);                
            }
            catch (Exception ex)
            {
                Log.Error("Got excepton while opening a wim image session, description: " + ex.Message);
            }

            return session;
        }

        public bool CloseSessionForWimImage(DismSession session)
        {
            bool ret = false;
            try
            {
                DismApi.CloseSession(session);
                ret = true;
            }
            catch (Exception ex)
            {
                Log.Error("Got excepton while closing a wim image session, description: " + ex.Message);                
            }

            return ret;
        }

        #endregion //Session management

        /// <summary>
        /// Inject a driver
        /// </summary>
        public bool AddDriver(DismSession session, string driverPath, bool forceUnsigned)
        {
            bool ret = false;
            try
            {
                // Returns false without rethrowing, which lets the folder overload log each file
                // and carry on.
                DismApi.AddDriver(session, driverPath, forceUnsigned);
                ret = true;
            }
            catch (Exception ex)
            {
                Log.Error("Got excepton while adding a driver into wim image session, description: " + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// inject all driver recursely in a folder
        /// </summary>
        public void AddDriver(DismSession session, string driverPath, bool forceUnsigned, bool recurse, AddDriverProgressCallback progressNotifier = null)
        {
            // A blank or missing folder returns silently, with no progress reported.
            if(string.IsNullOrWhiteSpace(driverPath) || !Directory.Exists(driverPath))
            {
                return;
            }

            try
            {
                if (recurse)
                {
                    // Every .inf file in the folder tree is injected one at a time; a file that
                    // fails is logged and the loop continues.
                    string[] infFiles = Directory.GetFiles(driverPath, "*.inf", SearchOption.AllDirectories);
                    int i = 0;
                    foreach (string infFile in infFiles)
                    {
                        if (AddDriver(session, infFile, forceUnsigned))
                        {
                            Log.Info(string.Format("Successed Injected driver {0}.", infFile));
                        }
                        else
                        {
                            Log.Info(string.Format("Failed to inject driver {0}", infFile));
                        }
                        ++i;
                        //report progress
                        if (progressNotifier != null)
                        {
                            // Reports the percentage done after each file, truncated: with three
                            // files the callback gets 33, 66 and 100. An empty folder gives no
                            // callbacks.
                            progressNotifier((int)((i * 1.0 / infFiles.Length) * 100));
                        }
                    }
                }
                else
                {
                    // Without recurse, the folder path itself goes to DismApi.AddDriver, and the
                    // result is not logged.
                    AddDriver(session, driverPath, forceUnsigned);
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Got excepton while adding drivers recurse, description: {0}", ex.Message));               
            }
        }
        
        /// <summary>
        /// Returns false and logs when the library throws; the two flags are passed to
        /// DismApi.AddPackage unchanged.
        /// </summary>
        public bool AddPackage(DismSession session, string packagePath, bool ignoreCheck = false, bool preventPending = false)
        {
            bool ret = false;
            try
            {
                DismApi.AddPackage(session, packagePath, ignoreCheck, preventPending);
                ret = true;
            }
            catch (Exception ex)
            {
                Log.Error("Got excepton while adding a package into wim image session, description: " + ex.Message);
            }

            return ret;
        }

        #endregion //Public functions
    }
}
