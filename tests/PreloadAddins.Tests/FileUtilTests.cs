/*
 * Tests FileUtil's version reading, conditional copy, plain copy and delete on files under a fresh
 * program-data root.
 */
using System;
using System.IO;
using Evritra.Vantage.SetupUtility.Utilities;
using Xunit;

namespace PreloadAddins.Tests
{
    /// <summary>
    /// FileUtil on files the test makes.
    /// </summary>
    public class FileUtilTests
    {
        private readonly string _root = TestMachine.NewProgramData();

        [Fact]
        public void GetFileVersionReadsABuiltAssembly()
        {
            // The test project sets its FileVersion to 1.2.3.4.
            Assert.Equal(new Version(1, 2, 3, 4), FileUtil.GetFileVersion(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PreloadAddins.Tests.dll")));
            // A missing file yields null rather than an exception.
            Assert.Null(FileUtil.GetFileVersion(Path.Combine(_root, "missing.dll")));
        }

        [Fact]
        public void CopyIfNewerCopiesOnlyOverAMissingOrOlderTarget()
        {
            var source = Path.Combine(_root, "source.txt");
            var target = Path.Combine(_root, "sub/target.txt");
            File.WriteAllText(source, "new");
            // Whole seconds, since Mono sets write times coarser than it reads them.
            var sourceTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(source, sourceTime);

            // The target and its sub folder do not exist yet, so the copy happens and CopyIfNewer
            // returns true.
            Assert.True(FileUtil.CopyIfNewer(source, target));
            File.WriteAllText(target, "old");
            File.SetLastWriteTimeUtc(target, sourceTime);
            // Equal write times do not count as newer, so nothing is copied and the target keeps
            // "old".
            Assert.False(FileUtil.CopyIfNewer(source, target));
            Assert.Equal("old", File.ReadAllText(target));
            File.SetLastWriteTimeUtc(target, sourceTime.AddMinutes(-1));
            // Moving the target's time one minute earlier makes the source newer, so "new"
            // overwrites it.
            Assert.True(FileUtil.CopyIfNewer(source, target));
            Assert.Equal("new", File.ReadAllText(target));
        }

        [Fact]
        public void CopyMakesTheTargetFolderAndDeleteRemovesTheCopy()
        {
            var source = Path.Combine(_root, "source.txt");
            var target = Path.Combine(_root, "a/b/target.txt");
            File.WriteAllText(source, "text");

            // Copy creates the missing a/b folders before writing the target.
            Assert.True(FileUtil.Copy(source, target));
            Assert.Equal("text", File.ReadAllText(target));
            // A missing source makes Copy report false.
            Assert.False(FileUtil.Copy(Path.Combine(_root, "missing.txt"), target));
            Assert.True(FileUtil.Delete(target));
            Assert.False(File.Exists(target));
        }
    }
}
