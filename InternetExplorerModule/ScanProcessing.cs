/*
 * Runs scan commands that take a JSON array of arguments and return result strings. Scan shows a
 * modal scanning form on its own STA thread, waits for that thread to finish, then reads the
 * form's result and saved-file path and formats them through SelnoTraCommon.GetResult. Any
 * exception is logged and returned as an error result. GetDataScanned passes the first argument on
 * to SelnoTraCommon.GetDataScanned.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Compression;
using System.Threading;
using PrivoRio;
using WebSocketsCmd.Server;

namespace InternetExplorerModule
{
    public class ScanProcessing
    {
        public string Scan(JArray jArray)
        {
            string options = null;
            List<string> parameters = WebSocketsCmd.Server.DocumentSigner.JArrayToArray(jArray);
            // An empty array makes parameters[0] throw; options then stays null and the form keeps
            // its own saveFileAfterScan default.
            try
            {
                options = parameters[0];
            }
            catch (Exception)
            {
            }

            try
            {
                Process process = Process.GetCurrentProcess();
                // A background thread waits two seconds, then calls SetProcessAlwaysTop on the
                // current process; being a background thread, it does not keep the process alive.
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(2000);
                    ProcessManager.SetProcessAlwaysTop(process);
                }).Start();
                SelnoTra.MainForm form = null;
                var oThread = new Thread(new ParameterizedThreadStart((oParam) =>
                {
                    form = new SelnoTra.MainForm();
                    form.WindowState = FormWindowState.Minimized;
                    if (form.init)
                    {
                        if (!string.IsNullOrEmpty(options))
                            form.saveFileAfterScan = options == "1.1";
                        form.ShowDialog();
                    }
                }));
                // WinForms dialogs need a single-threaded apartment, so this must be set before
                // Start.
                oThread.SetApartmentState(ApartmentState.STA);
                oThread.Start();

                // Blocks until the dialog closes, or at once if init was false, before the form's
                // fields are read.
                oThread.Join();
                SelnoTra.SCAN_RESULT scResult = form.scResult;
                string scanFileSave = form.scanFileSave;
                // The result and path are copied into locals before the form is disposed.
                form.Dispose();
                return SelnoTra.SelnoTraCommon.GetResult(scResult, null, "Data", scanFileSave);
            }
            catch (Exception ex)
            {
                SelnoTra.SelnoTraCommon.LOG("Plugin exception", ex.Message);
                return SelnoTra.SelnoTraCommon.GetResult(SelnoTra.SCAN_RESULT.SCAN_RESULT_ERROR, null, "Data", "Plugin exception");
            }
        }
        public string GetDataScanned(JArray jArray)
        {
            string options = null;
            List<string> parameters = WebSocketsCmd.Server.DocumentSigner.JArrayToArray(jArray);
            try
            {
                // As in Scan, a missing argument leaves options null.
                options = parameters[0];
            }
            catch (Exception)
            {
            }

            return SelnoTra.SelnoTraCommon.GetDataScanned(options);
        }
    }
}
