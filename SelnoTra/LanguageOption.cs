/*
 * Loads the program's interface text from key=value ".lang" files kept in one folder under the
 * user's ApplicationData. The static constructor fixes that folder. Each new instance then does
 * three things in order: it reads the chosen language name from Current.txt, indexes every .lang
 * file by the display name on its first data line, and loads the chosen file's pairs into
 * LANGUAGE_DICT. The order matters because the detail load needs the CURRENT_LANGUAGE that
 * GetCurrent sets. SetDefault rewrites Current.txt, so a change reaches only instances constructed
 * afterwards. All parsing skips blank lines and lines starting with "#".
 */
namespace SelnoTra
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Text;

    public class LanguageOption
    {
        /// <summary>
        /// Absolute folder ending in a backslash, set once by the static constructor and shared by
        /// every instance for all file lookups.
        /// </summary>
        private static string languageFolder;
        /// <summary>
        /// Base file name (without ".lang") of the language to load; it is "" when Current.txt is
        /// empty or unreadable.
        /// </summary>
        public string CURRENT_LANGUAGE;
        /// <summary>
        /// Key-to-text pairs of the current language, filled by GetLanguageDetail.
        /// </summary>
        public Dictionary<string, string> LANGUAGE_DICT;
        /// <summary>
        /// Maps each language's display name to the full path of its .lang file, filled by
        /// GetLanguage.
        /// </summary>
        public Dictionary<string, string> LANGUAGE_LIST;
        /// <summary>
        /// Each constant's value is identical to its name, so a lookup key reads the same as the
        /// left side of a .lang line.
        /// </summary>
        public const string LANGUAGE = "LANGUAGE";
        public const string FORM_MAIN = "FORM_MAIN";
        public const string GROUP_SIGN_OPTION = "GROUP_SIGN_OPTION";
        public const string CHECKBOX_SIG_VISIBLE = "CHECKBOX_SIG_VISIBLE";
        public const string CHECKBOX_FILE_ENCRYPT = "CHECKBOX_FILE_ENCRYPT";
        public const string CHECKBOX_SIG_SIGNER = "CHECKBOX_SIG_SIGNER";
        public const string CHECKBOX_SIG_MAIL = "CHECKBOX_SIG_MAIL";
        public const string CHECKBOX_SIG_SIGNINGTIME = "CHECKBOX_SIG_SIGNINGTIME";
        public const string CHECKBOX_SIG_SIGNER_COMPANY = "CHECKBOX_SIG_SIGNER_COMPANY";
        public const string CHECKBOX_SIG_SIGNERPOSSITION = "CHECKBOX_SIG_SIGNERPOSSITION";
        public const string CHECKBOX_SIG_TIMESTAMP = "CHECKBOX_SIG_TIMESTAMP";
        public const string CHECKBOX_SIG_TSA_URL = "CHECKBOX_SIG_TSA_URL";
        public const string CHECKBOX_SIG_TSA_USERNAME = "CHECKBOX_SIG_TSA_USERNAME";
        public const string CHECKBOX_SIG_TSA_PASSWORD = "CHECKBOX_SIG_TSA_PASSWORD";
        public const string GROUP_SIG_COORDIANTE = "GROUP_SIG_COORDIANTE";
        public const string COMBOX_CURRENT_PAGE = "COMBOX_CURRENT_PAGE";
        public const string CHECKBOX_SIG_VISIBLE_ALLPAGE = "CHECKBOX_SIG_VISIBLE_ALLPAGE";
        public const string BUTTON_ADD_NEW_SIG = "BUTTON_ADD_NEW_SIG";
        public const string TABLE_PANEL_LIS_SIG = "TABLE_PANEL_LIS_SIG";
        public const string TABLE_PANEL_SIG_NAME = "TABLE_PANEL_SIG_NAME";
        public const string GROUP_SIG_FORMAT = "GROUP_SIG_FORMAT";
        public const string COMBOX_SIG_TYPE = "COMBOX_SIG_TYPE";
        public const string COMBOX_SIG_TYPE_IMAGE_DESC = "COMBOX_SIG_TYPE_IMAGE_DESC";
        public const string COMBOX_SIG_TYPE_DESC_ONLY = "COMBOX_SIG_TYPE_DESC_ONLY";
        public const string COMBOX_SIG_TYPE_IMAGE_ONLY = "COMBOX_SIG_TYPE_IMAGE_ONLY";
        public const string LABEL_SIG_SIGNER = "LABEL_SIG_SIGNER";
        public const string LABEL_SIG_MAIL = "LABEL_SIG_MAIL";
        public const string LABEL_SIG_SIGNING_TIME = "LABEL_SIG_SIGNING_TIME";
        public const string LABEL_SIG_ORGANIZATION = "LABEL_SIG_ORGANIZATION";
        public const string LABEL_SIG_POSITION = "LABEL_SIG_POSITION";
        public const string LABEL_SIG_IMAGE = "LABEL_SIG_IMAGE";
        public const string CHECKBOX_SIG_TEXT_SIZE = "CHECKBOX_SIG_TEXT_SIZE";
        public const string CHECKBOX_SIG_TEXT_UPPCASE = "CHECKBOX_SIG_TEXT_UPPCASE";
        public const string CHECKBOX_SIG_TEXT_BOLD = "CHECKBOX_SIG_TEXT_BOLD";
        public const string CHECKBOX_SIG_TEXT_LABEL = "CHECKBOX_SIG_TEXT_LABEL";
        public const string CHECKBOX_SIG_VALID_OPTION = "CHECKBOX_SIG_VALID_OPTION";
        public const string GROUP_DOCUMENT_OPTION = "GROUP_DOCUMENT_OPTION";
        public const string COMMBOX_COMMENT_TEXT_SIZE = "COMMBOX_COMMENT_TEXT_SIZE";
        public const string CHECKBOX_DOCUMENT_NUMBER = "CHECKBOX_DOCUMENT_NUMBER";
        public const string CHECKBOX_DOCUMENT_NUMBER_ITALIC = "CHECKBOX_DOCUMENT_NUMBER_ITALIC";
        public const string CHECKBOX_DOCUMENT_SEND_DATE = "CHECKBOX_DOCUMENT_SEND_DATE";
        public const string CHECKBOX_DOCUMENT_SEND_DATE_ITALIC = "CHECKBOX_DOCUMENT_SEND_DATE_ITALIC";
        public const string LABEL_NOTE = "LABEL_NOTE";
        public const string BUTTON_ADD_NEW_NOTE = "BUTTON_ADD_NEW_NOTE";
        public const string PANEL_LIST_NOTE = "PANEL_LIST_NOTE";
        public const string FORM_PDF_ENCRYPT = "FORM_PDF_ENCRYPT";
        public const string FORM_PDF_ENCRYPT_PASSWORD = "FORM_PDF_ENCRYPT_PASSWORD";
        public const string FORM_PDF_ENCRYPT_BTN_APPLY = "FORM_PDF_ENCRYPT_BTN_APPLY";
        public const string FORM_PDF_ENCRYPT_BTN_CANCEL = "FORM_PDF_ENCRYPT_BTN_CANCEL";
        public const string FORM_CHOOSE_CERT_NAME = "FORM_CHOOSE_CERT_NAME";
        public const string FORM_CHOOSE_CERT_ASK_SELECT_CERT = "FORM_CHOOSE_CERT_ASK_SELECT_CERT";
        public const string FORM_INFORM_NAME = "FORM_INFORM_NAME";
        public const string NOTIFY_NOTE_COMFIRM = "NOTIFY_NOTE_COMFIRM";
        public const string NOTIFY_DOC_NUMBER_COMFIRM = "NOTIFY_DOC_NUMBER_COMFIRM";
        public const string NOTIFY_DOC_SENDATE_COMFIRM = "NOTIFY_DOC_SENDATE_COMFIRM";
        public const string NOTIFY_SIG_COMFIRM = "NOTIFY_SIG_COMFIRM";
        public const string FORM_SCAN_NAME = "FORM_SCAN_NAME";
        public const string FORM_SCAN_ADF = "FORM_SCAN_ADF";
        public const string FORM_SCAN_GRAYSCALE = "FORM_SCAN_GRAYSCALE";
        public const string FORM_SCAN_TWO_FACE = "FORM_SCAN_TWO_FACE";
        public const string FORM_SCAN_UI = "FORM_SCAN_UI";
        public const string SCAN_NOTIFY_CONTINUEOUS = "SCAN_NOTIFY_CONTINUEOUS";
        public LanguageOption()
        {
            this.CURRENT_LANGUAGE = "";
            this.LANGUAGE_DICT = new Dictionary<string, string>();
            this.LANGUAGE_LIST = new Dictionary<string, string>();
            // GetCurrent must run before GetLanguageDetail, which receives CURRENT_LANGUAGE as its
            // file name.
            this.GetCurrent();
            this.GetLanguage();
            this.GetLanguageDetail(this.CURRENT_LANGUAGE);
        }

        /// <summary>
        /// Parses any key=value file into a new dictionary and leaves the instance state untouched.
        /// </summary>
        public Dictionary<string, string> GetLanguageOption(string filename)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            try
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    string str = "";
                    while ((str = reader.ReadLine()) != null)
                    {
                        // Lines are trimmed first, so an indented "#" still marks a comment; blank
                        // lines are skipped.
                        str = str.Trim();
                        if (str.Length > 0 && !str.StartsWith("#"))
                        {
                            // Only the text up to the first "=" after the key is kept. For
                            // example, "  TITLE = Main " gives key "TITLE" and value "Main", while
                            // "A=B=C" gives value "B".
                            string[] strArray = str.Split(new char[] { '=' });
                            // A line without "=" throws on the index, and a repeated key throws in
                            // Add. Either way, control goes to the catch below.
                            dictionary.Add(strArray[0].Trim(), strArray[1].Trim());
                        }
                    }
                }
                return dictionary;
            }
            catch (Exception exception)
            {
                // The dictionary is returned with whatever pairs were read before the failure, and
                // an unopenable file yields an empty one.
                return dictionary;
            }
        }

        /// <summary>
        /// Appends to the existing LANGUAGE_DICT rather than replacing it, and returns that same
        /// object.
        /// </summary>
        public Dictionary<string, string> GetLanguageDetail(string name)
        {
            try
            {
                // Null or invalid characters in name make this throw, and the outer catch logs it.
                string path = Path.Combine(LanguageOption.languageFolder, name + ".lang");
                try
                {
                    using (StreamReader reader = new StreamReader(path))
                    {
                        string str = "";
                        while ((str = reader.ReadLine()) != null)
                        {
                            str = str.Trim();
                            if (str.Length > 0 && !str.StartsWith("#"))
                            {
                                string[] strArray = str.Split(new char[] { '=' });
                                // LANGUAGE_DICT is never cleared, so reloading a file or loading
                                // one that shares keys throws on the first repeated key. The inner
                                // catch then stops reading, keeping the pairs added so far.
                                this.LANGUAGE_DICT.Add(strArray[0].Trim(), strArray[1].Trim());
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            catch (Exception exception)
            {
                SelnoTraCommon.LOG("GetLanguageOption", exception.Message);
            }
            return this.LANGUAGE_DICT;
        }

        public Dictionary<string, string> GetLanguage()
        {
            try
            {
                // A missing folder throws here, and the outer catch leaves LANGUAGE_LIST empty.
                foreach (string languageFile in Directory.GetFiles(LanguageOption.languageFolder, "*.lang"))
                {
                    try
                    {
                        using (StreamReader reader = new StreamReader(languageFile))
                        {
                            string str = "";
                            // Only the first non-blank, non-comment line of each file is examined.
                            // Both branches below break, so the rest of the file is never read here.
                            while ((str = reader.ReadLine()) != null)
                            {
                                str = str.Trim();
                                if (str.Length > 0 && !str.StartsWith("#"))
                                {
                                    string[] strArray = str.Split(new char[] { '=' });
                                    // That header line must have a key ending in "LANGUAGE",
                                    // case-insensitive, and a non-empty value. For example, "LANGUAGE
                                    // = English" lists "English". A line such as "= English" fails the
                                    // empty-key test and skips the file.
                                    if ((string.IsNullOrEmpty(strArray[0].Trim()) || !strArray[0].Trim().ToUpper().EndsWith("LANGUAGE")) || string.IsNullOrEmpty(strArray[1].Trim()))
                                    {
                                        break;
                                    }
                                    // A second file with the same display name throws in Add, so
                                    // only the first file found under that name is listed.
                                    this.LANGUAGE_LIST.Add(strArray[1].Trim(), languageFile);
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception exception)
            {
            }
            return this.LANGUAGE_LIST;
        }

        public string GetCurrent()
        {
            try
            {
                // The path is the folder plus "Current.txt", which SetDefault writes.
                string str = SelnoTraCommon.ReadFileToString(Path.Combine(LanguageOption.languageFolder, "Current.txt"));
                // A null or empty read is normalised to "", so CURRENT_LANGUAGE is never set to
                // null here.
                if (string.IsNullOrEmpty(str))
                {
                    str = "";
                }
                return (this.CURRENT_LANGUAGE = str);
            }
            catch (Exception exception)
            {
                // On failure CURRENT_LANGUAGE keeps its previous value, which is "" when called
                // from the constructor.
                SelnoTraCommon.LOG("GetCurrent", exception.Message);
            }
            return this.CURRENT_LANGUAGE;
        }

        /// <summary>
        /// GetLanguageDetail appends ".lang" to the stored text, so the argument must be a file's
        /// base name, not its display name or full path. Writing it does not reload this instance.
        /// </summary>
        public bool SetDefault(string languageDefault)
        {
            string path = Path.Combine(LanguageOption.languageFolder, "Current.txt");
            // Returns whatever the shared write helper reports, and a null argument throws in
            // GetBytes before any write.
            return SelnoTraCommon.WriteFileFromByte(Encoding.UTF8.GetBytes(languageDefault), path);
        }
        static LanguageOption()
        {
            // Runs once before first use. The path is built by plain concatenation, so
            // languageFolder ends in a backslash.
            LanguageOption.languageFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VNPT\SCANNER\CAs\";
        }
    }
}
