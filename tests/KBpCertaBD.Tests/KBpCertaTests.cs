using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using KBpCertaBD;
using Xunit;

namespace KBpCertaBD.Tests
{
    // Each test drives KBpCerta as a COM client would, against the stand-in server hosted here.
    public class KBpCertaTests : IDisposable
    {
        readonly int port = FreePort();
        ServiceHost host;
        readonly KBpCerta kb = new KBpCerta();

        public KBpCertaTests()
        {
            host = KBpCertaServer.Program.Start(port);
            kb.Set_Appserver("localhost", port.ToString());
        }

        public void Dispose()
        {
            kb.Dispose();
            host.Abort();
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void LoginIsAcceptedForAUserAndRefusedWithoutOne()
        {
            object output;
            string error;
            Assert.Equal(0, kb.ProgramLogin(new object[] { "ana", "clave" }, out output, out error));
            Assert.Equal(new object[] { "ana" }, output);

            Assert.Equal(1, kb.ProgramLogin(new object[] { "", "" }, out output, out error));
            Assert.Equal("Usuario no informado", error);
        }
    }
}
