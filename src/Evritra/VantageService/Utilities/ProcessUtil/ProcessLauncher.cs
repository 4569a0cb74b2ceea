using System;
using System.Diagnostics;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// Starts programs; Dispose releases the last process it started.
    /// </summary>
    public class ProcessLauncher : IDisposable
    {
        private Process _process;

        /// <summary>
        /// The started process, or null when it cannot start.
        /// </summary>
        public Process LaunchProcess(string fileName, string arguments, bool showWindow)
        {
            try
            {
                _process = Process.Start(new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = !showWindow
                });
                return _process;
            }
            catch (Exception e)
            {
                Logger.Warn($"Exception while LaunchProcess({fileName} {arguments}). ErrMsg: {e.Message}");
            }
            return null;
        }

        public void Dispose()
        {
            _process?.Dispose();
        }
    }
}
