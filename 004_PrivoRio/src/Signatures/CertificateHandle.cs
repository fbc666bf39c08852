using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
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
        private const string DATE_FORMAT = "dd/MM/yyyy HH:mm:ss";

        /// <summary>
        /// When set and several certificates qualify, the user picks one from a list.
        /// </summary>
        public static bool ShowCertListDialog { get; set; }

        private static bool SameSerial(X509Certificate2 certificate, string serial)
        {
            return serial != null && string.Equals(certificate.SerialNumber.Replace(" ", ""), serial.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsValidAt(X509Certificate2 certificate, DateTime time)
        {
            return certificate.NotBefore <= time && time <= certificate.NotAfter;
        }

        private static List<X509Certificate2> StoreCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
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
                CspKeyContainerInfo info = ((ICspAsymmetricAlgorithm)certificate.PrivateKey).CspKeyContainerInfo;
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
            IEnumerable<X509Certificate2> certificates = StoreCertificates().Where(c => c.HasPrivateKey);
            if (onlyToken)
            {
                certificates = certificates.Where(IsOnHardware);
            }
            if (byPkcs11)
            {
                List<X509Certificate2> onToken = new Pkcs11CryptoToken(null).GetCertificates();
                certificates = certificates.Where(c => onToken.Any(t => SameSerial(c, t.SerialNumber)));
            }
            return certificates.ToList();
        }

        private static List<X509Certificate2> UsableCertificates(bool onlyToken, bool byPkcs11)
        {
            return UserCertificates(onlyToken, byPkcs11).Where(c => IsValidAt(c, DateTime.Now)).ToList();
        }

        /// <summary>
        /// The store certificate with that serial, or null.
        /// </summary>
        public X509Certificate2 GetCertificate(string serial)
        {
            return StoreCertificates().FirstOrDefault(c => SameSerial(c, serial));
        }

        /// <param name="result">How many usable certificates were found.</param>
        public X509Certificate2 GetCertificate(string serial, ref int result, string language, bool onlyToken, bool byPkcs11)
        {
            List<X509Certificate2> usable = UsableCertificates(onlyToken, byPkcs11);
            result = usable.Count;
            return usable.FirstOrDefault(c => SameSerial(c, serial));
        }

        /// <summary>
        /// Picks among the usable certificates with one of the serials.
        /// </summary>
        public X509Certificate2 GetCertificate(List<string> serials, out int result, string language)
        {
            List<X509Certificate2> usable = UsableCertificates(false, false).Where(c => serials.Any(s => SameSerial(c, s))).ToList();
            result = usable.Count;
            return Choose(usable, language);
        }

        public X509Certificate2 LoadCertificateFromWindowsStore(out int result, string language, bool onlyToken, bool byPkcs11)
        {
            List<X509Certificate2> usable = UsableCertificates(onlyToken, byPkcs11);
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
            if (certificates.Count < 2 || !ShowCertListDialog)
            {
                return certificates.FirstOrDefault();
            }
            bool vi = language == "vi";
            ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
            list.Columns.Add(vi ? "Chủ thể" : "Subject", 220);
            list.Columns.Add(vi ? "Nhà phát hành" : "Issuer", 180);
            list.Columns.Add(vi ? "Hiệu lực đến" : "Valid to", 130);
            foreach (X509Certificate2 certificate in certificates)
            {
                list.Items.Add(new ListViewItem(new[] { certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.GetNameInfo(X509NameType.SimpleName, true), certificate.NotAfter.ToString(DATE_FORMAT, CultureInfo.InvariantCulture) }));
            }
            list.Items[0].Selected = true;
            DialogResult answer = ShowDialog(vi ? "Chọn chứng thư số" : "Choose a certificate", list, vi ? "Đồng ý" : "OK", vi ? "Hủy" : "Cancel");
            return answer == DialogResult.OK && list.SelectedIndices.Count == 1 ? certificates[list.SelectedIndices[0]] : null;
        }

        /// <summary>
        /// Shows a small window with the content and buttons (the first accepts, the second cancels) on
        /// its own STA thread, as the callers run on background threads, and waits for it to close.
        /// </summary>
        private static DialogResult ShowDialog(string title, Control content, params string[] buttons)
        {
            DialogResult answer = DialogResult.None;
            Thread thread = new Thread(() =>
            {
                using (Form form = new Form { Text = title, Width = 560, Height = 280, StartPosition = FormStartPosition.CenterScreen, TopMost = true })
                {
                    FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        panel.Controls.Add(new Button { Text = buttons[i], DialogResult = i == 0 ? DialogResult.OK : DialogResult.Cancel });
                    }
                    form.Controls.Add(content);
                    form.Controls.Add(panel);
                    form.AcceptButton = (IButtonControl)panel.Controls[0];
                    answer = form.ShowDialog();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return answer;
        }

        /// <summary>
        /// One JSON object per user certificate: serial, subject, issuer, validFrom, validTo and base64 (DER).
        /// </summary>
        public string GetCertInfo(string language, bool onlyValid, bool byPkcs11)
        {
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
            ShowDialog("Certificate", details, "OK");
            return 1;
        }
    }
}
