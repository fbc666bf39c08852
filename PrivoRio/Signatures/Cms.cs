using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// PKCS#7/CMS signatures of data, and raw RSA signatures of a hash.
    /// </summary>
    public class Cms
    {
        private readonly byte[] data;

        public Cms(byte[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// An attached CMS signature of the data.
        /// </summary>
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
                SignedCms signedCms = new SignedCms(new ContentInfo(data), false);
                signedCms.ComputeSignature(new CmsSigner(certificate), true);
                signedData = signedCms.Encode();
                return 0;
            }
            catch (Exception ex)
            {
                Utils.LOG("Cms.Sign", ex.Message);
                return 4;
            }
        }

        public int Sign(out byte[] signedData)
        {
            return Sign(out signedData, new CertificateHandle().LoadCertificateFromWindowsStore());
        }

        /// <summary>
        /// The RSA PKCS#1 signature of the data, which is a SHA-1 (20 bytes) or SHA-256 (32 bytes) hash.
        /// </summary>
        public int SignHash(out byte[] signedData, X509Certificate2 certificate)
        {
            signedData = null;
            if (certificate == null)
            {
                return 2;
            }
            try
            {
                HashAlgorithmName algorithm = data.Length == 20 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
                if (data.Length != 20 && data.Length != 32)
                {
                    throw new ArgumentException("Not a SHA-1 or SHA-256 hash: " + data.Length + " bytes");
                }
                signedData = certificate.GetRSAPrivateKey().SignHash(data, algorithm, RSASignaturePadding.Pkcs1);
                return 0;
            }
            catch (Exception ex)
            {
                Utils.LOG("Cms.SignHash", ex.Message);
                return 4;
            }
        }
    }
}
