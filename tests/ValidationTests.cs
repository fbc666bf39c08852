/*
 * Exercises CertificateHandle's checks against certificates from the Pki fixture, given either as
 * Base64 of their raw data or by serial number, and asserts the integer codes they return. Time
 * and issuer checks run offline. For OCSP and HTTP CRL checks, Serve starts an OpenSSL responder
 * or a Python HTTP server in the fixture folder on a free loopback port and kills it once the
 * check returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PrivoRio.Signatures;
using Xunit;

namespace Tests
{
    [Collection("pki")]
    public class ValidationTests
    {
        private readonly Pki pki;
        private readonly CertificateHandle handle = new CertificateHandle();
        private readonly string alice, bob, ca, other;

        public ValidationTests(Pki pki)
        {
            this.pki = pki;
            alice = Convert.ToBase64String(pki.Alice.RawData);
            bob = Convert.ToBase64String(pki.Bob.RawData);
            ca = Convert.ToBase64String(pki.Ca.RawData);
            other = Convert.ToBase64String(pki.OtherCa.RawData);
        }

        /// <summary>Runs a server in the CA folder on a free loopback port until the check is done.</summary>
        private void Serve(string command, string arguments, Action<string> check)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Binding port 0 lets the system pick a free port, and the listener is stopped at once
            // so the server process can bind that port.
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Process server = Process.Start(new ProcessStartInfo(command, string.Format(arguments, port)) { WorkingDirectory = pki.Folder, UseShellExecute = false, RedirectStandardError = true });
            try
            {
                // Waits at most 50 × 100 ms, about five seconds, for the port to listen, and check
                // runs afterwards either way.
                for (int i = 0; i < 50 && !Listening(port); i++)
                {
                    Thread.Sleep(100);
                }
                check("http://127.0.0.1:" + port);
            }
            finally
            {
                // The kill sits in finally so the server ends even when an assertion inside check
                // throws.
                server.Kill();
            }
        }

        /// <summary>Looks for the listening socket without connecting: the OCSP responder would wait on an empty connection.</summary>
        private static bool Listening(int port)
        {
            // Linux lists local ports as four uppercase hex digits after a colon and the listening
            // state as 0A, so port 8080 is matched as ":1F90 ".
            return new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Any(table => File.ReadAllLines(table).Any(line => line.Contains(":" + port.ToString("X4") + " ") && line.Contains(" 0A ")));
        }

        [Fact]
        public void CheckValidTimeComparesWithTheGivenTimeOrNow()
        {
            Assert.Equal(0, handle.CheckValidTimeBase64(alice, ""));
            // A time two years ahead, in day/month/year form, returns 2 for Alice, the same code
            // the Old certificate gets at the current time.
            Assert.Equal(2, handle.CheckValidTimeBase64(alice, DateTime.Now.AddYears(2).ToString("dd/MM/yyyy HH:mm:ss")));
            Assert.Equal(0, handle.CheckValidTime(pki.Alice.SerialNumber, ""));
            Assert.Equal(2, handle.CheckValidTime(pki.Old.SerialNumber, ""));
            Assert.Equal(1, handle.CheckValidTimeBase64("bm90IGEgY2VydA==", ""));
        }

        [Fact]
        public void ValidateCertificateChecksTimeAndIssuer()
        {
            Assert.Equal(0, handle.ValidateCertificateBase64(alice, ca, ""));
            // Checking Alice against the other CA returns 3, while her own CA returns 0.
            Assert.Equal(3, handle.ValidateCertificateBase64(alice, other, ""));
            Assert.Equal(0, handle.ValidateCertificate(pki.Alice.SerialNumber, pki.Ca.SerialNumber, ""));
            Assert.Equal(2, handle.ValidateCertificate(pki.Old.SerialNumber, pki.Ca.SerialNumber, ""));
            Assert.Equal(1, handle.ValidateCertificate("DEAD", pki.Ca.SerialNumber, ""));
        }

        [Fact]
        public void CheckOcspAsksTheResponder()
        {
            // The URL is kept so the same address can be asked after the responder is killed, when
            // it gives 4.
            string address = null;
            Serve("openssl", "ocsp -index index.txt -port {0} -rsigner ca.pem -rkey ca.key -CA ca.pem", url =>
            {
                address = url;
                Assert.Equal(0, handle.CheckOCSPBase64(alice, ca, url));
                Assert.Equal(2, handle.CheckOCSPBase64(bob, ca, url));
                Assert.Equal(0, handle.CheckOCSP(pki.Alice.SerialNumber, pki.Ca.SerialNumber, url));
            });
            Assert.Equal(4, handle.CheckOCSPBase64(alice, ca, address));
            Assert.Equal(1, handle.CheckOCSPBase64("bm90IGEgY2VydA==", ca, address));
        }

        [Fact]
        public void CheckCrlReadsTheListFromAFileOrOverHttp()
        {
            string crl = pki.Folder + "/ca.crl";
            Assert.Equal(0, handle.CheckCRLBase64(alice, ca, crl, ""));
            Assert.Equal(2, handle.CheckCRLBase64(bob, ca, crl, ""));
            // With a check time in 2020, Bob's result turns to 0, so the given time decides
            // whether his listed entry applies.
            Assert.Equal(0, handle.CheckCRLBase64(bob, ca, crl, "01/01/2020 00:00:00"));
            Assert.Equal(2, handle.CheckCRL(pki.Bob.SerialNumber, pki.Ca.SerialNumber, crl, ""));
            // A list from the other CA gives 3, and a missing file gives 4, the same code as an
            // unreachable responder.
            Assert.Equal(3, handle.CheckCRLBase64(alice, ca, pki.Folder + "/other.crl", ""));
            Assert.Equal(4, handle.CheckCRLBase64(alice, ca, pki.Folder + "/missing.crl", ""));
            // The server's working directory is the fixture folder, so ca.crl is found at the root
            // of the URL.
            Serve("python3", "-m http.server --bind 127.0.0.1 {0}", url =>
            {
                Assert.Equal(0, handle.CheckCRLBase64(alice, ca, url + "/ca.crl", ""));
                Assert.Equal(2, handle.CheckCRLBase64(bob, ca, url + "/ca.crl", ""));
            });
        }
    }
}
