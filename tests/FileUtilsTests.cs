/*
 * Checks the quiet file helpers in a fresh temp folder per test, which Dispose deletes with all
 * its content. Copying creates missing target folders and reports a missing source as false.
 * Moving overwrites an existing target. A folder copy includes nested subfolders and carries on,
 * reporting false, when one file cannot be written. CreateDirQuietly empties an existing folder
 * only when force is set.
 */
using Utilities;
using Xunit;

namespace Tests
{
    public class FileUtilsTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("fileutils-").FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(_root, relativePath);
            // Creating the parent folders lets callers pass nested relative paths.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void CopyMakesTheTargetFolderAndFailsForAMissingSource()
        {
            string source = Write("a.txt", "A");
            string target = Path.Combine(_root, "new", "deeper", "a.txt");

            Assert.True(FileUtils.CopyFileQuietly(source, target));
            Assert.Equal("A", File.ReadAllText(target));
            // The target from the previous copy still exists, so the missing source alone makes
            // this copy fail.
            Assert.False(FileUtils.CopyFileQuietly(Path.Combine(_root, "missing.txt"), target));

            // A bare file name is a file in the current folder.
            string current = Directory.GetCurrentDirectory();
            // The current folder is process-wide, so finally restores it even if the assertion
            // fails.
            Directory.SetCurrentDirectory(_root);
            try
            {
                Assert.True(FileUtils.CopyFileQuietly(source, "b.txt"));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
            Assert.Equal("A", File.ReadAllText(Path.Combine(_root, "b.txt")));
        }

        [Fact]
        public void MoveReplacesAnExistingFile()
        {
            string source = Write("new.txt", "new");
            string target = Write("old.txt", "old");

            // The target already exists with other content, and the move must replace it and
            // remove the source.
            Assert.True(FileUtils.MoveFile(source, target));
            Assert.False(File.Exists(source));
            Assert.Equal("new", File.ReadAllText(target));
        }

        [Fact]
        public void FolderTreeIsCopiedWithItsSubfolders()
        {
            Write(Path.Combine("src", "top.txt"), "top");
            Write(Path.Combine("src", "sub", "deep", "leaf.txt"), "leaf");
            string dest = Path.Combine(_root, "dest");

            Assert.True(FileUtils.CopyDirectoryQuietly(Path.Combine(_root, "src"), dest));
            Assert.Equal("top", File.ReadAllText(Path.Combine(dest, "top.txt")));
            Assert.Equal("leaf", File.ReadAllText(Path.Combine(dest, "sub", "deep", "leaf.txt")));

            // A file that cannot be copied (a folder holds its name) makes the copy fail; the rest is copied.
            string blocked = Path.Combine(_root, "blocked");
            // A folder named top.txt takes the target file's name, so that one file cannot be
            // copied.
            Directory.CreateDirectory(Path.Combine(blocked, "top.txt"));
            Assert.False(FileUtils.CopyDirectoryQuietly(Path.Combine(_root, "src"), blocked));
            // leaf.txt is still copied, so the copy continues past the failed file and reports
            // false only at the end.
            Assert.True(File.Exists(Path.Combine(blocked, "sub", "deep", "leaf.txt")));
        }

        [Fact]
        public void CreateDirWithForceCleanEmptiesAnExistingFolder()
        {
            string folder = Path.Combine(_root, "work");
            Write(Path.Combine("work", "sub", "stale.txt"), "stale");

            // Without force, an existing folder keeps its content.
            Assert.True(FileUtils.CreateDirQuietly(folder));
            Assert.True(File.Exists(Path.Combine(folder, "sub", "stale.txt")));
            // With force, the nested file and its subfolder are removed, leaving the folder empty.
            Assert.True(FileUtils.CreateDirQuietly(folder, true));
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
    }
}
