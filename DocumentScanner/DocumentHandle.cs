/*
 * Converts a document to PDF by running soffice headless into a new temporary folder, then copying
 * the produced file to the output path. It returns a JSON result from
 * DocumentSigner.CreateJsonResult: 1 with the output path on success, or -1 with the message after
 * logging any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using SelnoTra;
using WebSocketsCmd.Server;

namespace DocumentScanner
{
    public class DocumentHandle
    {
        /// <summary>
        /// Converts an Office document to PDF with LibreOffice, to output or beside the input.
        /// </summary>
        public static string ConvertOfficeToPdf(string input, string output)
        {
            try
            {
                if (!File.Exists(input))
                {
                    throw new FileNotFoundException("No such file to convert: " + input);
                }
                if (string.IsNullOrEmpty(output))
                {
                    // With no output given, C:\docs\report.docx becomes C:\docs\report.pdf beside
                    // the input.
                    output = Path.ChangeExtension(input, ".pdf");
                }
                // A fresh folder per call keeps one conversion's result from being mistaken for
                // another's.
                string folder = Path.Combine(Path.GetTempPath(), "Convert_" + Guid.NewGuid().ToString("N"));
                ProcessStartInfo start = new ProcessStartInfo("soffice", "--headless --convert-to pdf --outdir \"" + folder + "\" \"" + input + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(start))
                {
                    process.WaitForExit();
                }
                // soffice names its output after the input's base name, so budget.xlsx is looked
                // for as budget.pdf in the folder.
                string converted = Path.Combine(folder, Path.GetFileNameWithoutExtension(input) + ".pdf");
                if (!File.Exists(converted))
                {
                    throw new FileNotFoundException("LibreOffice did not convert " + input);
                }
                File.Copy(converted, output, true);
                Directory.Delete(folder, true);
                return DocumentSigner.CreateJsonResult(1, output, "Success");
            }
            catch (Exception ex)
            {
                SelnoTraCommon.LOG("ConvertOfficeToPdf", ex.Message);
                return DocumentSigner.CreateJsonResult(-1, "", ex.Message);
            }
        }
    }
}
