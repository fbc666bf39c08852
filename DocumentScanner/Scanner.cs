using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelnoTra;
using WebSocketsCmd.Server;

namespace DocumentScanner
{
    /// <summary>
    /// The scanned files: the scanner window saves its PDFs in the scan folder.
    /// </summary>
    public class Scanner
    {
        private static readonly string SCAN_FOLDER = Path.GetTempPath() + "ScanTemp";

        private static string FirstParameter(JArray jArray)
        {
            List<string> data = DocumentSigner.JArrayToArray(jArray);
            return data.Count > 0 ? data[0] : null;
        }

        private static string[] ScannedFiles(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        /// <summary>
        /// The full paths of the files in the folder given, or in the scan folder.
        /// </summary>
        public string GetAllFiles(JArray jArray)
        {
            string folder = FirstParameter(jArray);
            return JsonConvert.SerializeObject(ScannedFiles(string.IsNullOrEmpty(folder) ? SCAN_FOLDER : Path.GetFullPath(folder)));
        }

        public string GetFilePreview(JArray jArray)
        {
            return SelnoTraCommon.GetDataScanned(FirstParameter(jArray));
        }

        /// <summary>
        /// Opens the file with the system's default program.
        /// </summary>
        public string OpenDocument(JArray jArray)
        {
            try
            {
                string path = FirstParameter(jArray);
                if (!File.Exists(path))
                {
                    return DocumentSigner.CreateJsonResult(-1, "", "File not found");
                }
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Mono hands documents to the desktop's opener only when asked to by name.
                    Process.Start("xdg-open", "\"" + path + "\"");
                }
                else
                {
                    Process.Start(path);
                }
                return DocumentSigner.CreateJsonResult(1, "", "Success");
            }
            catch (Exception ex)
            {
                SelnoTraCommon.LOG("OpenDocument", ex.Message);
                return DocumentSigner.CreateJsonResult(-1, "", ex.Message);
            }
        }

        /// <summary>
        /// The scan folder's files that are not in the ignore list.
        /// </summary>
        public string HandleFile(List<string> ignoreList)
        {
            return JsonConvert.SerializeObject(ScannedFiles(SCAN_FOLDER).Where(file => ignoreList == null || !ignoreList.Contains(file)));
        }
    }
}
