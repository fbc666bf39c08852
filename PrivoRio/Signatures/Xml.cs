using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// Enveloped XML-DSig (RSA-SHA256) over a whole XML document, with the signer's certificate in KeyInfo.
    /// </summary>
    public class Xml
    {
        private readonly byte[] data;

        public Xml(byte[] data)
        {
            this.data = data;
        }

        private static XmlDocument Load(byte[] data)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(new MemoryStream(data));
            return document;
        }

        /// <returns>0 signed, 2 no certificate, 4 failed.</returns>
        public int Sign(out byte[] signedData, X509Certificate2 certificate, XmlSigner signer)
        {
            signedData = null;
            if (certificate == null)
            {
                return 2;
            }
            try
            {
                XmlDocument document = Load(data);
                SignedXml signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                Reference reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.ComputeSignature();
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
                MemoryStream output = new MemoryStream();
                document.Save(output);
                signedData = output.ToArray();
                return 0;
            }
            catch (Exception ex)
            {
                Utils.LOG("Xml.Sign", ex.Message);
                return 4;
            }
        }

        private static SignedXml ReadSignature(XmlDocument document)
        {
            XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count == 0)
            {
                return null;
            }
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signatures[0]);
            return signedXml;
        }

        /// <summary>
        /// True when the document's signature checks out against the certificate in its own KeyInfo.
        /// </summary>
        public static bool Verify(byte[] data)
        {
            try
            {
                XmlDocument document = Load(data);
                SignedXml signedXml = ReadSignature(document);
                X509Certificate2 certificate = GetCertificate(document);
                return signedXml != null && certificate != null && signedXml.CheckSignature(certificate, true);
            }
            catch (Exception ex)
            {
                Utils.LOG("Xml.Verify", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The certificate in the signature's KeyInfo, or null.
        /// </summary>
        public static X509Certificate2 GetCertificate(byte[] data)
        {
            try
            {
                return GetCertificate(Load(data));
            }
            catch (Exception ex)
            {
                Utils.LOG("Xml.GetCertificate", ex.Message);
                return null;
            }
        }

        private static X509Certificate2 GetCertificate(XmlDocument document)
        {
            SignedXml signedXml = ReadSignature(document);
            if (signedXml == null)
            {
                return null;
            }
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
                if (x509Data != null && x509Data.Certificates != null && x509Data.Certificates.Count > 0)
                {
                    return new X509Certificate2((X509Certificate)x509Data.Certificates[0]);
                }
            }
            return null;
        }
    }
}
