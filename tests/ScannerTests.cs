/*
 * Drives the scanner window end to end. Scan starts MainForm on its own STA thread through Ui.Run,
 * clicks the scan button once the window shows, and feeds the listed answers to the prompts in
 * order. Each test then reads scResult and scanFileSave from the form after it has closed. The
 * static constructor runs before any test and supplies the language files MainForm needs. The last
 * facts call SelnoTraCommon and LanguageOption directly, with no window.
 */
extern alias lgpl;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using lgpl::iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using SelnoTra;
using Xunit;

namespace Tests
{
    public class ScannerTests
    {
        static ScannerTests()
        {
            // MainForm reads its texts from the language files, as the start command installs them.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/VNPT/SCANNER/CAs";
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language")))
            {
                string target = Path.Combine(folder, Path.GetFileName(file));
                // Only missing files are copied, so files already in the folder are left as they
                // are and a second run does not fail in File.Copy.
                if (!File.Exists(target))
                {
                    File.Copy(file, target);
                }
            }
        }

        /// <summary>Opens the scanner window as ScannerStartup does, presses Scan and answers the prompts.</summary>
        public static MainForm Scan(string pages, bool saveFileAfterScan, params string[] answers)
        {
            Environment.SetEnvironmentVariable("SCANNER_PAGES", pages);
            MainForm form = null;
            Ui.Run(() =>
            {
                form = new MainForm { saveFileAfterScan = saveFileAfterScan };
                // The click waits for Shown so the window exists by the time Ui.Run starts
                // answering the prompts it raises.
                form.Shown += (s, e) => Ui.Click(form, "btn_scan");
                Application.Run(form);
            }, answers);
            return form;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScanThenNoGivesOnePdfPagePerImage(bool saveFileAfterScan)
        {
            // Pages are 230 by 297 pixels, wider than the default 210, and the single No ends the
            // scan after one pass.
            MainForm form = Scan(Ui.Pages(2, 230), saveFileAfterScan, "No");

            Assert.Equal(SCAN_RESULT.scScanComplete, form.scResult);
            PdfReader pdf = new PdfReader(form.scanFileSave);
            Assert.Equal(2, pdf.NumberOfPages);
            // A letter-shaped page is drawn within the A4 width: "w 0 0 h x y cm" places the image.
            string[] place = Regex.Match(Encoding.ASCII.GetString(pdf.GetPageContent(1)), @"(\S+) 0 0 (\S+) \S+ \S+ cm").Groups.Cast<Group>().Select(g => g.Value).ToArray();
            // Group 1 is the drawn image width, which must be positive and no wider than page 1.
            Assert.InRange(float.Parse(place[1], CultureInfo.InvariantCulture), 1, pdf.GetPageSize(1).Width);
            Assert.Equal(saveFileAfterScan, form.scanFileSave.StartsWith(Path.GetTempPath() + "ScanTemp"));
        }

        [Fact]
        public void YesScansAnotherPassIntoTheSamePdf()
        {
            // Yes asks for another pass over the same two images and No ends it, so the PDF holds
            // 2 + 2 = 4 pages.
            MainForm form = Scan(Ui.Pages(2), false, "Yes", "No");

            Assert.Equal(SCAN_RESULT.scScanComplete, form.scResult);
            Assert.Equal(4, new PdfReader(form.scanFileSave).NumberOfPages);
        }

        [Fact]
        public void NoPagesMeansNoScanner()
        {
            // An empty folder gives nothing to scan, and with no answers given, any prompt left
            // open would make the run fail.
            Assert.Equal(SCAN_RESULT.scNoScannerAvailable, Scan(Ui.TempFolder(), false).scResult);
        }

        [Fact]
        public void ClosingBeforeScanIsAUserCancel()
        {
            MainForm form = null;
            Ui.Run(() =>
            {
                form = new MainForm();
                form.Shown += (s, e) => form.Close();
                Application.Run(form);
            });
            Assert.Equal(SCAN_RESULT.scUserCancel, form.scResult);
        }

        [Fact]
        public void GetDataScannedChecksThePathAndReadsTheFile()
        {
            // An empty path is rejected with the scInvalidArg code in the returned JSON.
            Assert.Equal((int)SCAN_RESULT.scInvalidArg, JObject.Parse(SelnoTraCommon.GetDataScanned(""))["code"].Value<int>());

            string file = Path.Combine(Ui.TempFolder(), "scan.pdf");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            JObject result = JObject.Parse(SelnoTraCommon.GetDataScanned(file));
            Assert.Equal((int)SCAN_RESULT.scScanComplete, result["code"].Value<int>());
            Assert.Equal("AQID", result["data"].Value<string>());
        }

        [Fact]
        public void ReadFileToStringKeepsTheLineBreaks()
        {
            string file = Path.Combine(Ui.TempFolder(), "two.txt");
            File.WriteAllText(file, "a\r\nb\n");
            // Both line endings come back as Environment.NewLine and the trailing break is
            // dropped, so "a\r\nb\n" reads as "a", NewLine, "b".
            Assert.Equal("a" + Environment.NewLine + "b", SelnoTraCommon.ReadFileToString(file));
        }

        [Fact]
        public void ABlankLineInALanguageFileKeepsTheEntriesAfterIt()
        {
            string file = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/VNPT/SCANNER/CAs/tests_blank.lang";
            File.WriteAllText(file, "TESTS_FIRST = 1\n\nTESTS_SECOND = 2\n");
            try
            {
                Assert.Equal("2", new LanguageOption().GetLanguageDetail("tests_blank")["TESTS_SECOND"]);
            }
            finally
            {
                // The file sits in the shared language folder, so it is removed even when the
                // assertion fails.
                File.Delete(file);
            }
        }
    }
}
