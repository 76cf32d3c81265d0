using PelbeLia;
using IPC_Pipe.Client;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace ZALDETOR_Service
{
    /// <summary>
    /// Pairs a pipe server for incoming messages with a pipe client for outgoing ones. Each process
    /// listens on one name and sends to the other, so the service and the terminal use the same two
    /// names swapped.
    /// </summary>
    public class ZaldetorPipe
    {
        private readonly ObjectToXmlSerializer _serializer = new ObjectToXmlSerializer();
        private string _pipeServerName = "";
        private string _pipeClientName = "";

        /// <summary>
        /// Pipe names come from the executing assembly name. A failure here is only logged.
        /// </summary>
        public ZaldetorPipe()
        {
            try
            {

                SetPipes(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

            }
            catch (Exception ex)
            {
                Logging.Logger.LogError(Logging.TraceCode.PipeServerError, $"Error in PipeServer 1: {ex} ; {ex.StackTrace}");
            }
        }

        #region Pipe Properties

        public IPC_Pipe.Client.PipeClient PipeClient
        {
            get;
            private set;
        }

        public IPC_Pipe.Server.PipeServer PipeServer
        {
            get;
            private set;
        }
        #endregion

        #region Pipe Methods
        /// <summary>
        /// Sets the names of the server and client pipes depending on the assembly name and starts the pipe server.
        /// </summary>
        /// <param name="assemblyName"></param>
        private void SetPipes(string assemblyName)
        {
            try
            {
                // Service assemblies listen on "ZaldetorPipeService" and send to "ZaldetorPipeApplication",
                // and terminal assemblies do the reverse. Any other assembly name keeps the
                // initial field values.
                if (assemblyName == "ZALDETOR Service" || assemblyName == "Belleto Check-In Service")
                {
                    _pipeServerName = "ZaldetorPipeService";
                    _pipeClientName = "ZaldetorPipeApplication";
                }
                else if (assemblyName == "ZALDETOR" || assemblyName == "Belleto Check-In")
                {
                    _pipeServerName = "ZaldetorPipeApplication";
                    _pipeClientName = "ZaldetorPipeService";
                }
                PipeServer = new IPC_Pipe.Server.PipeServer(_pipeServerName);
                PipeServer.Start();

                if (PipeServer == null)
                {
                    EventLog.WriteEntry("Belleto Check-In Service", "PipeServer null");
                }

                if (PipeServer.IsStarted)
                {
                    EventLog.WriteEntry("Belleto Check-In Service", "PipeServer started");
                }
                else
                {
                    EventLog.WriteEntry("Belleto Check-In Service", "PipeServer not started");
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Belleto Check-In Service", "PipeServer not started: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Starts the Client that connects to the other end of the pipe
        /// </summary>
        public virtual void StartClient()
        {
            // The client is always created, so Stop and ClientIsStarted can see it; an earlier one
            // is stopped first. It is started only when the service is not stopped, and until then
            // every send returns false. Reading Status throws if the service is not installed.
            PipeClient?.Stop();
            PipeClient = new IPC_Pipe.Client.PipeClient(_pipeClientName);

            using (ServiceController sc = new ServiceController("Belleto Check-In Service", Environment.MachineName))
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    PipeClient.Start();
                }
            }
        }

        /// <summary>
        /// Stop the Client
        /// </summary>
        public void Stop()
        {
            if (PipeClient != null)
                PipeClient.Stop();
        }

        public bool ClientIsStarted => PipeClient != null && PipeClient.IsStarted;

        /// <summary>
        /// Sends a message with a Request-object to the pipe.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="message"></param>
        public virtual bool SendMessage(PipeCodes code, string message = "")
        {
            // Returns false without sending when StartClient has not run, and the list send's
            // result otherwise.
            if(PipeClient == null)
            {
                return false;
            }

            var req = new Request(code, message)
            {
                PipeCode = code,
                Message = message
            };

            return SendMessage(req);
        }

        /// <summary>
        /// The object is serialized to XML and carried as the request's Message text.
        /// </summary>
        public virtual bool SendMessage(PipeCodes code, object obj)
        {
            if (PipeClient != null)
            {
                var objString = _serializer.SerializeObject(obj);
                var req = new Request(code)
                {
                    PipeCode = code,
                    Message = objString
                };

                return SendMessage(req);
            }
            return false;
        }

        /// <summary>
        /// Sends a Request (as a single Request in a RequestList)
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public bool SendMessage(Request req)
        {
            // Every send travels as a PipeRequests list, even a single request.
            var reqList = new PipeRequests();
            reqList.Requests.Add(req);

            return SendMessage(reqList);
        }

        /// <summary>
        /// Sends a complete RequestList
        /// </summary>
        /// <param name="requests"></param>
        /// <returns></returns>
        public bool SendMessage(PipeRequests requests)
        {
            // Exceptions from serializing or sending are swallowed and reported as false.
            // Serialization happens even when the client is not started.
            try
            {
                var xmlObj = _serializer.SerializeObject(requests);

                if (ClientIsStarted == true)
                {
                    PipeClient.SendMessage(xmlObj);
                    return true;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }

}
