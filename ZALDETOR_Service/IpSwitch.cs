/*
 * Switches a network relay by sending HTTP requests whose URL is the base Url plus a command
 * segment (Login or Logout) and a state segment (SwitchOn or SwitchOff), each joined with &.
 * Turning the relay on starts a timer whose first tick turns it off again with the same command,
 * so a login or logout produces a short pulse. ResetRelais only sends the off state. Properties
 * must be set before use, because empty values make every send return false.
 */
using ZALDETOR_Service.Logging;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Timers;

namespace ZALDETOR_Service
{
    public class IpSwitch
    {
        private bool check = false;

        private Timer timer;
        private bool timerTicked;

        private string logIn = "";
        private string logOut = "";

        private string switchOn = "";
        private string switchOff = "";

        private string switchUrl = "";

        private string username = "";
        private string password = "";

        /// <summary>
        /// Used as the timer interval, which System.Timers.Timer reads in milliseconds, so the
        /// default 5 means 5 ms.
        /// </summary>
        private int timeout = 5;

        /// <summary>
        /// Set by the public methods and reused by the off request from the timer, so the off URL
        /// carries the same command as the on URL.
        /// </summary>
        private string currentCommand = "";

        private HTTP http = new HTTP();

        private EventLogger _eventLogger = new EventLogger();

        public IpSwitch()
        {
            timer = new Timer();
            timer.Elapsed += timer_Tick;
            // A process-wide setting: POST bodies are sent at once without waiting for a
            // 100-Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        [ExcludeFromCodeCoverage]
        public bool Check
        {
            get => check;
            set => check = value;
        }

        [ExcludeFromCodeCoverage]
        public string Login
        {
            get => logIn;
            set => logIn = value;
        }

        [ExcludeFromCodeCoverage]
        public string Logout
        {
            get => logOut;
            set => logOut = value;
        }

        [ExcludeFromCodeCoverage]
        public string SwitchOn
        {
            get => switchOn;
            set => switchOn = value;
        }

        [ExcludeFromCodeCoverage]
        public string SwitchOff
        {
            get => switchOff;
            set => switchOff = value;
        }

        [ExcludeFromCodeCoverage]
        public string Username
        {
            get => username;
            set => username = value;
        }

        [ExcludeFromCodeCoverage]
        public string Password
        {
            get => password;
            set => password = value;
        }

        [ExcludeFromCodeCoverage]
        public string Url
        {
            get => switchUrl;
            set => switchUrl = value;
        }

        [ExcludeFromCodeCoverage]
        public int Timout
        {
            get => timeout;
            set => timeout = value;
        }

        public bool ResetRelais()
        {
            // Unlike the login and logout methods, this one ignores Check and sends the off state
            // even when the relay is disabled.
            this.currentCommand = logOut;
            return TurnOffRelais();
        }

        public bool SetRelaisLogin()
        {
            if (check)
            {
                this.currentCommand = logIn;
                return TurnOnRelais();
            }
            return false;
        }

        public bool SetRelaisLogout()
        {
            if (check)
            {
                this.currentCommand = logOut;
                return TurnOnRelais();
            }
            return false;
        }

        private bool TurnOnRelais()
        {
            try
            {
                bool request = SendCommandToRelais(switchOn);
                if (request)
                {
                    this.timerTicked = false;
                    timer.Interval = timeout;
                    // The timer repeats by default. timerTicked makes only the first Elapsed call
                    // switch the relay off, and TurnOffRelais then stops the timer.
                    timer.Start();
                }
                return request;
            }
            catch (Exception e)
            {
                _eventLogger.Log("Error when turning on relais: ", e, EventLogger.LogLevel.Error,
                                 EventLogEntryType.Error);
                return false;
            }
        }

        private bool SendCommandToRelais(string state)
        {
            try
            {
                // If a required setting is empty, the method returns false without logging.
                if (this.currentCommand != "" && this.switchUrl != "" && this.switchOn != "" && this.switchOff != null)
                {
                    string urlCommand = this.switchUrl;

                    if (this.currentCommand != "")
                        urlCommand = urlCommand + "&" + this.currentCommand;

                    if(state != "")
                        urlCommand = urlCommand + "&" + state;

                    // The full URL is both the request target and the POST body. An empty Username
                    // or Password makes HTTP use its own credentials.
                    http.Url = urlCommand;
                    // A failed request or a request with no response body returns false.
                    if (!http.Request(urlCommand, username, password) || http.GetResponse() == null)
                    {
                        _eventLogger.Log("No response from relais. ", EventLogger.LogLevel.Error, EventLogEntryType.Error);
                        return false;
                    }
                    // A "404" reply from HTTP.GetResponse is not null, so it counts as success
                    // here.
                    return true;
                }
            }
            catch (Exception e)
            {
                _eventLogger.Log("SendCommandToRelais: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
            return false;
        }

        private bool TurnOffRelais()
        {
            try
            {
                bool send = SendCommandToRelais(switchOff);
                timer.Stop();
                return send;
            }
            catch (Exception e)
            {
                _eventLogger.Log("Error when turning off relais. ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
                this.timer = null;
                return false;
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so this flag stops a second tick from calling
            // TurnOffRelais again before the timer stops.
            if (!this.timerTicked)
            {
                this.timerTicked = true;
                TurnOffRelais();
            }
        }
    }
}
