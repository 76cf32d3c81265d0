/*
 * Runs the check-in service's pipe jobs inside one process. Each test makes a temp folder of
 * reader files and points the service at it through WINSCARD_READERS. It also clears the settings
 * key under HKLM and runs a pipe server that gathers every request parsed from the service's
 * messages. ServiceTests also runs an HttpListener on a free loopback port as the connector,
 * stores its URL in the registry, builds CService and drives it by sending PipeRequests as the
 * desk does. Checks poll the registry, the gathered requests or the connector's posts within
 * bounded waits, and Dispose undoes the setup.
 */
extern alias desk;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IPC_Pipe.Client;
using IPC_Pipe.Server;
using Microsoft.Win32;
using PelbeLia;
using Xunit;
using ZALDETOR_Service;

namespace CheckIn.Tests
{
    /// <summary>
    /// What the service's job tests share: the reader stand-in's folder (stubs/winscard), the
    /// service's settings in the registry, and the desk at the other end of the pipe, which keeps
    /// every request the service sends it.
    /// </summary>
    public abstract class ServiceJobTest : IDisposable
    {
        /// <summary>
        /// Key under HKLM that the helpers read and write; it is deleted before and after each test
        /// so values never carry over between tests.
        /// </summary>
        protected const string Root = @"SOFTWARE\EVBETOR GmbH\ZALDETOR\Settings";
        protected const string ReaderIn = "ACS ACR122U PICC Interface 0";
        protected const string ReaderOut = "ACS ACR122U PICC Interface 1";
        /// <summary>
        /// A GUID without dashes makes the folder unique per test instance, so runs never share
        /// reader files.
        /// </summary>
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
        protected readonly ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();
        /// <summary>
        /// Server end of the pipe under this name; every message it gets is appended to received by
        /// the handler set in the constructor.
        /// </summary>
        private readonly PipeServer desk = new PipeServer("ZaldetorPipeApplication");
        /// <summary>
        /// Written from the pipe server's event thread and read from the test thread, so every
        /// access locks on it.
        /// </summary>
        private readonly List<Request> received = new List<Request>();
        protected ZaldetorPipe pipe;
        protected ZaldetorLogic logic;

        protected ServiceJobTest()
        {
            Directory.CreateDirectory(Path.Combine(folder, "readers"));
            // The variable is process-wide and is set here, before Start or CService run.
            Environment.SetEnvironmentVariable("WINSCARD_READERS", Path.Combine(folder, "readers"));
            // The check-in reader's file starts empty, with no card line; the check-out reader's
            // file is only made in ServiceTests.
            File.WriteAllText(Reader(ReaderIn), "");
            // Passing false means a missing key is no error, so a clean machine works too.
            Registry.LocalMachine.DeleteSubKeyTree(Root, false);
            desk.MessageReceivedEvent += (s, e) =>
            {
                // One message can carry several requests; all are kept in arrival order, and Wait
                // returns the earliest match.
                lock (received) received.AddRange(serializer.DeserializeToRequests(e.Message).Requests);
            };
            desk.Start();
        }

        public virtual void Dispose()
        {
            // Null when a test never called Start.
            logic?.StopConnection();
            desk.Stop();
            Registry.LocalMachine.DeleteSubKeyTree(Root, false);
            // Removed last, after the pipe and connection are stopped; recursive delete also
            // removes card files written during the test.
            Directory.Delete(folder, true);
        }

        protected string Reader(string name) => Path.Combine(folder, "readers", name);

        protected static void Set(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root)) key.SetValue(name, value);
        }

        protected static string Get(string name)
        {
            // An absent value yields null, so WaitFor conditions can keep comparing until the
            // expected string appears.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root)) return key.GetValue(name)?.ToString();
        }

        protected static void WaitFor(Func<bool> done)
        {
            // Polls at most 200 times, 50 ms apart, about 10 seconds, and stops early once done is
            // true.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            // done is checked once more, so a condition met during the last sleep still passes.
            Assert.True(done(), "Zeitüberschreitung");
        }

        /// <summary>The service starts and the desk connects (CService: StartClient, Connect).</summary>
        protected void Start()
        {
            pipe = new ZaldetorPipe();
            logic = new ZaldetorLogic(pipe);
            try
            {
                pipe.StartClient();
            }
            catch (NotImplementedException)
            {
                // ServiceController under Mono: the client is made but not started
            }
            // Started in every case, also after StartClient threw.
            pipe.PipeClient.Start();
            logic.Connect();
        }

        protected string Wait(PipeCodes code, Func<string, bool> match = null)
        {
            Request found = null;
            WaitFor(() =>
            {
                // The first matching request wins, so a caller wanting a fresh one clears the list
                // first, as Put does.
                lock (received) found = received.FirstOrDefault(r => r.PipeCode == code && (match == null || match(r.Message)));
                return found != null;
            });
            // found is set here, since WaitFor has already asserted that it is not null.
            return found.Message;
        }

        protected void Clear()
        {
            lock (received) received.Clear();
        }

        protected void Put(string card, string reader = ReaderIn)
        {
            Clear();
            // The card line goes to a temp file in the same folder and then replaces the reader
            // file in one step, with null meaning no backup is kept.
            string temp = Path.Combine(folder, ".card");
            File.WriteAllText(temp, card + "\n");
            File.Replace(temp, Reader(reader), null);
        }

        protected Authorize Present(string card, string reader = ReaderIn)
        {
            Put(card, reader);
            // Blocks until a cardReceived request arrives, then parses its message as an
            // Authorize.
            return serializer.DeserializeToAuthorization(Wait(PipeCodes.cardReceived));
        }
    }

    /// <summary>
    /// The check-in service's pipe jobs: CService is built as mono-service builds it, and a client
    /// sends a PipeRequests to "ZaldetorPipeService" as the desk application does. The connector
    /// is a listener in this test that only records what the service posts to it.
    /// </summary>
    [Collection("CardReaderStandIn")]
    public class ServiceTests : ServiceJobTest
    {
        /// <summary>
        /// Takes the connector's place: Answer puts each request body into posted.
        /// </summary>
        private readonly HttpListener connector = new HttpListener();
        private readonly BlockingCollection<string> posted = new BlockingCollection<string>();
        private readonly CService service;
        private PipeClient client;

        public ServiceTests()
        {
            File.WriteAllText(Reader(ReaderOut), "");

            // Port 0 lets the system choose a free port; the probe is stopped at once so the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/connector/xml/";
            probe.Stop();
            connector.Prefixes.Add(url);
            connector.Start();
            new Thread(Answer) { IsBackground = true }.Start();

            // Points the service's connector and network check at loopback before CService is
            // built.
            Set("connectorUrl", url);
            Set("networkCheckHost", "127.0.0.1");

            service = new CService();
        }

        public override void Dispose()
        {
            // The desk client and the service are stopped before the listener is closed, then the
            // base class stops the pipe server and removes the key and folder.
            client?.Stop();
            service.Stop();
            connector.Close();
            base.Dispose();
        }

        /// <summary>
        /// Runs on a background thread and answers each post with a fixed empty XML element. Any
        /// exception, such as the one GetContext throws after Close, ends the loop.
        /// </summary>
        private void Answer()
        {
            while (connector.IsListening)
            {
                try
                {
                    HttpListenerContext context = connector.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        posted.Add(reader.ReadToEnd());
                    byte[] answer = System.Text.Encoding.UTF8.GetBytes("<zaldetor xmlns=\"https://www.evbetor.de/zaldetor/connector/1.0\"/>");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void SendFromDesk(PipeCodes code, string message)
        {
            // The client is made on the first send and reused, so a test's requests travel in
            // order on one connection.
            if (client == null)
            {
                client = new PipeClient("ZaldetorPipeService");
                client.Start();
            }
            Assert.True(client.IsStarted);
            var requests = new PipeRequests();
            requests.Add(new Request(code, message));
            // A PipeRequests wrapping one Request, serialized to XML, is the message form the desk
            // uses.
            client.SendMessage(serializer.SerializeObject(requests));
        }

        private string WaitForPost(string part)
        {
            string body;
            // Each TryTake waits up to 10 seconds. Bodies without part are dropped, and the
            // timeout restarts with every post taken.
            while (posted.TryTake(out body, 10000))
            {
                if (body.Contains(part))
                    return body;
            }
            throw new TimeoutException("Keine Anfrage mit " + part + " am Connector.");
        }

        [Fact]
        public void SettingsFromTheDeskLandInTheRegistry()
        {
            Set("startCode", "START-1");
            var settings = new Settings
            {
                CardReaderCheckIn = ReaderIn, CardReaderCheckOut = ReaderOut, SeperateReaders = true,
                UseProxy = true, ProxyUrl = "127.0.0.1", ProxyPort = "3128", ProxyUserName = "proxy", ProxyPassword = "geheim"
            };

            SendFromDesk(PipeCodes.settingsChanged, serializer.SerializeObject(settings));

            // prxurl is awaited as the sign that the settings were handled; the other values are
            // then read without waiting.
            WaitFor(() => Get("prxurl") == "127.0.0.1");
            Assert.Equal(ReaderIn, Get("cardReaderIn"));
            Assert.Equal(ReaderOut, Get("cardReaderOut"));
            Assert.Equal("3128", Get("prxport"));
            Assert.Equal("proxy", Get("prxuser"));
            // The stored password equals CryptString's output for the plain text, not the plain
            // text itself.
            Assert.Equal(new RegistrySetter().CryptString("geheim"), Get("prxpw"));
            Assert.NotEqual("geheim", Get("prxpw"));

            // As the service reads them back on its next start, its defaults written on the first.
            new RegistrySetter().SetDefaultValuesToRegistry();
            // Read back after the defaults were written: the saved flags stay true, the password
            // comes back in plain text, and MultipleReaderAllowed is false.
            Settings read = new RegistrySetter().GetValuesFromRegistry();
            Assert.True(read.SeperateReaders);
            Assert.True(read.UseProxy);
            Assert.Equal("geheim", read.ProxyPassword);
            Assert.False(read.MultipleReaderAllowed);

            // The desk keeps its own part under HKCU and reads it back on its next start.
            var deskSettings = new desk::ZALDETOR.Settings { SeperateReaders = true };
            new desk::ZALDETOR.RegistrySetter { Settings = deskSettings }.SaveSettingsInRegistry();
            var restarted = new desk::ZALDETOR.RegistrySetter();
            restarted.SetRegistryValues();
            // The HKCU key is deleted before the assertion, so a failing check still leaves it
            // removed.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Examplesoft\ZALDETOR\Settings", false);
            Assert.True(restarted.Settings.SeperateReaders);

            // separate readers turned off, and saved once more
            settings.SeperateReaders = false;
            SendFromDesk(PipeCodes.settingsChanged, serializer.SerializeObject(settings));
            // With separate readers off, the check-out reader value is expected to become an empty
            // string.
            WaitFor(() => Get("cardReaderOut") == "");
            settings.ProxyUrl = "127.0.0.2";
            // A second change checks that a later settingsChanged is still processed.
            SendFromDesk(PipeCodes.settingsChanged, serializer.SerializeObject(settings));
            WaitFor(() => Get("prxurl") == "127.0.0.2");
        }

        [Fact]
        public void SavingTheDesksSettingsDuringAReclaimRunKeepsReclaiming()
        {
            // the reclaim window is open, then the desk's settings are saved
            var settings = new desk::ZALDETOR.Settings { CardReaderCheckIn = ReaderIn, ReclaimMode = true };
            // reclaim goes first, then settingsChanged, in that order on the same client.
            SendFromDesk(PipeCodes.reclaim, "true");
            SendFromDesk(PipeCodes.settingsChanged, serializer.SerializeObject(settings));
            WaitFor(() => Get("cardReaderIn") == ReaderIn);

            // Written directly rather than through Put, because the result is checked at the
            // connector, not on the pipe.
            File.WriteAllText(Reader(ReaderIn), "MIFARE1K 04A1B2C3\n");

            // Expects the card id in lowercase in a reclaim post, so reclaim mode must have
            // survived the settings save.
            Assert.Contains("04a1b2c3", WaitForPost("<reclaim"));
        }

        [Fact]
        public void SelectedReaderIsStoredAndItsCardsReachTheService()
        {
            SendFromDesk(PipeCodes.selectReader, ReaderIn);
            WaitFor(() => Get("cardReaderIn") == ReaderIn);

            // The card line for the selected reader; the id 04A1B2C3 is expected at the connector
            // as 04a1b2c3.
            File.WriteAllText(Reader(ReaderIn), "MIFARE1K 04A1B2C3\n");

            string authorize = WaitForPost("<authorize");
            Assert.Contains("04a1b2c3", authorize);
        }

        [Fact]
        public void StartCodeFromTheDeskIsStoredAndTheServiceInitialisesAgain()
        {
            // The connector must receive a config post carrying the new code, and the code must be
            // in the registry.
            SendFromDesk(PipeCodes.startCodeMissing, "START-42");

            string config = WaitForPost("START-42");
            Assert.Contains("<config", config);
            Assert.Equal("START-42", Get("startCode"));
        }
    }
}
