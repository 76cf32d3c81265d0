/*
 * HTTP sends an XML body by POST to one URL with Basic credentials and an optional proxy, then
 * reads the reply and returns it as XML text. Request must run before GetResponse, because
 * GetResponse reads the request object that Request creates. Both report failures through return
 * values and the Windows event log rather than through exceptions. ProjectInstaller registers the
 * service to run as LocalSystem with automatic start, starts it right after installation, and
 * waits while it is still starting.
 */
using ZALDETOR_Service.Logging;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;

namespace ZALDETOR_Service
{
    public class HTTP
    {
        const string CONNECTOR_USERNAME = "CONNECTOR_USERNAME_PLACEHOLDER";
        const string CONNECTOR_PASSWORD = "CONNECTOR_PASSWORD_PLACEHOLDER";
        private string _connectorUrl;
        private HttpWebRequest _request;
        /// <summary>
        /// Holds the outcome of the latest Request call. It is true once the body is written, which
        /// says nothing about the server's reply.
        /// </summary>
        private bool _result;
        private WebProxy _proxy;

        public virtual bool Result
        {
            get => _result;
            set => _result = value;
        }

        [ExcludeFromCodeCoverage]
        public Stream Response { get; private set;  }
        [ExcludeFromCodeCoverage]
        public bool HasProxy => _proxy != null;

        [ExcludeFromCodeCoverage]
        public void SetProxy(string url, string port, string username, string password)
        {
            try
            {
                // A port that is not a number makes Convert.ToInt32 throw; the error is logged and
                // any earlier proxy stays in place.
                _proxy = new WebProxy(url, Convert.ToInt32(port))
                         {
                             Credentials = new NetworkCredential(username, password)
                         };
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Belleto Check-In Service","Error in setting Proxy: " + e.ToString(), EventLogEntryType.Error, 1001);
            }
        }

        [ExcludeFromCodeCoverage]
        public string Url
        {
            get => _connectorUrl;
            set {
                try
                {
                    _connectorUrl = value;
                    // The URL is stored before the request is created, so it is kept even when
                    // WebRequest.Create rejects it. Request builds its own new request from the
                    // stored URL anyway.
                    _request = WebRequest.Create(_connectorUrl) as HttpWebRequest;
                }
                catch (Exception)
                {
                }
            }
        }

        public virtual bool Request(string req, string username = "", string password = "")
        {
            try
            {
                // Force connection type
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // A new request is built on every call, because an HttpWebRequest can be sent only
                // once. The |= above adds TLS 1.2 for the whole process while keeping the
                // protocols already enabled.
                _request = WebRequest.Create(_connectorUrl) as HttpWebRequest;

                _request.AllowAutoRedirect = true;
                // The given credentials are used only when both are non-empty. Otherwise the
                // built-in constants are sent, so a username with an empty password also falls
                // back to them.
                if(username != "" && password != "")
                {
                    SetCredentials(username, password);
                }
                else
                {
                    SetCredentials(CONNECTOR_USERNAME, CONNECTOR_PASSWORD);
                }

                SetProxy();
                _request.Method = "POST";
                _request.ContentType = "text/xml; encoding='utf-8'";

                // Credentials and Proxy are logged through ToString, which for these types gives
                // the type name rather than user names or passwords.
                string logRequest = "REQUEST URL: " + _request.RequestUri?.ToString() + "\nREQUEST HEADER: " + _request.Headers?.ToString() + "\nREQUEST PROXY: " + _request.Proxy?.ToString() + "\nREQUEST CREDENTIALS: " + _request.Credentials?.ToString();
                EventLog.WriteEntry("Belleto Check-In Service", logRequest, EventLogEntryType.Information, 1001);
                
                // Opening the request stream connects to the server, and writing and closing it
                // sends the body; GetResponse reads the reply later.
                using (var dataStream = _request.GetRequestStream())
                {
                    // Sets the one handler. Because it is set after the request stream is opened,
                    // the first TLS handshake runs before it is in place.
                    ServicePointManager.ServerCertificateValidationCallback = ValidateRemoteCertificate;

                    byte[] bytes = Encoding.UTF8.GetBytes(req);
                    dataStream.Write(bytes, 0, bytes.Length);
                    dataStream.Close();
                }
                _result = true;
            }
            catch (WebException e)
            {
                EventLog.WriteEntry("Belleto Check-In Service",e.ToString(), EventLogEntryType.Error, 1001);
                _result = false;
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Belleto Check-In Service", e.ToString(), EventLogEntryType.Error, 1001);
                _result = false;
            }
            return _result;
        }

        static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Accepts a certificate only when all chain, name and availability checks passed.
            // Because ServicePointManager holds this callback statically, it applies to every
            // HTTPS request in the process.
            if (policyErrors == SslPolicyErrors.None) return true;
            else return false;
        }

        void SetProxy()
        {
            if(HasProxy)
            {
                _request.Proxy = _proxy;
            }
        }

        void SetCredentials(string username, string password)
        {
            var credentials = new NetworkCredential(username, password);
            // The cache entry matches only Basic authentication for URLs under this prefix, so
            // other schemes get no credentials.
            var credentialcache = new CredentialCache
                                  {
                                      {new Uri(_connectorUrl), "Basic", credentials}
                                  };
            _request.PreAuthenticate = true;
            _request.Credentials = credentialcache;
        }

        public virtual string GetResponse()
        {
            try
            {
                // The response is disposed when the block ends, so its stream must be fully read
                // before returning.
                if (_request.GetResponse() is HttpWebResponse response)
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Response = response.GetResponseStream();
                        EventLog.WriteEntry("Belleto Check-In Service", "Response from Server:  " + Response?.ToString(), EventLogEntryType.Information, 1003);
                        if (Response != null)
                        {
                            // Parsing and reprinting with XDocument returns indented XML without
                            // the XML declaration. A reply that is not well-formed XML throws and
                            // ends as null through the general catch.
                            String xml = XDocument.Load(Response).ToString();
                            Response.Close();
                            response.Close();
                            return xml;
                        }
                        return null;
                    }
                    // A success status other than 200 OK, such as 204, also gives null.
                    return null;
                }
                return null;
            }
            catch (WebException e)
            {
                //We need to escape a not found exception
                if (e.Status == WebExceptionStatus.ProtocolError && e.Response != null)
                {
                    if(((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound)
                    {
                        // Returning the text "404" instead of null lets callers tell a missing
                        // resource apart from other failures. Other protocol errors return null
                        // without a log entry.
                        return "404";
                    }
                    
                }
                else if (e.Status == WebExceptionStatus.TrustFailure)
                {
                    EventLog.WriteEntry("Belleto Check-In Service", "Trust Failure of certificate. " + e.ToString(), EventLogEntryType.Error, 1003);
                }
                else
                {
                    try
                    {
                        // When the exception carries no response, reading StatusCode throws, and
                        // the inner catch logs the error without a status.
                        var resp = (HttpWebResponse) e.Response;
                        EventLog.WriteEntry("Belleto Check-In Service", resp.StatusCode.ToString() + ": " + e.ToString(), EventLogEntryType.Error, 1000);
                    }catch
                    {
                        //none fatal error, can be skipped
                        EventLog.WriteEntry("Belleto Check-In Service","Error on http response - " + e.ToString(), EventLogEntryType.Error, 1000);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                e.ToString();
                return null;
            }
        }
    }

    [System.ComponentModel.RunInstaller(true)]
    [ExcludeFromCodeCoverage]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private const string SERVICE_NAME = "Belleto Check-In Service";
        private System.ComponentModel.IContainer components;
        public ProjectInstaller()
        {
            var processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            var serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // The service runs as LocalSystem and starts automatically; its name here is the same
            // string that CService assigns to ServiceName.
            processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = SERVICE_NAME;
            serviceInstaller.Description = "Belleto Check-In Client";
            this.Installers.Add(serviceInstaller);
            this.Installers.Add(processInstaller);
            this.AfterInstall += ServiceInstaller_AfterInstall;
        }

        public void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            /* A timeout will occur for a slow-starting service or a service waiting for input from us.
             * But the service is starting up! So to eliminate this error, we can just start the service
             * and wait for it.
             */
            var permission = new ServiceControllerPermission(
                ServiceControllerPermissionAccess.Control,
                Environment.MachineName,
                SERVICE_NAME);
            // Assert lets the following ServiceController calls run without every caller up the
            // stack holding service-control permission for this service.
            permission.Assert();


            var sc = new System.ServiceProcess.ServiceController(SERVICE_NAME);
            sc.Refresh();
            // ServiceController caches Status and updates it only on Refresh, so both checks below
            // see the status that was read before this Start.
            sc.Start(); //try to start

            
            if(sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                return;
            }
            
            if(sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                sc.Start();
                System.Threading.Thread.Sleep(1000);
                sc.Refresh();
            }

            // Polls once a second for as long as the service stays in StartPending, with no upper
            // limit.
            while (sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending)
            {
                System.Threading.Thread.Sleep(1000);
                sc.Refresh();
            }


        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }

}
