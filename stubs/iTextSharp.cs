// Stand-in for iTextSharp 5, which no registry serves: only the members MainForm calls, each handed
// on to iTextSharp.LGPLv2.Core (extern alias lgpl).
extern alias lgpl;
using System;
using System.Drawing.Imaging;
using System.IO;
using Core = lgpl::iTextSharp.text;

namespace iTextSharp.text
{
    public class Document : Core.Document
    {
        public Document(Core.Rectangle pageSize) : base(pageSize)
        {
        }
    }

    public static class PageSize
    {
        public static readonly Core.Rectangle A4 = Core.PageSize.A4;
    }

    public static class Element
    {
        public const int ALIGN_CENTER = Core.Element.ALIGN_CENTER;
    }

    public class Image
    {
        internal Core.Image Inner { get; private set; }

        public static Image GetInstance(System.Drawing.Image image, ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, format);
                return new Image { Inner = Core.Image.GetInstance(stream.ToArray()) };
            }
        }

        public float Height
        {
            get { return Inner.Height; }
        }

        public float Width
        {
            get { return Inner.Width; }
        }

        public int Alignment
        {
            get { return Inner.Alignment; }
            set { Inner.Alignment = value; }
        }

        public void SetAbsolutePosition(float absoluteX, float absoluteY)
        {
            Inner.SetAbsolutePosition(absoluteX, absoluteY);
        }

        public void ScaleToFit(float fitWidth, float fitHeight)
        {
            Inner.ScaleToFit(fitWidth, fitHeight);
        }

        public void ScalePercent(float percent)
        {
            Inner.ScalePercent(percent);
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfContentByte
    {
        private readonly Core.pdf.PdfContentByte inner;

        internal PdfContentByte(Core.pdf.PdfContentByte inner)
        {
            this.inner = inner;
        }

        public void AddImage(Image image)
        {
            inner.AddImage(image.Inner);
        }
    }

    public class PdfWriter : IDisposable
    {
        private readonly Core.pdf.PdfWriter inner;

        private PdfWriter(Core.pdf.PdfWriter inner)
        {
            this.inner = inner;
        }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            return new PdfWriter(Core.pdf.PdfWriter.GetInstance(document, os));
        }

        /// <summary>
        /// Each read gives a new wrapper, while iTextSharp returns the same PdfContentByte every
        /// time, so compare what it wraps, not references.
        /// </summary>
        public PdfContentByte DirectContent
        {
            get { return new PdfContentByte(inner.DirectContent); }
        }

        /// <summary>
        /// Closing the document already closed the writer and its stream.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
