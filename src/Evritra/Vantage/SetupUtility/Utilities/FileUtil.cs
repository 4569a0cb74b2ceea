/*
 * File helpers for setup. They read a file's version resource as a Version, copy a file into a
 * target folder created through SystemSecureFolder, copy only when the source is newer, and delete
 * a file. Each method catches exceptions and reports failure as null or false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities.FileSystemUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using System.Security.AccessControl;
using System.Security.Principal;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public class FileUtil
    {
        public static Version GetFileVersion(string filePath)
        {
             // Null is returned both for a missing file and when reading the version info throws,
             // so callers cannot tell these cases apart.
             if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
             {
                 LogUtil.Logger.Info($"GetFileVersion: filePath null/empty or file: {filePath} not exist.");
                 return null;
             }

             try
             {
                 var fv = FileVersionInfo.GetVersionInfo(filePath);
                 LogUtil.Logger.Info($"GetFileVersion: {filePath} version: {fv.FileMajorPart}.{fv.FileMinorPart}.{fv.FileBuildPart}.{fv.FilePrivatePart}");
                 // Built from the four numeric file-version parts, so parts 10, 0, 19041 and 1
                 // give 10.0.19041.1.
                 return new Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart, fv.FilePrivatePart);
             }
             catch (Exception e)
             {
                 LogUtil.Logger.Info($"Exception while GetFileVersion: {filePath}, ErrMsg: {e.Message}");
             }

             return null;
        }

        public static bool Copy(string src, string target)
        {
            try
            {
                // Returns false without logging when src does not exist; the target directory is
                // created through SystemSecureFolder before the overwriting copy.
                if (File.Exists(src))
                {
                    var targetFile = new FileInfo(target);
                    if (targetFile.DirectoryName != null)
                    {
                        SystemSecureFolder.CreateFolder(targetFile.DirectoryName);
                    }

                    File.Copy(src, target, true);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while Copy {src} to {target}. ErrMsg: {e.Message}");
            }
            return false;
        }

        public static bool CopyIfNewer(string src, string target)
        {
            try
            {
                if (!File.Exists(src))
                {
                    return false;
                }

                var srcWriteTime = File.GetLastWriteTimeUtc(src);
                // Defaulting the target time to one second before the source makes a missing
                // target always count as older, so it gets copied.
                var tarWriteTime = srcWriteTime.AddSeconds(-1);

                if (File.Exists(target))
                {
                    tarWriteTime = File.GetLastWriteTimeUtc(target);
                }
                
                // Equal times also skip the copy, so a target with the same UTC write time as the
                // source is left as it is.
                if (tarWriteTime >= srcWriteTime)
                {
                    return false;
                }

                var targetFile = new FileInfo(target);
                if (targetFile.DirectoryName != null)
                {
                    SystemSecureFolder.CreateFolder(targetFile.DirectoryName);
                }

                File.Copy(src, target, true);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while Copy {src} to {target}. ErrMsg: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Also returns true when the file does not exist, since File.Delete does not throw for a
        /// missing file in an existing directory; false only when the delete throws.
        /// </summary>
        public static bool Delete(string filePath)
        {
            try
            {
                File.Delete(filePath);
                return true;
            }
            catch
            {
                // ignored
            }
            return false;
        }
    }
}
