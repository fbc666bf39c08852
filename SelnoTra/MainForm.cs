/*
 * Runs a TWAIN scan session in a small top-most form and gathers the transferred pages into one A4
 * PDF. The constructor restores four checkbox choices from option.json and hooks the TWAIN image
 * and completion events. The Scan button picks a source once, opens the PDF on the first pass,
 * saves the choices and starts scanning. Each non-null image is turned to portrait if needed,
 * scaled and drawn on its own page. When scanning ends, a prompt either starts another pass into
 * the same PDF or closes the PDF, stores its path in scanFileSave and closes the form, leaving the
 * outcome in scResult.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TwainDotNet;
using TwainDotNet.WinFroms;
using System.IO;
using TwainDotNet.TwainNative;
using System.ComponentModel;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;

namespace SelnoTra
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shared by every instance and passed to the scanner only when cb_useArea is checked;
        /// otherwise Area is null.
        /// </summary>
        private static AreaSettings myArea = new AreaSettings(Units.Centimeters, 0.1f, 5.7f, 2.6999998f, 8.299999f);
        /// <summary>
        /// 0x40000 is not one of MessageBoxOptions' named members; the cast lets the raw flag go
        /// through the continue prompt's options argument.
        /// </summary>
        private const MessageBoxOptions MB_TOPMOST = (MessageBoxOptions)0x40000;
        private Twain myTwain;
        private ScanSettings settings;
        /// <summary>
        /// Outcome read through scResult; starts as scUnknown and is set on cancel, failure,
        /// missing scanner or completion.
        /// </summary>
        private SCAN_RESULT sr;
        private string sfs;
        /// <summary>
        /// Counts pages added across all passes of the session and is never reset.
        /// </summary>
        private int nrOfScans;
        public bool isBatch;
        public bool isScanContinues;
        /// <summary>
        /// Once true, later Scan clicks, including the one ContinueScanning makes, skip the source
        /// dialog.
        /// </summary>
        public bool isSelectSource;
        private bool saves;
        private bool infoInited;
        /// <summary>
        /// Created on the first pass only and kept across continued passes, so all passes write
        /// into one file.
        /// </summary>
        private iTextSharp.text.Document sPdfDocument;
        private iTextSharp.text.pdf.PdfWriter sPdfWriter;
        /// <summary>
        /// Empty until the first pass creates the file; copied to scanFileSave only when the user
        /// ends the session.
        /// </summary>
        private string pdfTempPath;
        /// <summary>
        /// Set by the first Scan click; after that, closing the form no longer forces scUserCancel.
        /// </summary>
        private bool isAcquire;
        private LanguageOption lOptions;
        private static String IS_CONTINUE_TEXT;
        private static String TITLE;
        public const String SELNOTRA_FOLDER = "SelnoTra";

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The client area set in InitializeComponent is 297×126, so only the four top checkboxes,
        /// two divider lines and the Scan and Cancel buttons are visible; the other controls lie
        /// below it.
        /// </summary>
        private System.Windows.Forms.Button btn_selectSource;
        private System.Windows.Forms.Button btn_scan;
        private System.Windows.Forms.PictureBox pb_image;
        private System.Windows.Forms.CheckBox cb_useADF;
        private System.Windows.Forms.CheckBox cb_showUI;
        private System.Windows.Forms.Button btn_showImage;
        private System.Windows.Forms.CheckBox cb_blackWhite;
        private System.Windows.Forms.Label lbl_note1;
        private System.Windows.Forms.Label lbl_note2;
        private System.Windows.Forms.Button btn_showDiagnostics;
        private System.Windows.Forms.CheckBox cb_useArea;
        private System.Windows.Forms.CheckBox cb_showProgress;
        private System.Windows.Forms.Label lbl_lineOptions;
        private System.Windows.Forms.CheckBox cb_useDuplex;
        private System.Windows.Forms.Label lbl_lineTop;
        private System.Windows.Forms.Label lbl_lineProgress;
        private System.Windows.Forms.Label lbl_lineArea;
        private System.Windows.Forms.CheckBox cb_autoRotate;
        private System.Windows.Forms.CheckBox cb_autoDetect;
        private System.Windows.Forms.Label lbl_lineRotate;
        private System.Windows.Forms.Button btn_cancelScan;

        public SCAN_RESULT scResult
        {
            get { return sr; }
            set { sr = value; }
        }
        public String scanFileSave
        {
            get { return sfs; }
            set { sfs = value; }
        }
        public bool saveFileAfterScan
        {
            get { return saves; }
            set { saves = value; }
        }
        public bool init
        {
            get { return infoInited; }
            set { infoInited = value; }
        }

        public MainForm()
        {
            sr = SCAN_RESULT.scUnknown;
            pdfTempPath = "";
            // Controls must exist before SetVariables writes their texts and before the saved
            // options below set their Checked state.
            InitializeComponent();
            lOptions = new LanguageOption();
            SetVariables();
            this.Activate();
            this.FormClosing += new FormClosingEventHandler(Form_FormClosing);
            this.TopLevel = true;
            this.TopMost = true;
            // Saved choices override the designer defaults (feeder and duplex checked); when b is
            // null those defaults stay.
            byte[] b = SelnoTraCommon.ReadFileToByte(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + SELNOTRA_FOLDER + "\\" + "option.json");
            if (b != null)
            {
                String option = System.Text.Encoding.Default.GetString(b);
                try
                {
                    if (!String.IsNullOrEmpty(option))
                    {
                        // A JSON literal null gives a null o, and the next line's
                        // NullReferenceException lands in the catch like a parse error, leaving
                        // all four boxes unchanged.
                        OptionSelected o = JsonConvert.DeserializeObject<OptionSelected>(option);
                        cb_useADF.Checked = o.useADF;
                        cb_blackWhite.Checked = o.blackWhite;
                        cb_showUI.Checked = o.showUI;
                        cb_useDuplex.Checked = o.useDuplex;
                    }
                }
                catch (Exception e)
                {
                    SelnoTraCommon.LOG("Parse preference fail", e.Message);
                }
            }
            try
            {
                // If this throws, myTwain stays null, init is false and scResult reports no
                // scanner.
                this.myTwain = new Twain(new WinFormsWindowMessageHook(this));
                this.myTwain.TransferImage += twain_TransferImage;
                this.myTwain.ScanningComplete += twain_ScanningComplete;
                init = true;
            }
            catch (Exception e)
            {
                SelnoTraCommon.LOG("init twain fail", e.Message);
                scResult = SCAN_RESULT.scNoScannerAvailable;
                init = false;
            }
        }
        //---------------------------------------------
        void SetVariables()
        {
            // The prompt text and title used in ContinueScanning are set here and stay null until
            // this runs.
            this.Text = lOptions.LANGUAGE_DICT["MAIN_TITLE"];
            cb_useADF.Text = lOptions.LANGUAGE_DICT["USE_FEED_TEXT"];
            cb_blackWhite.Text = lOptions.LANGUAGE_DICT["BLACK_WHITE_TEXT"];
            cb_showUI.Text = lOptions.LANGUAGE_DICT["SHOW_UI_TEXT"];
            cb_useDuplex.Text = lOptions.LANGUAGE_DICT["USE_DUPLEX_TEXT"];
            btn_scan.Text = lOptions.LANGUAGE_DICT["SCAN_TEXT"];
            IS_CONTINUE_TEXT = lOptions.LANGUAGE_DICT["MSG_SCAN_IS_CONTINUE_TEXT"];
            TITLE = lOptions.LANGUAGE_DICT["MSG_TITLE_TEXT"];
        }
        //---------------------------------------------
        private void btn_selectSource_Click(object sender, EventArgs e)
        {
            this.myTwain.SelectSource();
        }
        //---------------------------------------------
        private void btn_scan_Click(object sender, EventArgs e)
        {
            // Marks that a scan was tried, so Form_FormClosing keeps the result set by the scan
            // code instead of scUserCancel.
            isAcquire = true;
            // TopMost is off while the source dialog may show and turned back on before scanning
            // starts.
            TopMost = false;
            try
            {
                // A throw from SelectSource closes the form with scScanFailed before any PDF file
                // is created.
                if (!isSelectSource)
                {
                    this.myTwain.SelectSource();
                    isSelectSource = true;
                }
            }
            catch (Exception exc)
            {
                SelnoTraCommon.LOG("scan fail ", exc.Message);
                scResult = SCAN_RESULT.scScanFailed;
                this.Close();
                return;
            }
            // Makes a file only when isScanContinues is false, so a continued pass appends to the
            // same document.
            CreatePDFStarter();
            // Stays disabled until twain_ScanningComplete, or until a TwainException below
            // re-enables it.
            this.Enabled = false;

            this.TopMost = true;
            settings = new ScanSettings();
            settings.UseDocumentFeeder = cb_useADF.Checked;
            settings.ShowTwainUI = cb_showUI.Checked;
            settings.ShowProgressIndicatorUI = cb_showProgress.Checked;
            settings.UseDuplex = cb_useDuplex.Checked;
            settings.Resolution = cb_blackWhite.Checked ? ResolutionSettings.Fax : ResolutionSettings.ColourPhotocopier;
            settings.Area = cb_useArea.Checked ? myArea : null;
            settings.ShouldTransferAllPages = true;
            settings.Rotation = new RotationSettings() { AutomaticRotate = cb_autoRotate.Checked, AutomaticBorderDetection = cb_autoDetect.Checked };
            // Only the four values read back in the constructor come from the form; the constant
            // false arguments are written as they stand.
            OptionSelected op = new OptionSelected(cb_useADF.Checked, false, cb_blackWhite.Checked, cb_showUI.Checked, false, false, false, cb_useDuplex.Checked);
            String orPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + SELNOTRA_FOLDER + "\\";
            if (!Directory.Exists(orPath))
            {
                Directory.CreateDirectory(orPath);
            }
            String data = JsonConvert.SerializeObject(op);
            // Saved on every Scan click before scanning starts, so the choices persist even if
            // StartScanning fails.
            SelnoTraCommon.WriteFileFromByte(System.Text.Encoding.Default.GetBytes(data), orPath + "option.json");
            try
            {
                this.myTwain.StartScanning(settings);
            }
            catch (TwainException ex)
            {
                SelnoTraCommon.LOG("start scan fail", ex.Message);
                this.Enabled = true;
                // The no-scanner case is recognised only by this message text; other
                // TwainExceptions count as scScanFailed, and other exception types are not caught
                // here.
                if (ex.Message.Contains("There is no scanner attached"))
                {
                    scResult = SCAN_RESULT.scNoScannerAvailable;
                }
                else
                {
                    scResult = SCAN_RESULT.scScanFailed;
                }
                Close();
            }
        }
        //---------------------------------------------
        private void btn_showImage_Click(object sender, EventArgs e)
        {
            if (this.pb_image.Image != null)
            {
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    this.pb_image.Image.Save(saveFileDialog1.FileName);
                }
            }
        }
        //---------------------------------------------
        private void btn_showDiagnostics_Click(object sender, EventArgs e)
        {
            new Diagnostics(new WinFormsWindowMessageHook(this));
        }

        private void CreatePDFStarter()
        {
            // Continued passes reuse sPdfDocument and sPdfWriter unchanged.
            if (!isScanContinues)
            {
                if (!saveFileAfterScan)
                {
                    // The name is Scan_Temp_, a yyyyMMddHHmmss timestamp, an underscore and the 32
                    // hex digits of a new GUID without dashes, directly in the temp folder.
                    sPdfDocument = new Document(PageSize.A4);
                    DateTime dt = DateTime.Now;
                    pdfTempPath = Path.GetTempPath() + "Scan_Temp_" + dt.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString().Replace("-", String.Empty) + ".pdf";
                    // FileMode.Create overwrites a file of the same name; the stream is handed to
                    // the writer and not closed here.
                    sPdfWriter = iTextSharp.text.pdf.PdfWriter.GetInstance(sPdfDocument, new FileStream(pdfTempPath, FileMode.Create));
                }
                else
                {
                    // Kept files go into a ScanTemp subfolder (CreateDirectory does nothing if it
                    // exists), named with the first 8 of those hex digits before the timestamp.
                    sPdfDocument = new Document(PageSize.A4);
                    DateTime dt = DateTime.Now;
                    System.IO.Directory.CreateDirectory(Path.GetTempPath() + "ScanTemp" + "\\");
                    pdfTempPath = Path.GetTempPath() + "ScanTemp" + "\\" + Guid.NewGuid().ToString().Replace("-", String.Empty).Substring(0, 8) + "_" + dt.ToString("yyyyMMddHHmmss") + ".pdf";
                    sPdfWriter = iTextSharp.text.pdf.PdfWriter.GetInstance(sPdfDocument, new FileStream(pdfTempPath, FileMode.Create));
                }
            }
        }

        public Bitmap rotateInternalFunction(Bitmap bitmap)
        {
            // Rotates in place by 270 degrees clockwise, a quarter turn counterclockwise, and
            // returns the same object, so the caller's bitmap changes too.
            bitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
            return bitmap;
        }

        public void addOneImage(Bitmap image)
        {
            Bitmap bitmap = image;
            // Only landscape images are turned; a square one is left as is.
            if (image.Height < image.Width)
            {
                bitmap = rotateInternalFunction(image);
            }
            if (isBatch)
            {
                image = null;
            }
            iTextSharp.text.Image jpg = iTextSharp.text.Image.GetInstance(bitmap, ImageFormat.Jpeg);
            float width = sPdfDocument.PageSize.Width;
            float height = sPdfDocument.PageSize.Height;
            // dat anh tren trang
            jpg.SetAbsolutePosition(0f, 0f);
            jpg.ScaleToFit(width, height);
            // ScalePercent replaces the size ScaleToFit just set. Height × (800 / height) × 1.05
            // gives 840 points, whatever the pixel height, just under A4's 842; a page wider than
            // that allows is scaled to the page width instead.
            float ratio = Math.Min(800f / jpg.Height, width / 1.05f / jpg.Width);

            jpg.ScalePercent(ratio * 105);
            jpg.Alignment = Element.ALIGN_CENTER;
            // The document is opened with the first page, not when created. Close in
            // ContinueScanning is reached only when nrOfScans > 0, so it follows an Open.
            sPdfDocument.Open();
            // Drawn at the bottom-left corner of the current page; NewPage then moves on so the
            // next image gets a fresh page.
            sPdfWriter.DirectContent.AddImage(jpg);
            sPdfDocument.NewPage();
        }

        private void twain_ScanningComplete(object sender, ScanningCompleteEventArgs e)
        {
            // Re-enabled first so the form is usable again when the prompt does not close it.
            this.Enabled = true;
            ContinueScanning();
        }

        //---------------------------------------------
        private void twain_TransferImage(object sender, TransferImageEventArgs e)
        {
            // A null image is skipped and not counted.
            if (e.Image != null)
            {
                // A clone goes into the PDF because the event's image is disposed right after; the
                // PDF keeps its own copy, so the clone is disposed too.
                using (Bitmap page = (Bitmap)e.Image.Clone())
                {
                    addOneImage(page);
                }
                // Counts only non-null images; ContinueScanning prompts only when this is above
                // zero.
                nrOfScans++;
                e.Image.Dispose();
            }
        }

        private void ContinueScanning()
        {
            try
            {
                // With no pages yet nothing happens: the form stays open for another Scan click
                // and the document is left as it is.
                if (nrOfScans > 0)
                {
                    DialogResult result = MessageBox.Show(IS_CONTINUE_TEXT, TITLE,
                                     MessageBoxButtons.YesNo,
                                     MessageBoxIcon.Asterisk,
                                     MessageBoxDefaultButton.Button1,
                                     MB_TOPMOST);
                    switch (result)
                    {
                        case DialogResult.Yes:
                            isScanContinues = true;
                            // Runs the Scan click handler again from inside this handler;
                            // isScanContinues keeps CreatePDFStarter from replacing the open
                            // document.
                            btn_scan_Click(null, null);
                            break;
                        case DialogResult.No:
                            isScanContinues = false;
                            // The path is published, then the document is closed before the writer
                            // is disposed.
                            this.scanFileSave = pdfTempPath;
                            sPdfDocument.Close();
                            sPdfWriter.Dispose();
                            this.scResult = SCAN_RESULT.scScanComplete;
                            Close();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Sets scScanFailed but does not close the form.
                SelnoTraCommon.LOG("start scan fail", ex.Message);
                scResult = SCAN_RESULT.scScanFailed;
            }
        }
        //---------------------------------------------
        private void btn_cancelScan_Click(object sender, EventArgs e)
        {
            // Sets scUserCancel whether or not a scan ran; Form_FormClosing would do the same only
            // before the first Scan click.
            scResult = SCAN_RESULT.scUserCancel;
            Close();
        }
        //---------------------------------------------
        //	Method to call when form is closing
        private void Form_FormClosing(object sender, CancelEventArgs e)
        {
            // Any close before the first Scan click is reported as a user cancel; after it, the
            // result set by the scan code stands, or scUnknown if none was set.
            if (!isAcquire)
                scResult = SCAN_RESULT.scUserCancel;
        }
        //---------------------------------------------
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        //---------------------------------------------
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.btn_selectSource = new System.Windows.Forms.Button();
            this.btn_scan = new System.Windows.Forms.Button();
            this.pb_image = new System.Windows.Forms.PictureBox();
            this.cb_useADF = new System.Windows.Forms.CheckBox();
            this.cb_showUI = new System.Windows.Forms.CheckBox();
            this.btn_showImage = new System.Windows.Forms.Button();
            this.cb_blackWhite = new System.Windows.Forms.CheckBox();
            this.lbl_note1 = new System.Windows.Forms.Label();
            this.lbl_note2 = new System.Windows.Forms.Label();
            this.btn_showDiagnostics = new System.Windows.Forms.Button();
            this.cb_useArea = new System.Windows.Forms.CheckBox();
            this.cb_showProgress = new System.Windows.Forms.CheckBox();
            this.lbl_lineOptions = new System.Windows.Forms.Label();
            this.cb_useDuplex = new System.Windows.Forms.CheckBox();
            this.lbl_lineTop = new System.Windows.Forms.Label();
            this.lbl_lineProgress = new System.Windows.Forms.Label();
            this.lbl_lineArea = new System.Windows.Forms.Label();
            this.cb_autoRotate = new System.Windows.Forms.CheckBox();
            this.cb_autoDetect = new System.Windows.Forms.CheckBox();
            this.lbl_lineRotate = new System.Windows.Forms.Label();
            this.btn_cancelScan = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pb_image)).BeginInit();
            this.SuspendLayout();
            // 
            // btn_selectSource
            // 
            this.btn_selectSource.Location = new System.Drawing.Point(211, 383);
            this.btn_selectSource.Name = "btn_selectSource";
            this.btn_selectSource.Size = new System.Drawing.Size(117, 48);
            this.btn_selectSource.TabIndex = 0;
            this.btn_selectSource.Text = "Select source";
            this.btn_selectSource.UseVisualStyleBackColor = true;
            this.btn_selectSource.Click += new System.EventHandler(this.btn_selectSource_Click);
            // 
            // btn_scan
            // 
            this.btn_scan.Location = new System.Drawing.Point(58, 87);
            this.btn_scan.Name = "btn_scan";
            this.btn_scan.Size = new System.Drawing.Size(84, 27);
            this.btn_scan.TabIndex = 1;
            this.btn_scan.Text = "Scan";
            this.btn_scan.UseVisualStyleBackColor = true;
            this.btn_scan.Click += new System.EventHandler(this.btn_scan_Click);
            // 
            // pb_image
            // 
            this.pb_image.BackColor = System.Drawing.Color.White;
            this.pb_image.Location = new System.Drawing.Point(147, 460);
            this.pb_image.Name = "pb_image";
            this.pb_image.Size = new System.Drawing.Size(460, 153);
            this.pb_image.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pb_image.TabIndex = 2;
            this.pb_image.TabStop = false;
            this.pb_image.Visible = false;
            // 
            // cb_useADF
            // 
            this.cb_useADF.AutoSize = true;
            this.cb_useADF.Checked = true;
            this.cb_useADF.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_useADF.Location = new System.Drawing.Point(24, 20);
            this.cb_useADF.Name = "cb_useADF";
            this.cb_useADF.Size = new System.Drawing.Size(143, 17);
            this.cb_useADF.TabIndex = 3;
            this.cb_useADF.Text = "Use document feeder";
            this.cb_useADF.UseVisualStyleBackColor = true;
            // 
            // cb_showUI
            // 
            this.cb_showUI.AutoSize = true;
            this.cb_showUI.Location = new System.Drawing.Point(24, 49);
            this.cb_showUI.Name = "cb_showUI";
            this.cb_showUI.Size = new System.Drawing.Size(94, 17);
            this.cb_showUI.TabIndex = 4;
            this.cb_showUI.Text = "Show TWAIN UI";
            this.cb_showUI.UseVisualStyleBackColor = true;
            // 
            // btn_showImage
            // 
            this.btn_showImage.Location = new System.Drawing.Point(12, 378);
            this.btn_showImage.Name = "btn_showImage";
            this.btn_showImage.Size = new System.Drawing.Size(117, 53);
            this.btn_showImage.TabIndex = 2;
            this.btn_showImage.Text = "Save image";
            this.btn_showImage.UseVisualStyleBackColor = true;
            this.btn_showImage.Click += new System.EventHandler(this.btn_showImage_Click);
            // 
            // cb_blackWhite
            // 
            this.cb_blackWhite.AutoSize = true;
            this.cb_blackWhite.Location = new System.Drawing.Point(187, 20);
            this.cb_blackWhite.Name = "cb_blackWhite";
            this.cb_blackWhite.Size = new System.Drawing.Size(73, 17);
            this.cb_blackWhite.TabIndex = 6;
            this.cb_blackWhite.Text = "Black/white";
            this.cb_blackWhite.UseVisualStyleBackColor = true;
            // 
            // lbl_note1
            // 
            this.lbl_note1.AutoSize = true;
            this.lbl_note1.Location = new System.Drawing.Point(12, 280);
            this.lbl_note1.Name = "lbl_note1";
            this.lbl_note1.Size = new System.Drawing.Size(35, 13);
            this.lbl_note1.TabIndex = 7;
            this.lbl_note1.Text = "label1";
            // 
            // lbl_note2
            // 
            this.lbl_note2.AutoSize = true;
            this.lbl_note2.Location = new System.Drawing.Point(12, 293);
            this.lbl_note2.Name = "lbl_note2";
            this.lbl_note2.Size = new System.Drawing.Size(38, 13);
            this.lbl_note2.TabIndex = 8;
            this.lbl_note2.Text = "label2";
            // 
            // btn_showDiagnostics
            // 
            this.btn_showDiagnostics.Location = new System.Drawing.Point(12, 437);
            this.btn_showDiagnostics.Name = "btn_showDiagnostics";
            this.btn_showDiagnostics.Size = new System.Drawing.Size(117, 40);
            this.btn_showDiagnostics.TabIndex = 3;
            this.btn_showDiagnostics.Text = "Diagnostics";
            this.btn_showDiagnostics.UseVisualStyleBackColor = true;
            this.btn_showDiagnostics.Click += new System.EventHandler(this.btn_showDiagnostics_Click);
            // 
            // cb_useArea
            // 
            this.cb_useArea.AutoSize = true;
            this.cb_useArea.Location = new System.Drawing.Point(12, 255);
            this.cb_useArea.Name = "cb_useArea";
            this.cb_useArea.Size = new System.Drawing.Size(73, 17);
            this.cb_useArea.TabIndex = 10;
            this.cb_useArea.Text = "Use area";
            this.cb_useArea.UseVisualStyleBackColor = true;
            // 
            // cb_showProgress
            // 
            this.cb_showProgress.AutoSize = true;
            this.cb_showProgress.Location = new System.Drawing.Point(12, 207);
            this.cb_showProgress.Name = "cb_showProgress";
            this.cb_showProgress.Size = new System.Drawing.Size(97, 17);
            this.cb_showProgress.TabIndex = 11;
            this.cb_showProgress.Text = "Show progress";
            this.cb_showProgress.UseVisualStyleBackColor = true;
            // 
            // lbl_lineOptions
            // 
            this.lbl_lineOptions.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lbl_lineOptions.Location = new System.Drawing.Point(15, 76);
            this.lbl_lineOptions.Name = "lbl_lineOptions";
            this.lbl_lineOptions.Size = new System.Drawing.Size(267, 2);
            this.lbl_lineOptions.TabIndex = 12;
            // 
            // cb_useDuplex
            // 
            this.cb_useDuplex.AutoSize = true;
            this.cb_useDuplex.Checked = true;
            this.cb_useDuplex.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_useDuplex.Location = new System.Drawing.Point(187, 49);
            this.cb_useDuplex.Name = "cb_useDuplex";
            this.cb_useDuplex.Size = new System.Drawing.Size(52, 17);
            this.cb_useDuplex.TabIndex = 13;
            this.cb_useDuplex.Text = "Duplex";
            this.cb_useDuplex.UseVisualStyleBackColor = true;
            // 
            // lbl_lineTop
            // 
            this.lbl_lineTop.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lbl_lineTop.Location = new System.Drawing.Point(15, 9);
            this.lbl_lineTop.Name = "lbl_lineTop";
            this.lbl_lineTop.Size = new System.Drawing.Size(267, 2);
            this.lbl_lineTop.TabIndex = 14;
            // 
            // lbl_lineProgress
            // 
            this.lbl_lineProgress.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lbl_lineProgress.Location = new System.Drawing.Point(12, 227);
            this.lbl_lineProgress.Name = "lbl_lineProgress";
            this.lbl_lineProgress.Size = new System.Drawing.Size(120, 2);
            this.lbl_lineProgress.TabIndex = 15;
            // 
            // lbl_lineArea
            // 
            this.lbl_lineArea.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lbl_lineArea.Location = new System.Drawing.Point(12, 316);
            this.lbl_lineArea.Name = "lbl_lineArea";
            this.lbl_lineArea.Size = new System.Drawing.Size(120, 2);
            this.lbl_lineArea.TabIndex = 16;
            // 
            // cb_autoRotate
            // 
            this.cb_autoRotate.AutoSize = true;
            this.cb_autoRotate.Location = new System.Drawing.Point(12, 344);
            this.cb_autoRotate.Name = "cb_autoRotate";
            this.cb_autoRotate.Size = new System.Drawing.Size(83, 17);
            this.cb_autoRotate.TabIndex = 18;
            this.cb_autoRotate.Text = "Auto rotate";
            this.cb_autoRotate.UseVisualStyleBackColor = true;
            // 
            // cb_autoDetect
            // 
            this.cb_autoDetect.AutoSize = true;
            this.cb_autoDetect.Location = new System.Drawing.Point(12, 321);
            this.cb_autoDetect.Name = "cb_autoDetect";
            this.cb_autoDetect.Size = new System.Drawing.Size(117, 17);
            this.cb_autoDetect.TabIndex = 17;
            this.cb_autoDetect.Text = "Auto detect border";
            this.cb_autoDetect.UseVisualStyleBackColor = true;
            // 
            // lbl_lineRotate
            // 
            this.lbl_lineRotate.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lbl_lineRotate.Location = new System.Drawing.Point(12, 364);
            this.lbl_lineRotate.Name = "lbl_lineRotate";
            this.lbl_lineRotate.Size = new System.Drawing.Size(120, 2);
            this.lbl_lineRotate.TabIndex = 19;
            // 
            // btn_cancelScan
            // 
            this.btn_cancelScan.Location = new System.Drawing.Point(148, 87);
            this.btn_cancelScan.Name = "btn_cancelScan";
            this.btn_cancelScan.Size = new System.Drawing.Size(84, 27);
            this.btn_cancelScan.TabIndex = 20;
            this.btn_cancelScan.Text = "Cancel";
            this.btn_cancelScan.UseVisualStyleBackColor = true;
            this.btn_cancelScan.Click += new System.EventHandler(this.btn_cancelScan_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(297, 126);
            this.Controls.Add(this.btn_cancelScan);
            this.Controls.Add(this.lbl_lineRotate);
            this.Controls.Add(this.cb_autoRotate);
            this.Controls.Add(this.cb_autoDetect);
            this.Controls.Add(this.lbl_lineArea);
            this.Controls.Add(this.lbl_lineProgress);
            this.Controls.Add(this.lbl_lineTop);
            this.Controls.Add(this.cb_useDuplex);
            this.Controls.Add(this.lbl_lineOptions);
            this.Controls.Add(this.cb_showProgress);
            this.Controls.Add(this.cb_useArea);
            this.Controls.Add(this.btn_showDiagnostics);
            this.Controls.Add(this.lbl_note2);
            this.Controls.Add(this.lbl_note1);
            this.Controls.Add(this.cb_blackWhite);
            this.Controls.Add(this.btn_showImage);
            this.Controls.Add(this.cb_showUI);
            this.Controls.Add(this.cb_useADF);
            this.Controls.Add(this.pb_image);
            this.Controls.Add(this.btn_scan);
            this.Controls.Add(this.btn_selectSource);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "Scanner";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.pb_image)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
