using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Connect.Utils;

namespace NormeTor
{
    class Program
    {
        // Service Control Manager constants
        private const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const uint SERVICE_DEMAND_START = 0x00000003;
        private const uint SERVICE_ERROR_NORMAL = 0x00000001;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern IntPtr OpenSCManager(
            string lpMachineName,
            string lpDatabaseName,
            uint dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern IntPtr CreateService(
            IntPtr hSCManager,
            string lpServiceName,
            string lpDisplayName,
            uint dwDesiredAccess,
            uint dwServiceType,
            uint dwStartType,
            uint dwErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            IntPtr lpdwTagId,
            string lpDependencies,
            string lpServiceStartName,
            string lpPassword);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        static int Main(string[] args)
        {
            Logger logger = null;
            bool loggerOpened = false;

            try
            {
                string logDir = Path.GetTempPath();
                string logFileName = string.Format("OblerelConnect_{0:yyyyMMddHHmmss}_AdminCheck.log",
                    DateTime.Now);
                string logFile = Path.Combine(logDir, logFileName);

                logger = new Logger();
                logger.Open(logFile);
                loggerOpened = true;

                if (loggerOpened)
                {
                    logger.Log("NormeTor started, log file: " + logFile);
                }
            }
            catch
            {
            }

            if (args.Length == 0)
            {
                string msg = "Usage: NormeTor.exe <output_file_path>";
                Console.WriteLine(msg);
                if (loggerOpened)
                {
                    logger.Log("ERROR: " + msg);
                }
                return 1;
            }

            string outputFile = args[0];

            try
            {
                if (loggerOpened) { logger.Log("Output file path: " + outputFile); }
                if (loggerOpened) { logger.Log("Starting administrative privilege checks..."); }

                if (loggerOpened) { logger.Log("Check 1/5: Registry write access (HKLM\\SOFTWARE)..."); }
                int hklmResult = CheckRegistryWriteAccess() ? 0 : 1;
                if (loggerOpened) { logger.Log("  Result: " + (hklmResult == 0 ? "PASS" : "FAIL")); }

                if (loggerOpened) { logger.Log("Check 2/5: Service creation access..."); }
                int serviceResult = CheckServiceCreateAccess() ? 0 : 1;
                if (loggerOpened) { logger.Log("  Result: " + (serviceResult == 0 ? "PASS" : "FAIL")); }

                if (loggerOpened) { logger.Log("Check 3/5: Program Files write access..."); }
                int programFilesResult = CheckProgramFilesWriteAccess() ? 0 : 1;
                if (loggerOpened) { logger.Log("  Result: " + (programFilesResult == 0 ? "PASS" : "FAIL")); }

                if (loggerOpened) { logger.Log("Check 4/5: Proxy registry access (HKLM)..."); }
                int proxyHklmResult = CheckProxyRegistryAccess(Registry.LocalMachine) ? 0 : 1;
                if (loggerOpened) { logger.Log("  Result: " + (proxyHklmResult == 0 ? "PASS" : "FAIL")); }

                if (loggerOpened) { logger.Log("Check 5/5: Proxy registry access (HKCU)..."); }
                int proxyHkcuResult = CheckProxyRegistryAccess(Registry.CurrentUser) ? 0 : 1;
                if (loggerOpened) { logger.Log("  Result: " + (proxyHkcuResult == 0 ? "PASS" : "FAIL")); }

                string resultLine = string.Format("{0},{1},{2},{3},{4}",
                    hklmResult,
                    serviceResult,
                    programFilesResult,
                    proxyHklmResult,
                    proxyHkcuResult);

                File.WriteAllText(outputFile, resultLine);

                if (loggerOpened)
                {
                    logger.Log("Results written to output file: " + resultLine);
                    int totalChecks = 5;
                    int passedChecks = (hklmResult == 0 ? 1 : 0) +
                                       (serviceResult == 0 ? 1 : 0) +
                                       (programFilesResult == 0 ? 1 : 0) +
                                       (proxyHklmResult == 0 ? 1 : 0) +
                                       (proxyHkcuResult == 0 ? 1 : 0);

                    logger.Log(string.Format("Summary: {0}/{1} checks passed", passedChecks, totalChecks));

                    if (passedChecks == totalChecks)
                    {
                        logger.Log("All administrative privilege checks PASSED - installation can proceed");
                    }
                    else
                    {
                        logger.Log(string.Format(
                            "WARNING: {0} check(s) FAILED - installation may require elevated privileges",
                            totalChecks - passedChecks));
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                if (loggerOpened)
                {
                    logger.Log("EXCEPTION: " + ex.Message);
                    logger.Log(string.Format("Exception type: {0}", ex.GetType()));
                    logger.Log("Stack trace: " + ex.StackTrace);
                }
                return 1;
            }
            finally
            {
                if (loggerOpened)
                {
                    logger.Log("NormeTor execution completed");
                    logger.Dispose();
                }
            }
        }

        /// <summary>
        /// Check if we can create a test subkey under HKLM\SOFTWARE, requires full admin rights.
        /// </summary>
        private static bool CheckRegistryWriteAccess()
        {
            string testKeyPath = @"SOFTWARE\CheckReg";

            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(testKeyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    string valueName = "WriteAccessTest";
                    key.SetValue(valueName, "test");

                    key.DeleteValue(valueName);
                    key.Close();
                }

                Registry.LocalMachine.DeleteSubKeyTree(testKeyPath);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if we can open the proxy registry key in the specified hive and write a test value to it.
        /// </summary>
        private static bool CheckProxyRegistryAccess(RegistryKey hive)
        {
            string proxyPath = @"SOFTWARE\OblerelConnect\ProxySettings";

            try
            {
                using (RegistryKey key = hive.CreateSubKey(proxyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    string valueName = "WriteAccessTest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    key.SetValue(valueName, "test", RegistryValueKind.String);
                    key.DeleteValue(valueName);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if we can create a test Windows service (requires admin rights).
        /// </summary>
        private static bool CheckServiceCreateAccess()
        {
            IntPtr scManager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;
            string testServiceName = "TempServiceCheck_" + Guid.NewGuid().ToString("N").Substring(0, 8);

            try
            {
                scManager = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
                if (scManager == IntPtr.Zero)
                {
                    return false;
                }

                service = CreateService(
                    scManager,
                    testServiceName,
                    "Temporary Service Check",
                    SERVICE_ALL_ACCESS,
                    SERVICE_WIN32_OWN_PROCESS,
                    SERVICE_DEMAND_START,
                    SERVICE_ERROR_NORMAL,
                    @"C:\Windows\System32\svchost.exe",
                    null,
                    IntPtr.Zero,
                    null,
                    null,
                    null);

                if (service == IntPtr.Zero)
                {
                    return false;
                }

                return DeleteService(service);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (service != IntPtr.Zero)
                {
                    CloseServiceHandle(service);
                }

                if (scManager != IntPtr.Zero)
                {
                    CloseServiceHandle(scManager);
                }
            }
        }

        /// <summary>
        /// Check if we can create and delete a test directory under Program Files.
        /// </summary>
        private static bool CheckProgramFilesWriteAccess()
        {
            string testDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "CheckFolder_" + Guid.NewGuid().ToString("N").Substring(0, 8));

            try
            {
                Directory.CreateDirectory(testDir);

                Directory.Delete(testDir);

                return true;
            }
            catch
            {
                try
                {
                    if (Directory.Exists(testDir))
                    {
                        Directory.Delete(testDir);
                    }
                }
                catch
                {
                }

                return false;
            }
        }
    }
}
