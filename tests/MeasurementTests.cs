/*
 * Checks RejectingMeasurement.Capture in two settings. Against a real loopback TLS 1.2 server
 * presenting localhost.pfx, it expects exactly that certificate's bytes; against a port freed
 * before the call, it expects SocketException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using QuaveLio;
using Xunit;

public class MeasurementTests {
    [Fact]
    public void CaptureReturnsTheCertificateThatTheLoopbackServerPresents() {
        X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "");
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try {
            Task server = Task.Run(() => {
                using (TcpClient client = listener.AcceptTcpClient())
                using (SslStream tls = new SslStream(client.GetStream())) {
                    // The client refuses the certificate, so this handshake fails and its
                    // exception is ignored.
                    try { tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false); }
                    catch (Exception) { }
                }
            });
            Assert.Equal(certificate.GetRawCertData(), RejectingMeasurement.Capture(((IPEndPoint)listener.LocalEndpoint).Port));
            // The server side must also end within 10 s once the client has given up.
            Assert.True(server.Wait(10000));
        } finally { listener.Stop(); }
    }

    [Fact]
    public void CaptureThrowsWhereNothingListens() {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a port that was just free and now has no listener.
        listener.Stop();
        Assert.Throws<SocketException>(() => RejectingMeasurement.Capture(port));
    }
}
