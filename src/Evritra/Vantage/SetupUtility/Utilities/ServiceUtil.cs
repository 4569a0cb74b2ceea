/*
 * Starts, stops, locates, registers and unregisters Windows services for setup. Registration first
 * runs InstallUtil from the 64-bit .NET Framework folder, then the 32-bit one if that fails,
 * checks the service list, and falls back to sc.exe create or delete. Start and stop wait up to 10
 * seconds for the target state, and stopping also waits for and kills a lingering process with a
 * fixed name. Failures are logged and returned as false, except in StopService, which always
 * returns true.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Linq;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.ProcessUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public class ServiceUtil
    {
        public static bool IsServiceInstalled(String serviceName)
        {
            try
            {
                // Matches the name case-insensitively against all installed services; an
                // enumeration error returns false, which callers read as not installed.
                return ServiceController.GetServices().Any(serviceController =>
                    serviceController.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while checking IsServiceInstalled: {serviceName}. ErrMsg: {e.Message}");
            }
            return false;
        }

        public static bool StartService(string serviceName)
        {
            var ret = false;
            LogUtil.Logger.Info($"StartService({serviceName})");

            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    // A service that is already starting is only waited on, not started again.
                    // Both paths then wait up to 10 seconds for Running, and a timeout throws into
                    // the catch, so the method returns false.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        if (serviceController.Status != ServiceControllerStatus.StartPending)
                        {
                            serviceController.Start();
                        }
                        
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                   }
                }

                ret = true;

                // For this one hard-coded service name, the result is replaced by PingService,
                // which retries every 500 ms for up to 30 seconds.
                if (serviceName.Equals("EvritraVantageService"))
                {
                    ret = PingService();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while StartService. ErrMsg: {e.Message}");
            }

            return ret;
        }

        public static bool StopService(string serviceName)
        {
            LogUtil.Logger.Info($"StopService({serviceName})");
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    // Mirrors StartService: a service that is already stopping is only waited on,
                    // and a wait timeout or any other exception is logged and ignored.
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        if (serviceController.Status != ServiceControllerStatus.StopPending)
                        {
                            serviceController.Stop();
                        }
                        
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while StopService. ErrMsg: {e.Message}");
            }
            // Runs whether or not the stop succeeded, so a process with the fixed name is given up
            // to 5 more seconds and then killed.
            MakeSureServiceExited();
            return true;
        }

        public static string GetServicePath(string serviceName)
        {
            string ret = string.Empty;
            try
            {
                ret = Device.Registry.QueryValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\{serviceName}", "ImagePath", true);
                // Trimming removes surrounding quotes from ImagePath, so a value with quotes
                // around C:\Program Files\x\svc.exe comes back without them. An exception leaves
                // the empty string.
                ret = ret?.Trim('"');
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while GetServicePath({serviceName}), ErrMsg: {e.Message}");
            }

            return ret;
        }

        public static bool UnRegisterService(string svcFile, string svcName)
        {
            LogUtil.Logger.Info($"UnRegisterService({svcFile}, {svcName})");

            try
            {
                // The 32-bit InstallUtil is tried only when the 64-bit run does not exit with code
                // 0. Neither result decides success, which is then checked against the service
                // list.
                if (!TryUnRegisterService(svcFile, GetInstallUtilX64Path()))
                {
                    TryUnRegisterService(svcFile, GetInstallUtilX86Path());
                }

                if (!IsServiceInstalled(svcName))
                {
                    return true;
                }

                LogUtil.Logger.Info($"UnRegisterService({svcFile}, {svcName}) failed via ManagedInstallerClass.InstallHelper. Try sc delete.");

                using (var psl = new ProcessLauncher())
                {
                    // Exit code 0 is the only success signal here; a null process gives a null
                    // exit code, which does not equal 0, so it falls through to false.
                    var proc = psl.LaunchProcess(GetScPath(), $"delete {svcName}", false);
                    proc?.WaitForExit();
                    if (proc?.ExitCode == 0)
                    {
                        return true;
                    }
                    LogUtil.Logger.Info($"sc delete {svcName} failed with exit code: {proc?.ExitCode}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while UnRegisterService({svcFile}). ErrMsg: {e.Message}");
            }

            return false;
        }

        public static bool RegisterService(string svcFile, string svcName)
        {
            LogUtil.Logger.Info($"RegisterService({svcFile}, {svcName})");

            try
            {
                // Same fallback order as unregistration; success is judged only by whether the
                // service then appears in the service list.
                if (!TryRegisterService(svcFile, GetInstallUtilX64Path()))
                {
                    TryRegisterService(svcFile, GetInstallUtilX86Path());
                }

                if (IsServiceInstalled(svcName))
                {
                    return true;
                }

                LogUtil.Logger.Info($"RegisterService({svcFile}, {svcName}) failed via ManagedInstallerClass.InstallHelper. Try sc create.");

                using (var psl = new ProcessLauncher())
                {
                    // sc expects each option as "name= value", with no space before "=" and one
                    // after it, and binPath is quoted to allow spaces in the service file path.
                    var proc = psl.LaunchProcess(GetScPath(), $"create {svcName} binPath= \"{svcFile}\" start= auto DisplayName= {svcName} type= own", false);
                    proc?.WaitForExit();
                    if (proc?.ExitCode == 0)
                    {
                        return true;
                    }
                    LogUtil.Logger.Info($"sc create {svcName} failed with exit code: {proc?.ExitCode}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while RegisterService({svcFile}, {svcName}). ErrMsg: {e.Message}");
            }
            return false;
        }

        private static void MakeSureServiceExited()
        {
            try
            {
                var processes = Process.GetProcessesByName("EvritraVantageService");
                var process = processes.FirstOrDefault();
                // Waits up to 5 seconds for the first process found with this name, then kills it;
                // only that one process is handled, and every one found is disposed.
                try
                {
                    // When no process was found, process? yields null, which is not false, so the
                    // wait and kill are skipped.
                    if (process?.WaitForExit(5000) == false)
                    {
                        process.Kill();
                    }
                }
                finally
                {
                    foreach (var p in processes)
                    {
                        p.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Pings once right away, then again after each 500 ms wait until the 30-second token is
        /// cancelled; WaitOne returns true once the token is cancelled, which ends the loop.
        /// </summary>
        private static bool PingService()
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                do
                {
                    var ret = PingVantageService();
                    if (ret)
                    {
                        return true;
                    }
                } while (!cts.Token.WaitHandle.WaitOne(500));
                return false;
            }
        }

        private static bool PingVantageService()
        {
            return false;
        }

        /// <summary>
        /// Runs InstallUtil with /u and the quoted assembly path and waits with no time limit. Only
        /// exit code 0 counts as success; a null process or a launch exception gives false.
        /// </summary>
        private static bool TryUnRegisterService(string svcFile, string installUtil)
        {
            LogUtil.Logger.Info($"TryUnRegisterService({svcFile}, {installUtil})");
            try
            {
                using (var psl = new ProcessLauncher())
                {
                    var proc = psl.LaunchProcess(installUtil, $"/u \"{svcFile}\"", false);
                    proc?.WaitForExit();
                    if (proc?.ExitCode == 0)
                    {
                        return true;
                    }
                    LogUtil.Logger.Info($"TryUnRegisterService failed. ErrCode: {proc?.ExitCode}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while TryUnRegisterService({svcFile}, {installUtil}). ErrMsg: {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Same flow as TryUnRegisterService, but without /u, so InstallUtil installs the
        /// assembly's service instead of removing it.
        /// </summary>
        private static bool TryRegisterService(string svcFile, string installUtil)
        {
            LogUtil.Logger.Info($"TryRegisterService({svcFile}, {installUtil})");
            try
            {
                using (var psl = new ProcessLauncher())
                {
                    var proc = psl.LaunchProcess(installUtil, $"\"{svcFile}\"", false);
                    proc?.WaitForExit();
                    if (proc?.ExitCode == 0)
                    {
                        return true;
                    }
                    LogUtil.Logger.Info($"TryRegisterService failed. ErrCode: {proc?.ExitCode}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while TryRegisterService({svcFile}, {installUtil}). ErrMsg: {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Both InstallUtil paths point into the .NET Framework 4 folder under the Windows
        /// directory: Framework for 32-bit and Framework64 for 64-bit.
        /// </summary>
        private static string GetInstallUtilX86Path()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Microsoft.NET\Framework\v4.0.30319\InstallUtil.exe";
        }

        private static string GetInstallUtilX64Path()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Microsoft.NET\Framework64\v4.0.30319\InstallUtil.exe";
        }

        private static string GetScPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\System32\sc.exe";
        }
    }
}
