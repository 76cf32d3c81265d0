/*
 * Tests HTTP and IpSwitch against loopback ports. FreeUrl asks the OS for a free port and releases
 * it, so the port serves either the test's own server or an address where nothing listens. The
 * first test runs an HttpListener that answers every request with plain text and repeats requests
 * past the connection limit. The second checks that an unreachable relay is not reported as
 * switched.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZALDETOR_Service;

namespace CheckIn.Tests
{
    /// <summary>The service's HTTP requests to the connector and the relay.</summary>
    public class HttpTests
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port; stopping the listener releases it for the caller.
        /// </summary>
        private static string FreeUrl()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public void AnswersThatAreNotXmlGiveNullAndFreeTheirConnection()
        {
            string url = FreeUrl();
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // A background thread, so it does not keep the test process alive after the test ends.
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = server.GetContext();
                    byte[] answer = Encoding.UTF8.GetBytes("Wartung");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            var http = new HTTP { Url = url + "connector/xml/" };

            // more requests than connections to one server are allowed at once
            for (int i = 0; i < ServicePointManager.DefaultConnectionLimit + 2; i++)
            {
                Assert.True(http.Request("<zaldetor/>"));
                // Plain text is not XML, so GetResponse gives null while Request itself still
                // reports true.
                Assert.Null(http.GetResponse());
            }
            // Exactly one handler is on the certificate callback, so repeated requests do not add
            // it again.
            Assert.Single(ServicePointManager.ServerCertificateValidationCallback.GetInvocationList());
            server.Stop();
        }

        [Fact]
        public void RelayThatCannotBeReachedIsNotReportedSwitched()
        {
            var relay = new IpSwitch { Check = true, Url = FreeUrl() + "relay?id=1", Login = "channel=1", SwitchOn = "state=on", SwitchOff = "state=off" };

            Assert.False(relay.SetRelaisLogin());
        }
    }
}
