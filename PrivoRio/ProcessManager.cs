using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using PrivoRio.Common;

namespace PrivoRio
{
    public class ProcessManager
    {
        /// <summary>
        /// Brings the process's windows, this program's own forms, to the top. Called from a
        /// background thread, it hands the work to each form's thread and never throws.
        /// </summary>
        public static void SetProcessAlwaysTop(Process process)
        {
            try
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.BeginInvoke(new Action(() =>
                    {
                        if (form.WindowState == FormWindowState.Minimized)
                        {
                            form.WindowState = FormWindowState.Normal;
                        }
                        form.TopMost = true;
                        form.Activate();
                    }));
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("SetProcessAlwaysTop", process.ProcessName + ": " + ex.Message);
            }
        }
    }
}
