/*
 * Tests DirectoryUtil's copy, size, delete and create helpers on small trees under a fresh
 * program-data root. Tree builds a fixed layout whose byte counts are known, so the size results
 * can be checked exactly.
 */
using System.IO;
using Evritra.Vantage.SetupUtility.Utilities;
using Xunit;

namespace PreloadAddins.Tests
{
    /// <summary>
    /// DirectoryUtil on trees the test makes.
    /// </summary>
    public class DirectoryUtilTests
    {
        private readonly string _root = TestMachine.NewProgramData();

        private string Tree(string name)
        {
            var folder = Path.Combine(_root, name);
            Directory.CreateDirectory(Path.Combine(folder, "keep/deeper"));
            Directory.CreateDirectory(Path.Combine(folder, "gone"));
            // The files hold 5, 3 and 1 bytes. That gives a recursive size of 9 and a
            // top-level-only size of 5.
            File.WriteAllText(Path.Combine(folder, "top.txt"), "12345");
            File.WriteAllText(Path.Combine(folder, "keep/deeper/kept.txt"), "123");
            File.WriteAllText(Path.Combine(folder, "gone/gone.txt"), "1");
            return folder;
        }

        [Fact]
        public void CopiesMeasuresAndDeletesATree()
        {
            var copy = Path.Combine(_root, "copy");

            Assert.True(DirectoryUtil.CopyFolder(Tree("tree"), copy));
            Assert.Equal("123", File.ReadAllText(Path.Combine(copy, "keep/deeper/kept.txt")));
            Assert.Equal(9, DirectoryUtil.GetDirectorySize(new DirectoryInfo(copy)));
            Assert.Equal(5, DirectoryUtil.GetDirectorySize(new DirectoryInfo(copy), recursive: false));
            Assert.True(DirectoryUtil.DeleteFolder(copy));
            Assert.False(Directory.Exists(copy));
            // GetTempPath must match Path.GetTempPath exactly, including any trailing separator.
            Assert.Equal(Path.GetTempPath(), DirectoryUtil.GetTempPath());
        }

        [Fact]
        public void TryDeleteDirectoryKeepsTheExcludedFolderAndTheFoldersAboveIt()
        {
            var tree = Tree("tree");

            // Excluding tree/keep removes its sibling folder gone and the top-level file. It keeps
            // keep with its contents and the folders above it.
            DirectoryUtil.TryDeleteDirectory(tree, Path.Combine(tree, "keep"));

            Assert.True(File.Exists(Path.Combine(tree, "keep/deeper/kept.txt")));
            Assert.False(Directory.Exists(Path.Combine(tree, "gone")));
            Assert.False(File.Exists(Path.Combine(tree, "top.txt")));
        }

        [Fact]
        public void MissingFoldersAreSkippedOrCreated()
        {
            var missing = Path.Combine(_root, "missing");

            // Deleting a missing folder still reports success. Copying it reports failure and
            // creates no target, and its size reads as 0.
            Assert.True(DirectoryUtil.DeleteFolder(missing));
            Assert.False(DirectoryUtil.CopyFolder(missing, missing + "-copy"));
            Assert.False(Directory.Exists(missing + "-copy"));
            Assert.Equal(0, DirectoryUtil.GetDirectorySize(new DirectoryInfo(missing)));
            // Creating a nested path makes every missing level along the way.
            Assert.True(DirectoryUtil.CreateFolderIfNotExisted(Path.Combine(missing, "a/b")));
            Assert.True(Directory.Exists(Path.Combine(missing, "a/b")));
        }
    }
}
