/*
 * Provides static file helpers, a dated text log and the JSON reply format for scans.
 * GetDataScanned reads the scanned file through ReadFileToByte, Base64-encodes it and hands it to
 * GetResult. GetResult maps a SCAN_RESULT to a message and serializes a DataInfo. ReadFileToString
 * reports its errors through LOG, which appends to a per-day file in a folder under the user's
 * application-data directory. The file helpers signal failure by returning null or false rather
 * than throwing.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;

using System.Windows.Forms;
using Newtonsoft.Json;

namespace SelnoTra
{
    public class SelnoTraCommon
    {

        /// <summary>
        /// Per-user application-data folder plus a fixed subfolder; LOG creates it when it is
        /// missing.
        /// </summary>
        static string pathPackage = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Aintern\SmartSignPro\";
        /// <summary>
        /// Recomputed on every access and named by the current day in day-month-year form, so each
        /// day gets its own file and a run across midnight switches files.
        /// </summary>
        static string pathLog { get { return Path.Combine(pathPackage, DateTime.Now.ToString("dd-MM-yyyy") + ".Log.txt"); } }

        /// <summary>
        /// Returns the file's text with every line break written as Environment.NewLine and no
        /// trailing break; an empty file gives an empty string. An empty path, a missing file or a
        /// read error logs the message and returns null.
        /// </summary>
        public static string ReadFileToString(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw (new ArgumentNullException(@"Path input string not valid"));
                }
                if (File.Exists(filePath) == false)
                {
                    throw (new NullReferenceException(@"Directory File"));
                }
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream readData = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (BufferedStream bs = new BufferedStream(readData))
                    {
                        using (StreamReader sr = new StreamReader(bs))
                        {
                            StringBuilder sb = new StringBuilder();
                            string sLine;
                            while ((sLine = sr.ReadLine()) != null)
                            {
                                // ReadLine strips line breaks; a break is put back between lines, so
                                // "a\r\nb\n" comes back as "a" + NewLine + "b".
                                sb.Append(sLine);
                                if (sr.Peek() >= 0)
                                {
                                    sb.AppendLine();
                                }
                            }
                            return sb.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG("ReadFileToString", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Appends one line of the form "timestamp: funcName: message" to the current day's log
        /// file, creating the folder first if needed.
        /// </summary>
        public static void LOG(string funcName, string log)
        {
            try
            {
                if (!Directory.Exists(pathPackage))
                {
                    Directory.CreateDirectory(pathPackage);
                }
                // DateTime.ToString() uses the current culture's format, so the timestamp layout
                // depends on the machine's settings.
                string data = DateTime.Now.ToString() + ": " + funcName + ": " + log;
                File.AppendAllText(pathLog, data + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Logging must never throw to its caller nor wait on it, so its own failures only
                // go to the console.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the whole file as bytes, or null for an empty path, a missing file or any read
        /// error; unlike ReadFileToString it writes nothing to the log.
        /// </summary>
        public static byte[] ReadFileToByte(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw (new ArgumentNullException(@"Path input string not valid"));
                }
                if (File.Exists(filePath) == false)
                {
                    throw (new NullReferenceException(@"Directory File"));
                }
                return File.ReadAllBytes(filePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only after the bytes are written and flushed. Null or empty data, or any
        /// I/O error, returns false and prints the message to the console. With empty data the
        /// exception comes before the stream opens, so an existing file is left as it was.
        /// </summary>
        public static bool WriteFileFromByte(byte[] data, string filePath)
        {
            bool Ret = false;
            try
            {
                if (data == null || data.Length == 0)
                {
                    throw (new ArgumentNullException(@"File raw data was null or empty"));
                }
                
                // FileMode.Create replaces any existing file of that name.
                using (FileStream writeFileData = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    BinaryWriter writer = new BinaryWriter(writeFileData);
                    writer.Write(data);
                    writer.Flush();
                    Ret = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return Ret;
        }

        /// <summary>
        /// Builds the JSON reply for a scan, where code is the enum's integer value and error is a
        /// fixed message chosen by the switch. Codes with no case of their own, such as scUnknown
        /// or scFileNull, keep the initial default message.
        /// </summary>
        public static string GetResult(SCAN_RESULT code, string data, string type, string path)
        {
            string error = "Kết quả không xác định";
            switch (code)
            {
                case SCAN_RESULT.scScanComplete:
                    error = "Quét ảnh thành công";
                    break;
                case SCAN_RESULT.scInvalidArg:
                    error = "Các tham số truyền vào không hợp lệ";
                    break;
                case SCAN_RESULT.scNoScannerAvailable:
                    error = "Không tìm thấy máy scan";
                    break;
                case SCAN_RESULT.scScanFailed:
                    error = "Lỗi trong quá trình quét ảnh";
                    break;
                case SCAN_RESULT.scUserCancel:
                    error = "User hủy quét ảnh";
                    break;
                case SCAN_RESULT.scUnknown:
                    break;
                default:
                    break;
            }

            // Properties are serialized under their declared lower-case names, and null data, type
            // or path values appear as JSON null.
            return JsonConvert.SerializeObject(new DataInfo
            {
                code = (int)code,
                data = data,
                type = type,
                error = error,
                path = path
            });
        }

        /// <summary>
        /// An empty path gives scInvalidArg, and a missing or unreadable file gives scFileNull.
        /// Otherwise the result is scScanComplete with type set to "pdf" and the file bytes
        /// Base64-encoded in data; for example, a three-byte file 01 02 03 yields data "AQID".
        /// </summary>
        public static string GetDataScanned(string path)
        {
            if (string.IsNullOrEmpty(path))
                return GetResult(SCAN_RESULT.scInvalidArg, null, null, path);
            string data = null;
            byte[] rawData = ReadFileToByte(path);
            if (rawData != null)
            {
                data = Convert.ToBase64String(rawData);
                return GetResult(SCAN_RESULT.scScanComplete, data, "pdf", path);
            }
            else
                return GetResult(SCAN_RESULT.scFileNull, null, "pdf", path);
        }
    }

    /// <summary>
    /// Data carrier for GetResult's JSON; each property only reads or writes its backing field.
    /// </summary>
    public class DataInfo
    {
        private int _code;
        private string _data;
        private string _type;
        private string _path;
        private string _error;

        public int code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
            }
        }

        public string data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        public string type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public string path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
            }
        }

        public string error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
            }
        }
    }
}
