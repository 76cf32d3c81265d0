/*
 * Hosts the logic as a Windows service and links it to a two-way named pipe. The pipe's server
 * side receives messages from the companion application and raises events that this class routes
 * to ZaldetorLogic. The pipe's client side carries messages back. InitializeService must run
 * first, because the handlers, OnStart and OnStop all use the pipe, logic and updater it creates.
 * On start the service looks for a companion process that is already running and opens its client
 * at once; otherwise the client is opened when the application connects to the server.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics.CodeAnalysis;
using ZALDETOR_Service.Logging;
using System.Diagnostics;
using System.Security.Permissions;
using IPC_Pipe.Interfaces;
using PelbeLia;

namespace ZALDETOR_Service
{
    /// <summary>
    /// Windows service host; it wires pipe events to ZaldetorLogic and starts the client when the desk
    /// application is already running.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CService : ServiceBase
    {
        private ZaldetorPipe zaldetorPipe;
        private ZaldetorLogic zaldetorLogic;
        private Update updater;
        private EventLogger _eventLogger = new EventLogger();
        private ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();
        private string zaldetorAppName = "ZALDETOR";

        public CService()
        {
            try
            {
                this.ServiceName = "Belleto Check-In Service";

                _eventLogger.WriteLogLevel = EventLogger.LogLevel.Debug;

                this.CanStop = true;

                // Any exception from InitializeService is logged and swallowed, so the service
                // object still exists with only the fields that were set before the throw.
                InitializeService();
            }
            catch (Exception e)
            {
                _eventLogger.Log("CService: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        public void InitializeService()
        {
            zaldetorPipe = new ZaldetorPipe();
            // PipeServer is null if ZaldetorPipe failed to create it; these subscriptions then throw
            // and the constructor only logs the error.
            zaldetorPipe.PipeServer.ClientConnectedEvent += PipeServer_ClientConnectedEvent;
            zaldetorPipe.PipeServer.ClientDisconnectedEvent += PipeServer_ClientDisconnectedEvent;
            zaldetorPipe.PipeServer.MessageReceivedEvent += PipeServer_MessageReceivedEvent;

            // The logic is created after the handlers are attached and gets the same pipe
            // instance. The updater needs the logic's ConnectorUrl, so it must be built last.
            zaldetorLogic = new ZaldetorLogic(zaldetorPipe);

            updater = new Update(zaldetorPipe, zaldetorLogic.ConnectorUrl);
        }
        
        private void PipeServer_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                // Exceptions are logged here so that they do not reach the pipe server that raised
                // the event.
                zaldetorLogic.EvaluatePipeMessage(e.Message);
            }
            catch (Exception ex)
            {
                _eventLogger.Log("", ex, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        private void PipeServer_ClientDisconnectedEvent(object sender, ClientDisconnectedEventArgs e)
        {
            try
            {
                // Closing the outgoing client when the application disconnects leaves PipeClient
                // not started, so the next connect event opens a fresh one; errors here are
                // ignored.
                zaldetorPipe.Stop();
                zaldetorLogic.Settings.ReclaimMode = false;
            }
            catch (Exception)
            {
            }
        }

        private void PipeServer_ClientConnectedEvent(object sender, ClientConnectedEventArgs e)
        {
            // The application connecting to this server is the signal to open the return channel,
            // but only when no started client exists already.
            if (zaldetorPipe.PipeClient == null || !zaldetorPipe.PipeClient.IsStarted)
            {
                zaldetorPipe.StartClient();
                zaldetorLogic.Connect();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

#region Start Services
        protected override void OnStart(string[] args)
        {
            try
            {
                // The order matters: the client is opened first so that InitZaldetorService and
                // ResetRelais can already reach a running application. A failure in any step skips
                // the later ones, and because the exception is caught, the service still reports
                // as started.
                TryConnectToZaldetorReaderPipe();

                zaldetorLogic.InitZaldetorService();

                zaldetorLogic.ResetRelais();
            }

            catch (Exception e)
            {
                _eventLogger.Log("OnStart: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        private void TryConnectToZaldetorReaderPipe()
        {
            foreach (var process in Process.GetProcesses())
            {
                bool breakAfterProcCall = false;
                // Only the first matching process is used, and only while no client object exists
                // yet.
                if (process.ProcessName.Equals(zaldetorAppName) && zaldetorPipe.PipeClient == null)
                {
                    foreach (ProcessModule mod in process.Modules)
                    {
                        // && binds tighter than ||, so each executable name is paired with its own
                        // version check. A module of either name with file major version 2
                        // matches; with version 1 it does not.
                        if (mod.ModuleName == "ZALDETOR.exe" && mod.FileVersionInfo.FileMajorPart > 1 || mod.ModuleName == "Belleto Check-In.exe" && mod.FileVersionInfo.FileMajorPart > 1)
                        {
                            zaldetorPipe.StartClient();
                            zaldetorLogic.Connect();
                            breakAfterProcCall = true;
                            break;
                        }
                    }
                }

                if (breakAfterProcCall)
                {
                    break;
                }
            }
        }
        #endregion

        #region Stop Services
        protected override void OnStop()
        {
            try
            {
                this.updater.OnStop();
                zaldetorLogic.StopConnection();
                _eventLogger.Log("OnStop: Service stopped", EventLogger.LogLevel.Debug, EventLogEntryType.Warning);
                
            }
            catch(Exception e) {
                _eventLogger.Log("OnStop", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }
        #endregion     
    }
}
