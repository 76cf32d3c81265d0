/*
 * Gives a process two named-pipe ends: a server it listens on and a client it sends through. The
 * names are chosen from the executing assembly's name so that the service and the application each
 * connect their client to the other's server. Outgoing data is wrapped as a Request inside
 * PipeRequests, serialized to XML, and written only when the client is started. Every send
 * overload ends in SendMessage(PipeRequests).
 */
using System;
using PelbeLia;
using IPC_Pipe.Client;
using IPC_Pipe.Server;

namespace ZALDETOR_Service
{
    public class ZaldetorPipe
    {
        readonly ObjectToXmlSerializer _serializer = new ObjectToXmlSerializer();

        // these parameters MUST be the same in the associated ZALDETOR application
        string _pipeServerName = "";
        string _pipeClientName = "";

        public ZaldetorPipe()
        {
            try
            {
                SetPipes(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            }
            catch (Exception e)
            {
                // SetPipes catches its own errors, so this catch only sees failures in reading the
                // assembly name.
                Logging.Logger.LogError(Logging.TraceCode.PipeServerError, $@"Error in PipeServer 1: {e} ; {e.StackTrace}");
            }

        }

        private void SetPipes(String assemblyName) 
        {
            try
            {
                // Example: the service's assembly name gives server ZaldetorPipeService and client
                // ZaldetorPipeApplication, and the application's name gives the reverse. Any other
                // name leaves both names empty.
                if(assemblyName == "ZALDETOR Service" || assemblyName == "Belleto Check-In Service")
                {
                    _pipeServerName = "ZaldetorPipeService";
                    _pipeClientName = "ZaldetorPipeApplication";
                }
                else if(assemblyName == "ZALDETOR" || assemblyName == "Belleto Check-In")
                {
                    _pipeServerName = "ZaldetorPipeApplication";
                    _pipeClientName = "ZaldetorPipeService";
                }

                // If the PipeServer constructor or Start throws, the catch below logs it, and
                // PipeServer is then null or not started.
                PipeServer = new PipeServer(_pipeServerName);
                PipeServer.Start();
                if (PipeServer == null)
                {
                    System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "PipeServer null");
                }
                if (PipeServer.IsStarted)
                {
                    System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "PipeServer started");
                    Logging.Logger.LogInfo(Logging.TraceCode.PipeServer, "PipeServer started: " + _pipeServerName);
                }
                else
                {
                    System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "PipeServer not started");
                }
            }
            catch(Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "PipeServer not started: " + e.Message + " " + e.StackTrace);
            }
        }

        public PipeClient PipeClient { get; private set; }
        public PipeServer PipeServer { get; private set; }

        public virtual void StartClient()
        {
            // A new client replaces any earlier one on every call, which is stopped first.
            PipeClient?.Stop();
            PipeClient = new PipeClient(_pipeClientName);

            // The client is started only while the service of this name is not stopped.
            // ServiceController throws when no such service is installed, and that exception
            // reaches the caller.
            using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("Belleto Check-In Service", System.Environment.MachineName))
            {
                if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    PipeClient.Start();
                }
            }
        }

        public void Stop()
        {
            // The stopped client object is kept, so ClientIsStarted turns false and the next
            // StartClient replaces it.
            PipeClient?.Stop();
        }

        public bool ClientIsStarted => PipeClient != null && PipeClient.IsStarted;

        /// <summary>
        /// Returns false when the client is missing or not started, or the send fails; nothing
        /// is sent then.
        /// </summary>
        public virtual bool SendMessage(PipeCodes code, string message = "")
        {
            if (PipeClient == null) return false;

            var req = new Request(code, message) {PipeCode = code, Message = message};
            return SendMessage(req);
        }

        public virtual bool SendMessage(PipeCodes code, object obj)
        {
            if (PipeClient == null) return false;
            // The object is serialized to XML and becomes the Message text, so it travels as XML
            // nested inside the XML of PipeRequests.
            var req = new Request(code)
            {
                                          PipeCode = code,
                                          Message = _serializer.SerializeObject(obj)
                                      };
            return SendMessage(req);
        }

        public bool SendMessage(Request req)
        {
            var reqs = new PipeRequests();
            reqs.Requests.Add(req);
            return SendMessage(reqs);
        }

        public bool SendMessage(PipeRequests requests)
        {
            try
            {
                // Serialization runs even when the client is not started; its result is then
                // dropped and false is returned. Any exception, from serializing or from writing,
                // also gives false.
                string serializedObject = _serializer.SerializeObject(requests);
                if(ClientIsStarted)
                {
                    PipeClient.SendMessage(serializedObject);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
