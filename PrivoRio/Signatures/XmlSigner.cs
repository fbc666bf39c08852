namespace PrivoRio.Signatures
{
    /// <summary>
    /// XML signing options from the request.
    /// </summary>
    public class XmlSigner
    {
        public string CertificateSerial { get; set; }
    }
}
