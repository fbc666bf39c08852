/*
 * Turns JSON-array requests into signing and certificate operations and answers with JSON text or
 * integer codes. Each public method unpacks its JArray into strings with JArrayToArray and decodes
 * any base64 documents. It then picks a certificate, either by serial through CertificateHandle or
 * from the Windows store, and calls a PDF, XML, Office or CMS signer that returns an integer
 * status. BuildSignResult maps that status to a JSON reply. The language, token-only, PKCS#11,
 * certificate-dialog and license settings are static, so a Set* call on any instance changes every
 * later request. The verification methods pass through CertificateHandle's integer and return 1
 * when anything throws.
 */
using DocumentScanner;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PrivoRio.Common;
using PrivoRio.Signatures;
using PrivoRio.Token;
using SelnoTra;

namespace WebSocketsCmd.Server
{
    /// <summary>
    /// Each instance holds only three strings looked up in its constructor. Every other value it
    /// depends on is static and shared.
    /// </summary>
    public class DocumentSigner
    {
        /// <summary>
        /// Reply that SignMessage returns unchanged when its request array is empty.
        /// </summary>
        private readonly string invalidInputResult;
        /// <summary>
        /// Passed along with signUserName and the client text to the shared SignMessage helper.
        /// </summary>
        private readonly string signConnectionString;
        private readonly string signUserName;

        public static List<string> IgnoreListFiles { get; set; }
        /// <summary>
        /// Only SetLicenseKey sets this to true, and only after a key is accepted. Nothing in this
        /// class sets it back to false.
        /// </summary>
        public static bool IsLicenseChecked { get; private set; }

        /// <summary>
        /// Passed to certificate lookup in SignArrDataAdvanced and to GetCertInfo. SetLanguage
        /// replaces it for every instance.
        /// </summary>
        public static string LANGUAGE { get; set; }
        /// <summary>
        /// Forwarded to certificate lookup in SignArrDataAdvanced. It is true only after
        /// SetGetCertFromUsbToken receives the exact text "true".
        /// </summary>
        public static bool GetCertOnlyFromToken { get; set; }
        /// <summary>
        /// Forwarded to certificate lookup and GetCertInfo. It is set by SetGetCertByPkcs11.
        /// </summary>
        public static bool GetCertByPkcs11 { get; set; }
        public static bool ShowCertListDialog { get; set; }

        /// <summary>
        /// Filled by SetLicenseKey with two entries for each newly accepted domain.
        /// </summary>
        public static List<string> DomainLicensChecked { get; private set; }

        /// <summary>
        /// Runs once, before the first use of any static member, so the settings start from these
        /// defaults until a Set* method changes them.
        /// </summary>
        static DocumentSigner()
        {
            IgnoreListFiles = null;
            IsLicenseChecked = false;
            LANGUAGE = LookupString(22470);
            GetCertOnlyFromToken = false;
            GetCertByPkcs11 = false;
            ShowCertListDialog = false;
            DomainLicensChecked = new List<string>();
        }

        /// <summary>
        /// Every message and type name in this class comes from this resource lookup by integer
        /// index. The indexes carry no meaning of their own.
        /// </summary>
        private static string LookupString(int index)
        {
            return (string)Localization.ResourceStrings.h7J5VLtUM(index);
        }

        /// <summary>
        /// Builds the reply by string formatting rather than a serializer. Example: code 1, empty
        /// baseData and errDesc "Success" give
        /// {"data":{"code":1,"baseData":"","errDesc":"Success"}}.
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string errDesc)
        {
            string data = string.Format("{{\"code\":{0},\"baseData\":\"{1}\",\"errDesc\":\"{2}\"}}", code, baseData, errDesc);
            return "{\"data\":" + data + "}";
        }

        /// <summary>
        /// Same shape as the three-argument version, with "type" placed between baseData and
        /// errDesc.
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc)
        {
            string data = string.Format("{{\"code\":{0},\"baseData\":\"{1}\",\"type\":\"{2}\",\"errDesc\":\"{3}\"}}", code, baseData, type, errDesc);
            return "{\"data\":" + data + "}";
        }

        /// <summary>
        /// Unlike the two overloads above, this one serializes a DataResponse object with Json.NET,
        /// so the output shape follows that type and quoting is left to the serializer.
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc, string serial)
        {
            DataResponse data = new DataResponse(code, baseData, type, errDesc, serial);
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Shorthand that passes null for both type and serial.
        /// </summary>
        private string BuildSignResult(int code, byte[] signedData)
        {
            return BuildSignResult(code, signedData, null, null);
        }

        /// <summary>
        /// Shorthand that passes null for serial.
        /// </summary>
        private string BuildSignResult(int code, byte[] signedData, string type)
        {
            return BuildSignResult(code, signedData, type, null);
        }

        /// <summary>
        /// Maps a signer status to its reply. Only code 0 carries data. Every other code carries an
        /// empty baseData and a Vietnamese error text. Example: code 0 with bytes {1,2,3} gives
        /// baseData "AQID".
        /// </summary>
        private string BuildSignResult(int code, byte[] signedData, string type, string serial)
        {
            string result = "";
            switch (code)
            {
                // Code 10 reports a wrong token PIN, 9 a wrong algorithm name, 8 a wrong signing
                // method and 11 a locked token.
                case 10:
                    result = CreateJsonResult(code, "", type, "Mã pin token không chính xác", serial);
                    break;
                case 9:
                    result = CreateJsonResult(code, "", type, "Tên thuật toán không chính xác", serial);
                    break;
                case 8:
                    result = CreateJsonResult(code, "", type, "Phương thức ký không chính xác", serial);
                    break;
                case 11:
                    result = CreateJsonResult(code, "", type, "Token đã bị khóa, vui lòng mở khóa sau đó thử lại", serial);
                    break;
                // Code 5 reports a system error, 6 a wrong confirmation code and 7 that the user
                // declined to sign.
                case 5:
                    result = CreateJsonResult(code, "", type, "Lỗi hệ thống", serial);
                    break;
                case 6:
                    result = CreateJsonResult(code, "", type, "Mã xác nhận không chính xác, vui lòng thử lại", serial);
                    break;
                case 7:
                    result = CreateJsonResult(code, "", type, "Người dùng bỏ qua không thực hiện ký", serial);
                    break;
                // Code 3 reports a network error. Callers start their status at 3, so an exception
                // thrown before a signer returns is also reported this way.
                case 3:
                    result = CreateJsonResult(code, "", type, "Lỗi mạng. Vui lòng kiểm tra kết nối mạng", serial);
                    break;
                // Code 1 means the token could not be reached. Code 2 means no CSKI was found on
                // the token.
                case 1:
                    result = CreateJsonResult(code, "", type, "Không kết nối được token. Vui lòng kiểm tra lại chung thư USB Token", serial);
                    break;
                case 2:
                    result = CreateJsonResult(code, "", type, "Không tìm thấy CSKI trên Token", serial);
                    break;
                // Success. If signedData is null, Base64Encode returns null and that null goes to
                // the serializer as baseData.
                case 0:
                    result = CreateJsonResult(code, Base64Encode(signedData), type, "", serial);
                    break;
                case 4:
                    result = CreateJsonResult(code, "", type, "Ký thất bại", serial);
                    break;
                // Any unlisted code, for example -1, keeps its number and gets a looked-up
                // message.
                default:
                    result = CreateJsonResult(code, "", type, LookupString(770), serial);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Applies Json.NET's explicit string cast to each element and keeps their order. A JSON
        /// null becomes a null string, and numbers and booleans become their invariant text, so
        /// boolean true arrives as "True". An object or array element makes the cast throw.
        /// </summary>
        public static List<string> JArrayToArray(JArray jArr)
        {
            List<string> data = new List<string>();
            foreach (string child in jArr.Children())
            {
                data.Add(child);
            }
            return data;
        }

        /// <summary>
        /// Resolves the three per-instance strings before any request is handled.
        /// </summary>
        public DocumentSigner()
        {
            invalidInputResult = LookupString(800);
            signConnectionString = LookupString(1316);
            signUserName = LookupString(19752);
            // The shared version field is overwritten only when the config key exists. Otherwise
            // it keeps whatever value it already had.
            if (ConfigurationManager.AppSettings["VERSION"] != null)
            {
                InternetExplorerModule.Main.VERSION = ConfigurationManager.AppSettings["VERSION"];
            }
        }

        /// <summary>
        /// data[0] is a base64 XML document. An optional data[1] holds JSON options that include a
        /// certificate serial. The Xml object is built outside the try, so bad base64 or an empty
        /// array throws to the caller instead of producing a reply.
        /// </summary>
        public string SignXML(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            Xml xml = new Xml(Convert.FromBase64String(data[0]));
            byte[] byteSigned = null;
            // Starts at 3, so an exception before xml.Sign returns is reported as code 3.
            int result = 3;
            try
            {
                XmlSigner xmlSigner = null;
                if (data.Count > 1)
                {
                    if (data[1] != null)
                    {
                        xmlSigner = JsonConvert.DeserializeObject<XmlSigner>(data[1]);
                    }
                }
                CertificateHandle myCert = new CertificateHandle();
                X509Certificate2 certificate = null;
                // With options, the certificate is fetched by the serial they name. Without
                // options, it comes from the Windows store.
                if (xmlSigner != null)
                {
                    certificate = myCert.GetCertificate(xmlSigner.CertificateSerial);
                }
                else
                {
                    certificate = myCert.LoadCertificateFromWindowsStore();
                }
                result = xml.Sign(out byteSigned, certificate, xmlSigner);
            }
            catch (Exception ex)
            {
                // Only the message is logged. byteSigned stays null and the reply carries the
                // status held at the time of the exception.
                Utils.LOG(LookupString(21150), ex.Message);
            }

            return this.BuildSignResult(result, byteSigned);
        }

        /// <summary>
        /// Passes no certificate and has no try block, so bad base64 or an empty array throws to
        /// the caller.
        /// </summary>
        public string SignCMS(JArray jArray)
        {
            byte[] byteSigned;
            int result = new Cms(Convert.FromBase64String(JArrayToArray(jArray)[0])).Sign(out byteSigned);
            return this.BuildSignResult(result, byteSigned);
        }

        /// <summary>
        /// Signs the decoded bytes of data[0] through Cms.SignHash, always with a certificate taken
        /// from the Windows store.
        /// </summary>
        public string SignHash(JArray jArray)
        {
            byte[] byteSigned;
            Cms cms = new Cms(Convert.FromBase64String(JArrayToArray(jArray)[0]));
            X509Certificate2 certificate = new CertificateHandle().LoadCertificateFromWindowsStore();
            int result = cms.SignHash(out byteSigned, certificate);
            return this.BuildSignResult(result, byteSigned);
        }

        /// <summary>
        /// Works like SignXML, but decoding happens inside the try as well, so malformed input
        /// yields a code 3 reply instead of an exception.
        /// </summary>
        public string SignPDF(JArray jArray)
        {
            byte[] byteSigned = null;
            PdfSigner pdfSigner = null;
            int result = 3;
            try
            {
                List<string> data = JArrayToArray(jArray);

                Pdf pdf = new Pdf(Convert.FromBase64String(data[0]));
                // The count check comes first, so a request holding only the document never
                // indexes data[1].
                if (data.Count > 1 && data[1] != null)
                {
                    pdfSigner = JsonConvert.DeserializeObject<PdfSigner>(data[1]);
                }

                CertificateHandle myCert = new CertificateHandle();
                X509Certificate2 certificate = null;
                if (pdfSigner != null)
                { 
                    certificate = myCert.GetCertificate(pdfSigner.CertificateSerial);
                }
                else
                {
                    certificate = myCert.LoadCertificateFromWindowsStore();
                }

                result = pdf.Sign(out byteSigned, certificate, pdfSigner);
            } catch (Exception ex)
            {
                Utils.LOG(LookupString(21174), ex.Message);
            }
            return this.BuildSignResult(result, byteSigned);
        }

        /// <summary>
        /// data[1] is required here. A request with only one element throws on the index and ends
        /// as code 3. The certificate always comes from the Windows store, never from the options'
        /// serial.
        /// </summary>
        public string SignPDFMultiplePages(JArray jArray)
        {
            byte[] byteSigned = null;
            int result = 3;
            X509Certificate2 certificate;
            try
            {
                List<string> data = JArrayToArray(jArray);
                Pdf pdf = new Pdf(Convert.FromBase64String(data[0]));
                PdfSigner pdfSigner = JsonConvert.DeserializeObject<PdfSigner>(data[1]);
                certificate = new CertificateHandle().LoadCertificateFromWindowsStore();
                result = pdf.SignMultiplePages(out byteSigned, certificate, pdfSigner);
            } catch (Exception ex)
            {
                Utils.LOG(LookupString(21198), ex.Message);
            }
            return this.BuildSignResult(result, byteSigned);
        }

        public string SignOffice(JArray jArray)
        {
            byte[] byteSigned;
            int result = new Office(Convert.FromBase64String(JArrayToArray(jArray)[0])).Sign(out byteSigned);
            return this.BuildSignResult(result, byteSigned);
        }

        /// <summary>
        /// Signs a batch of documents of one kind with one certificate. data[0] is JSON array text
        /// of base64 documents, data[1] the kind, data[2] the certificate serial, data[3] an
        /// optional PIN-cache flag and data[4] optional options. Returns a JSON array whose
        /// elements are strings, each holding a complete reply from BuildSignResult.
        /// </summary>
        public string SignArrData(JArray jArray)
        {
            List<string> retData = new List<string>();
            List<string> data = JArrayToArray(jArray);
            SignerParameters signerParameters = new SignerParameters();
            signerParameters.jsArr = data[0];
            signerParameters.type = data[1];
            signerParameters.serial = data[2];
            CertificateHandle certificateHandle = new CertificateHandle();
            // The certificate is resolved once here and reused for every document in the batch.
            X509Certificate2 certificate = certificateHandle.GetCertificate(signerParameters.serial);
            // Only the exact, case-sensitive text "true" clears the cached PIN for this
            // certificate before signing.
            if (data.Count > 3 && data[3].Equals("true"))
            {
                certificateHandle.ClearPINCache(certificate);
            }

            // data[0] is itself JSON text, so it is parsed a second time to get the document
            // strings.
            List<string> jsArr = JArrayToArray(JsonConvert.DeserializeObject<JArray>(signerParameters.jsArr));

            // The kind is compared with looked-up names, and the first match wins. With no match,
            // no branch runs and the method returns "[]".
            if (signerParameters.type.Equals(LookupString(21270)))
            {
                PdfSigner pdfSigner = null;
                if (data.Count > 4)
                {
                    pdfSigner = JsonConvert.DeserializeObject<PdfSigner>(data[4]);
                }
                // Only this branch catches failures per document. A failing PDF adds a code 3
                // reply and the loop moves on. In the other branches an exception leaves the
                // method and no list is returned.
                foreach (string obj in jsArr)
                {
                    byte[] byteSigned = null;
                    int result = 3;
                    try
                    {
                        result = new Pdf(Convert.FromBase64String(obj)).Sign(out byteSigned, certificate, pdfSigner);
                    }
                    catch (Exception ex)
                    {
                        Utils.LOG(LookupString(21174), ex.Message);
                    }
                    retData.Add(BuildSignResult(result, byteSigned));
                }
            }
            else if (signerParameters.type.Equals(LookupString(21280)) || signerParameters.type.Equals(LookupString(21290)))
            {
                foreach (string obj in jsArr)
                {
                    byte[] outSigned;
                    int result = new Cms(Convert.FromBase64String(obj)).Sign(out outSigned, certificate);
                    retData.Add(BuildSignResult(result, outSigned));
                }
            }
            else if (signerParameters.type.Equals(LookupString(21300)))
            {
                XmlSigner xmlSigner = null;
                if (data.Count > 4)
                {
                    xmlSigner = JsonConvert.DeserializeObject<XmlSigner>(data[4]);
                }
                foreach (string obj in jsArr)
                {
                    byte[] outSigned;
                    int result = new Xml(Convert.FromBase64String(obj)).Sign(out outSigned, certificate, xmlSigner);
                    retData.Add(BuildSignResult(result, outSigned));
                }
            }
            else if (signerParameters.type.Equals(LookupString(21310)) || signerParameters.type.Equals(LookupString(21322)) || signerParameters.type.Equals(LookupString(21334)))
            {
                foreach (string obj in jsArr)
                {
                    byte[] outSigned;
                    int result = new Office(Convert.FromBase64String(obj)).Sign(out outSigned, certificate);
                    retData.Add(BuildSignResult(result, outSigned));
                }
            }
            else if (signerParameters.type.Equals(LookupString(21346)))
            {
                foreach (string obj in jsArr)
                {
                    byte[] outSigned;
                    int result = new Cms(Convert.FromBase64String(obj)).SignHash(out outSigned, certificate);
                    retData.Add(BuildSignResult(result, outSigned));
                }
            }
            // Example: two PDFs where the second fails give a two-element array whose first string
            // has code 0 and whose second has code 3.
            return JsonConvert.SerializeObject(retData);
        }

        /// <summary>
        /// Signs a mixed batch in which each element is JSON with type, data and sigOptions.
        /// data[1] lists certificate serials separated by commas, data[2] may ask to clear the PIN
        /// cache and data[3] chooses how the certificate is picked. Each reply also carries the
        /// document type and the serial that signed it.
        /// </summary>
        public string SignArrDataAdvanced(JArray jArray)
        {
            string signResult;
            List<string> retData = new List<string>();
            try
            {
                List<string> data = JArrayToArray(jArray);
                SignerParameters signerParameters = new SignerParameters();
                signerParameters.jsArr = data[0];
                signerParameters.serial = data[1];
                List<string> messages = null;
                if (signerParameters.serial != null)
                {                       
                    // Split keeps empty parts, so "a,,b" gives three entries, the middle one
                    // empty.
                    messages = new List<string>(signerParameters.serial.Split(','));
                }
                CertificateHandle certificateHandle = new CertificateHandle();
                X509Certificate2 certificate;
                int result = 0;
                // Exact "True", which is what a JSON boolean true becomes, passes the whole serial
                // list to the lookup. Otherwise only the first serial is used, or the Windows
                // store when no serials were sent.
                if (data.Count > 3 && data[3].Equals("True"))
                {
                    certificate = certificateHandle.GetCertificate(messages, out result, LANGUAGE);
                } else {
                    if (messages != null)
                    {
                        certificate = certificateHandle.GetCertificate(messages[0], ref result, LANGUAGE, GetCertOnlyFromToken, GetCertByPkcs11);
                    } else
                    {
                        certificate = certificateHandle.LoadCertificateFromWindowsStore(out result, LANGUAGE, GetCertOnlyFromToken, GetCertByPkcs11);
                    }
                }
                // With no certificate, a lookup status of 0 is reported as code 11 (locked token)
                // and any other status as code 2. Example: status 5 gives code 2.
                if (certificate == null)
                {
                    string errResult;
                    if (result == 0)
                    {
                        errResult = BuildSignResult(11, null, signerParameters.type);
                    }
                    else
                    {
                        errResult = BuildSignResult(2, null, signerParameters.type);
                    }
                    retData.Add(errResult);
                    // Returns a single error entry. No document is signed.
                    return JsonConvert.SerializeObject(retData);
                }
                
                // This flag compares with lowercase "true", unlike the "True" checked for data[3].
                if (data.Count > 2 && data[2].Equals("true"))
                {
                    certificateHandle.ClearPINCache(certificate);
                }

                List<string> jsArr = JArrayToArray(JsonConvert.DeserializeObject<JArray>(signerParameters.jsArr));

                // index holds the previous document's status, and the batch stops before the next
                // document once that status was 11. Example: statuses 0 then 11 give two replies,
                // and a third document is never attempted. An element of unknown type adds no
                // reply and leaves index unchanged.
                int index = 0;
                foreach (var obj in jsArr)
                {
                    if (index == 11)
                    {
                        break;
                    }
                    ObjData objData = JsonConvert.DeserializeObject<ObjData>(obj);
                    if (objData.type.Equals(LookupString(21270)))
                    {
                        PdfSigner pdfSigner = null;
                        if (objData.sigOptions != null)
                        {
                            pdfSigner = JsonConvert.DeserializeObject<PdfSigner>(objData.sigOptions);
                        }
                        byte[] byteSigned = null;
                        string serial = null;
                        // Reset to 3 so a failure in this document does not inherit the previous
                        // document's status.
                        result = 3;
                        try
                        {
                            Pdf pdf = new Pdf(Convert.FromBase64String(objData.data));
                            // The certificate is fetched again by serial for each document. Its
                            // serial is echoed in the reply.
                            X509Certificate2 certificatePdf = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                            serial = certificatePdf.GetSerialNumberString();
                            result = pdf.Sign(out byteSigned, certificatePdf, pdfSigner);

                        }
                        catch (Exception ex)
                        {
                            Utils.LOG(LookupString(21174), ex.Message);
                        }
                        signResult = BuildSignResult(result, byteSigned, objData.type, serial);
                        retData.Add(signResult);
                        index = result;
                    } else if (objData.type.Equals(LookupString(21300)))
                    {
                        Xml xml = new Xml(Convert.FromBase64String(objData.data));
                        XmlSigner xmlSigner = null;
                        if (objData.sigOptions != null)
                        {
                            xmlSigner = JsonConvert.DeserializeObject<XmlSigner>(objData.sigOptions);
                        }
                        byte[] outSigned;
                        X509Certificate2 certificateXml = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                        result = xml.Sign(out outSigned, certificateXml, xmlSigner);
                        signResult = BuildSignResult(result, outSigned, objData.type, certificateXml.GetSerialNumberString());
                        retData.Add(signResult);
                        index = result;
                    } else if (objData.type.Equals(LookupString(21310)) || objData.type.Equals(LookupString(21322)) || objData.type.Equals(LookupString(21334)))
                    {
                        Office office = new Office(Convert.FromBase64String(objData.data));
                        byte[] outSigned;
                        X509Certificate2 certificateOffice = certificateHandle.GetCertificate(certificate.GetSerialNumberString());

                        result = office.Sign(out outSigned, certificateOffice);
                        signResult = BuildSignResult(result, outSigned, objData.type, certificateOffice.GetSerialNumberString());
                        retData.Add(signResult);
                        index = result;
                    } else if (objData.type.Equals(LookupString(21280)) || objData.type.Equals(LookupString(21290)))
                    {
                        Cms cms = new Cms(Convert.FromBase64String(objData.data));
                        byte[] outSigned;
                        X509Certificate2 certificateCms = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                        result = cms.Sign(out outSigned, certificateCms);
                        signResult = BuildSignResult(result, outSigned, objData.type, certificateCms.GetSerialNumberString());
                        retData.Add(signResult);
                        index = result;
                    }
                    else if (objData.type.Equals(LookupString(21346)))
                    {
                        Cms cms = new Cms(Convert.FromBase64String(objData.data));
                        byte[] outSigned;
                        X509Certificate2 certificateHash = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                        result = cms.SignHash(out outSigned, certificateHash);
                        signResult = BuildSignResult(result, outSigned, objData.type, certificateHash.GetSerialNumberString());
                        retData.Add(signResult);
                        index = result;
                    }
                    else if (objData.type.Equals(LookupString(21364)))
                    {
                        result = 3;
                        byte[] byteData = null;
                        byte[] outSigned = null;
                        string serial = null;
                        try
                        {
                            SHA1 sha1 = new SHA1Managed();
                            byteData = sha1.ComputeHash(Convert.FromBase64String(objData.data));
                        }
                        catch (Exception ex)
                        {
                            // A decoding failure is reported as code 1 with a null serial, and
                            // nothing is signed.
                            result = 1;
                            Utils.LOG(LookupString(21390), ex.Message);
                        }

                        if (byteData != null)
                        {
                            Cms cms = new Cms(byteData);
                            X509Certificate2 certificateSha1 = certificateHandle.GetCertificate(certificate.GetSerialNumberString());
                            result = cms.SignHash(out outSigned, certificateSha1);
                            serial = certificateSha1.GetSerialNumberString();
                        }

                        signResult = BuildSignResult(result, outSigned, objData.type, serial);
                        retData.Add(signResult);
                        index = result;
                    }
                }
                // Normal exit: one reply for each processed document, in input order.
                return JsonConvert.SerializeObject(retData);
            }
            catch (Exception ex)
            {
                Utils.LOG(LookupString(21448), ex.Message);
            }
            // The documents signed before the failure are kept, followed by the error.
            retData.Add(BuildSignResult(3, null, ""));
            return JsonConvert.SerializeObject(retData);
        }

        /// <summary>
        /// Null in gives null out. Example: {1,2,3} gives "AQID".
        /// </summary>
        public static string Base64Encode(byte[] plainText)
        {
            if (plainText != null)
            {
                return System.Convert.ToBase64String(plainText);
            }
            return null;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8, so "aGk=" gives "hi". Text that is not valid base64 throws
        /// FormatException.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            if (base64EncodedData != null)
            {
                var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
                return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
            }
            return null;
        }

        /// <summary>
        /// Lets the local user pick one file and returns its path and base64 content as JSON.
        /// </summary>
        public string ChooseFile()
        {
            // A cancelled dialog or a file that cannot be read answers {"data":null}.
            string result = "null";
            try
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.FilterIndex = 1;
                openFileDialog1.Multiselect = false;
                // The dialog runs on its own thread. The delegate writes result through the
                // closure, and the caller reads it after Join.
                var t = new Thread(delegate (object param)
                {
                    try
                    {
                        // An invisible, minimized top-most form owns the dialog so that it opens
                        // above other windows.
                        using (var form = new Form { TopMost = true, WindowState = FormWindowState.Minimized })
                        {
                            DialogResult res = openFileDialog1.ShowDialog(form);
                            if (DialogResult.OK == res)
                            {
                                var fileContents = PrivoRio.Common.FileUtils.ReadFileToByte(openFileDialog1.FileName);

                                string base64Data = Convert.ToBase64String(fileContents);
                                // Backslashes are doubled so a Windows path stays valid inside the
                                // JSON string. Example: C:\a.pdf becomes C:\\a.pdf.
                                string fileName = openFileDialog1.FileName.Replace("\\", "\\\\");
                                result = string.Format("{{\"filename\": \"{0}\", \"baseData\": \"{1}\"}}", fileName, base64Data);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LOG(LookupString(21498), ex.Message);
                    }
                });
                // Windows Forms common dialogs need a single-threaded apartment thread. Join
                // blocks the request until the dialog closes.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
                openFileDialog1.Dispose();
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21498), e.Message);
            }
            return "{\"data\":" + result + "}";
        }

        /// <summary>
        /// Validates a license key and, on success, records the connected domain as licensed.
        /// </summary>
        public string SetLicenseKey(JArray jArray)
        {
            string errorMessage;
            List<string> data = JArrayToArray(jArray);
            string domainConnect;
            if (data == null || data.Count < 1)
            {
                // -1 marks a rejected request. Success below uses 1.
                return CreateJsonResult(-1, "", "Invalid licence");
            }

            if (!LicenseKey.SetLicenseKey(data[0], out errorMessage))
            {
                return CreateJsonResult(-1, "", errorMessage);
            }
            IsLicenseChecked = true;

            domainConnect = InternetExplorerModule.ConnectionDetails.domainConnect;
            if (domainConnect != null)
            {
                // The Contains check on the plain domain stops repeated calls from adding
                // duplicates. The suffixed form is added alongside it.
                if (!DomainLicensChecked.Contains(domainConnect))
                {
                    DomainLicensChecked.Add(domainConnect);
                    DomainLicensChecked.Add(domainConnect + LookupString(21576));
                }
            }
            // Success still passes along whatever message the key check returned.
            return CreateJsonResult(1, "", errorMessage);
        }

        /// <summary>
        /// Forwards the first element with the instance's preset strings and returns the helper's
        /// reply unchanged.
        /// </summary>
        public string SignMessage(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            if (data == null || data.Count < 1)
            {
                Utils.LOG("SignMessage", "Data is null");
                return invalidInputResult;
            }

            string clientMessage = data[0];
            return PrivoRio.Common.Utils.SignMessage(signConnectionString, signUserName, clientMessage);
        }

        /// <summary>
        /// Writes each character's code as lowercase hex with at least two digits. Example: "Az"
        /// gives "417a". Characters above 0xFF produce more than two digits.
        /// </summary>
        private string ToHexString(string text)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                builder.Append(Convert.ToInt32(c).ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Needs three elements. A shorter request throws on the index and returns 1. Otherwise the
        /// helper's status is returned as it is.
        /// </summary>
        public int ValidateCertificate(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().ValidateCertificate(data[0], data[1], data[2]);
            } catch (Exception e)
            {
                Utils.LOG(LookupString(21690), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Base64 form of ValidateCertificate. It has the same three elements and the same 1 on any
        /// exception.
        /// </summary>
        public int ValidateCertificateBase64(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().ValidateCertificateBase64(data[0], data[1], data[2]);
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21746), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Needs two elements and returns 1 on any exception.
        /// </summary>
        public int CheckValidTime(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().CheckValidTime(data[0], data[1]);
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21814), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Base64 form of CheckValidTime, with the same rules.
        /// </summary>
        public int CheckValidTimeBase64(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().CheckValidTimeBase64(data[0], data[1]);
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21860), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Needs three elements and returns 1 on any exception.
        /// </summary>
        public int CheckOCSP(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().CheckOCSP(data[0], data[1], data[2]);
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21918), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Base64 form of CheckOCSP, with the same rules.
        /// </summary>
        public int CheckOCSPBase64(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().CheckOCSPBase64(data[0], data[1], data[2]);
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21954), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Needs four elements and returns 1 on any exception.
        /// </summary>
        public int CheckCRL(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().CheckCRL(data[0], data[1], data[2], data[3]);
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21918), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Base64 form of CheckCRL, with the same rules.
        /// </summary>
        public int CheckCRLBase64(JArray jArray)
        {
            List<string> data;
            try
            {
                data = JArrayToArray(jArray);
                return new CertificateHandle().CheckCRLBase64(data[0], data[1], data[2], data[3]);
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21954), e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Unlike the checks above, this returns 0 both for an empty request and on any exception.
        /// </summary>
        public int ShowCertificateViewer(JArray jArray)
        {
            try
            {
                List<string> data = JArrayToArray(jArray);
                if (data.Count > 0)
                {
                    return CertificateHandle.ShowCertificateViewer(data[0]);
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                Utils.LOG(LookupString(21954), e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Stores the first element for every instance without checking its value. An empty array
        /// gives -1.
        /// </summary>
        public string SetLanguage(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            if (data == null)
            {
                return CreateJsonResult(-1, "", "Invalid params");
            }
            else 
            {
                if (data.Count < 1)
                {
                    return CreateJsonResult(-1, "", "Invalid params");
                }
                LANGUAGE = data[0];
                return CreateJsonResult(1, "", "Success");
            }
            
        }

        /// <summary>
        /// Only the exact text "true" turns the setting on. Any other text, including "True" from a
        /// JSON boolean, turns it off.
        /// </summary>
        public string SetGetCertFromUsbToken(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            bool onlyToken = false;
            if (data == null)
            {
                return CreateJsonResult(-1, "", "Invalid params");
            }
            else
            {
                if (data.Count > 0)
                {
                    if (data[0].Equals("true"))
                    {
                        onlyToken = true;
                    }
                } else
                {
                    return CreateJsonResult(-1, "", "Invalid params");
                }
                GetCertOnlyFromToken = onlyToken;
                return CreateJsonResult(1, "", "Success");
            }
        }

        /// <summary>
        /// Same rule as SetGetCertFromUsbToken: only "true" enables it, and an empty array gives
        /// -1.
        /// </summary>
        public string SetGetCertByPkcs11(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            bool val = false;
            if (data == null)
            {
                return CreateJsonResult(-1, "", "Invalid params");
            }

            if (data.Count > 0)
            {
                if (data[0].Equals("true"))
                {
                    val = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Invalid params");
            }
            GetCertByPkcs11 = val;
            return CreateJsonResult(1, "", "Success");
        }
        /// <summary>
        /// Besides storing the flag here, this copies it into CertificateHandle's own static
        /// setting, which certificate selection reads.
        /// </summary>
        public string SetShowCertListDialog(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            bool val = false;
            
            if (data == null)
            {
                return CreateJsonResult(-1, "", "Invalid params");
            }
            else
            {
                if (data.Count > 0)
                {
                    if (data[0].Equals("true"))
                    {
                        val = true;
                    }
                } else
                {
                    return CreateJsonResult(-1, "", "Invalid params");
                }
                ShowCertListDialog = val;
                CertificateHandle.ShowCertListDialog = val;
                return CreateJsonResult(1, "", "Success");
            }
        }

        /// <summary>
        /// Returns the token check's result, or -1 when creating or querying the token throws.
        /// </summary>
        public int CheckToken()
        {
            try
            {
                return new Pkcs11CryptoToken(null).CheckToken();
            } catch (Exception e)
            {
                Utils.LOG(LookupString(22432), e.Message);
            }
            return -1;
        }

        /// <summary>
        /// A missing flag or any text other than "true" passes false. The language and PKCS#11
        /// settings come from the static state.
        /// </summary>
        public string GetCertInfo(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            bool val = false;
            if (data != null)
            {
                if (data.Count > 0)
                {
                    if (data[0].Equals("true"))
                    {
                        val = true;
                    }
                }
            }           
            return new CertificateHandle().GetCertInfo(LANGUAGE, val, GetCertByPkcs11);
        }

        /// <summary>
        /// With one element, reading data[1] throws and the method returns "". With none, a null
        /// input path and an empty output path are passed on.
        /// </summary>
        public string ConvertOfficeToPdf(JArray jArray)
        {
            List<string> data = JArrayToArray(jArray);
            string inputFile = null;
            string outFile = "";
            if (data != null)
            {
                if (data.Count > 0)
                {
                    try
                    {
                        inputFile = data[0];
                        outFile = data[1];
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                }
            }
            return DocumentHandle.ConvertOfficeToPdf(inputFile, outFile);
        }        
    }

}
