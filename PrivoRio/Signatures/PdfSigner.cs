namespace PrivoRio.Signatures
{
    /// <summary>
    /// PDF signing options from the request: the certificate, and the page and rectangle (in points)
    /// of a visible signature; page 0 signs invisibly.
    /// </summary>
    public class PdfSigner
    {
        public string CertificateSerial { get; set; }

        public int page { get; set; }

        public int llx { get; set; }

        public int lly { get; set; }

        public int urx { get; set; }

        public int ury { get; set; }
    }
}
