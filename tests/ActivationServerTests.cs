/*
 * Each test starts with a fresh protection object holding product 1, a new serial number and this
 * machine's installation ID. The default proxy for the whole process points at a loopback
 * TcpListener, so CheckIsActiveSN's HTTP request reaches Answer and not the network. Answer serves
 * one connection on a background task and returns the request line and body it read. Dispose stops
 * the listener and restores the previous proxy.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using log4net;
using LicenseValidator;
using VSDSupport;
using Xunit;

namespace LicenseValidator.Tests
{
    /// <summary>
    /// CheckIsActiveSN against a loopback listener set as the proxy, which notes the request line and
    /// body of one request and answers it as given.
    /// </summary>
    public class ActivationServerTests : IDisposable
    {
        private readonly UnlockingCodeProtection protection = new UnlockingCodeProtection(LogManager.GetLogger(typeof(ActivationServerTests)));
        private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back from
        /// LocalEndpoint after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public ActivationServerTests()
        {
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            protection.checked_productId = 1;
            protection.checked_serialNumber = protection.GenerateSerialNumber();
            protection.checked_installationID = General.GetHDSerialNumber().ToString();
        }

        public void Dispose()
        {
            listener.Stop();
            WebRequest.DefaultWebProxy = proxy;
        }

        private Task<string> Answer(string answer)
        {
            return Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    // Only the request line is kept. Headers are read just to find Content-Length
                    // and the blank line that ends them.
                    string request = reader.ReadLine() + "\n";
                    int length = 0;
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            length = int.Parse(line.Substring(15).Trim());
                        }
                    }
                    char[] body = new char[length];
                    // Read may return fewer characters than asked for, so it loops until the whole
                    // body is in.
                    for (int read = 0; read < length; )
                    {
                        read += reader.Read(body, read, length - read);
                    }
                    request += new string(body);

                    byte[] content = Encoding.ASCII.GetBytes(answer);
                    // An exact Content-Length together with Connection: close tells the client
                    // where the answer ends.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(content, 0, content.Length);
                    return request;
                }
            });
        }

        [Fact]
        public async Task UnknownSerialNumberGivesCommFailed()
        {
            // ISFOUND:FALSE still yields statCommFailed, not statNotFound. The body must carry the
            // product, serial, installation ID and a 36-character instanceId in GUID form.
            Task<string> request = Answer("<html>ISFOUND:FALSE<br></html>");

            Assert.Equal(IsActiveStatCodes.statCommFailed, protection.CheckIsActiveSN());
            Assert.Matches("^POST \\S*IsActive\\.asp\\S* HTTP/1\\.1\nprodId=1&serialNo=" + protection.checked_serialNumber
                + "&installationId=" + protection.checked_installationID + "&instanceId=[0-9a-f-]{36}\n$", await request);
        }

        [Fact]
        public void StatusAndExpireAreRead()
        {
            // STATUS:1 maps to the second enum value, statNotFound, and EXPIRE:30 lands in
            // checked_expireMinutes.
            Answer("<html>ISFOUND:TRUE<br>EXPIRE:30<br>STATUS:1<br></html>");

            Assert.Equal(IsActiveStatCodes.statNotFound, protection.CheckIsActiveSN());
            Assert.Equal(30, protection.checked_expireMinutes);
        }

        [Fact]
        public void InstanceCodeThatDoesNotMatchGivesNotFound()
        {
            Answer("<html>ISFOUND:TRUE<br>INSTANCECODE:NOT-THE-CODE<br></html>");

            Assert.Equal(IsActiveStatCodes.statNotFound, protection.CheckIsActiveSN());
        }

        [Fact]
        public void NoServerGivesCommFailed()
        {
            // With the listener stopped, the connection to the proxy is refused, and that must
            // count as a communication failure.
            listener.Stop();

            Assert.Equal(IsActiveStatCodes.statCommFailed, protection.CheckIsActiveSN());
        }
    }
}
