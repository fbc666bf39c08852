using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using PrivoRio.Signatures;
using PrivoRio.Token;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The collection shares one Pki fixture, and its tests never run in parallel with each other,
    /// which the static ShowCertListDialog relies on.
    /// </summary>
    [Collection("pki")]
    public class CertificateTests
    {
        private readonly Pki pki;
        private readonly CertificateHandle handle = new CertificateHandle();

        public CertificateTests(Pki pki)
        {
            this.pki = pki;
        }

        /// <summary>
        /// Reads the "serial" of each entry of the JSON array that GetCertInfo returns.
        /// </summary>
        private static List<string> Serials(string certInfo)
        {
            return JArray.Parse(certInfo).Select(c => c["serial"].Value<string>()).ToList();
        }

        [Fact]
        public void GetCertInfoListsTheUsersCertificatesFromTheStoreOrTheToken()
        {
            JObject alice = (JObject)JArray.Parse(handle.GetCertInfo("en", false, false)).First(c => c["serial"].Value<string>() == pki.Alice.SerialNumber);
            Assert.Equal(pki.Alice.RawData, System.Convert.FromBase64String(alice["base64"].Value<string>()));
            // validTo is day first with a 24-hour clock, as "31/12/2030 23:59:59", in the local
            // time NotAfter gives.
            Assert.Equal(pki.Alice.NotAfter.ToString("dd/MM/yyyy HH:mm:ss"), alice["validTo"].Value<string>());
            Assert.Contains(pki.Old.SerialNumber, Serials(handle.GetCertInfo("en", false, false)));
            // With the second flag set Old drops out, and with the third only Alice is left.
            Assert.DoesNotContain(pki.Old.SerialNumber, Serials(handle.GetCertInfo("en", true, false)));
            Assert.Equal(new[] { pki.Alice.SerialNumber }, Serials(handle.GetCertInfo("en", false, true)));
        }

        [Fact]
        public void UsableCertificatesAreValidNowAndMatchTheFilters()
        {
            int result = -1;
            // "DEAD" matches nothing, so null comes back and result still counts the usable
            // certificates.
            Assert.Null(handle.GetCertificate("DEAD", ref result, "en", false, false));
            Assert.Equal(2, result); // Alice and Bob; Old has expired
            Assert.Null(handle.GetCertificate(pki.Old.SerialNumber, ref result, "en", false, false));
            // This overload returns Old although it is not usable, and finds it from a lower-case
            // serial, so the match ignores case.
            Assert.Equal(pki.Old, handle.GetCertificate(pki.Old.SerialNumber.ToLower()));
            Assert.Equal(pki.Alice, handle.GetCertificate(pki.Alice.SerialNumber, ref result, "en", false, true));
            Assert.Equal(1, result);
            Assert.Null(handle.LoadCertificateFromWindowsStore(out result, "en", true, false)); // the keys are in software
            Assert.Equal(0, result);
            // The serials are tried in turn; "DEAD" matches nothing, so Bob is returned.
            Assert.Equal(pki.Bob, handle.GetCertificate(new List<string> { "DEAD", pki.Bob.SerialNumber }, out result, "en"));
            Assert.Equal(1, result);
        }

        [Fact]
        public void SeveralCertificatesAreListedForTheUserToChoose()
        {
            X509Certificate2 chosen = null;
            CertificateHandle.ShowCertListDialog = true;
            try
            {
                Ui.Run(() => chosen = handle.LoadCertificateFromWindowsStore(), "Bob", "OK");
            }
            finally
            {
                // The flag is static, so it is reset even when the dialog fails, or later tests in
                // the collection would open it too.
                CertificateHandle.ShowCertListDialog = false;
            }
            Assert.Equal(pki.Bob, chosen);
        }

        [Fact]
        public void XmlSignatureVerifiesUntilTheContentChanges()
        {
            byte[] signed;
            // Sign reports success as 0.
            Assert.Equal(0, new Xml(Encoding.UTF8.GetBytes("<invoice><total>10</total></invoice>")).Sign(out signed, handle.GetCertificate(pki.Alice.SerialNumber), new XmlSigner()));

            Assert.True(Xml.Verify(signed));
            Assert.Equal(pki.Alice, Xml.GetCertificate(signed));
            // Changing the total from 10 to 99 after signing must break verification.
            Assert.False(Xml.Verify(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace(">10<", ">99<"))));
            // An unsigned document never verifies.
            Assert.False(Xml.Verify(Encoding.UTF8.GetBytes("<invoice><total>10</total></invoice>")));
        }

        [Fact]
        public void CmsSignsDataAndHashes()
        {
            X509Certificate2 alice = handle.GetCertificate(pki.Alice.SerialNumber);
            byte[] signed;
            Assert.Equal(0, new Cms(new byte[] { 1, 2, 3 }).Sign(out signed, alice));
            SignedCms cms = new SignedCms();
            cms.Decode(signed);
            // True checks only the signature, not the chain, so the test certificates need no
            // trusted root.
            cms.CheckSignature(true);
            // The content travels inside the CMS, not detached.
            Assert.Equal(new byte[] { 1, 2, 3 }, cms.ContentInfo.Content);

            byte[] hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            Assert.Equal(0, new Cms(hash).SignHash(out signed, alice));
            // SignHash yields a bare PKCS#1 v1.5 RSA signature over the given SHA-256 hash, not a
            // CMS structure.
            Assert.True(pki.Alice.GetRSAPublicKey().VerifyHash(hash, signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void CheckTokenCountsTheTokens()
        {
            // The test token, and the free slot SoftHSM always offers.
            Assert.Equal(2, new Pkcs11CryptoToken(null).CheckToken());
        }
    }
}
