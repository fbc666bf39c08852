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
    /// Runs windows and dialogs as the programs do, on an STA thread, and answers the dialogs by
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
        /// Runs work on a new STA thread, as a program's main thread. Each modal dialog it opens gets
        /// the next answer: its button with that text is clicked. A dialog with no such button stays
        /// open and the run fails after the timeout; so does a run that leaves answers unused.
        /// </summary>
        public static void Run(Action work, params string[] answers)
        {
            Exception error = null;
            int next = 0;
            Thread thread = new Thread(() =>
            {
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    timer.Tick += (s, e) =>
                    {
                        Button button = Application.OpenForms.Cast<Form>().Where(f => f.Modal && next < answers.Length)
                            .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text.Replace("&", "") == answers[next]);
                        if (button != null)
                        {
                            next++;
                            button.PerformClick();
                        }
                    };
                    timer.Start();
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "the program did not end");
            Assert.Null(error);
            Assert.Equal(answers.Length, next);
        }

        public static void Click(Control parent, string name)
        {
            ((Button)parent.Controls.Find(name, true)[0]).PerformClick();
        }
    }
}
