/*
 * Defines eight named result codes for scan operations; the enum itself uses none of the imported
 * namespaces.
 */
using TwainDotNet;
using TwainDotNet.WinFroms;
using System.Windows.Forms;
using TwainDotNet.TwainNative;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelnoTra
{
    public enum SCAN_RESULT
    {
        /// <summary>
        /// With no explicit values, members count from 0 here to 7 at SCAN_RESULT_ERROR, so
        /// reordering them changes every later number.
        /// </summary>
        scInvalidArg,
        scScanComplete,
        scNoScannerAvailable,
        scScanFailed,
        scFileNull,
        scUserCancel,
        scUnknown,
        SCAN_RESULT_ERROR
    }
}
