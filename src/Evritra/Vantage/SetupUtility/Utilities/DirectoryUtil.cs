/*
 * Static folder helpers for setup. DeleteFolder and CopyFolder log exceptions and report them as
 * false. TryDeleteDirectory deletes what it can and schedules the rest for removal at the next
 * reboot. GetDirectorySize totals file sizes across parallel threads, and there are helpers for
 * the temp path and for creating a folder. CopyAll and GetDirectorySize let exceptions reach their
 * caller, while the other methods catch them.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public class DirectoryUtil
    {
        public static bool DeleteFolder(string folderName)
        {
            var ret = false;
            // A null, empty or already missing folder counts as success, so callers can call this
            // unconditionally; only an exception from the recursive Directory.Delete yields false.
            if (string.IsNullOrEmpty(folderName) || !Directory.Exists(folderName))
            {
                LogUtil.Logger.Trace($"Skip DeleteFolder: {folderName} cause param is null/empty or folder does not exist.");
                return true;
            }

            try
            {
                LogUtil.Logger.Info($"DeleteFolder: {folderName}");
                Directory.Delete(folderName, true);
                ret = true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while DirectoryUtil.DeleteFolder({folderName}). ErrMsg: {e.Message}");
            }
            return ret;
        }

        public static bool CopyFolder(string fromFolder, string toFolder)
        {
            var ret = false;

            // Unlike DeleteFolder, missing input counts as failure here; toFolder need not exist,
            // since CopyAll creates it.
            if (string.IsNullOrEmpty(fromFolder) || string.IsNullOrEmpty(toFolder) || !Directory.Exists(fromFolder))
            {
                LogUtil.Logger.Info($"Skip CopyFolder from: {fromFolder} to :{toFolder} cause either one of the folder is null/empty or fromFolder not exist");
                return false;
            }

            try
            {
                LogUtil.Logger.Info($"CopyFolder from: {fromFolder} to : {toFolder}");
                var fromDir = new DirectoryInfo(fromFolder);
                var toDir = new DirectoryInfo(toFolder);

                CopyAll(fromDir, toDir);
                ret = true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while DirectoryUtil.CopyFolder({fromFolder}, {toFolder}). ErrMsg: {e.Message}");
            }

            return ret;
        }

        /// <summary>
        /// Copies the files at this level first, overwriting same-named files in the target, then
        /// recurses into each subdirectory, which CreateSubdirectory creates if needed. Files in
        /// the target that are absent from the source are left in place, and exceptions propagate
        /// to the caller.
        /// </summary>
        public static void CopyAll(DirectoryInfo from, DirectoryInfo to)
        {
            if (!Directory.Exists(to.FullName))
            {
                Directory.CreateDirectory(to.FullName);
            }

            foreach (var fi in from.GetFiles())
            {
                fi.CopyTo(Path.Combine(to.FullName, fi.Name), true);
            }

            foreach (var diSourceSubDir in from.GetDirectories())
            {
                var nextTargetSubDir =
                    to.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Deletes bottom-up and never throws. Each file that cannot be deleted is passed to
        /// MoveFileEx with a null target and the delay-until-reboot flag, which asks Windows to
        /// delete it at the next restart. Subfolders whose path equals excludeFolder are kept at
        /// every depth.
        /// </summary>
        public static void TryDeleteDirectory(string folder, string excludeFolder = null)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }

                LogUtil.Logger.Info($"TryDeleteDirectory({folder})");

                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Info($"Pending delete file: {file}. {e.Message}");
                        NativeMethods.MoveFileEx(file, null, NativeMethods.MoveFileFlags.MovefileDelayUntilReboot);
                    }
                }

                foreach (var subfolder in Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    // Equals is an exact, case-sensitive comparison, so excludeFolder must match
                    // the path exactly as Directory.GetDirectories returns it, for example built
                    // from the same folder string.
                    if (subfolder.Equals(excludeFolder))
                    {
                        LogUtil.Logger.Debug($"skipping {excludeFolder}");
                        continue;
                    }
                    LogUtil.Logger.Info($"Recursive pending delete folder: {subfolder}");
                    TryDeleteDirectory(subfolder, excludeFolder);
                }

                try
                {
                    // The folder is removed only once it is empty, so an excluded subfolder or a
                    // leftover file keeps it in place without an error. If the delete itself
                    // throws, the folder is scheduled for deletion on reboot instead.
                    if (!Directory.GetDirectories(folder).Any() && !Directory.GetFiles(folder).Any())
                    {
                        Directory.Delete(folder);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Info($"Pending delete folder: {folder}. {e.Message}");
                    NativeMethods.MoveFileEx(folder, null, NativeMethods.MoveFileFlags.MovefileDelayUntilReboot);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"TryDeleteDirectory({folder}) failed. {e.Message}");
            }
        }

        /// <summary>
        /// Sums the file lengths at this level and, if recursive, adds each subdirectory's total
        /// computed on parallel threads; Interlocked.Add keeps the shared total consistent. For
        /// example, files of 100 and 50 bytes plus a subfolder totalling 300 give 450. A null or
        /// missing directory returns 0.
        /// </summary>
        public static long GetDirectorySize(DirectoryInfo directoryInfo, bool recursive = true)
        {
            long startDirectorySize = 0;

            if (directoryInfo == null || !directoryInfo.Exists) // Return 0 if directory doesn't exist
            {
                return startDirectorySize;
            }

            foreach (FileInfo fileInfo in directoryInfo.GetFiles())
            {
                Interlocked.Add(ref startDirectorySize, fileInfo.Length);
            }

            if (recursive) // Get subdirectory sizes as well if specified
            {
                Parallel.ForEach(directoryInfo.GetDirectories(),
                    subDirectory => Interlocked.Add(ref startDirectorySize, GetDirectorySize(subDirectory, recursive)));
            }

            return startDirectorySize;
        }

        public static string GetTempPath()
        {
            // The temp path is read while an ImpersonateHelper instance is alive, and that
            // instance is disposed right after the value is obtained.
            using (new ImpersonateHelper())
            {
                return Path.GetTempPath();
            }
        }

        /// <summary>
        /// Returns true if the folder already existed or was created, and false if creation threw,
        /// for example for an invalid path or a denied permission.
        /// </summary>
        public static bool CreateFolderIfNotExisted(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception)
            {
                // ignored
                return false;
            }
            return true;
        }
    }
}
