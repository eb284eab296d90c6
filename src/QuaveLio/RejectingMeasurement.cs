/*
 * Reads the certificate that a TLS server on a local IPv4 port presents, while making sure the
 * handshake never succeeds. Capture connects to loopback and starts a TLS 1.2 client handshake
 * with Reject as the validation callback. It returns the DER bytes that Reject recorded, but only
 * after checking that the handshake was refused after exactly one callback.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QuaveLio {
    public sealed class RejectingMeasurement {
        public byte[] PublicDer { get; private set; }
        public int CallbackCount { get; private set; }
        public bool Reject(object sender, X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
            CallbackCount++;
            // The bytes are kept only on the first call. A second call clears them and raises the
            // count, and either of these makes Capture refuse.
            PublicDer = cert != null && CallbackCount == 1 ? cert.GetRawCertData() : null;
            return false;
        }
        public static byte[] Capture(int port) {
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
            var measurement = new RejectingMeasurement();
            using (var client = new TcpClient(AddressFamily.InterNetwork)) {
                var pending = client.BeginConnect(IPAddress.Loopback, port, null, null);
                using (var wait = pending.AsyncWaitHandle) {
                    if (!wait.WaitOne(3000)) throw new System.TimeoutException("Local connect timeout");
                    // EndConnect rethrows a failed connect, such as the SocketException raised
                    // where nothing listens.
                    client.EndConnect(pending);
                }
                using (var tls = new System.Net.Security.SslStream(client.GetStream(), false, measurement.Reject)) {
                    var task = tls.AuthenticateAsClientAsync("localhost", new X509CertificateCollection(), System.Security.Authentication.SslProtocols.Tls12, false);
                    var rejected = false;
                    // A rejected certificate surfaces as the AggregateException caught below. The
                    // TimeoutException thrown here is outside that handler, so it leaves Capture.
                    try { if (!task.Wait(5000)) { client.Close(); throw new System.TimeoutException("Local handshake timeout"); } }
                    catch (AggregateException) { rejected = true; }
                    if (!rejected || measurement.CallbackCount != 1 || measurement.PublicDer == null || tls.IsAuthenticated)
                        throw new System.Security.Authentication.AuthenticationException("Certificate measurement did not reject handshake");
                    return measurement.PublicDer;
                }
            }
        }
    }
}
