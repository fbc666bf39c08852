// Stand-in for the TwainDotNet library and the scanner device behind it (no TWAIN here).
// The "scanner" delivers the image files (jpg, png, bmp; in name order) of the folder named by the
// environment variable SCANNER_PAGES. Only the members MainForm calls are here.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TwainDotNet.TwainNative;
using TwainDotNet.WinFroms;

namespace TwainDotNet.TwainNative
{
    public enum Units
    {
        Centimeters
    }
}

namespace TwainDotNet.WinFroms
{
    public class WinFormsWindowMessageHook
    {
        public WinFormsWindowMessageHook(Form window)
        {
            Window = window;
        }

        public Form Window { get; private set; }
    }
}

namespace TwainDotNet
{
    public class TwainException : Exception
    {
        public TwainException(string message) : base(message)
        {
        }
    }

    public class AreaSettings
    {
        public AreaSettings(Units units, float top, float left, float bottom, float right)
        {
        }
    }

    /// <summary>
    /// The area is dropped here, where TwainDotNet sets it on the device as the scan region.
    /// </summary>
    public class ResolutionSettings
    {
        public static readonly ResolutionSettings Fax = new ResolutionSettings();
        public static readonly ResolutionSettings ColourPhotocopier = new ResolutionSettings();
    }

    public class RotationSettings
    {
        public bool AutomaticRotate { get; set; }
        public bool AutomaticBorderDetection { get; set; }
    }

    public class ScanSettings
    {
        public bool UseDocumentFeeder { get; set; }
        public bool ShowTwainUI { get; set; }
        public bool ShowProgressIndicatorUI { get; set; }
        public bool UseDuplex { get; set; }
        public ResolutionSettings Resolution { get; set; }
        public AreaSettings Area { get; set; }
        public bool ShouldTransferAllPages { get; set; }
        public RotationSettings Rotation { get; set; }
    }

    public class TransferImageEventArgs : EventArgs
    {
        public TransferImageEventArgs(Bitmap image)
        {
            Image = image;
        }

        public Bitmap Image { get; private set; }
    }

    public class ScanningCompleteEventArgs : EventArgs
    {
    }

    public class Twain
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };
        private readonly WinFormsWindowMessageHook hook;

        public Twain(WinFormsWindowMessageHook hook)
        {
            this.hook = hook;
        }

        public event EventHandler<TransferImageEventArgs> TransferImage;
        public event EventHandler<ScanningCompleteEventArgs> ScanningComplete;

        /// <summary>
        /// Nothing is shown here; TwainDotNet opens the TWAIN dialog for choosing the source.
        /// </summary>
        public void SelectSource()
        {
        }

        /// <summary>
        /// Like a device, the pages arrive after this returns: each one is posted to the form's
        /// message loop, then the completion.
        /// </summary>
        public void StartScanning(ScanSettings settings)
        {
            // The settings are ignored here, while TwainDotNet negotiates them with the device
            // before it scans.
            string folder = Environment.GetEnvironmentVariable("SCANNER_PAGES");
            string[] pages = string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? new string[0]
                : Directory.GetFiles(folder).Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (pages.Length == 0)
            {
                throw new TwainException("Error starting scan: There is no scanner attached (SCANNER_PAGES holds no images)");
            }
            foreach (string page in pages)
            {
                hook.Window.BeginInvoke(new Action(() =>
                {
                    Bitmap image = new Bitmap(new MemoryStream(File.ReadAllBytes(page)));
                    TransferImage?.Invoke(this, new TransferImageEventArgs(image));
                }));
            }
            hook.Window.BeginInvoke(new Action(() => ScanningComplete?.Invoke(this, new ScanningCompleteEventArgs())));
        }
    }

    public class Diagnostics
    {
        public Diagnostics(WinFormsWindowMessageHook messageHook)
        {
        }
    }
}
