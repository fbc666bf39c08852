extern alias lgpl;
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using lgpl::iTextSharp.text;
using lgpl::iTextSharp.text.pdf;
using PrivoRio.Signatures;
using Xunit;

namespace Tests
{
    [Collection("pki")]
    public class DocumentSignatureTests
    {
        private readonly Pki pki;
        private readonly X509Certificate2 alice;

        public DocumentSignatureTests(Pki pki)
        {
            this.pki = pki;
            alice = new CertificateHandle().GetCertificate(pki.Alice.SerialNumber);
        }

        /// <summary>
        /// Two A4 pages, so a signature can be placed on a page other than the first.
        /// </summary>
        public static byte[] TwoPagePdf()
        {
            MemoryStream stream = new MemoryStream();
            Document document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, stream);
            document.Open();
            document.Add(new Paragraph("page one"));
            document.NewPage();
            document.Add(new Paragraph("page two"));
            // Closing the document finishes the PDF and closes the stream; ToArray still works on
            // a closed MemoryStream.
            document.Close();
            return stream.ToArray();
        }

        /// <summary>
        /// One part, tied to the package by the officeDocument relationship that marks it as the
        /// main document.
        /// </summary>
        public static byte[] Docx()
        {
            MemoryStream stream = new MemoryStream();
            // The package is only written to the stream when it is disposed, so ToArray must come
            // after this block.
            using (Package package = Package.Open(stream, FileMode.Create))
            {
                PackagePart document = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                using (StreamWriter writer = new StreamWriter(document.GetStream()))
                {
                    writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hello office</w:t></w:r></w:p></w:body></w:document>");
                }
                package.CreateRelationship(document.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
            return stream.ToArray();
        }

        /// <summary>The position of the document's one signature, [page, llx, lly, urx, ury], once it verifies.</summary>
        public static float[] VerifiedSignature(byte[] pdf)
        {
            AcroFields fields = new PdfReader(pdf).AcroFields;
            // Single fails the test unless there is exactly one signature field.
            string name = fields.GetSignatureNames().Cast<string>().Single();
            Assert.True(fields.VerifySignature(name).Verify());
            // Each widget gives five numbers, page, llx, lly, urx, ury, so Take(5) keeps the first
            // widget only.
            return fields.GetFieldPositions(name).Take(5).ToArray();
        }

        [Fact]
        public void PdfSignatureStandsAtTheGivenRectangleOrIsInvisible()
        {
            byte[] signed;
            // Page 2 with the box from (100, 100) to (300, 160) must come back unchanged.
            Assert.Equal(0, new Pdf(TwoPagePdf()).Sign(out signed, alice, new PdfSigner { page = 2, llx = 100, lly = 100, urx = 300, ury = 160 }));
            Assert.Equal(new float[] { 2, 100, 100, 300, 160 }, VerifiedSignature(signed));

            Assert.Equal(0, new Pdf(TwoPagePdf()).Sign(out signed, alice, null));
            float[] position = VerifiedSignature(signed);
            // With no signer the field has no width: llx equals urx.
            Assert.Equal(position[1], position[3]);
        }

        [Fact]
        public void PdfSignatureOnMultiplePagesShowsItsAppearanceOnEach()
        {
            byte[] signed;
            Assert.Equal(0, new Pdf(TwoPagePdf()).SignMultiplePages(out signed, alice, new PdfSigner { page = 1, llx = 100, lly = 100, urx = 300, ury = 160 }));
            // The one field stands on page 1.
            Assert.Equal(new float[] { 1, 100, 100, 300, 160 }, VerifiedSignature(signed));
            // "1 0 0 1 100 100 cm" moves the origin to (100, 100), so page 2 draws the appearance
            // at the same place.
            Assert.Contains("1 0 0 1 100 100 cm", Encoding.ASCII.GetString(new PdfReader(signed).GetPageContent(2)));
        }

        [Fact]
        public void OfficeSignatureChecksOutAndItsManifestMatchesTheParts()
        {
            byte[] signed;
            Assert.Equal(0, new Office(Docx()).Sign(out signed, alice));
            using (Package package = Package.Open(new MemoryStream(signed)))
            {
                // Whitespace is part of what was digested; dropping it would break the check.
                XmlDocument signature = new XmlDocument { PreserveWhitespace = true };
                signature.Load(package.GetPart(new Uri("/_xmlsignatures/sig1.xml", UriKind.Relative)).GetStream());
                SignedXml signedXml = new SignedXml(signature);
                signedXml.LoadXml(signature.DocumentElement);
                // True checks only the signature, not the certificate chain.
                Assert.True(signedXml.CheckSignature(pki.Alice, true));

                // Only references whose URI starts with "/" name package parts; the others point
                // inside the signature.
                XmlElement[] parts = signature.GetElementsByTagName("Reference").Cast<XmlElement>().Where(r => r.GetAttribute("URI").StartsWith("/")).ToArray();
                Assert.Contains(parts, r => r.GetAttribute("URI").StartsWith("/word/document.xml?ContentType="));
                foreach (XmlElement part in parts)
                {
                    // The URI carries "?ContentType=...", which is cut off to get the part name.
                    Stream content = package.GetPart(new Uri(part.GetAttribute("URI").Split('?')[0], UriKind.Relative)).GetStream();
                    // Each digest must be the base64 SHA-256 of the part's bytes as stored.
                    Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(content)), part["DigestValue"].InnerText);
                }
            }
        }

        [Fact]
        public void SigningWithoutCertificateOrOtherBytesFails()
        {
            byte[] signed;
            // A missing certificate gives 2.
            Assert.Equal(2, new Pdf(TwoPagePdf()).Sign(out signed, null, null));
            // Bytes that are not a PDF give 4.
            Assert.Equal(4, new Pdf(new byte[] { 1, 2, 3 }).Sign(out signed, alice, null));
            Assert.Equal(2, new Office(Docx()).Sign(out signed, null));
            // Bytes that are not a package give 4 as well.
            Assert.Equal(4, new Office(new byte[] { 1, 2, 3 }).Sign(out signed, alice));
        }
    }
}
