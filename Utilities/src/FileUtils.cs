/*
 * Static file and folder helpers that report success as a bool, or an empty string, instead of
 * throwing. Most of them catch every exception, and several create missing folders along the way.
 */
using System;
using System.IO;

namespace Utilities
{
    public class FileUtils
    {
        public static bool CopyFileQuietly(string sourceFile, string targetFile)
        {
            if(string.IsNullOrEmpty(targetFile) || string.IsNullOrEmpty(sourceFile))
            {
                return false;
            }

            bool ret = true;
            try
            {
                if (File.Exists(sourceFile))
                {
                    string destPath = Path.GetDirectoryName(targetFile);
                    // A bare file name has no directory part, so no folder is created and the copy
                    // goes to the current folder.
                    if(!string.IsNullOrEmpty(destPath) && !Directory.Exists(destPath))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    // Overwrites an existing target.
                    File.Copy(sourceFile, targetFile, true);
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        public static bool DeleteFileQuietly(string file)
        {
            bool ret = false;
            try
            {
                // A file that is already absent counts as success.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        public static bool DeleteDirQuietly(string path, bool recursive = false)
        {
            bool ret = false;
            try
            {
                if (Directory.Exists(path))
                {
                    // Without recursive, Delete throws on a non-empty folder, which gives false.
                    Directory.Delete(path, recursive);
                }

                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        public static bool CreateDirQuietly(string path, bool forceClean = false)
        {
            bool ret = false;
            try
            {
                if (Directory.Exists(path))
                {
                    // forceClean empties an existing folder by deleting it with its contents and
                    // creating it again; without it, an existing folder is left as it is.
                    if (forceClean)
                    {
                        if (!DeleteDirQuietly(path, true))
                        {
                            return false;
                        }
                        Directory.CreateDirectory(path);
                    }
                }
                else
                {
                    Directory.CreateDirectory(path);
                }

                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        public static bool CreateDirQuietly(DirectoryInfo dir, bool forceClean = false)
        {
            // dir is dereferenced outside the try, so a null dir throws NullReferenceException.
            return CreateDirQuietly(dir.FullName, forceClean);
        }

        public static string GetValidFullPath(string path)
        {
            string srcPath = string.Empty;
            try
            {
                // Null, empty or malformed paths throw in GetFullPath and leave the empty string,
                // which AppSessionManager takes as the cue to use the application base directory;
                // a relative path is resolved against the current working directory.
                srcPath = Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                Log.Error("GetValidFullPath failed with exception: " + ex.Message);
            }

            return srcPath;
        }

        public static bool MoveFile(string srcPath, string destPath)
        {
            bool success = false;
            try
            {
                // File.Move throws when the target exists, so any existing destination is deleted
                // first.
                DeleteFileQuietly(destPath);
                File.Move(srcPath, destPath);
                success = true;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error occured while moving file {0} to {1}. Message: {2}", srcPath, destPath, ex.Message));
            }
            return success;
        }

        public static bool CopyDirectoryQuietly(string srcDirPath, string destDirPath)
        {
            bool success = false;
            try
            {
                if (string.IsNullOrWhiteSpace(srcDirPath) || string.IsNullOrWhiteSpace(destDirPath))
                {
                    Log.Warn("The sourceDirectoryName or destDirectoryName can't be empty or writespace.");
                    return false;
                }

                // If the destination directory doesn't exist, create it.
                if (!Directory.Exists(destDirPath))
                {
                    Directory.CreateDirectory(destDirPath);
                }

                // Get the files in the directory and copy them to the new location.
                bool copied = true;
                // A missing source folder throws here after the destination has already been
                // created; the catch logs it and returns false.
                string[] files = Directory.GetFiles(srcDirPath);
                foreach (string file in files)
                {
                    // The &= keeps copying after a failure while remembering it, so one failed
                    // file makes the whole result false.
                    copied &= CopyFileQuietly(file, Path.Combine(destDirPath, Path.GetFileName(file)));
                }

                // Copying Subdirs
                string[] dirs = Directory.GetDirectories(srcDirPath);
                foreach (string dir in dirs)
                {
                    copied &= CopyDirectoryQuietly(dir, Path.Combine(destDirPath, Path.GetFileName(dir)));
                }
                success = copied;
            }
            catch (Exception ex)
            {
                Log.Fatal("CopyDirectory Exception:" + ex);
                success = false;
            }

            return success;
        }
    }
}
