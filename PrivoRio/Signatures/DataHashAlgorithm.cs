/*
 * String constants naming hash algorithms; DataSigner maps SHA256 to its OID.
 */
using Newtonsoft.Json;

namespace PrivoRio.Signatures
{
    public class DataHashAlgorithm
    {
        public const string SHA1 = "SHA1";
        public const string SHA256 = "SHA256";
    }
}
