/*
 * Runs as a Windows service whose constructor starts a background thread. The thread stops a
 * second Windows service, copies update files from an update subfolder of an install directory
 * (read from the registry) into that directory, clears and removes the subfolder, hands the client
 * executable to CreateProcessAsUserWrapper.LaunchChildProcess, and starts the stopped service
 * again. The install path is read once in the constructor, and every later path is built from it.
 * Control runs from UpdateZaldetorThread to UpdateModules, which calls CopyFiles (and through it
 * StopService and CopyNewerFiles), DeleteFilesFromFolder, the launch and StartService. Most
 * failures are caught and dropped, so the service keeps running after a failed update.
 */
using ZALDETOR_Service;
using ZALDETOR_Service.Logging;
using CSCreateProcessAsUserFromService;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace ZALDETOR_Updater
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class CUpdater : ServiceBase
    {
        /// <summary>
        /// Runs UpdateZaldetorThread; started by the constructor and aborted by OnStop only while
        /// it reports Running.
        /// </summary>
        private Thread updateThread;
        private string downloadPath = "";
        /// <summary>
        /// Install directory taken from the CSPath value under the default settings root; it stays
        /// empty when that value is missing, which makes every derived path relative.
        /// </summary>
        private string csPath = "";
        private string caPath = "";

        private RegistrySetter registrySetter = new RegistrySetter();
        /// <summary>
        /// Redirected to registryRoot by the constructor, so its reads and writes go to the update
        /// key rather than the settings key.
        /// </summary>
        private RegistrySetter updateRegistrySetter = new RegistrySetter();

        /// <summary>
        /// Subkey path under HKEY_LOCAL_MACHINE used by updateRegistrySetter.
        /// </summary>
        private string registryRoot = @"SOFTWARE\EVBETOR GmbH\ZALDETOR\Update";

        /// <summary>
        /// The update starts as soon as this object is created, before ServiceBase.Run registers it
        /// with the service control manager. csPath is read before the thread starts because
        /// UpdateModules builds every path from it. An exception at any step silently skips the
        /// remaining steps, including starting the thread.
        /// </summary>
        public CUpdater()
        {
            try
            {

                csPath = registrySetter.GetStringValueFromRegistry("CSPath");
                updateRegistrySetter.SetRoot(registryRoot);
                // Must equal the installed service name for ServiceBase.Run to bind to it.
                ServiceName = "Belleto Check-In Updater";
                this.updateThread = new Thread(UpdateZaldetorThread);
                this.updateThread.Start();

            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// A thread inside Thread.Sleep reports WaitSleepJoin, not Running, so a stop that arrives
        /// during one of the waits leaves the update running.
        /// </summary>
        protected override void OnStop()
        {
            try
            {

                if (updateThread.ThreadState == System.Threading.ThreadState.Running)
                {
                    updateThread.Abort();
                    // Join blocks until the abort has unwound through the thread's catch blocks,
                    // so OnStop returns only after the thread has ended.
                    updateThread.Join();
                }



            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// UpdateModules runs only once the target service reports Stopped, so if the service never
        /// stops, no files are touched.
        /// </summary>
        private void UpdateZaldetorThread()
        {
            try
            {

                //stop service in this point
                var service = new ServiceController("Belleto Check-In Service", Environment.MachineName);
                var permission =
                          new ServiceControllerPermission(ServiceControllerPermissionAccess.Control,
                                                          Environment.MachineName,
                                                          "Belleto Check-In Service");
                // Asserts code-access permission to control the named service before Stop is
                // called.
                permission.Assert();
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Stopped)
                {

                    service.Stop();
                    // ServiceController caches Status, so each read after a state change is
                    // preceded by Refresh.
                    service.Refresh();

                }
                // The 1 s sleep plus 50 rounds of 200 ms give the service about 11 s to stop; for
                // example, timeout runs from 50 down to 0 over 10 s of polling.
                int timeout = 50;
                Thread.Sleep(1000);
                while (service.Status != ServiceControllerStatus.Stopped && timeout > 0)
                {

                    // Stop is sent again every round, and calls that throw while a stop is already
                    // pending are ignored.
                    try
                    {
                        service.Stop();


                    }
                    catch (Exception)
                    {

                    }


                    timeout--;
                    Thread.Sleep(200);
                    service.Refresh();
                }

                // Checked again because the loop can also end by running out of retries.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    UpdateModules();
                }

            }
            catch (Exception exception)
            {
                Logger.LogError(TraceCode.Updater, string.Format("Error while updating Belleto Check-In Service. {0}", exception));
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive match against each installed service's name.
        /// </summary>
        private bool ServiceExists(string serviceName)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        /// <summary>
        /// Steps run in order: copy, empty the update folder, remove it, wait 10 s, launch,
        /// restart. CopyFiles' result is not checked, so cleanup, launch and restart still happen
        /// when copying returns false.
        /// </summary>
        private void UpdateModules()
        {
            try
            {
                string csUpdatePath = csPath;

                // No separator is inserted, so csPath must end with a backslash for the folder to
                // lie inside it; for example, C:\App\ gives C:\App\ZALDETORUpdate.
                downloadPath = csUpdatePath + "ZALDETORUpdate";
                string targetPath = csUpdatePath;


                // The target is the install directory itself, so files from the update folder's
                // subfolders all land at its top level.
                CopyFiles(downloadPath, targetPath);


                //Delete all files in the ZALDETORUpdate folder
                DeleteFilesFromFolder(downloadPath);

                //Delete the ZALDETORUpdate folder
                try
                {

                    // Finds the update folder by exact name and deletes it with its contents.
                    // Errors are dropped so that the launch and restart below still run.
                    DirectoryInfo di = new DirectoryInfo(csUpdatePath);
                    DirectoryInfo[] directories = di.GetDirectories();
                    foreach (var d in directories)
                    {
                        if (d.Name == "ZALDETORUpdate")
                        {
                            d.Delete(true);
                            break;
                        }
                    }
                }
                catch (Exception)
                {

                }

                Thread.Sleep(10000);

                // Here a backslash is prepended, unlike in downloadPath, so a csPath that already
                // ends with one gives a doubled separator.
                CreateProcessAsUserWrapper.LaunchChildProcess(csPath + @"\ZALDETOR.exe");

                // The result is ignored; StartService logs its own outcome.
                StartService();


            }
            catch (Exception)
            {
            }
        }

        private static void CopyNewerFiles(string[] files, string targetPath, string sourcePath)
        {
            foreach (string s in files)
            {
                try
                {


                    // The suffix test is case-sensitive, so UPDATE.ZIP is copied.
                    if (!s.EndsWith(".zip"))
                    {
                        var fileName = Path.GetFileName(s);
                        var destFile = Path.Combine(targetPath, fileName);

                        // The version is read from sourcePath plus the file name, which is the
                        // same path as s when files come from Directory.GetFiles(sourcePath).
                        var clientVersionInfo = FileVersionInfo.GetVersionInfo(sourcePath + "\\" + fileName);

                        //Check if the file exists in order to check the version
                        if (File.Exists(destFile))
                        {
                            var oldFileVersionInfo = FileVersionInfo.GetVersionInfo(destFile);
                            // Files without version info (config, data) count as 0.0, and such an
                            // update file always replaces the old one
                            var newFileVersion = new Version(clientVersionInfo.FileVersion ?? "0.0");
                            // A FileVersion that Version cannot parse, such as one with trailing
                            // text, throws here, and the generic catch skips the file without
                            // logging.
                            var oldFileVersion = new Version(oldFileVersionInfo.FileVersion ?? "0.0");

                            if (oldFileVersion < newFileVersion || clientVersionInfo.FileVersion == null)
                            {
                                File.Copy(s, destFile, true);
                            }
                        }
                        else
                        {
                            // A file with no counterpart in the target is always copied.
                            File.Copy(s, destFile, true);
                        }
                    }

                }
                catch (UnauthorizedAccessException uae)
                {
                    Logger.LogError(TraceCode.UpdaterFilesAccessDenied, string.Format("UnauthorizedAccessException:  {0}", uae));
                }
                catch (Exception)
                {


                }
            }

        }

        /// <summary>
        /// Returns true when the source folder is absent or when copying completes. Returns false
        /// only if StopService fails or an exception escapes. Only top-level files and one level of
        /// subfolders are visited; deeper folders are ignored.
        /// </summary>
        private bool CopyFiles(string sourcePath, string targetPath)
        {
            try
            {


                if (Directory.Exists(sourcePath))
                {
                    string[] files = Directory.GetFiles(sourcePath);
                    // UpdateZaldetorThread has normally stopped the service already, so
                    // StopService usually finds it not Running and returns true.
                    if (!StopService())
                    {
                        return false;
                    }

                    CopyNewerFiles(files, targetPath, sourcePath);

                    //Get all the files from the client folder
                    var directories = Directory.GetDirectories(sourcePath);

                    foreach (string subDirectory in directories)
                    {
                        files = Directory.GetFiles(subDirectory);

                        // Passing subDirectory keeps the version lookup in the file's own folder.
                        // A same-named file from a later subfolder replaces an earlier copy only
                        // if its version is higher or missing.
                        CopyNewerFiles(files, targetPath, subDirectory);


                    }

                    Logger.LogInfo(TraceCode.UpdaterFilesCopied, @"ZALDETOR Update files replaced ( " + targetPath + ")");





                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError(TraceCode.UpdaterFilesCopiedError, string.Format("Error while replacing files into {0}. {1}", targetPath, exception));
            }
            return false;

        }

        /// <summary>
        /// Deletes every file, then every subfolder recursively, and keeps the folder itself. The
        /// first failure, such as a locked file, ends the method silently and leaves the remaining
        /// entries in place.
        /// </summary>
        private static void DeleteFilesFromFolder(string path)
        {
            try
            {
                //Delete all files from the the downloadegfolder


                DirectoryInfo di = new DirectoryInfo(path);

                FileInfo[] files = di.GetFiles();
                foreach (var f in files)
                {
                    f.Delete();
                }

                DirectoryInfo[] directories = di.GetDirectories();
                foreach (var d in directories)
                {
                    d.Delete(true);
                }



            }
            catch
            {


            }
        }

        /// <summary>
        /// Returns true whenever no exception occurs, even when the service is still StopPending
        /// after about 2.2 s (200 ms plus 10 × 200 ms) or was in a state other than Running.
        /// </summary>
        private static bool StopService()
        {
            try
            {
                var service = new ServiceController("Belleto Check-In Service", Environment.MachineName);
                var permission =
                           new ServiceControllerPermission(ServiceControllerPermissionAccess.Control,
                                                           Environment.MachineName,
                                                           "Belleto Check-In Service");
                permission.Assert();
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();

                    Thread.Sleep(200);
                    int timeout = 10;
                    while (service.Status == ServiceControllerStatus.StopPending && timeout > 0)
                    {
                        timeout--;
                        Thread.Sleep(200);
                        service.Refresh();
                    }
                }

                Logger.LogInfo(TraceCode.ServiceStopped, @"Belleto Check-In Service stopped for updates");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError(TraceCode.ServiceStoppedError, string.Format("Error while stopping Belleto Check-In Service. {0} ", exception));
            }
            return false;

        }

        /// <summary>
        /// Starts the service only if it is Stopped and polls StartPending for about 2.2 s. It
        /// returns true without checking that the service reached Running; an exception is logged
        /// and gives false.
        /// </summary>
        private static bool StartService()
        {
            try
            {
                var service = new ServiceController("Belleto Check-In Service", Environment.MachineName);
                var permission =
                           new ServiceControllerPermission(ServiceControllerPermissionAccess.Control,
                                                           Environment.MachineName,
                                                           "Belleto Check-In Service");
                permission.Assert();
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                    int timeout = 10;
                    Thread.Sleep(200);
                    while (service.Status == ServiceControllerStatus.StartPending && timeout > 0)
                    {
                        timeout--;
                        Thread.Sleep(200);
                        service.Refresh();
                    }

                }

                Logger.LogInfo(TraceCode.ServiceStarted, @"Belleto Check-In Service successfully started after updates");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError(TraceCode.ServiceStartedError, string.Format("Error while starting Belleto Check-In Service. {0}", exception));
            }
            return false;
        }




    }

    /// <summary>
    /// Logger.Init runs before CUpdater is constructed because the constructor starts the update
    /// thread, which logs.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        private static void Main(string[] args)
        {
            // The log folder is placed next to the executable rather than in the current
            // directory, which for a service is normally the system folder.
            Logger.Init(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), "updater");

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new CUpdater()
            };
            // Blocks until the service stops.
            ServiceBase.Run(ServicesToRun);


        }
    }


}
