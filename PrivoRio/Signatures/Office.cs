/*
 * Signs an Office package in memory. The input bytes are copied into a stream and opened as a
 * package, and an origin part is added and related from the root. Next comes a package Object with
 * per-part digests and a signing-time property, signed with the certificate's RSA key. The
 * Signature is stored as sig1.xml, related from the origin. Closing the package writes every new
 * part back into the stream, whose bytes become the result. Any failure is logged and gives 4.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// OPC package signatures of Office documents (docx, xlsx, pptx): /_xmlsignatures/sig1.xml signs a
    /// package Object whose Manifest holds the SHA-256 digest of every part, reached from the package
    /// through an origin part.
    /// </summary>
    public class Office
    {
        /// <summary>
        /// Readers find the signature by following these exact relationship types from the package
        /// root through the origin part.
        /// </summary>
        private const string ORIGIN_RELATIONSHIP = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SIGNATURE_RELATIONSHIP = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        private const string OPC_SIGNATURE_NAMESPACE = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private readonly byte[] data;

        public Office(byte[] data)
        {
            this.data = data;
        }

        /// <returns>0 signed, 2 no certificate, 4 failed.</returns>
        public int Sign(out byte[] signedData, X509Certificate2 certificate)
        {
            signedData = null;
            if (certificate == null)
            {
                return 2;
            }
            try
            {
                // A growable MemoryStream is needed because new parts are written back into it;
                // the input array itself is left untouched.
                MemoryStream stream = new MemoryStream();
                stream.Write(data, 0, data.Length);
                using (Package package = Package.Open(stream, FileMode.Open, FileAccess.ReadWrite))
                {
                    if (!package.GetParts().Any())
                    {
                        // Mono opens bytes that are not a package as a new, empty one.
                        throw new InvalidDataException("Not an Office package");
                    }
                    // CreatePart fails when origin.sigs already exists, so a package that already
                    // carries one ends in 4.
                    PackagePart origin = package.CreatePart(new Uri("/_xmlsignatures/origin.sigs", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-origin");
                    package.CreateRelationship(origin.Uri, TargetMode.Internal, ORIGIN_RELATIONSHIP);

                    XmlDocument document = new XmlDocument();
                    XmlElement packageObject = document.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
                    XmlElement manifest = (XmlElement)packageObject.AppendChild(document.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl));
                    // Parts under /_xmlsignatures/ are skipped, so the origin part just created is
                    // not digested. Each URI carries its content type as a query, such as
                    // /word/document.xml?ContentType= followed by that part's type.
                    foreach (PackagePart part in package.GetParts().Where(p => !p.Uri.ToString().StartsWith("/_xmlsignatures/")))
                    {
                        XmlElement reference = document.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl);
                        reference.SetAttribute("URI", part.Uri + "?ContentType=" + part.ContentType);
                        XmlElement digestMethod = (XmlElement)reference.AppendChild(document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl));
                        digestMethod.SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
                        using (Stream content = part.GetStream(FileMode.Open, FileAccess.Read))
                        {
                            // The digest covers the part's stored bytes and is written in Base64.
                            reference.AppendChild(document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl)).InnerText = Convert.ToBase64String(SHA256.Create().ComputeHash(content));
                        }
                        manifest.AppendChild(reference);
                    }
                    XmlElement properties = (XmlElement)packageObject.AppendChild(document.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl));
                    XmlElement property = (XmlElement)properties.AppendChild(document.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl));
                    property.SetAttribute("Id", "idSignatureTime");
                    // Target names the Signature Id set below, tying this time to the signature.
                    property.SetAttribute("Target", "#SignatureIdValue");
                    XmlElement time = (XmlElement)property.AppendChild(document.CreateElement("mdssi", "SignatureTime", OPC_SIGNATURE_NAMESPACE));
                    time.AppendChild(document.CreateElement("mdssi", "Format", OPC_SIGNATURE_NAMESPACE)).InnerText = "YYYY-MM-DDThh:mm:ssTZD";
                    // The value is UTC, and the T and Z in the pattern come out as literal
                    // characters.
                    time.AppendChild(document.CreateElement("mdssi", "Value", OPC_SIGNATURE_NAMESPACE)).InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

                    SignedXml signedXml = new SignedXml { SigningKey = certificate.GetRSAPrivateKey() };
                    signedXml.Signature.Id = "SignatureIdValue";
                    signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                    // Parsed again, so the namespace declarations stand in the nodes that are digested.
                    document.LoadXml(packageObject.OuterXml);
                    // The reparsed root's children, Manifest and SignatureProperties, become an
                    // Object with Id idPackageObject, which the reference below digests by that
                    // Id.
                    signedXml.AddObject(new DataObject { Id = "idPackageObject", Data = document.DocumentElement.ChildNodes });
                    signedXml.AddReference(new Reference("#idPackageObject") { Type = "http://www.w3.org/2000/09/xmldsig#Object", DigestMethod = SignedXml.XmlDsigSHA256Url });
                    signedXml.KeyInfo = new KeyInfo();
                    signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                    // The signature must be computed before sig1.xml is written, since GetXml then
                    // gives the finished Signature element.
                    signedXml.ComputeSignature();

                    PackagePart signature = package.CreatePart(new Uri("/_xmlsignatures/sig1.xml", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
                    // sig1.xml is related from the origin part, not the root, completing the chain
                    // readers follow.
                    origin.CreateRelationship(signature.Uri, TargetMode.Internal, SIGNATURE_RELATIONSHIP);
                    using (Stream content = signature.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        // PreserveWhitespace keeps Save from reformatting the signed XML.
                        XmlDocument signatureDocument = new XmlDocument { PreserveWhitespace = true };
                        signatureDocument.AppendChild(signatureDocument.ImportNode(signedXml.GetXml(), true));
                        signatureDocument.Save(content);
                    }
                }
                // Read only after the using has closed the package, which flushes all new parts
                // into the stream.
                signedData = stream.ToArray();
                return 0;
            }
            catch (Exception ex)
            {
                Utils.LOG("Office.Sign", ex.Message);
                return 4;
            }
        }

        public int Sign(out byte[] signedData)
        {
            // Uses the no-argument LoadCertificateFromWindowsStore, so an empty store or a
            // cancelled list gives a null certificate and 2.
            return Sign(out signedData, new CertificateHandle().LoadCertificateFromWindowsStore());
        }
    }
}
