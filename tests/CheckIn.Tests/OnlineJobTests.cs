/*
 * Drives the service's online jobs end to end against a backend process. The constructor copies
 * the backend data with its check-in path moved into the test folder, finds a free port and points
 * connectorUrl at it. It then starts Backend.exe under mono and waits until its log reports it
 * running. Tests start the service with a start code and act as the desk, through PipeRequests fed
 * to logic.EvaluatePipeMessage and card lines written to reader files. They assert on pipe
 * messages, stored settings, the backend log and check-in files; the desk alias supplies the desk
 * program's Settings type.
 */
extern alias desk;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using PelbeLia;
using Xunit;
using ZALDETOR_Service;

namespace CheckIn.Tests
{
    /// <summary>
    /// The service's online jobs through ZaldetorLogic and ZaldetorPipe as CService joins them, against
    /// the backend and relay stand-in (stubs/Backend, started here on a free port) and the reader
    /// stand-in. The test is the desk at the other end of the pipe.
    /// </summary>
    [Collection("CardReaderStandIn")]
    public class OnlineJobTests : ServiceJobTest
    {
        private const string Member = "MIFARE1K 04A1B2C3";
        /// <summary>
        /// Base URL without a trailing slash; the connector, backend, image upload and card
        /// activation URLs are built on it.
        /// </summary>
        private readonly string host;
        private readonly Process backend;

        public OnlineJobTests()
        {
            // The shipped data, with file.path in this test's folder.
            string data = Path.Combine(folder, "backend-data.xml");
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Moves the shipped check-in path into this test's checkins folder, so written
            // check-ins can be counted and every test starts with none.
            File.WriteAllText(data, File.ReadAllText(Path.Combine(bin, "backend-data.xml")).Replace(@"\tmp\belleto-checkins\", folder + @"\checkins\"));
            // The free port is found as in HttpTests.FreeUrl and released for the backend to bind.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            host = "http://127.0.0.1:" + port;
            Set("connectorUrl", host + "/connector/xml/");
            // This host answers, so the service treats itself as online.
            Set("networkCheckHost", "127.0.0.1");
            Set("cardReaderIn", ReaderIn);

            // The arguments are port, data file and log file, with each path quoted in case it
            // contains spaces.
            backend = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "Backend.exe")}\" {port} \"{data}\" \"{Path.Combine(folder, "backend.log")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output is redirected and read asynchronously, so the child process does not block on
            // a full output pipe.
            backend.BeginOutputReadLine();
            try
            {
                // The backend is ready once its log contains "läuft"; if waiting fails, the
                // process is killed before rethrowing, because Dispose is not called when a
                // constructor throws.
                WaitFor(() => Log().Contains("läuft"));
            }
            catch
            {
                backend.Kill();
                throw;
            }
        }

        public override void Dispose()
        {
            // HasExited is checked because a test may already have killed the process; the wait
            // finishes before the base cleanup runs.
            if (!backend.HasExited) backend.Kill();
            backend.WaitForExit();
            base.Dispose();
        }

        /// <summary>
        /// Empty until the backend has written its log file.
        /// </summary>
        private string Log() => File.Exists(Path.Combine(folder, "backend.log")) ? File.ReadAllText(Path.Combine(folder, "backend.log")) : "";

        /// <summary>The service starts with this start code and the desk connects.</summary>
        private void Start(string startCode)
        {
            Set("startCode", startCode);
            Start();
        }

        /// <summary>
        /// Wraps one code and message in PipeRequests and hands the serialized XML to the logic as
        /// if it came over the pipe.
        /// </summary>
        private void Desk(PipeCodes code, string message = "")
        {
            var requests = new PipeRequests();
            requests.Add(new Request(code, message));
            logic.EvaluatePipeMessage(serializer.SerializeObject(requests));
        }

        /// <summary>
        /// Emptying the in-reader file takes the card away, and the second's pause lets the removal
        /// be seen before the next Present.
        /// </summary>
        private void TakeOff()
        {
            File.WriteAllText(Reader(ReaderIn), "");
            Thread.Sleep(1000);
        }

        [Fact]
        public void ConnectionTestAtStartAndOnTheDesksRequest()
        {
            Start("AESS-SDRT-ZEON");
            // Counts the success lines logged by the connection test at start, for comparison
            // after the desk's request.
            int before = Regex.Matches(Log(), " test success messages ").Count;
            Assert.True(before > 0);
            Clear();

            Desk(PipeCodes.connectionTest);

            Assert.True(Regex.Matches(Log(), " test success messages ").Count > before);
            // The answer carries the partner's name, and a message containing "Die Verbindung"
            // follows with the system messages.
            Assert.Equal("Belleto Studio Mitte", serializer.DeserializeToConnectionTest(Wait(PipeCodes.connectionTest)).Partner.Name);
            Messages messages = serializer.DeserializeMessages(Wait(PipeCodes.message, m => m.Contains("Die Verbindung")));
            Assert.Equal("Willkommen", messages.SystemMessages[0].Title);
        }

        [Fact]
        public void StartCodeFetchesItsOneConfigurationAndAppliesIt()
        {
            Start("AESS-SDRT-ZEON");

            // The backend log shows one configuration for this start code, and its client hash is
            // stored in the service's settings.
            Assert.Contains("config AESS-SDRT-ZEON: 1", Log());
            Assert.Equal("c1e6f0a2b7d94e3f", Get("clientHash"));
            // Each of these flags reaches the desk as the string "True".
            foreach (PipeCodes flag in new[] { PipeCodes.adminMode, PipeCodes.reclaim, PipeCodes.multipleReader, PipeCodes.cardActivate, PipeCodes.imageUpload })
                Assert.Equal("True", Wait(flag));
            Assert.Equal(host + "/backend/", Wait(PipeCodes.backend));
            Assert.Single(serializer.DeserializeToConfigurations(Wait(PipeCodes.configurations)));
        }

        [Fact]
        public void TwoConfigurationsAreChosenAtTheDesk()
        {
            // This start code has two configurations, so the desk is asked to choose instead of
            // one being applied.
            Start("EGZI-GPJX-IZJE");
            Configuration[] configs = serializer.DeserializeToConfigurations(Wait(PipeCodes.chooseConfiguration));
            Assert.Equal(new[] { "a93d5b1c0e7f4a28", "5e82c4d0f1b3a976" }, configs.Select(c => c.ClientHash));
            Clear();

            // The desk answers with the first configuration's client hash.
            Desk(PipeCodes.chooseConfiguration, configs[0].ClientHash);

            Assert.Equal("a93d5b1c0e7f4a28", Get("clientHash"));
            // The choice is reported as its index 0 in the list.
            Assert.Equal("0", Wait(PipeCodes.selectedConfig));
            // image upload is applied without card activation
            Assert.Equal("False", Wait(PipeCodes.cardActivate));
            Assert.Equal("True", Wait(PipeCodes.imageUpload));
        }

        [Fact]
        public void ChosenConfigurationStaysSelectedInTheDesksSettingsOnConnect()
        {
            Start("EGZI-GPJX-IZJE");
            Desk(PipeCodes.chooseConfiguration, "5e82c4d0f1b3a976");
            Clear();

            // Connect sends the settings again; they are read with the desk's own Settings type,
            // so index 1 for the second hash has to survive that format.
            logic.Connect();

            // as the desk reads the service's settings (ServiceCommunication.SetSettingsFromService)
            var settings = (desk::ZALDETOR.Settings)new XmlSerializer(typeof(desk::ZALDETOR.Settings)).Deserialize(new StringReader(Wait(PipeCodes.settingsChanged)));
            Assert.Equal(1, settings.SelectedConfig);
        }

        [Fact]
        public void KnownCardChecksInThenOut()
        {
            Start("AESS-SDRT-ZEON");

            // A known card gets a granted check-in carrying the member's first name.
            Authorize checkIn = Present(Member);
            Assert.Equal(new[] { "granted", "checkIn", "Max" }, new[] { checkIn.State, checkIn.Type, checkIn.User.Firstname });
            // the desk's card window shows the member's photo
            Assert.NotEmpty(Convert.FromBase64String(checkIn.User.Image.Data));
            WaitFor(() => Log().Contains("relay channel 1 off"));
            // Channel 1 is logged on before it is logged off.
            Assert.True(Log().IndexOf("relay channel 1 on") < Log().IndexOf("relay channel 1 off"));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "checkins")));
            // the member's image is to be renewed: the upload URL goes to the desk
            Assert.Matches("(?i)^" + Regex.Escape(host) + "/image/upload\\?identifier=[0-9a-f]{32}&card=04a1b2c3$", Wait(PipeCodes.imageUpload, m => m.StartsWith("http")));
            TakeOff();

            // The second presentation is a check-out on relay channel 2, and the check-in file
            // count stays at one.
            Assert.Equal("checkOut", Present(Member).Type);
            WaitFor(() => Log().Contains("relay channel 2 off"));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "checkins")));
        }

        [Fact]
        public void BlockedOrUnknownCardOpensNothing()
        {
            Start("AESS-SDRT-ZEON");

            // A blocked card gives "denied" and an unknown one "unknown".
            Assert.Equal("denied", Present("MIFARE1K 0BADCAFE").State);
            TakeOff();
            Assert.Equal("unknown", Present("MIFARE1K 0EEEEEEE").State);

            // Neither switches a relay or creates the checkins folder.
            Assert.DoesNotContain("relay channel", Log());
            Assert.False(Directory.Exists(Path.Combine(folder, "checkins")));
        }

        [Fact]
        public void SeparateReadersGiveTheType()
        {
            // The out-reader file is created before the service starts and reads seperateReaders.
            File.WriteAllText(Reader(ReaderOut), "");
            Set("seperateReaders", "True");
            Set("cardReaderOut", ReaderOut);
            Start("AESS-SDRT-ZEON");

            // A card on the out reader is a check-out without any prior check-in, and relay
            // channel 2 switches.
            Assert.Equal("checkOut", Present(Member, ReaderOut).Type);
            WaitFor(() => Log().Contains("relay channel 2 on"));
            // the record is written to the card on the check-out reader, and the upload link names that card
            Assert.NotEqual(new string('0', 32), File.ReadAllLines(Reader(ReaderOut))[1 + 1]);
            Assert.EndsWith("&card=04a1b2c3", Wait(PipeCodes.imageUpload, m => m.StartsWith("http")));
        }

        [Fact]
        public void DesksEmptyReaderRequestIsAnsweredWithBothLists()
        {
            Start("AESS-SDRT-ZEON");
            Clear();

            Desk(PipeCodes.availableReader);

            // the stand-in reader is not among the configuration's readers (its serial number differs)
            Assert.Empty(serializer.DeserializeToStringList(Wait(PipeCodes.readerList)));
            // The only reader present is listed as inactive.
            Assert.Equal(new[] { ReaderIn }, serializer.DeserializeToStringList(Wait(PipeCodes.inactiveReader)));
        }

        [Fact]
        public void ReclaimModeReclaimsTheCard()
        {
            Start("AESS-SDRT-ZEON");
            // With reclaim mode on, the next card is reclaimed instead of authorized.
            Desk(PipeCodes.reclaim, "True");

            Put(Member);

            Reclaim reclaim = serializer.DeserializeToReclaim(Wait(PipeCodes.reclaim, m => m.Contains("<")));
            Assert.Equal("success", reclaim.State);
            // Exactly one reclaim request reached the backend.
            Assert.Single(Regex.Matches(Log(), " reclaim "));
        }

        [Fact]
        public void ReclaimWithTheServerUnreachableIsReportedFailed()
        {
            Start("AESS-SDRT-ZEON");
            Desk(PipeCodes.reclaim, "True");
            // Killed after the service has started, so the reclaim request finds nothing
            // listening.
            backend.Kill();
            backend.WaitForExit();

            Put(Member);

            // The test waits for a reclaim message equal to "failed".
            Wait(PipeCodes.reclaim, m => m == "failed");
        }

        [Fact]
        public void ChoosingAConfigurationDuringAReclaimRunKeepsReclaiming()
        {
            Start("EGZI-GPJX-IZJE");
            Desk(PipeCodes.reclaim, "True");

            // Choosing a configuration while reclaim is on keeps the mode: the card is reclaimed
            // and no authorize request is logged.
            Desk(PipeCodes.chooseConfiguration, "5e82c4d0f1b3a976");
            Put(Member);

            Wait(PipeCodes.reclaim, m => m.Contains("<"));
            Assert.Contains(" reclaim ", Log());
            Assert.DoesNotContain(" authorize ", Log());
        }

        [Fact]
        public void CardActivationAndBackendLoginFetchAnIdentifier()
        {
            Start("AESS-SDRT-ZEON");
            // The presented card is the one that activation and login refer to afterwards.
            Present("MIFARE1K 04D5E6F7");

            Desk(PipeCodes.cardActivate);
            Desk(PipeCodes.backendLogin);

            // The activation URL carries an identifier and the last card's UID.
            Assert.Matches("(?i)^" + Regex.Escape(host) + "/card/activate\\?identifier=[0-9a-f]{32}&card=04d5e6f7$", Wait(PipeCodes.cardActivate, m => m.StartsWith("http")));
            // The backend login returns only a 32-character lowercase hex identifier.
            Assert.Matches("^[0-9a-f]{32}$", Wait(PipeCodes.backendLogin));
        }

        [Fact]
        public void DevConnectorIsUsedAndReadBackOnTheNextStart()
        {
            Start("AESS-SDRT-ZEON");

            Desk(PipeCodes.connectorDev);

            // Requests now go to the development connector path, and conType is stored as Dev.
            Assert.Contains("/devel/connector/xml/ configKey=", Log());
            Assert.Equal("Dev", Get("conType"));
            // A second ZaldetorLogic built afterwards on the same pipe reads Dev back from the
            // stored settings.
            ZaldetorLogic next = new ZaldetorLogic(pipe);
            next.StopConnection();
            Assert.Equal("Dev", next.Settings.ConType);
        }
    }
}
