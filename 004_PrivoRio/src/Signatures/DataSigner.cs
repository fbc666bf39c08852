using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using PrivoRio.CertManagers;
using VnptHashSignatures.Interface;
using VnptHashSignatures.Common;
using PrivoRio.Helpers;
namespace PrivoRio.Signatures
{
    public class DataSigner
    {
        public string DigestAlgorithm { get; set; }
        public string SignatureMethod { get; set; }

        public DataSigner()
        {

            DigestAlgorithm = CryptoConfig.MapNameToOID(DataHashAlogrithm.SHA1);
        }
    }
}
