/*
 * Exercises the plug-in's services in-process. Execute sends a JSON request through Main.Execute
 * and waits for the first reply on its PluginEvent; the other tests call DocumentSigner,
 * ScanProcessing and Scanner directly with a JArray of parameters and read their JSON or numeric
 * results. Certificates come from the shared Pki fixture and are picked by serial number. Signed
 * output is decoded by Signed and checked with SignedCms, Xml.Verify or DocumentSignatureTests.
 * Some services keep static state such as the language and the certificate-source switches, which
 * the settings test puts back after changing.
 */
extern alias lgpl;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DocumentScanner;
using InternetExplorerModule;
using lgpl::iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Signatures;
using WebSocketsCmd.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-in's services: through Main.Execute as a host calls it, and behind the licence check
    /// through DocumentSigner, ScanProcessing and Scanner with a request's parameter array.
    /// </summary>
    [Collection("pki")]
    public class PluginTests
    {
        /// <summary>
        /// The fixture xUnit injects for the pki collection, shared with every other class in that
        /// collection.
        /// </summary>
        private readonly Pki pki;
        /// <summary>
        /// xUnit builds the class anew for each test, so each test gets its own DocumentSigner; its
        /// static settings are still shared.
        /// </summary>
        private readonly DocumentSigner signer = new DocumentSigner();

        public PluginTests(Pki pki)
        {
            this.pki = pki;
        }

        private static string B64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        /// <summary>The signed data of a sign service's result, once its code says signed.</summary>
        private static byte[] Signed(string result)
        {
            JObject reply = JObject.Parse(result);
            // Any code other than 0 fails here, before the data is read.
            Assert.Equal(0, reply["code"].Value<int>());
            return Convert.FromBase64String(reply["data"].Value<string>());
        }

        public static string Execute(string request)
        {
            // A fresh Main for each request; replies arrive through PluginEvent, possibly on
            // another thread, so a BlockingCollection gathers them.
            Main main = new Main();
            BlockingCollection<string> replies = new BlockingCollection<string>();
            main.PluginEvents.PluginEvent += replies.Add;
            main.Execute(request);
            string reply;
            // Waits up to 60 seconds and keeps only the first reply.
            Assert.True(replies.TryTake(out reply, 60000), "no reply");
            return reply;
        }

        [Fact]
        public void WithoutLicenceOnlyTheOpenServicesAnswer()
        {
            // A reply from these services is the value and the callback joined by a bar; service
            // 11 gives the version.
            Assert.Equal("4.1.0-test|cb", Execute("{\"serviceName\":11,\"parameter\":[],\"callBack\":\"cb\"}"));
            // The expected reply to service 13 is signMessage, then the base64 HMAC-SHA256 of the
            // parameter keyed with the two strings joined, then the callback.
            string mac = B64(new HMACSHA256(Encoding.UTF8.GetBytes("1316" + "19752")).ComputeHash(Encoding.UTF8.GetBytes("hello")));
            Assert.Equal("signMessage|" + mac + "|cb", Execute("{\"serviceName\":13,\"parameter\":[\"hello\"],\"callBack\":\"cb\"}"));
            Assert.Equal("-1|cb", Execute("{\"serviceName\":7,\"parameter\":[],\"callBack\":\"cb\"}"));
            // Service 6 replies with code -1 and leaves the request's domain, without its scheme,
            // in the static ConnectionDetails.domainWithoutHttp.
            Assert.Contains("\"code\":-1", Execute("{\"serviceName\":6,\"parameter\":[\"PGEvPg==\"],\"callBack\":\"cb\",\"domain\":\"https://shop.example.com\"}"));
            Assert.Equal("shop.example.com", ConnectionDetails.domainWithoutHttp);
            // Service 2 rejects the domain and names it in the reply.
            Assert.Contains("Domain is not valid: https://shop.example.com", Execute("{\"serviceName\":2,\"parameter\":[],\"callBack\":\"cb\",\"domain\":\"https://shop.example.com\"}"));
            // Cut-off JSON still gets a reply, carrying the format error.
            Assert.Contains("Message format is not valid!", Execute("{\"serviceName\":"));
        }

        [Fact]
        public void SignServicesGiveSignaturesThatVerify()
        {
            string serial = pki.Alice.SerialNumber;
            // XML signing takes the base64 document and a JSON object naming the certificate by
            // serial.
            Assert.True(Xml.Verify(Signed(signer.SignXML(new JArray(B64(Encoding.UTF8.GetBytes("<a>1</a>")), "{\"CertificateSerial\":\"" + serial + "\"}")))));
            // These options put the visible signature on page 1, in the box from (10,10) to
            // (200,60), 190 by 50 units.
            string pdfSigner = "{\"CertificateSerial\":\"" + serial + "\",\"page\":1,\"llx\":10,\"lly\":10,\"urx\":200,\"ury\":60}";
            DocumentSignatureTests.VerifiedSignature(Signed(signer.SignPDF(new JArray(B64(DocumentSignatureTests.TwoPagePdf()), pdfSigner))));
            DocumentSignatureTests.VerifiedSignature(Signed(signer.SignPDFMultiplePages(new JArray(B64(DocumentSignatureTests.TwoPagePdf()), pdfSigner))));

            // An Office result is a package; its XML signature part sig1.xml is read out and
            // verified on its own.
            using (Package office = Package.Open(new MemoryStream(Signed(signer.SignOffice(new JArray(B64(DocumentSignatureTests.Docx())))))))
            {
                MemoryStream signature = new MemoryStream();
                office.GetPart(new Uri("/_xmlsignatures/sig1.xml", UriKind.Relative)).GetStream().CopyTo(signature);
                Assert.True(Xml.Verify(signature.ToArray()));
            }

            SignedCms cms = new SignedCms();
            cms.Decode(Signed(signer.SignCMS(new JArray(B64(new byte[] { 1, 2, 3 })))));
            // true checks only the signature, not the certificate chain.
            cms.CheckSignature(true);

            byte[] hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            // SignHash gets no serial here, so the test accepts a PKCS#1 v1.5 SHA-256 signature
            // that either Alice's or Bob's public key verifies.
            byte[] signedHash = Signed(signer.SignHash(new JArray(B64(hash))));
            Assert.Contains(new[] { pki.Alice, pki.Bob }, c => c.GetRSAPublicKey().VerifyHash(hash, signedHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void BatchSigningSignsEachDocumentByItsTypeKey()
        {
            string serial = pki.Alice.SerialNumber;
            string pdf = B64(DocumentSignatureTests.TwoPagePdf());
            // SignArrData takes a JSON array of base64 documents, one type key for all of them and
            // the serial, and returns one result per document.
            JArray results = JArray.Parse(signer.SignArrData(new JArray(JsonConvert.SerializeObject(new[] { pdf, pdf }), "21270", serial)));
            Assert.Equal(2, results.Count);
            foreach (JToken result in results)
            {
                DocumentSignatureTests.VerifiedSignature(Signed(result.Value<string>()));
            }

            // SignArrDataAdvanced instead takes an ObjData item with its own type key for each
            // document, so one batch can mix an XML item and a data item.
            string xml = JsonConvert.SerializeObject(new ObjData { data = B64(Encoding.UTF8.GetBytes("<a>1</a>")), type = "21300" });
            string data = JsonConvert.SerializeObject(new ObjData { data = B64(new byte[] { 1, 2, 3 }), type = "21280" });
            JArray advanced = JArray.Parse(signer.SignArrDataAdvanced(new JArray(JsonConvert.SerializeObject(new[] { xml, data }), serial, "false")));
            Assert.True(Xml.Verify(Signed(advanced[0].Value<string>())));
            SignedCms cms = new SignedCms();
            cms.Decode(Signed(advanced[1].Value<string>()));
            cms.CheckSignature(true);
            // Each advanced result also carries the serial of the certificate that signed it.
            Assert.Equal(serial, JObject.Parse(advanced[1].Value<string>())["serial"].Value<string>());

            // An unknown serial gives code 2 in that item's result.
            string unknown = JArray.Parse(signer.SignArrDataAdvanced(new JArray(JsonConvert.SerializeObject(new[] { xml }), "DEAD", "false")))[0].Value<string>();
            Assert.Equal(2, JObject.Parse(unknown)["code"].Value<int>());
        }

        [Fact]
        public void CertificateServicesHandOnTheirParameters()
        {
            string alice = B64(pki.Alice.RawData), bob = B64(pki.Bob.RawData), ca = B64(pki.Ca.RawData);
            // The certificate list includes Alice, whose key is in the store.
            Assert.Contains(pki.Alice.SerialNumber, signer.GetCertInfo(new JArray("true")));
            // A certificate and its issuer, given as base64 or as serials; 0 is the expected
            // result for Alice and the CA.
            Assert.Equal(0, signer.ValidateCertificateBase64(new JArray(alice, ca, "")));
            Assert.Equal(0, signer.ValidateCertificate(new JArray(pki.Alice.SerialNumber, pki.Ca.SerialNumber, "")));
            // A check time of 01/01/2000, before Alice's certificate was valid, gives 2; an empty
            // time gives 0.
            Assert.Equal(2, signer.CheckValidTimeBase64(new JArray(alice, "01/01/2000 00:00:00")));
            Assert.Equal(0, signer.CheckValidTime(new JArray(pki.Alice.SerialNumber, "")));
            Assert.Equal(4, signer.CheckOCSPBase64(new JArray(alice, ca, "http://127.0.0.1:1")));
            Assert.Equal(4, signer.CheckOCSP(new JArray(pki.Alice.SerialNumber, pki.Ca.SerialNumber, "http://127.0.0.1:1")));
            // Bob is listed in ca.crl, giving 2; Alice is not, giving 0.
            Assert.Equal(2, signer.CheckCRLBase64(new JArray(bob, ca, pki.Folder + "/ca.crl", "")));
            Assert.Equal(0, signer.CheckCRL(new JArray(pki.Alice.SerialNumber, pki.Ca.SerialNumber, pki.Folder + "/ca.crl", "")));
            // With only the certificate's serial, ValidateCertificate returns 1.
            Assert.Equal(1, signer.ValidateCertificate(new JArray(pki.Alice.SerialNumber)));
            // This value, passed outside Ui.Run, gives 0; Alice's certificate, run through Ui.Run
            // with the answer OK, gives 1.
            Assert.Equal(0, signer.ShowCertificateViewer(new JArray("bm90IGEgY2VydA==")));
            int shown = 0;
            Ui.Run(() => shown = signer.ShowCertificateViewer(new JArray(alice)), "OK");
            Assert.Equal(1, shown);
        }

        [Fact]
        public void SettingsAreKeptAndTheTokenCounted()
        {
            // LANGUAGE is static, so the old value is saved and put back right after the checks,
            // letting later tests see the language they started with.
            string language = DocumentSigner.LANGUAGE;
            Assert.Contains("\"code\":1", signer.SetLanguage(new JArray("vi")));
            Assert.Equal("vi", DocumentSigner.LANGUAGE);
            DocumentSigner.LANGUAGE = language;
            // An empty parameter array gives code -1.
            Assert.Contains("\"code\":-1", signer.SetLanguage(new JArray()));

            // Each setter takes true or false as text and sets a static flag on DocumentSigner or
            // CertificateHandle; the test leaves all three false.
            signer.SetGetCertFromUsbToken(new JArray("true"));
            signer.SetGetCertByPkcs11(new JArray("true"));
            signer.SetShowCertListDialog(new JArray("true"));
            Assert.True(DocumentSigner.GetCertOnlyFromToken && DocumentSigner.GetCertByPkcs11 && CertificateHandle.ShowCertListDialog);
            signer.SetGetCertFromUsbToken(new JArray("false"));
            signer.SetGetCertByPkcs11(new JArray("false"));
            signer.SetShowCertListDialog(new JArray("false"));
            Assert.False(DocumentSigner.GetCertOnlyFromToken || DocumentSigner.GetCertByPkcs11 || CertificateHandle.ShowCertListDialog);

            // CheckToken is expected to return 2 with the fixture's SoftHSM token set up and every
            // switch off.
            Assert.Equal(2, signer.CheckToken());
        }

        [Fact]
        public void ScanLandsInTheScanFolderWhereTheFileServicesFindIt()
        {
            // SCANNER_PAGES is set from Ui.Pages(2); the scanned file must then be a two-page PDF.
            Environment.SetEnvironmentVariable("SCANNER_PAGES", Ui.Pages(2));
            string result = null;
            // Scan gets 1.1 as its parameter, and the dialogs are answered Scan and then No.
            Ui.Run(() => result = new ScanProcessing().Scan(new JArray("1.1")), "Scan", "No");
            Assert.Equal(1, JObject.Parse(result)["code"].Value<int>());
            // The reported path may use backslashes, so they become slashes before the file name
            // is taken.
            string scanned = Path.GetFileName(JObject.Parse(result)["path"].Value<string>().Replace('\\', '/'));

            Scanner scanner = new Scanner();
            // GetAllFiles lists full paths, and exactly one must have the scanned file's name.
            string file = JArray.Parse(scanner.GetAllFiles(new JArray())).Values<string>().Single(f => Path.GetFileName(f) == scanned);
            Assert.Equal(2, new PdfReader(file).NumberOfPages);
            // HandleFile(null) lists the file; given a list that already holds it, it leaves that
            // file out.
            Assert.Contains(file, scanner.HandleFile(null));
            Assert.DoesNotContain(file, scanner.HandleFile(new List<string> { file }));
            // The preview data is the whole file in base64, and GetDataScanned returns the same
            // JSON.
            Assert.Equal(B64(File.ReadAllBytes(file)), JObject.Parse(scanner.GetFilePreview(new JArray(file)))["data"].Value<string>());
            Assert.Equal(scanner.GetFilePreview(new JArray(file)), new ScanProcessing().GetDataScanned(new JArray(file)));
            Assert.Contains("\"code\":-1", scanner.OpenDocument(new JArray(file + ".missing")));

            // The desktop's opener, as a script that records what it was asked to open.
            string opener = Ui.TempFolder();
            // The script writes its first argument to the file opened, so the test can see which
            // path it was given.
            File.WriteAllText(opener + "/xdg-open", "#!/bin/sh\necho \"$1\" > " + opener + "/opened\n");
            Process.Start("chmod", "+x " + opener + "/xdg-open").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The script's folder is first on PATH only around the OpenDocument call and is
            // restored right after it.
            Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
            Assert.Contains("\"code\":1", scanner.OpenDocument(new JArray(file)));
            Environment.SetEnvironmentVariable("PATH", path);
            // The opener may finish after OpenDocument returns, so the test waits up to about 5
            // seconds for its record.
            for (int i = 0; i < 50 && !File.Exists(opener + "/opened"); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(file, File.ReadAllText(opener + "/opened").Trim());
        }

        [Fact]
        public void ChooseFileGivesTheChosenFilesData()
        {
            string file = Path.Combine(Ui.TempFolder(), "chosen.txt");
            File.WriteAllText(file, "chosen");
            string result = null;
            // The first answer gives the dialog the path as typed text, and Open takes it; the
            // result carries the file's contents in base64 under data.baseData.
            Ui.Run(() => result = signer.ChooseFile(), "type:" + file, "Open");
            Assert.Equal(B64(Encoding.UTF8.GetBytes("chosen")), JObject.Parse(result)["data"]["baseData"].Value<string>());
            Ui.Run(() => result = signer.ChooseFile(), "Cancel");
            // After Cancel, the data field is null.
            Assert.Equal(JTokenType.Null, JObject.Parse(result)["data"].Type);
        }

        [Fact]
        public void ConvertOfficeToPdfLeavesThePdfBesideTheDocument()
        {
            byte[] signedDocx;
            // The document converted is one signed with Alice's certificate, fetched by serial
            // through CertificateHandle.
            new Office(DocumentSignatureTests.Docx()).Sign(out signedDocx, new CertificateHandle().GetCertificate(pki.Alice.SerialNumber));
            string docx = Path.Combine(Ui.TempFolder(), "letter.docx");
            File.WriteAllBytes(docx, signedDocx);

            // With an empty second parameter, the PDF is written beside the document under the
            // same name with .pdf, and baseData holds that path rather than the file's contents.
            JObject result = JObject.Parse(signer.ConvertOfficeToPdf(new JArray(docx, "")));
            Assert.Equal(Path.ChangeExtension(docx, ".pdf"), result["data"]["baseData"].Value<string>());
            Assert.Equal(1, new PdfReader(Path.ChangeExtension(docx, ".pdf")).NumberOfPages);
            // A missing source, no parameters, or an empty source each give code -1.
            Assert.Contains("\"code\":-1", signer.ConvertOfficeToPdf(new JArray(docx + ".missing", "")));
            Assert.Contains("\"code\":-1", signer.ConvertOfficeToPdf(new JArray()));
            Assert.Contains("\"code\":-1", signer.ConvertOfficeToPdf(new JArray("", "x.pdf")));
        }
    }
}
