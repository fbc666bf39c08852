/*
 * Holds the digest and signature method settings as strings; construction sets the digest to
 * SHA-256's OID and leaves SignatureMethod null.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
namespace PrivoRio.Signatures
{
    public class DataSigner
    {
        public string DigestAlgorithm { get; set; }
        public string SignatureMethod { get; set; }

        public DataSigner()
        {

            DigestAlgorithm = CryptoConfig.MapNameToOID(DataHashAlgorithm.SHA256);
        }
    }
}
