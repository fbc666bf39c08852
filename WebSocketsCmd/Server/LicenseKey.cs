/*
 * Validates a base64-encoded, signed XML license. The bytes are decoded and their signature is
 * verified. The embedded certificate must then match a fixed thumbprint and fixed subject and
 * issuer names, after which tags in the XML decide where the license applies and when it is valid.
 * The expected certificate values and a no-limit marker are loaded once by the static constructor
 * and shared by both public entry points. SetLicenseKey matches the license against the current
 * connection's domain, while SetLicenseKeyForApp accepts an app-type license only when no
 * connection domain is set; both return the outcome text through an out message and log most
 * outcomes.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using PrivoRio.Common;

namespace WebSocketsCmd.Server
{
    public class LicenseKey 
    {
        /// <summary>
        /// Expected certificate thumbprint, compared with the certificate's Thumbprint after
        /// lowercasing, so only a lowercase value here can ever match.
        /// </summary>
        private static readonly string THUMBPRINT;
        /// <summary>
        /// Expected simple name of the certificate's issuer.
        /// </summary>
        private static readonly string Intermediate;
        /// <summary>
        /// Expected simple name of the certificate's own subject, which is read into the local
        /// named rootCert.
        /// </summary>
        private static readonly string ROOT;
        /// <summary>
        /// Marker that, when both date tags hold it after trimming, skips the validity-window check
        /// entirely.
        /// </summary>
        private static readonly string NOLIMIT;

        /// <summary>
        /// Runs the bootstrapper warm-up before any string is read, then fills the four readonly
        /// fields once for the life of the process.
        /// </summary>
        static LicenseKey()
        {
            Bootstrap.Bootstrapper.Warmup();
            THUMBPRINT = GetResourceString(23008);
            Intermediate = GetResourceString(23092);
            ROOT = GetResourceString(23152);
            NOLIMIT = GetResourceString(23226);
        }

        /// <summary>
        /// Every message, tag name and expected value in this class is fetched by numeric id
        /// through this one helper.
        /// </summary>
        private static string GetResourceString(int id)
        {
            return (string)Localization.ResourceStrings.h7J5VLtUM(id);
        }

        /// <summary>
        /// Tells whether a match of item found at index in host begins a whole label. It is true
        /// when the match is at the start, when the item itself begins with a dot, or when the
        /// preceding character is a dot or slash. For host "xabc.de" with item "abc.de" at index 1,
        /// the preceding 'x' gives false, while "w.abc.de" at index 2 follows a dot and gives true.
        /// An empty item or a negative index is always false.
        /// </summary>
        private static bool StartsAtLabelBoundary(string host, int index, string item)
        {
            if (string.IsNullOrEmpty(item) || index < 0) { return false; }
            if (index == 0 || item[0] == '.') { return true; }
            char previous = host[index - 1];
            return previous == '.' || previous == '/';
        }

        /// <summary>
        /// Returns the inner XML of the tag only when exactly one element has that name; zero or
        /// several matches give null, as does empty input. Malformed XML is logged and also yields
        /// null instead of throwing.
        /// </summary>
        public static string GetValueByTagName(string data, string tag)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(tag)) { return null; }
            
            XmlDocument doc = new XmlDocument();
            XmlNodeList xmlNodeList = null;
            string result = null;
            try
            {
                doc.LoadXml(data);
                xmlNodeList = doc.GetElementsByTagName(tag);
                if (xmlNodeList.Count == 1)
                {
                    result = xmlNodeList.Item(0).InnerXml;
                }

            }
            catch (Exception e)
            {
                Utils.LOG(GetResourceString(22484), e.Message);
            }
            return result;
        }
        #region
        /// <summary>
        /// Keeps only the text before the first space, splits it on slashes and reads the parts in
        /// month, day, year order. Non-numeric parts, too few parts or an impossible date throw,
        /// which the callers' catch blocks turn into a failure message.
        /// </summary>
        static DateTime GetDateFromData(Object o)
        {
            string[] date0 = ((string)o).Split(' ')[0].Split('/');
            int month = int.Parse(date0[0]);
            int day = int.Parse(date0[1]);
            int year = int.Parse(date0[2]);

            return new DateTime(year, month, day);
            
        }
        #endregion

        #region set license key
        /// <summary>
        /// Accepts a license only if it is signed, carries the expected certificate, has the
        /// expected app tag value, no connection domain is set, and today falls inside its date
        /// window.
        /// </summary>
        public static bool SetLicenseKeyForApp(string xmlLicense, out String message)
        {
            message = "";

            try
            {
                string domainConnect = InternetExplorerModule.ConnectionDetails.domainConnect;
                string domain = InternetExplorerModule.ConnectionDetails.domainWithoutHttp;
                //verify the license
                if (xmlLicense == null || xmlLicense.Length < 1)
                {
                    return false;
                }

                // Invalid base64 throws here and ends in the catch below.
                byte[] data = Convert.FromBase64String(xmlLicense);

                //check chu ky
                if (PrivoRio.Signatures.Xml.Verify(data))
                {
                    X509Certificate2 readCert = PrivoRio.Signatures.Xml.GetCertificate(data);
                    // A null certificate sets a failure message. A certificate whose thumbprint or
                    // names differ sets none and falls through to the final log with an empty
                    // message and false.
                    if (readCert == null)
                    {
                        message = GetResourceString(22906);
                        Utils.LOG(GetResourceString(22684), GetResourceString(22948));
                    }
                    else if (readCert.Thumbprint.ToLower().Equals(THUMBPRINT))
                    {
                        String subjectName, issuerName;
                        // Passing false reads the subject's simple name and true reads the
                        // issuer's, so both names must match for the license body to be read.
                        string rootCert = readCert.GetNameInfo(X509NameType.SimpleName, false);
                        issuerName = readCert.GetNameInfo(X509NameType.SimpleName, true);
                        if (rootCert.Equals(ROOT) && issuerName.Equals(Intermediate))
                        {
                            System.Text.Encoding enc = System.Text.Encoding.Default;
                            // The signed bytes are decoded with the platform's default encoding
                            // before tag lookup, so non-ASCII content depends on that encoding.
                            subjectName = enc.GetString(data);
                            string appTag = GetValueByTagName(subjectName, GetResourceString(22588));
                            // If the tag is missing or repeated, appTag is null and the resulting
                            // exception goes to the catch, so the method returns false with that
                            // exception's message.
                            bool appValid = appTag.Equals(GetResourceString(22998)) && domainConnect == null;
                            if (!appValid)
                            {
                                message = GetResourceString(22628);
                                Utils.LOG(GetResourceString(22684), message);
                                return false;
                            }

                            // check Validate date
                            string validBefore = GetValueByTagName(subjectName, GetResourceString(22730));
                            // The first date tag is used as the start of the window and the second
                            // as the end.
                            string validAfter = GetValueByTagName(subjectName, GetResourceString(22754));
                            if (!(validBefore.Trim().Equals(NOLIMIT) && validAfter.Trim().Equals(NOLIMIT)))
                            {
                                // Both bounds are inclusive: the check fails only when the start
                                // is later than now or the end is earlier than now.
                                DateTime fromDate = GetDateFromData(validBefore);
                                DateTime toDate = GetDateFromData(validAfter);
                                if (fromDate > DateTime.Now || toDate < DateTime.Now)
                                {
                                    message = GetResourceString(22780);
                                    Utils.LOG(GetResourceString(22684), message);
                                    return false;
                                }
                            }

                            message = GetResourceString(22864);
                            Utils.LOG(GetResourceString(22684), message);
                            return true;
                        }
                    }
                }
                else
                {
                    message = GetResourceString(22906);
                }
            }
            catch (Exception e)
            {
                // Any exception from decoding, parsing or lookups becomes the reported message, so
                // callers receive false with the exception text.
                message = e.Message;
            }

            // Shared exit for every failure that did not return earlier, including certificate
            // mismatches with an empty message.
            Utils.LOG(GetResourceString(22684), message);
            return false;
        }
        #endregion

        #region set license key
        /// <summary>
        /// Accepts a license only if it is signed, carries the expected certificate, names the
        /// current connection domain (or the catch-all value), and is within its date window. An
        /// empty license or an empty connection domain returns false at once, with an empty message
        /// and no log entry.
        /// </summary>
        public static bool SetLicenseKey(string xmlLicense, out String message)
        {
            message = "";

            try
            {
                string domainConnect = InternetExplorerModule.ConnectionDetails.domainConnect;
                string domain = InternetExplorerModule.ConnectionDetails.domainWithoutHttp;
                // Both connection values are logged before any check, so they appear in the log
                // even when validation stops early.
                Utils.LOG(GetResourceString(22538), GetResourceString(22568) + domainConnect);
                Utils.LOG(GetResourceString(22538), GetResourceString(22568) + domain);

                //verify the license
                if (xmlLicense == null || xmlLicense.Length < 1)
                {
                    return false;
                }
                if (domainConnect == null || domainConnect.Length < 1)
                {
                    return false;
                }

                byte[] data = Convert.FromBase64String(xmlLicense);

                //check chu ky
                if (PrivoRio.Signatures.Xml.Verify(data))
                {
                    X509Certificate2 readCert = PrivoRio.Signatures.Xml.GetCertificate(data);
                    if (readCert == null)
                    {
                        message = GetResourceString(22906);
                        Utils.LOG(GetResourceString(22684), GetResourceString(22948));
                    }
                    else if (readCert.Thumbprint.ToLower().Equals(THUMBPRINT))
                    {
                        String subjectName, issuerName;
                        string rootCert = readCert.GetNameInfo(X509NameType.SimpleName, false);
                        issuerName = readCert.GetNameInfo(X509NameType.SimpleName, true);
                        if (rootCert.Equals(ROOT) && issuerName.Equals(Intermediate))
                        {
                            System.Text.Encoding enc = System.Text.Encoding.Default;
                            subjectName = enc.GetString(data);
                            string allowedDomains = GetValueByTagName(subjectName, GetResourceString(22588));

                            // check domain
                            bool domainValid = true;
                            // When the tag holds one particular resource value, the domain list is
                            // not consulted and any domain passes.
                            if (!allowedDomains.Equals(GetResourceString(22616)))
                            {
                                domainValid = false;
                                // Items are not trimmed, so a space after a comma stays part of
                                // the next item and blocks an exact match.
                                string[] domains = allowedDomains.Split(',');
                                for (int i = 0; i < domains.Length; i++)
                                {
                                    string item = domains[i];
                                    // An exact match against either the full connection value or
                                    // the host without scheme succeeds immediately.
                                    if (item.Equals(domainConnect) || item.Equals(domain))
                                    {
                                        domainValid = true;
                                        break;
                                    }
                                    if (domainConnect.Contains(item))
                                    {
                                        // Otherwise the item may be a suffix of the connection
                                        // value. With connection "w.abc.de" and item "abc.de",
                                        // LastIndexOf gives 2 and the remainder is empty. The
                                        // character before index 2 is a dot, so the license is
                                        // accepted.
                                        int index = domainConnect.LastIndexOf(item);
                                        string rest = domainConnect.Substring(index + item.Length, domainConnect.Length - index - item.Length);
                                        // The remainder after the last occurrence must be empty or
                                        // equal one specific resource value, and the match must
                                        // start a label. This keeps "xabc.de" from matching
                                        // "abc.de", and an empty item from a doubled comma is
                                        // always rejected.
                                        if ((string.IsNullOrEmpty(rest) || rest.Equals(GetResourceString(22622)))
                                            && StartsAtLabelBoundary(domainConnect, index, item))
                                        {
                                            domainValid = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!domainValid)
                            {
                                message = GetResourceString(22628);
                                Utils.LOG(GetResourceString(22684), message);
                                return false;
                            }

                            // check Validate date
                            string validBefore = GetValueByTagName(subjectName, GetResourceString(22730));
                            string validAfter = GetValueByTagName(subjectName, GetResourceString(22754));
                            // Same inclusive date-window rule as the app variant, with the first
                            // tag as the start and the second as the end.
                            if (!(validBefore.Trim().Equals(NOLIMIT) && validAfter.Trim().Equals(NOLIMIT)))
                            {
                                DateTime fromDate = GetDateFromData(validBefore);
                                DateTime toDate = GetDateFromData(validAfter);
                                if (fromDate > DateTime.Now || toDate < DateTime.Now)
                                {
                                    message = GetResourceString(22780);
                                    Utils.LOG(GetResourceString(22684), message);
                                    return false;
                                }
                            }

                            message = GetResourceString(22864);
                            Utils.LOG(GetResourceString(22684), message);
                            return true;
                        }
                    }
                }
                else
                {
                    message = GetResourceString(22906);
                }
            }
            catch (Exception e)
            {
                message = e.Message;
            }

            // Reached by signature failures, certificate mismatches and caught exceptions, all of
            // which return false.
            Utils.LOG(GetResourceString(22684), message);
            return false;
        }
        #endregion
    }
}
