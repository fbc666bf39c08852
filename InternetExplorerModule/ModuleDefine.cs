/*
 * Declares a string-carrying event contract, a list of operation identifiers, and a three-value
 * condition enum for modules in this namespace.
 */
using System;

namespace InternetExplorerModule
{
    public delegate void PluginDelegate(String text);
    public interface IModuleEvents_Event
    {
        /// <summary>
        /// Each raise of this event passes a single string to its handlers.
        /// </summary>
        event PluginDelegate PluginEvent;
    }


    /// <summary>
    /// Members take implicit values from 0 in declaration order, so GetCertInfo is 0 and
    /// ConvertOfficeToPdf is 38; inserting or reordering entries shifts every later value.
    /// </summary>
    public enum functionId
    {
        GetCertInfo,
        SignXML,
        SignPDF,
        SignOFFICE,
        SignCMS,
        ChooseFile,
        SetLicenseKey,
        CheckPlugin,
        signArrData,
        signHash,
        signArrDataAdvanced,
        getVersion,
        SignPDFMultiplePages,
        checkPluginAdvanced,
        ValidateCertificate,
        ValidateCertificateBase64,
        CheckValidTime,
        CheckValidTimeBase64,
        CheckOCSP,
        CheckOCSPBase64,
        ShowCertificateViewer,
        CheckCRL,
        CheckCRLBase64,
        SetLanguage,
        Scan,
        OpenDocument,
        BatchScan,
        HandleFile,
        DeleteFile,
        SetIgnoreListFiles,
        GetAllFiles,
        GetFilePreview,
        UploadFile,
        GetDataScanned,
        CheckToken,
        SetGetCertFromUsbToken,
        SetGetCertByPkcs11,
        SetShowCertListDialog,
        ConvertOfficeToPdf
    }

    /// <summary>
    /// Values run 0, 1 and 2 in the order shown.
    /// </summary>
    public enum EventCondition
    {
        FireToNoSubscriber,
        FireToCurrentSubscriber,
        FireToAllSubscribers
    }
}
