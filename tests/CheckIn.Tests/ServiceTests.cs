using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IPC_Pipe.Client;
using Microsoft.Win32;
using PelbeLia;
using Xunit;
using ZALDETOR_Service;

namespace CheckIn.Tests
{
    /// <summary>
    /// The check-in service's pipe jobs: CService is built as mono-service builds it, and a client
    /// sends a PipeRequests to "ZaldetorPipeService" as the desk application does. The card reader
    /// is the stand-in (stubs/winscard); the connector is a listener in this test that only
    /// records what the service posts to it.
    /// </summary>
    [Collection("CardReaderStandIn")]
    public class ServiceTests : IDisposable
    {
        private const string Root = @"SOFTWARE\EVBETOR GmbH\ZALDETOR\Settings";
        private const string ReaderIn = "ACS ACR122U PICC Interface 0";
        private const string ReaderOut = "ACS ACR122U PICC Interface 1";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "winscard-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener connector = new HttpListener();
        private readonly BlockingCollection<string> posted = new BlockingCollection<string>();
        private readonly CService service;
        private PipeClient desk;

        public ServiceTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("WINSCARD_READERS", folder);
            File.WriteAllText(Path.Combine(folder, ReaderIn), "");
            File.WriteAllText(Path.Combine(folder, ReaderOut), "");

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/connector/xml/";
            probe.Stop();
            connector.Prefixes.Add(url);
            connector.Start();
            new Thread(Answer) { IsBackground = true }.Start();

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root))
            {
                key.SetValue("connectorUrl", url);
                key.SetValue("networkCheckHost", "127.0.0.1");
                foreach (string name in new[] { "startCode", "clientHash", "cardReaderIn", "cardReaderOut", "prxurl", "prxport", "prxuser", "prxpw" })
                    key.SetValue(name, "");
                key.SetValue("seperateReaders", "false");
                key.SetValue("useproxy", "false");
                key.SetValue("multipleReaderAllowed", "false");
            }

            service = new CService();
        }

        public void Dispose()
        {
            desk?.Stop();
            service.Stop();
            connector.Close();
            Directory.Delete(folder, true);
        }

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
            desk = new PipeClient("ZaldetorPipeService");
            desk.Start();
            Assert.True(desk.IsStarted);
            var requests = new PipeRequests();
            requests.Add(new Request(code, message));
            desk.SendMessage(new ObjectToXmlSerializer().SerializeObject(requests));
        }

        private static string Stored(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root))
                return key.GetValue(name)?.ToString();
        }

        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done(), "Der Dienst hat die Nachricht nicht ausgeführt.");
        }

        private string WaitForPost(string part)
        {
            string body;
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
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root, true))
                key.SetValue("startCode", "START-1");
            var settings = new Settings
            {
                CardReaderCheckIn = ReaderIn, CardReaderCheckOut = ReaderOut, SeperateReaders = true,
                UseProxy = true, ProxyUrl = "127.0.0.1", ProxyPort = "3128", ProxyUserName = "proxy", ProxyPassword = "geheim"
            };

            SendFromDesk(PipeCodes.settingsChanged, new ObjectToXmlSerializer().SerializeObject(settings));

            WaitFor(() => Stored("prxurl") == "127.0.0.1");
            Assert.Equal(ReaderIn, Stored("cardReaderIn"));
            Assert.Equal(ReaderOut, Stored("cardReaderOut"));
            Assert.Equal("3128", Stored("prxport"));
            Assert.Equal("proxy", Stored("prxuser"));
            Assert.Equal(new RegistrySetter().CryptString("geheim"), Stored("prxpw"));
            Assert.NotEqual("geheim", Stored("prxpw"));

            // As the service reads them back on its next start.
            Settings read = new RegistrySetter().GetValuesFromRegistry();
            Assert.True(read.SeperateReaders);
            Assert.True(read.UseProxy);
            Assert.Equal("geheim", read.ProxyPassword);
            Assert.False(read.MultipleReaderAllowed);
        }

        [Fact]
        public void SelectedReaderIsStoredAndItsCardsReachTheService()
        {
            SendFromDesk(PipeCodes.selectReader, ReaderIn);
            WaitFor(() => Stored("cardReaderIn") == ReaderIn);

            File.WriteAllText(Path.Combine(folder, ReaderIn), "MIFARE1K 04A1B2C3\n");

            string authorize = WaitForPost("<authorize");
            Assert.Contains("04a1b2c3", authorize);
        }

        [Fact]
        public void StartCodeFromTheDeskIsStoredAndTheServiceInitialisesAgain()
        {
            SendFromDesk(PipeCodes.startCodeMissing, "START-42");

            string config = WaitForPost("START-42");
            Assert.Contains("<config", config);
            Assert.Equal("START-42", Stored("startCode"));
        }
    }
}
