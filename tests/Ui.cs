using System;
using System.Collections.Generic;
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

        /// <summary>Writes count JPEG pages (width × 297 pixels) into a new folder and returns it.</summary>
        public static string Pages(int count, int width = 210)
        {
            string folder = TempFolder();
            for (int i = 0; i < count; i++)
            {
                using (Bitmap page = new Bitmap(width, 297))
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
        /// Runs work on a new STA thread, as a program's main thread. Each answer goes to a modal
        /// dialog, of that thread or another, in turn: its button with that text is clicked, its list
        /// item with that text selected, or for "type:text" the text typed into its focused box, on
        /// the dialog's own thread. A dialog with no such
        /// control stays open and the run fails after a minute; so does a run that leaves answers unused.
        /// </summary>
        public static void Run(Action work, params string[] answers)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            int next = 0;
            for (DateTime end = DateTime.Now.AddMinutes(1); !thread.Join(200) && DateTime.Now < end;)
            {
                if (next < answers.Length && Answer(answers[next]))
                {
                    next++;
                }
            }
            Assert.True(thread.Join(0), "the program did not end");
            Assert.Null(error);
            Assert.Equal(answers.Length, next);
        }

        private static bool Answer(string answer)
        {
            try
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && f.IsHandleCreated).ToList())
                {
                    if (answer.StartsWith("type:") && dialog.ActiveControl != null)
                    {
                        Control box = dialog.ActiveControl;
                        dialog.BeginInvoke(new Action(() => box.Text = answer.Substring(5)));
                        return true;
                    }
                    Button button = All(dialog).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer);
                    ListViewItem item = All(dialog).OfType<ListView>().SelectMany(l => l.Items.Cast<ListViewItem>()).FirstOrDefault(i => i.Text == answer);
                    if (button != null || item != null)
                    {
                        dialog.BeginInvoke(new Action(() =>
                        {
                            if (item != null)
                            {
                                item.Selected = true;
                            }
                            else
                            {
                                button.PerformClick();
                            }
                        }));
                        return true;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The forms changed while they were looked at; look again.
            }
            return false;
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static void Click(Control parent, string name)
        {
            ((Button)parent.Controls.Find(name, true)[0]).PerformClick();
        }
    }
}
