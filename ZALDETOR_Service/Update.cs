using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using ZALDETOR_Service.Logging;
using PelbeLia;
using IPC_Pipe;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace ZALDETOR_Service
{
    /// <summary>
    /// Checks every six hours for client updates. It stops the updater service, downloads the files
    /// into CSPath + "ZALDETORUpdate" and keeps only new or newer ones. It then warns the client,
    /// asks it to terminate, and starts the updater service again once the client process exits.
    /// </summary>
    internal class Update
    {
        private Timer timer;
        private ZaldetorPipe pipe;
        private bool isdownloading = false;
        private Thread t2;
        private Thread updateThread;
        private readonly HTTP http = new HTTP();
        private Zaldetor zaldetor = new Zaldetor();
        private string downloadPath = "";
        private readonly EventLogger _eventLogger = new EventLogger();
        private string csPath = "";
        private string caPath = "";
        private RegistrySetter registrySetter = new RegistrySetter();
        private readonly RegistrySetter updateRegistrySetter = new RegistrySetter();
        private string registryRoot = "SOFTWARE\\EVBETOR GmbH\\ZALDETOR\\Update";
        private readonly ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();
        private string updaterServiceName = "Belleto Check-In Updater";
        public Update(ZaldetorPipe pipe, string url)
        {
            try
            {
                http.Url = url;
                this.pipe = pipe;
                updateRegistrySetter.SetRoot(registryRoot);
                // If the key or the CSPath value is absent, csPath stays empty and downloadPath
                // becomes the relative path "ZALDETORUpdate".
                var settingsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\EVBETOR GmbH\\ZALDETOR\\Settings", true);
                if (settingsKey != null && settingsKey.GetValue("CSPath") != null)
                    csPath = settingsKey.GetValue("CSPath").ToString();
                updateThread = new Thread(UpdateZaldetorThread); //Starting thread to enable also the task timer
                updateThread.Start();
            }
            catch (Exception e)
            {
                // ignored
            }
        }
        /// <summary>
        /// Runs on its own thread so the constructor returns at once. The first check runs right
        /// after the timer starts, not six hours later.
        /// </summary>
        private void UpdateZaldetorThread()
        {
            try
            {
                StopUpdater();
                timer = new Timer();
                timer.Elapsed += timer_Tick;
                // 86400000 ms is one day; divided by 4 that is 21600000 ms. System.Timers.Timer
                // raises Elapsed on a pool thread.
                timer.Interval = 86400000 / 4; //Every 6 hours
                timer.Start();
                InitDownload();
            }
            catch (Exception e)
            {
                // ignored
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            InitDownload();
        }


        /// <summary>
        /// Order matters: the updater service must be stopped before anything is downloaded, and
        /// isdownloading is raised only after the server answered.
        /// </summary>
        private void InitDownload()
        {
            try
            {
                // After a successful download isdownloading stays true until Process_Exited clears
                // it, so checks in that window do nothing.
                if (isdownloading) return;
                if (!ServiceExists(updaterServiceName)) return;
                // Returns here if the updater can't be brought to Stopped within roughly 11
                // seconds.
                if (!StopUpdater()) return;
                GetZALDETORUpdatesFromServer();
                if (zaldetor == null) return;
                isdownloading = true;
                downloadPath = csPath + "ZALDETORUpdate";
                if (!DownloadFilesIntoTemp())
                {
                    isdownloading = false;
                    return;
                }
                // On success isdownloading is left true on purpose; the updater restart happens in
                // Process_Exited.
                if (!StopZALDETORClient()) isdownloading = false;
            }
            catch (Exception e)
            {
                isdownloading = false;
            }
        }

        /// <summary>
        /// Returns true only when an Exited handler is attached to at least one running client with
        /// major version above 1 and terminate has been sent. Both process names are tried.
        /// </summary>
        private bool StopZALDETORClient()
        {
            try
            {
                if (pipe == null) return false;
                if (pipe.PipeClient == null) return false;

                var processes = Process.GetProcessesByName("ZALDETOR");
                if (!AttachExitEventsToProcess(processes))
                {
                    processes = Process.GetProcessesByName("Belleto Check-In");
                    if (!AttachExitEventsToProcess(processes)) return false;
                }

                // Terminate is sent only after the Exited handlers are in place, so the exit can't
                // be missed.
                pipe.SendMessage(PipeCodes.terminate, "");
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Process.Modules throws for processes it can't access; the exception reaches the catch in
        /// StopZALDETORClient, which returns false.
        /// </summary>
        private bool AttachExitEventsToProcess(IEnumerable<Process> processes)
        {
            var isOk = false;
            foreach (var process in processes)
            {
                var modules = process.Modules;
                for (var i = 0; i < modules.Count; i++)
                {
                    var module = modules[i];
                    // Clients with major version 1 or lower get no handler, so they are never
                    // terminated for an update.
                    if (module.ModuleName == "ZALDETOR.exe" && module.FileVersionInfo.FileMajorPart > 1)
                    {
                        process.Exited += Process_Exited;
                        // Without EnableRaisingEvents the Exited event is never raised.
                        process.EnableRaisingEvents = true;
                        isOk = true;
                        break;
                    }

                    if (module.ModuleName == "Belleto Check-In.exe" && module.FileVersionInfo.FileMajorPart > 1)
                    {
                        process.Exited += Process_Exited;
                        process.EnableRaisingEvents = true;
                        isOk = true;
                        break;
                    }
                }
            }

            return isOk;
        }

        /// <summary>
        /// Runs on a pool thread when a watched client exits. The updater is restarted only while
        /// an update is pending.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            _eventLogger.Log("ZALDETOR Client stopped", EventLogger.LogLevel.Info, EventLogEntryType.Information);
            if (isdownloading)
            {
                if (!StartUpdaterService())
                    _eventLogger.Log("Error restarting ZALDETOR Service after update", EventLogger.LogLevel.Error,
                        EventLogEntryType.Error);
                else _eventLogger.Log("Restarting ZALDETOR Service after update", EventLogger.LogLevel.Info,
                    EventLogEntryType.Information);
                isdownloading = false;
            }
        }

        /// <summary>
        /// Any failure in serialisation, the request or deserialisation propagates to InitDownload,
        /// which resets isdownloading.
        /// </summary>
        private void GetZALDETORUpdatesFromServer()
        {
            zaldetor = GetNewZaldetor();
            zaldetor.SetUpdate();
            var xmlStr = serializer.SerializeZaldetor(zaldetor);
            http.Request(xmlStr);
            var xmlStrResp = http.GetResponse();
            zaldetor = serializer.DeserializeZaldetor(xmlStrResp);
        }

        /// <summary>
        /// Only threads in the Running state are aborted; a thread that is sleeping or waiting is
        /// left as it is.
        /// </summary>
        public void OnStop()
        {
            try
            {
                if (updateThread.ThreadState == System.Threading.ThreadState.Running)
                {
                    updateThread.Abort();
                    updateThread.Join();
                }

                if (t2.ThreadState == System.Threading.ThreadState.Running)
                {
                    t2.Abort();
                    t2.Join();
                }
            }
            catch (Exception e)
            {
                //ignored
            }
        }

        /// <summary>
        /// Returns false when the service doesn't exist or isn't Stopped after the retries. Stop is
        /// re-sent on each retry, and exceptions from those calls are ignored.
        /// </summary>
        private bool StopUpdater()
        {
            try
            {
                if (!ServiceExists(updaterServiceName))
                    return false;
                var oSC = new ServiceController(updaterServiceName, Environment.MachineName);
                var scp = new ServiceControllerPermission(ServiceControllerPermissionAccess.Control,
                    Environment.MachineName, "Belleto Check-In Service");
                scp.Assert();
                oSC.Refresh();
                if (oSC.Status == ServiceControllerStatus.Running)
                {
                    oSC.Stop();
                    oSC.Refresh();
                }

                // Upper bound on waiting: 1000 ms + 50 × 200 ms = 11000 ms, plus the time spent in
                // the Stop calls.
                var i = 50;
                Thread.Sleep(1000);
                while (oSC.Status != ServiceControllerStatus.Stopped && i > 0)
                {
                    try
                    {
                        i--;
                        oSC.Stop();
                    }
                    catch (Exception e)
                    {
                        // ignored
                    }

                    Thread.Sleep(200);
                    oSC.Refresh();
                    _eventLogger.Log("Stop running 3 ZALDETOR Updater", EventLogger.LogLevel.Debug,
                        EventLogEntryType.Information);
                }
                if (oSC.Status != ServiceControllerStatus.Stopped) return false;
            }
            catch (Exception e)
            {
                _eventLogger.Log("Error stopping Updater - " + e, EventLogger.LogLevel.Info,
                    EventLogEntryType.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares ServiceName, not the display name, with exact, case-sensitive equality.
        /// </summary>
        private bool ServiceExists(string serviceName)
        {
            var services = ServiceController.GetServices();
            var service = services.FirstOrDefault(s => s.ServiceName == serviceName);
            if (service == null) return false;
            return true;
        }


        /// <summary>
        /// The hash wins over the start code. Only null counts as missing here, so an empty hash
        /// value is still used.
        /// </summary>
        protected Zaldetor GetNewZaldetor()
        {
            zaldetor = new Zaldetor();

            var hash = registrySetter.GetStringValueFromRegistry("clientHash");
            var startCode = registrySetter.GetStringValueFromRegistry("startCode");

            if (hash != null)
                zaldetor.Hash = hash;
            else if (startCode != null) zaldetor.SetConfiguration(startCode);

            return zaldetor;
        }

        /// <summary>
        /// Returns true even if the service is still StartPending after the wait. The only false
        /// result comes from an exception.
        /// </summary>
        private bool StartUpdaterService()
        {
            try
            {
                var oSC = new ServiceController(updaterServiceName, Environment.MachineName);
                var scp = new ServiceControllerPermission(ServiceControllerPermissionAccess.Control,
                    Environment.MachineName, "Belleto Check-In Service");
                scp.Assert();
                oSC.Refresh();
                if (oSC.Status == ServiceControllerStatus.Stopped)
                {
                    oSC.Start();
                    // Waits at most 200 ms + 10 × 200 ms = 2.2 s for the start to finish.
                    var i = 10;
                    Thread.Sleep(200);
                    while (oSC.Status == ServiceControllerStatus.StartPending && i > 0)
                    {
                        i--;
                        Thread.Sleep(200);
                        oSC.Refresh();
                    }
                }

                _eventLogger.Log("ZALDETOR Updater startet", EventLogger.LogLevel.Info, EventLogEntryType.Information);
                return true;
            }
            catch (Exception e)
            {
                _eventLogger.Log("Error while starting ZALDETOR Updater ", e, EventLogger.LogLevel.Error,
                    EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Empties the folder so only this run's downloads are compared against the installed
        /// files.
        /// </summary>
        private void ClearDirectory()
        {
            if (!Directory.Exists(downloadPath))
                Directory.CreateDirectory(downloadPath);
            else
                DeleteFilesFromFolder(downloadPath);
        }

        /// <summary>
        /// True when no file of that name exists in csPath (a new file) or the offered FileVersion
        /// is higher. A missing or unparsable version throws, the catch returns false, and the file
        /// is dropped.
        /// </summary>
        private bool FileExistsOrisNewerVersion(string name, string version)
        {
            try
            {
                var filesName = Directory.EnumerateFiles(csPath, "*", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFileName);

                var newversion = new Version(version);
                foreach (var fname in filesName)
                {
                    if (fname != name) continue;

                    var oldversion =
                        new Version(FileVersionInfo.GetVersionInfo(csPath + "\\" + fname).FileVersion);

                    return newversion > oldversion;
                }
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }


        private bool DownloadFilesIntoTemp()
        {
            try
            {
                ClearDirectory();

                if (zaldetor.Updates.Update == null) return false;

                if (!(zaldetor.Updates.Update.Count > 0)) return false;

                // DownloadFile swallows its own errors, so one failed file doesn't stop the
                // others.
                foreach (var update in zaldetor.Updates.Update) DownloadFile(update);

                var filesName = Directory.EnumerateFiles(downloadPath, "*", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFileName);
                foreach (var name in filesName)
                {
                    var path = downloadPath + "\\" + name;
                    var vi = FileVersionInfo.GetVersionInfo(path);
                    // A downloaded .zip has no file version, so it is deleted here. Its extracted
                    // files are kept or dropped by their own versions. Only top-level files are
                    // checked.
                    if (!FileExistsOrisNewerVersion(name, vi.FileVersion)) File.Delete(path);
                }
                if (Directory.EnumerateFiles(downloadPath, "*", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFileName).Any())
                {
                    SendUpdateMessageToClient();
                    // Gives the client two minutes to show the notice before terminate is sent.
                    // This blocks the calling thread for that time.
                    System.Threading.Thread.Sleep(120000); // 120 Sekunden
                    return true;
                }
            }
            catch (Exception e)
            {
                _eventLogger.Log("Error while downloading files ", e, EventLogger.LogLevel.Error,
                    EventLogEntryType.Error);
            }

            return false;
        }

        private void DownloadFile(PelbeLia.Update update)
        {
            try
            {
                using (var client = new WebClient())
                {
                    var url = update.Download;
                    // ServicePointManager settings are process-wide and affect every web request
                    // the service makes after this call.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                                                           SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = ValidateRemoteCertificate;
                    client.Headers.Add(HttpRequestHeader.UserAgent, "Other");
                    client.Headers["Accept"] = "/";
                    client.Credentials = new NetworkCredential("<username>", "<password>");
                    var uri = new Uri(url, UriKind.Absolute);
                    var name = update.Name;
                    var data = client.DownloadData(uri);

                    // Takes everything after "filename=" and strips quotes. Example: 'attachment;
                    // filename="Client.zip"' gives Client.zip. If "filename=" is absent, IndexOf
                    // gives -1 and the substring starts at index 8.
                    if (!string.IsNullOrEmpty(client.ResponseHeaders["Content-Disposition"]))
                        name = client.ResponseHeaders["Content-Disposition"]
                            .Substring(client.ResponseHeaders["Content-Disposition"].IndexOf("filename=") + 9)
                            .Replace("\"", "");

                    // Drops any directory part of the name, so the write stays inside
                    // downloadPath.
                    name = Path.GetFileName(name);
                    File.WriteAllBytes(downloadPath + "\\" + name, data);
                    if (name.EndsWith(".zip"))
                    {
                        var tmpname = name.Remove(name.Length - 4);
                        Directory.CreateDirectory(downloadPath + "\\" + tmpname);
                        // Entries are extracted into downloadPath itself. This ExtractToDirectory
                        // overload throws if a target file already exists, and the catch below
                        // logs that as a warning.
                        ZipFile.ExtractToDirectory(downloadPath + "\\" + name, downloadPath);
                    }
                }

                _eventLogger.Log("ZALDETOR Update files dowloaded", EventLogger.LogLevel.Info,
                    EventLogEntryType.Information);
            }
            catch (Exception e)
            {
                _eventLogger.Log("Error dowloading update files", EventLogger.LogLevel.Warning,
                    EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// German notice telling the user the client will close and restart after an update. It is
        /// sent before the two-minute wait.
        /// </summary>
        private void SendUpdateMessageToClient()
        {
            var messages = new Messages();
            var message = new PelbeLia.Message();
            message.Title = "ZALDETOR Update";
            message.Description = "In kürze wird ZALDETOR beendet und nach einem Update erneut gestartet.";
            messages.SystemMessages.Add(message);
            pipe.SendMessage(PipeCodes.message, messages);
        }

        /// <summary>
        /// Accepts only certificates with no chain, name or availability errors.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        private static void DeleteFilesFromFolder(string path)
        {
            try
            {
                var di = new DirectoryInfo(path);

                foreach (var file in di.GetFiles())
                    file.Delete();
                foreach (var subDirectory in di.GetDirectories())
                    subDirectory.Delete(true);
            }
            catch
            {
                // ignored
            }
        }
    }
}
