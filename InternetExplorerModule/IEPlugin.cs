/*
 * A COM-visible browser plug-in takes a JSON request string, parses it on a worker thread, checks
 * the request domain against the signer's license state, dispatches on a numeric service id to
 * signing, certificate-check, scanning and file methods, and passes the outcome to the delegate's
 * event. Every reply is the result text, a pipe, then the page's callback name. ConnectionDetails
 * keeps the domain of the most recent request that carried one in static fields that all requests
 * share. Malformed messages, rejected domains and exceptions thrown by the services are answered
 * with a JSON error plus the callback.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

using PrivoRio;
using PrivoRio.Common;
using WebSocketsCmd.Server;

namespace InternetExplorerModule
{
    /// <summary>
    /// Static holder for the request domain; it is overwritten only when a request includes a
    /// "domain" key, so a request without one leaves the previous request's values in place.
    /// </summary>
    public class ConnectionDetails
    {
        public static string domainConnect;
        public static string domainWithoutHttp;
    }

    /// <summary>
    /// Internet Explorer plug-in that receives JSON requests, dispatches them to
    /// the signing, certificate, scanning and file services, and reports the
    /// result through IEModuleDelegate.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(IModuleEvents))]
    public class Main
    {
        /// <summary>
        /// Returned unchanged as the reply to the getVersion service.
        /// </summary>
        public static string VERSION = "v4.0";
        /// <summary>
        /// Every reply goes out through this delegate's TriggerEvent, so replacing it via
        /// PluginEvents redirects all later replies.
        /// </summary>
        private IEModuleDelegate moduleDelegate = new IEModuleDelegate();

        /// <summary>
        /// Returns at once and handles each request on its own new thread, so several requests can
        /// run together and replies come back in completion order; the callback name in each reply
        /// is what ties it to its request.
        /// </summary>
        public void Execute(string text)
        {
            Thread thread = new Thread(() => Handle(text));
            thread.Start();
        }

        public IEModuleDelegate PluginEvents
        {
            get { return moduleDelegate; }
            set { moduleDelegate = value; }
        }

        /// <summary>
        /// Callers build the full reply, including the "|callback" suffix, before calling this.
        /// </summary>
        public void Send(string result)
        {
            moduleDelegate.TriggerEvent(result);
        }

        public void Handle(string text)
        {
            // Declared outside both try blocks so the error replies can still name the callback;
            // it stays null if parsing fails before callBack is read, and the reply then ends with
            // a bare "|".
            string callback = null;
            try
            {
                string resultval = "";
                string domain = null;
                JObject content = null;
                int service_name;
                JArray parameter = null;

                try
                {
                    content = JsonConvert.DeserializeObject<JObject>(text);
                    // The fields are read in the order serviceName, parameter, callBack; a
                    // malformed message throws here and goes to the catch below.
                    service_name = content["serviceName"].Value<int>(); //Loai service
                    parameter = content["parameter"].Value<JArray>(); //parameter mac dinh cho cac service
                    callback = content["callBack"].Value<string>();
                    // The domain is optional; without it domain stays null, which fails the
                    // license check below.
                    if (content["domain"] != null)
                    {
                        domain = content["domain"].Value<string>();
                        ConnectionDetails.domainConnect = domain;
                        // The ^ anchor limits the replacement to a scheme prefix; the null test
                        // covers a JSON null value.
                        ConnectionDetails.domainWithoutHttp = domain == null ? null : System.Text.RegularExpressions.Regex.Replace(domain, "^https?://", "");
                    }

                }
                catch (Exception ex)
                {
                    Utils.LOG(this.GetType().ToString(), ex.Message);
                    resultval = DocumentSigner.CreateJsonResult(-1, "", "Message format is not valid!");
                    // Format errors answer immediately and skip the license check and dispatch.
                    Send(resultval + "|" + callback);
                    return;
                }

                var signer = new DocumentSigner();
                // Because && binds tighter than ||, this enters when the license is unchecked, the
                // domain is null, or the domain is neither in the checked list nor "|"; for
                // example, with the license checked, domain "|" passes, while an unlisted domain
                // enters.
                if (DocumentSigner.IsLicenseChecked == false || domain == null || !DocumentSigner.DomainLicensChecked.Contains(domain) && !domain.Equals("|"))
                {
                    // A "HOUSERVICE_DOMAIN" entry in the checked list lets any domain through.
                    if (!DocumentSigner.DomainLicensChecked.Contains("HOUSERVICE_DOMAIN"))
                    {
                        // Without it, only service ids 6, 7, 11 and 13 are still allowed to run;
                        // every other id is refused.
                        if (!service_name.Equals(7) && !service_name.Equals(6) && !service_name.Equals(11) && !service_name.Equals(13))
                        {
                            resultval = DocumentSigner.CreateJsonResult(-1, "", "Domain is not valid: " + domain);
                            Utils.LOG(this.GetType().ToString(), "Domain is not valid: " + domain);
                            Send(resultval + "|" + callback);
                            return;
                        }
                    }
                }
                Utils.LOG(this.GetType().ToString(), service_name.ToString());
                // A new scanner is made for each request and is used only by the file-handling
                // cases.
                DocumentScanner.Scanner scanner = new DocumentScanner.Scanner();
                // An id with no matching case leaves resultval as the empty string, so the reply
                // is just "|" plus the callback.
                switch ((functionId)service_name)
                {
                    case functionId.GetCertInfo:
                        resultval = signer.GetCertInfo(parameter);
                        break;
                    case functionId.SignXML:
                        resultval = signer.SignXML(parameter);
                        break;
                    case functionId.SignPDF:
                        resultval = signer.SignPDF(parameter);
                        break;
                    case functionId.SignOFFICE:
                        resultval = signer.SignOffice(parameter);
                        break;
                    case functionId.SignCMS:
                        resultval = signer.SignCMS(parameter);
                        break;
                    case functionId.ChooseFile:
                        resultval = signer.ChooseFile();
                        break;
                    case functionId.SetLicenseKey:
                        resultval = signer.SetLicenseKey(parameter);
                        break;
                    case functionId.CheckPlugin:
                        Utils.LOG(this.GetType().ToString(), "Not implemented yet");
                        // Replies with a plain "-1" rather than a JSON result.
                        resultval = "-1";
                        break;
                    case functionId.signArrData:
                        resultval = signer.SignArrData(parameter);
                        break;
                    case functionId.signHash:
                        resultval = signer.SignHash(parameter);
                        break;
                    case functionId.signArrDataAdvanced:
                        resultval = signer.SignArrDataAdvanced(parameter);
                        break;
                    case functionId.getVersion:
                        Utils.LOG(this.GetType().ToString(), "Get version: " + Main.VERSION);
                        resultval = Main.VERSION;
                        break;
                    case functionId.SignPDFMultiplePages:
                        resultval = signer.SignPDFMultiplePages(parameter);
                        break;
                    case functionId.checkPluginAdvanced:
                        // This case runs SignMessage and tags the result, so the reply carries two
                        // pipes, "signMessage|<result>|<callback>", and a null result becomes
                        // "-1".
                        resultval = signer.SignMessage(parameter);
                        if (resultval == null)
                        {
                            resultval = "-1";
                        }

                        resultval = "signMessage|" + resultval;
                        Utils.LOG(this.GetType().ToString(), "Not implemented yet");
                        break;
                    case functionId.ValidateCertificate:
                        // These certificate checks reply with the ToString text of whatever the
                        // signer method returns.
                        resultval = signer.ValidateCertificate(parameter).ToString();
                        break;
                    case functionId.ValidateCertificateBase64:
                        resultval = signer.ValidateCertificateBase64(parameter).ToString();
                        break;
                    case functionId.CheckValidTime:
                        resultval = signer.CheckValidTime(parameter).ToString();
                        break;
                    case functionId.CheckValidTimeBase64:
                        resultval = signer.CheckValidTimeBase64(parameter).ToString();
                        break;
                    case functionId.CheckOCSP:
                        resultval = signer.CheckOCSP(parameter).ToString();
                        break;
                    case functionId.CheckOCSPBase64:
                        resultval = signer.CheckOCSPBase64(parameter).ToString();
                        break;
                    case functionId.CheckCRL:
                        resultval = signer.CheckCRL(parameter).ToString();
                        break;
                    case functionId.CheckCRLBase64:
                        resultval = signer.CheckCRLBase64(parameter).ToString();
                        break;
                    case functionId.ShowCertificateViewer:
                        resultval = signer.ShowCertificateViewer(parameter).ToString();
                        break;
                    case functionId.SetLanguage:
                        resultval = signer.SetLanguage(parameter);
                        break;
                    // file handle
                    case functionId.Scan:
                        resultval = new ScanProcessing().Scan(parameter);
                        break;
                    case functionId.GetDataScanned:
                        resultval = new ScanProcessing().GetDataScanned(parameter);
                        break;
                    case functionId.OpenDocument:
                        resultval = scanner.OpenDocument(parameter);
                        break;
                    case functionId.HandleFile:
                        // The request parameters are not passed on; the file list comes from
                        // DocumentSigner.IgnoreListFiles instead.
                        resultval = scanner.HandleFile(DocumentSigner.IgnoreListFiles);
                        break;
                    case functionId.GetAllFiles:
                        resultval = scanner.GetAllFiles(parameter);
                        break;
                    case functionId.GetFilePreview:
                        resultval = scanner.GetFilePreview(parameter);
                        break;
                    case functionId.CheckToken:
                        resultval = signer.CheckToken().ToString();
                        break;
                    case functionId.SetGetCertFromUsbToken:
                        resultval = signer.SetGetCertFromUsbToken(parameter);
                        break;
                    case functionId.SetGetCertByPkcs11:
                        resultval = signer.SetGetCertByPkcs11(parameter);
                        break;
                    case functionId.SetShowCertListDialog:
                        resultval = signer.SetShowCertListDialog(parameter);
                        break;
                    case functionId.ConvertOfficeToPdf:
                        resultval = signer.ConvertOfficeToPdf(parameter);
                        break;
                }
                // A service that returns null gets no reply at all, so the page's callback is
                // never called for that request.
                if (resultval != null)
                {
                    try
                    {
                        // A failure while sending is only logged and is not retried.
                        Send(resultval + "|" + callback);
                    }
                    catch (Exception ex)
                    {
                        Utils.LOG(this.GetType().ToString(), ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from the license check and from the dispatched services,
                // since the parse errors are handled above.
                Utils.LOG("RESULT: ", ex.Message);
                // A service that failed still answers, so the page's callback is not left waiting.
                try
                {
                    Send(DocumentSigner.CreateJsonResult(-1, "", "Request failed") + "|" + callback);
                }
                catch (Exception sendEx)
                {
                    // If even the error reply cannot be sent, the failure is only logged.
                    Utils.LOG(this.GetType().ToString(), sendEx.Message);
                }
            }
        }
    }
}
