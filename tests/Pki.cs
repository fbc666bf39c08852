/*
 * Builds a small openssl certificate authority in a temporary folder, once for every test class in
 * the pki collection, with user certificates and their keys imported into the current user's My
 * store through certmgr. It also makes a CRL from that CA and one signed by a second CA, plus a
 * SoftHSM token holding Alice's certificate. The constructor runs each step in order through Run,
 * which works inside the CA folder, so the relative paths in ca.cnf resolve there. xUnit disposes
 * the instance after the collection's last test, and Dispose then removes from the store the CA
 * and every certificate User imported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests marked with Collection("pki") share one Pki instance, created before the first of them
    /// runs.
    /// </summary>
    [CollectionDefinition("pki")]
    public class PkiCollection : ICollectionFixture<Pki>
    {
    }

    /// <summary>
    /// A test CA made with openssl and the users it signs: Alice and Bob, valid now (Bob revoked, in
    /// the CA's CRL ca.crl), and Old, expired. Their PKCS#12 files are imported into the user's store
    /// with certmgr, the CA's certificate too; all are removed at the end. Alice's certificate is also
    /// on a SoftHSM token. Another CA signs the CRL other.crl.
    /// </summary>
    public class Pki : IDisposable
    {
        /// <summary>
        /// The SoftHSM PKCS#11 module that pkcs11-tool loads to write to the token.
        /// </summary>
        public const string Library = "/usr/lib/softhsm/libsofthsm2.so";
        public readonly string Folder = Ui.TempFolder();
        /// <summary>
        /// Read from PEM files, so these objects carry no private key; the keys live in the store
        /// and in the .key files.
        /// </summary>
        public readonly X509Certificate2 Alice, Bob, Old, Ca, OtherCa;
        /// <summary>
        /// Every certificate User has issued, including ones reissued after an incomplete import,
        /// so Dispose can remove each of them.
        /// </summary>
        private readonly List<X509Certificate2> imported = new List<X509Certificate2>();

        public Pki()
        {
            // A minimal openssl ca configuration: files relative to the working folder, SHA-256,
            // any subject with a common name accepted, repeated subjects allowed so a user can be
            // reissued, and CRLs valid for 30 days.
            File.WriteAllText(Folder + "/ca.cnf", "[ca]\ndefault_ca = test\n[test]\ndir = .\ndatabase = index.txt\nnew_certs_dir = .\nserial = serial\n"
                + "certificate = ca.pem\nprivate_key = ca.key\ndefault_md = sha256\npolicy = any\nunique_subject = no\ndefault_crl_days = 30\n[any]\ncommonName = supplied\n");
            File.WriteAllText(Folder + "/index.txt", "");
            // openssl reads the serial file as hex, so the first certificate gets serial 1000 and
            // each later one the next number.
            File.WriteAllText(Folder + "/serial", "1000\n");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj /CN=TestCA");
            string[] names = { "Alice", "Bob", "Old" };
            // Alice and Bob are valid for a year from now; Old gets a fixed window that has
            // already ended, so it is expired though signed by the same CA.
            string[] validity = { "-days 365", "-days 365", "-startdate 20200101000000Z -enddate 20210101000000Z" };
            X509Certificate2[] users = new X509Certificate2[3];
            // certmgr now and then leaves a certificate in the store without its key; it is made anew then.
            for (int pass = 0; pass < 5 && users.Any(u => u == null || !HasKeyInStore(u)); pass++)
            {
                for (int i = 0; i < users.Length; i++)
                {
                    if (users[i] == null || !HasKeyInStore(users[i]))
                    {
                        users[i] = User(names[i], validity[i]);
                    }
                }
            }
            Alice = users[0];
            Bob = users[1];
            Old = users[2];
            // Bob.pem holds Bob's latest issue, the same one kept in Bob, so that is the
            // certificate revoked.
            Run("openssl", "ca -config ca.cnf -revoke Bob.pem");
            // ca.crl lists Bob's serial, so a CRL check fails for Bob and passes for Alice.
            Run("openssl", "ca -config ca.cnf -gencrl -out ca.crl");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout other.key -out other.pem -days 3650 -subj /CN=OtherCA");
            // This uses the same index file, so other.crl lists the same revocation but is signed
            // with OtherCA's key rather than the test CA's.
            Run("openssl", "ca -config ca.cnf -gencrl -cert other.pem -keyfile other.key -out other.crl");
            Ca = new X509Certificate2(Folder + "/ca.pem");
            OtherCa = new X509Certificate2(Folder + "/other.pem");
            // The CA certificate goes into the My store, not a root store.
            Store(store => store.Add(Ca));

            // SoftHSM finds its configuration through this variable; it is set for this process,
            // so child processes started afterwards see it too.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Folder + "/softhsm2.conf");
            File.WriteAllText(Folder + "/softhsm2.conf", "directories.tokendir = " + Folder + "/tokens\n");
            Directory.CreateDirectory(Folder + "/tokens");
            // --free picks the first uninitialised slot; the user PIN and the SO PIN are both
            // 1234.
            Run("softhsm2-util", "--init-token --free --label test --pin 1234 --so-pin 1234");
            Run("openssl", "x509 -in Alice.pem -outform DER -out Alice.der");
            // Only Alice's certificate, in DER, is written, as object id 01; the token holds no
            // private key for it.
            Run("pkcs11-tool", "--module " + Library + " --login --pin 1234 --write-object Alice.der --type cert --id 01");
        }

        /// <summary>
        /// Issues a certificate for name from the test CA and imports it, with its key, into the My
        /// store; validity is appended unchanged to openssl ca's arguments.
        /// </summary>
        public X509Certificate2 User(string name, string validity)
        {
            Run("openssl", "req -newkey rsa:2048 -nodes -keyout " + name + ".key -out " + name + ".csr -subj /CN=" + name);
            Run("openssl", "ca -config ca.cnf -batch -notext -in " + name + ".csr -out " + name + ".pem " + validity);
            // The PKCS#12 file uses the password test, with SHA-1 and 3DES for the key, the
            // certificate and the MAC.
            Run("openssl", "pkcs12 -export -inkey " + name + ".key -in " + name + ".pem -out " + name + ".pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            // -c selects the current user's store; the certificate and its key are imported by two
            // separate certmgr calls.
            Run("certmgr", "-add -c -p test My " + name + ".pfx");
            Run("certmgr", "-importKey -c -p test My " + name + ".pfx");
            // The object returned is read from the PEM file, not from the store, so its
            // HasPrivateKey is false.
            imported.Add(new X509Certificate2(Folder + "/" + name + ".pem"));
            return imported.Last();
        }

        private static bool HasKeyInStore(X509Certificate2 certificate)
        {
            bool found = false;
            // Matches by thumbprint and requires the store's copy to have a private key; found is
            // set inside the lambda, which Store runs before returning.
            Store(store => found = store.Certificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == certificate.Thumbprint && c.HasPrivateKey));
            return found;
        }

        /// <summary>Runs a command in the CA folder and returns its output; it must succeed.</summary>
        public string Run(string command, string arguments)
        {
            // No shell is used, so the arguments reach the program as given, and all three
            // standard streams are redirected, so output and errors can be captured.
            ProcessStartInfo start = new ProcessStartInfo(command, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test, with the command and its error output in the
                // message.
                Assert.True(process.ExitCode == 0, command + " " + arguments + ": " + errors);
                return output;
            }
        }

        private static void Store(Action<X509Store> change)
        {
            // Every change goes to the current user's My store, open read-write while change runs.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            change(store);
            store.Close();
        }

        public void Dispose()
        {
            Store(store =>
            {
                // Ca is removed explicitly because User never adds it to imported.
                foreach (X509Certificate2 certificate in imported.Concat(new[] { Ca }))
                {
                    store.Remove(certificate);
                }
            });
        }
    }
}
