namespace PrivoRio.Common
{
    /// <summary>
    /// Plain settings holder for one stamped note; it does no checking, so coordinates, page and
    /// font size are taken as set, and Description stays null until assigned.
    /// </summary>
    public class Comment
    {
        /// <summary>
        /// Page the note is stamped on; no range is enforced here.
        /// </summary>
        public int page { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int llx { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int lly { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int urx { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int ury { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int llx_SoVB { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int lly_SoVB { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int urx_SoVB { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int ury_SoVB { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int llx_NgayVB { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int lly_NgayVB { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int urx_NgayVB { get; set; }

        /// <summary>
        /// Tọa độ của điểm trình ký trên trang.
        /// </summary>
        public int ury_NgayVB { get; set; }

        /// <summary>
        /// Nội dung của comment.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Nếu true chỉ hiển thị nội dung comment.
        /// </summary>
        public bool OnlyDescription { get; set; }

        /// <summary>
        /// Comment italic text
        /// </summary>
        public bool commentItalic { get; set; } = false;

        /// <summary>
        /// Comment bold text
        /// </summary>
        public bool commentBold { get; set; } = false;

        /// <summary>
        /// Font size
        /// </summary>
        public int commentFontSize { get; set; } = 14;
    }
}
