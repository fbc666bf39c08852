/*
 * Finds, lists, picks and checks X509 certificates. Selection reads CurrentUser\My, keeps
 * certificates with a private key, optionally narrows them to hardware keys or to serials present
 * on the PKCS#11 token, then keeps those valid now. Choose returns the first match, or shows a
 * list through ShowDialog on an STA thread. The validation methods come in pairs taking store
 * serials or Base64 DER. Each runs through Check, which turns any exception into 1, and uses
 * BouncyCastle for signature, OCSP and CRL work. ShowCertListDialog is static, so one setting
 * governs every instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using PrivoRio.Common;
using PrivoRio.Token;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// The user's certificates are those in CurrentUser\My with a private key; a usable one is also
    /// valid now. Serial numbers compare as hex, case and spaces ignored.
    /// </summary>
    public class CertificateHandle
    {
        /// <summary>
        /// One format serves display, JSON output and ParseTime input, and the invariant culture
        /// makes text come out and parse the same under any regional settings.
        /// </summary>
        private const string DATE_FORMAT = "dd/MM/yyyy HH:mm:ss";

        /// <summary>
        /// When set and several certificates qualify, the user picks one from a list.
        /// </summary>
        public static bool ShowCertListDialog { get; set; }

        /// <summary>
        /// Spaces are dropped on both sides and case is ignored, so "0a 1B" matches "0A1B"; a null
        /// serial never matches.
        /// </summary>
        private static bool SameSerial(X509Certificate2 certificate, string serial)
        {
            return serial != null && string.Equals(certificate.SerialNumber.Replace(" ", ""), serial.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsValidAt(X509Certificate2 certificate, DateTime time)
        {
            // Both ends are inclusive, so a time exactly equal to NotAfter still counts as valid.
            return certificate.NotBefore <= time && time <= certificate.NotAfter;
        }

        private static List<X509Certificate2> StoreCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // ToList materialises the certificates before the finally closes the store, so
                // callers never enumerate a closed store.
                return store.Certificates.Cast<X509Certificate2>().ToList();
            }
            finally
            {
                store.Close();
            }
        }

        private static bool IsOnHardware(X509Certificate2 certificate)
        {
            try
            {
                // Only CSP keys expose container info; a key that is not ICspAsymmetricAlgorithm
                // makes the cast throw, and that or any other failure counts as not on hardware.
                CspKeyContainerInfo info = ((ICspAsymmetricAlgorithm)certificate.PrivateKey).CspKeyContainerInfo;
                // Either flag is enough: a removable container counts the same as a hardware
                // device.
                return info.HardwareDevice || info.Removable;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <param name="onlyToken">Only keys on a hardware token.</param>
        /// <param name="byPkcs11">Only the certificates on the PKCS#11 token; the store copy holds the key.</param>
        private static List<X509Certificate2> UserCertificates(bool onlyToken, bool byPkcs11)
        {
            // Certificates without a private key can never sign, so they are dropped before any
            // other filter.
            IEnumerable<X509Certificate2> certificates = StoreCertificates().Where(c => c.HasPrivateKey);
            if (onlyToken)
            {
                certificates = certificates.Where(IsOnHardware);
            }
            if (byPkcs11)
            {
                // The token is read once per call, and a store certificate is kept only when some
                // token certificate has the same serial under SameSerial.
                List<X509Certificate2> onToken = new Pkcs11CryptoToken(null).GetCertificates();
                certificates = certificates.Where(c => onToken.Any(t => SameSerial(c, t.SerialNumber)));
            }
            // ToList runs the deferred filters once here, so IsOnHardware and the token comparison
            // are not repeated on each later enumeration.
            return certificates.ToList();
        }

        private static List<X509Certificate2> UsableCertificates(bool onlyToken, bool byPkcs11)
        {
            // Validity is tested against the local clock at the moment of the call.
            return UserCertificates(onlyToken, byPkcs11).Where(c => IsValidAt(c, DateTime.Now)).ToList();
        }

        /// <summary>
        /// The store certificate with that serial, or null.
        /// </summary>
        public X509Certificate2 GetCertificate(string serial)
        {
            // Unlike the other overloads, this one applies no private-key, validity or token
            // filter; FromStore relies on it.
            return StoreCertificates().FirstOrDefault(c => SameSerial(c, serial));
        }

        /// <param name="result">How many usable certificates were found.</param>
        public X509Certificate2 GetCertificate(string serial, ref int result, string language, bool onlyToken, bool byPkcs11)
        {
            List<X509Certificate2> usable = UsableCertificates(onlyToken, byPkcs11);
            // result counts all usable certificates, not the matches: with three usable and none
            // matching the serial, result is 3 and null is returned.
            result = usable.Count;
            return usable.FirstOrDefault(c => SameSerial(c, serial));
        }

        /// <summary>
        /// Picks among the usable certificates with one of the serials.
        /// </summary>
        public X509Certificate2 GetCertificate(List<string> serials, out int result, string language)
        {
            // A certificate matching any serial in the list is kept, and the token filters are
            // off. The list must not be null.
            List<X509Certificate2> usable = UsableCertificates(false, false).Where(c => serials.Any(s => SameSerial(c, s))).ToList();
            result = usable.Count;
            return Choose(usable, language);
        }

        public X509Certificate2 LoadCertificateFromWindowsStore(out int result, string language, bool onlyToken, bool byPkcs11)
        {
            List<X509Certificate2> usable = UsableCertificates(onlyToken, byPkcs11);
            // result is set before Choose, so it holds the count even when the user cancels and
            // null comes back.
            result = usable.Count;
            return Choose(usable, language);
        }

        /// <summary>
        /// The usable certificate, picked by the user when several qualify and ShowCertListDialog is set;
        /// null when there is none or the user cancels.
        /// </summary>
        public X509Certificate2 LoadCertificateFromWindowsStore()
        {
            int result;
            return LoadCertificateFromWindowsStore(out result, null, false, false);
        }

        private static X509Certificate2 Choose(List<X509Certificate2> certificates, string language)
        {
            // With no certificates FirstOrDefault gives null; with one, or with the dialog off,
            // the first in store order is taken without asking.
            if (certificates.Count < 2 || !ShowCertListDialog)
            {
                return certificates.FirstOrDefault();
            }
            // Any language other than "vi", null included, gives English labels.
            bool vi = language == "vi";
            ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
            list.Columns.Add(vi ? "Chủ thể" : "Subject", 220);
            list.Columns.Add(vi ? "Nhà phát hành" : "Issuer", 180);
            list.Columns.Add(vi ? "Hiệu lực đến" : "Valid to", 130);
            foreach (X509Certificate2 certificate in certificates)
            {
                // GetNameInfo with false reads the subject's simple name and with true the
                // issuer's.
                list.Items.Add(new ListViewItem(new[] { certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.GetNameInfo(X509NameType.SimpleName, true), certificate.NotAfter.ToString(DATE_FORMAT, CultureInfo.InvariantCulture) }));
            }
            // At least two items exist here, so index 0 is there, and preselecting it lets OK
            // accept at once.
            list.Items[0].Selected = true;
            DialogResult answer = ShowDialog(vi ? "Chọn chứng thư số" : "Choose a certificate", list, vi ? "Đồng ý" : "OK", vi ? "Hủy" : "Cancel");
            // Row indices line up with certificates because items were added in the same order;
            // Cancel or closing the window returns null.
            return answer == DialogResult.OK && list.SelectedIndices.Count == 1 ? certificates[list.SelectedIndices[0]] : null;
        }

        /// <summary>
        /// Shows a small window with the content and buttons (the first accepts, the second cancels) on
        /// its own STA thread, as the callers run on background threads, and waits for it to close.
        /// </summary>
        private static DialogResult ShowDialog(string title, Control content, params string[] buttons)
        {
            // The dialog thread writes answer, and the Join below ensures that write is done
            // before it is read.
            DialogResult answer = DialogResult.None;
            Thread thread = new Thread(() =>
            {
                using (Form form = new Form { Text = title, Width = 560, Height = 280, StartPosition = FormStartPosition.CenterScreen, TopMost = true })
                {
                    FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        // Only the first button accepts and any other cancels; the right-to-left
                        // flow puts the first button at the right edge.
                        panel.Controls.Add(new Button { Text = buttons[i], DialogResult = i == 0 ? DialogResult.OK : DialogResult.Cancel });
                    }
                    form.Controls.Add(content);
                    form.Controls.Add(panel);
                    // Enter presses the first button.
                    form.AcceptButton = (IButtonControl)panel.Controls[0];
                    answer = form.ShowDialog();
                }
            });
            // Windows Forms dialogs need a single-threaded apartment, which a background caller's
            // thread may not have.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join blocks the caller until the window closes.
            thread.Join();
            return answer;
        }

        /// <summary>
        /// One JSON object per user certificate: serial, subject, issuer, validFrom, validTo and base64 (DER).
        /// </summary>
        public string GetCertInfo(string language, bool onlyValid, bool byPkcs11)
        {
            // The hardware-only filter is off here while byPkcs11 still applies; onlyValid filters
            // by the current local time.
            return JsonConvert.SerializeObject(UserCertificates(false, byPkcs11).Where(c => !onlyValid || IsValidAt(c, DateTime.Now)).Select(c => new
            {
                serial = c.SerialNumber,
                subject = c.Subject,
                issuer = c.Issuer,
                validFrom = c.NotBefore.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                validTo = c.NotAfter.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                base64 = Convert.ToBase64String(c.RawData)
            }));
        }

        /// <summary>
        /// Makes the next use of the key ask for the PIN again.
        /// </summary>
        public void ClearPINCache(X509Certificate2 cert)
        {
            try
            {
                if (cert != null && cert.HasPrivateKey)
                {
                    cert.PrivateKey.Dispose();
                }
                // PKCS#11 logout is tried only when a PKCS11_LIBRARY setting is present. Any
                // failure is logged and swallowed, so the caller gets no signal.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PKCS11_LIBRARY"]))
                {
                    new Pkcs11CryptoToken(null).Logout();
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("ClearPINCache", ex.Message);
            }
        }

        /// <returns>1 when shown, 0 when the input is not a certificate.</returns>
        public static int ShowCertificateViewer(string certBase64)
        {
            X509Certificate2 certificate;
            try
            {
                // Bad Base64 or bytes that are not a certificate land in the catch and give 0
                // rather than an exception.
                certificate = new X509Certificate2(Convert.FromBase64String(certBase64));
            }
            catch (Exception ex)
            {
                Utils.LOG("ShowCertificateViewer", ex.Message);
                return 0;
            }
            TextBox details = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            details.Text = string.Join(Environment.NewLine,
                "Subject: " + certificate.Subject,
                "Issuer: " + certificate.Issuer,
                "Serial number: " + certificate.SerialNumber,
                "Valid from: " + certificate.NotBefore.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                "Valid to: " + certificate.NotAfter.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                "Thumbprint: " + certificate.Thumbprint);
            // The viewer has only an OK button, so its result is not needed.
            ShowDialog("Certificate", details, "OK");
            return 1;
        }

        // Validation. The plain forms take serial numbers of store certificates, the *Base64 forms the
        // certificates in Base64 DER; a time is "dd/MM/yyyy HH:mm:ss", empty for now. 0 is good, 1 bad input.

        private X509Certificate2 FromStore(string serial)
        {
            // Unlike GetCertificate, a missing serial throws here, and Check turns that into 1.
            X509Certificate2 certificate = GetCertificate(serial);
            if (certificate == null)
            {
                throw new ArgumentException("No certificate with serial " + serial);
            }
            return certificate;
        }

        private static X509Certificate2 FromBase64(string der)
        {
            return new X509Certificate2(Convert.FromBase64String(der));
        }

        private static DateTime ParseTime(string time)
        {
            // Null or empty means now; any other text must match DATE_FORMAT exactly, day first on
            // a 24-hour clock, or ParseExact throws and Check reports 1.
            return string.IsNullOrEmpty(time) ? DateTime.Now : DateTime.ParseExact(time, DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        private static Org.BouncyCastle.X509.X509Certificate ToBouncyCastle(X509Certificate2 certificate)
        {
            // Conversion goes through the DER bytes, which BouncyCastle needs for signature, OCSP
            // and CRL checks.
            return new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificate.RawData);
        }

        private static int Check(string name, Func<int> check)
        {
            try
            {
                // Every public check passes through here, so bad input, a missing certificate, a
                // parse error or any unexpected failure all read as 1. Codes 2 to 4 come only from
                // the check itself.
                return check();
            }
            catch (Exception ex)
            {
                Utils.LOG(name, ex.Message);
                return 1;
            }
        }

        /// <returns>2 when the certificate is not valid at that time.</returns>
        public int CheckValidTime(string cert, string time)
        {
            return Check("CheckValidTime", () => ValidTime(FromStore(cert), time));
        }

        public int CheckValidTimeBase64(string cert, string time)
        {
            return Check("CheckValidTime", () => ValidTime(FromBase64(cert), time));
        }

        private static int ValidTime(X509Certificate2 certificate, string time)
        {
            // Yields 0 or 2.
            return IsValidAt(certificate, ParseTime(time)) ? 0 : 2;
        }

        /// <returns>2 not valid at that time, 3 not signed by the issuer.</returns>
        public int ValidateCertificate(string cert, string issuer, string time)
        {
            return Check("ValidateCertificate", () => Validate(FromStore(cert), FromStore(issuer), time));
        }

        public int ValidateCertificateBase64(string cert, string issuer, string time)
        {
            return Check("ValidateCertificate", () => Validate(FromBase64(cert), FromBase64(issuer), time));
        }

        private static int Validate(X509Certificate2 certificate, X509Certificate2 issuer, string time)
        {
            // Time is checked first, so an expired certificate reports 2 even if its signature is
            // also wrong.
            if (ValidTime(certificate, time) != 0)
            {
                return 2;
            }
            try
            {
                // Verify throws a GeneralSecurityException when the issuer's key did not sign the
                // certificate; other exceptions reach Check and give 1.
                ToBouncyCastle(certificate).Verify(ToBouncyCastle(issuer).GetPublicKey());
                return 0;
            }
            catch (Org.BouncyCastle.Security.GeneralSecurityException)
            {
                return 3;
            }
        }

        /// <summary>
        /// Asks the OCSP responder at url, or at the certificate's own OCSP address when url is empty.
        /// </summary>
        /// <returns>2 revoked, 3 unknown, 4 no answer.</returns>
        public int CheckOCSP(string cert, string issuer, string url)
        {
            return Check("CheckOCSP", () => Ocsp(FromStore(cert), FromStore(issuer), url));
        }

        public int CheckOCSPBase64(string cert, string issuer, string url)
        {
            return Check("CheckOCSP", () => Ocsp(FromBase64(cert), FromBase64(issuer), url));
        }

        private static int Ocsp(X509Certificate2 certificate, X509Certificate2 issuer, string url)
        {
            Org.BouncyCastle.X509.X509Certificate bcCertificate = ToBouncyCastle(certificate);
            Org.BouncyCastle.X509.X509Certificate bcIssuer = ToBouncyCastle(issuer);
            if (string.IsNullOrEmpty(url))
            {
                // With no url, the first OCSP entry of the Authority Information Access extension
                // is used. A certificate lacking that extension or entry throws, giving 1.
                url = AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(bcCertificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess)))
                    .GetAccessDescriptions().First(a => a.AccessMethod.Equals(AccessDescription.IdADOcsp)).AccessLocation.Name.ToString();
            }
            OcspReqGenerator generator = new OcspReqGenerator();
            // The request identifies the certificate by SHA-1 hashes of the issuer's name and key
            // plus the certificate serial.
            generator.AddRequest(new CertificateID(CertificateID.HashSha1, bcIssuer, bcCertificate.SerialNumber));
            byte[] request = generator.Generate().GetEncoded();
            BasicOcspResp answer;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/ocsp-request";
                    // If the response status is not successful, the response object is null, and
                    // the Verify call below then fails inside this try and gives 4.
                    answer = (BasicOcspResp)new OcspResp(client.UploadData(url, request)).GetResponseObject();
                }
                // The answer counts when the issuer signed it, or a responder whose certificate the issuer signed.
                if (!answer.Verify(bcIssuer.GetPublicKey()) && !answer.GetCerts().Any(c => c.IsSignatureValid(bcIssuer.GetPublicKey()) && answer.Verify(c.GetPublicKey())))
                {
                    throw new InvalidOperationException("The OCSP answer is not signed for the issuer");
                }
            }
            catch (Exception ex)
            {
                // Network errors, malformed answers and signature failures all report 4.
                Utils.LOG("CheckOCSP", url + ": " + ex.Message);
                return 4;
            }
            // Takes the response whose serial matches the certificate; if none matches, First
            // throws and Check gives 1.
            object status = answer.Responses.First(r => r.GetCertID().SerialNumber.Equals(bcCertificate.SerialNumber)).GetCertStatus();
            // CertificateStatus.Good gives 0 and RevokedStatus gives 2; any other status, such as
            // unknown, gives 3.
            return status == CertificateStatus.Good ? 0 : status is RevokedStatus ? 2 : 3;
        }

        /// <summary>
        /// Checks the CRL at url (http, or a file path), or at the certificate's own distribution point
        /// when url is empty.
        /// </summary>
        /// <returns>2 revoked at that time, 3 bad CRL signature, 4 no CRL.</returns>
        public int CheckCRL(string cert, string issuer, string url, string time)
        {
            return Check("CheckCRL", () => Crl(FromStore(cert), FromStore(issuer), url, time));
        }

        public int CheckCRLBase64(string cert, string issuer, string url, string time)
        {
            return Check("CheckCRL", () => Crl(FromBase64(cert), FromBase64(issuer), url, time));
        }

        private static int Crl(X509Certificate2 certificate, X509Certificate2 issuer, string url, string time)
        {
            Org.BouncyCastle.X509.X509Certificate bcCertificate = ToBouncyCastle(certificate);
            // The time is parsed before any download, so a badly formatted time gives 1 without
            // network access.
            DateTime at = ParseTime(time);
            if (string.IsNullOrEmpty(url))
            {
                // With no url, the first general name across all distribution points is used. A
                // certificate without the extension throws, giving 1.
                url = CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(bcCertificate.GetExtensionValue(X509Extensions.CrlDistributionPoints)))
                    .GetDistributionPoints().SelectMany(p => GeneralNames.GetInstance(p.DistributionPointName.Name).GetNames()).First().Name.ToString();
            }
            X509Crl crl;
            try
            {
                // A url starting with "http", https included, is downloaded; anything else is read
                // as a local file path.
                byte[] data = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new WebClient().DownloadData(url) : System.IO.File.ReadAllBytes(url);
                crl = new X509CrlParser().ReadCrl(data);
                // A null parse result is turned into an exception, so it counts as no CRL and
                // reports 4.
                if (crl == null)
                {
                    throw new System.IO.InvalidDataException("Not a CRL");
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("CheckCRL", url + ": " + ex.Message);
                return 4;
            }
            try
            {
                // A CRL not signed by the issuer's key reports 3 before revocation is looked at.
                crl.Verify(ToBouncyCastle(issuer).GetPublicKey());
            }
            catch (Org.BouncyCastle.Security.GeneralSecurityException)
            {
                return 3;
            }
            X509CrlEntry entry = crl.GetRevokedCertificate(bcCertificate.SerialNumber);
            // Revocation counts only if it happened at or before the time asked. A certificate
            // revoked after that time gives 0, since it was still good then.
            return entry != null && entry.RevocationDate.ToLocalTime() <= at ? 2 : 0;
        }
    }
}
