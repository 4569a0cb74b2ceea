using System;
using System.IO;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class SystemSecureFolder
    {
        /// <summary>
        /// Creates the folder if missing; true when it exists afterwards, false on failure.
        /// </summary>
        public static bool CreateFolder(string path)
        {
            try
            {
                return Directory.CreateDirectory(path).Exists;
            }
            catch (Exception e)
            {
                Logger.Warn($"Exception while SystemSecureFolder.CreateFolder({path}). ErrMsg: {e.Message}");
            }
            return false;
        }
    }
}
