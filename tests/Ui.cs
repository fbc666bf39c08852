using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs forms as the programs do, on an STA thread with a message loop, and answers dialogs by
    /// clicking their buttons.
    /// </summary>
    public static class Ui
    {
        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes count JPEG pages into a new folder and returns it.</summary>
        public static string Pages(int count)
        {
            string folder = TempFolder();
            for (int i = 0; i < count; i++)
            {
                using (Bitmap page = new Bitmap(210, 297))
                using (Graphics g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    g.DrawString("page " + i, SystemFonts.DefaultFont, Brushes.Black, 10, 10);
                    page.Save(Path.Combine(folder, "p" + i + ".jpg"), ImageFormat.Jpeg);
                }
            }
            return folder;
        }

        /// <summary>
        /// Clicks, once a modal dialog is open, its button with the next answer's text. Call on the
        /// UI thread before the dialogs open.
        /// </summary>
        public static void Answer(params string[] answers)
        {
            int next = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && next < answers.Length))
                {
                    Button button = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answers[next]);
                    if (button != null)
                    {
                        next++;
                        button.PerformClick();
                        return;
                    }
                }
            };
            timer.Start();
        }

        /// <summary>Runs the message loop of a form made on a new STA thread until it closes.</summary>
        public static T Run<T>(Func<T> create, Action<T> whenShown, int timeoutSeconds = 60) where T : Form
        {
            T form = null;
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    form = create();
                    form.Shown += (s, e) => whenShown(form);
                    Application.Run(form);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(timeoutSeconds * 1000), "the window did not close");
            Assert.Null(error);
            return form;
        }

        public static void Click(Control parent, string name)
        {
            ((Button)parent.Controls.Find(name, true)[0]).PerformClick();
        }
    }
}
