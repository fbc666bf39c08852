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
    public class ConnectionDetails
    {
        public static string domainConnect;
        public static string domainWithoutHttp;
    }
}

namespace InternetExplorerModule
{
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
        public static string VERSION = "v4.0";
        private IEModuleDelegate moduleDelegate = new IEModuleDelegate();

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

        public void Send(string result)
        {
            moduleDelegate.TriggerEvent(result);
        }

        public void Handle(string text)
        {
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
                    service_name = content["serviceName"].Value<int>(); //Loai service
                    parameter = content["parameter"].Value<JArray>(); //parameter mac dinh cho cac service
                    callback = content["callBack"].Value<string>();
                    if (content["domain"] != null)
                    {
                        domain = content["domain"].Value<string>();
                        ConnectionDetails.domainConnect = domain;
                        ConnectionDetails.domainWithoutHttp = domain == null ? null : System.Text.RegularExpressions.Regex.Replace(domain, "^https?://", "");
                    }

                }
                catch (Exception ex)
                {
                    Utils.LOG(this.GetType().ToString(), ex.Message);
                    resultval = DocumentSigner.CreateJsonResult(-1, "", "Message format is not valid!");
                    Send(resultval + "|" + callback);
                    return;
                }

                var signer = new DocumentSigner();
                if (DocumentSigner.IsLicenseChecked == false || domain == null || !DocumentSigner.DomainLicensChecked.Contains(domain) && !domain.Equals("|"))
                {
                    if (!DocumentSigner.DomainLicensChecked.Contains("HOUSERVICE_DOMAIN"))
                    {
                        if (!service_name.Equals(7) && !service_name.Equals(6) && !service_name.Equals(11) && !service_name.Equals(13))
                        {
                            resultval = DocumentSigner.CreateJsonResult(-1, "", "Domain is not valid: " + domain);
                            Utils.LOG(this.GetType().ToString(), "Domain is not valid: " + domain);
                            Send(resultval + "|" + callback);
                            return;
                        }
                    }
                }
                PrivoRio.Signatures.CertificateHandle handle = new PrivoRio.Signatures.CertificateHandle();
                Utils.LOG(this.GetType().ToString(), service_name.ToString());
                DocumentScanner.Scanner scanner = new DocumentScanner.Scanner();
                switch (service_name)
                {
                    case 0:
                        resultval = signer.GetCertInfo(parameter);
                        break;
                    case 1:
                        resultval = signer.SignXML(parameter);
                        break;
                    case 2:
                        resultval = signer.SignPDF(parameter);
                        break;
                    case 3:
                        resultval = signer.SignOffice(parameter);
                        break;
                    case 4:
                        resultval = signer.SignCMS(parameter);
                        break;
                    case 5:
                        resultval = signer.ChooseFile();
                        break;
                    case 6:
                        resultval = signer.SetLicenseKey(parameter);
                        break;
                    case 7:
                        Utils.LOG(this.GetType().ToString(), "Not implemented yet");
                        resultval = "-1";
                        break;
                    case 8:
                        resultval = signer.SinArrData(parameter);
                        break;
                    case 9:
                        resultval = signer.SignHash(parameter);
                        break;
                    case 10:
                        resultval = signer.SinArrDataAdvanced(parameter);
                        break;
                    case 11:
                        Utils.LOG(this.GetType().ToString(), "Get version: " + Main.VERSION);
                        resultval = Main.VERSION;
                        break;
                    case 12:
                        resultval = signer.SignPDFMutilplePages(parameter);
                        break;
                    case 13:
                        resultval = signer.SignMessage(parameter);
                        if (resultval == null)
                        {
                            resultval = "-1";
                        }

                        resultval = "signMessage|" + resultval;
                        Utils.LOG(this.GetType().ToString(), "Not implemented yet");
                        break;
                    case 14:
                        resultval = signer.ValidateCertificate(parameter).ToString();
                        break;
                    case 15:
                        resultval = signer.ValidateCertificateBase64(parameter).ToString();
                        break;
                    case 16:
                        resultval = signer.CheckValidTime(parameter).ToString();
                        break;
                    case 17:
                        resultval = signer.CheckValidTimeBase64(parameter).ToString();
                        break;
                    case 18:
                        resultval = signer.CheckOCSP(parameter).ToString();
                        break;
                    case 19:
                        resultval = signer.CheckOCSPBase64(parameter).ToString();
                        break;
                    case 21:
                        resultval = signer.CheckCRL(parameter).ToString();
                        break;
                    case 22:
                        resultval = signer.CheckCRLBase64(parameter).ToString();
                        break;
                    case 20:
                        resultval = signer.ShowCertificateViewer(parameter).ToString();
                        break;
                    case 23:
                        resultval = signer.SetLanguage(parameter);
                        break;
                    // file handle
                    case 24:
                        resultval = new ScanProcessing().Scan(parameter);
                        break;
                    case 33:
                        resultval = new ScanProcessing().GetDataScanned(parameter);
                        break;
                    case 25:
                        resultval = scanner.OpenDocument(parameter);
                        break;
                    case 27:
                        resultval = scanner.HandleFile(DocumentSigner.IgnoreListFiles);
                        break;
                    case 30:
                        scanner = new DocumentScanner.Scanner();
                        resultval = scanner.GetAllFiles(parameter);
                        break;
                    case 31:
                        scanner = new DocumentScanner.Scanner();
                        resultval = scanner.GetFilePreview(parameter);
                        break;
                    case 34:
                        resultval = signer.CheckToken().ToString();
                        break;
                    case 35:
                        resultval = signer.SetGetCertFromUsbToken(parameter);
                        break;
                    case 36:
                        resultval = signer.SetGetCertByPkcs11(parameter);
                        break;
                    case 37:
                        resultval = signer.SetShowCertListDialog(parameter);
                        break;
                    case 38:
                        resultval = signer.ConvertOfficeToPdf(parameter);
                        break;
                }
                if (resultval != null)
                {
                    try
                    {
                        Send(resultval + "|" + callback);
                    }
                    catch (Exception ex)
                    {
                        Utils.LOG(this.GetType().ToString(), ex.Message);
                    }
                    resultval = "";
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("RESULT: ", ex.Message);
                // A service that failed still answers, so the page's callback is not left waiting.
                try
                {
                    Send(DocumentSigner.CreateJsonResult(-1, "", "Request failed") + "|" + callback);
                }
                catch (Exception sendEx)
                {
                    Utils.LOG(this.GetType().ToString(), sendEx.Message);
                }
            }
        }
    }
}
