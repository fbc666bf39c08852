/*
 * Prepares the plugin environment: it reads the saved language, gets running browsers closed,
 * moves staged files from the per-user Tmp folder into the install folder named in the registry,
 * runs AppConfig.Config and registers a logon task that starts Update.exe. Main drives the whole
 * sequence. GetCurrentLanguage sets the static CURRENT_LANGUAGE, which chooses English or
 * Vietnamese texts, GetExeFolder supplies the target folder, Copy moves the files and KillProcess
 * ends processes. The browser prompt and the process kills both happen before the copy.
 */
using PluginConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace EnvironmentConfig
{
    class Program
    {
        private const string LANGUAGE_DEFAULT_FILE = "setup.txt";
        private const string LANGUAGE_DEFAULT_CONFIG_FILE = "default.config";
        /// <summary>
        /// Built from the roaming AppData path plus LANGUAGE_FOLDER; using that const before its
        /// declaration works because consts are compile-time values.
        /// </summary>
        private static String PATH_LANGUAGE_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + LANGUAGE_FOLDER;
        private const string LANGUAGE_FOLDER = "\\NORVOVAN Plugin\\Language";
        /// <summary>
        /// Starts as "en" and is replaced by GetCurrentLanguage; it keeps its previous value when
        /// the language file cannot be read.
        /// </summary>
        public static String CURRENT_LANGUAGE = LANGUAGE_EN_SHORT_NAME;
        private const string LANGUAGE_VI_SHORT_NAME = "vi";
        private const string LANGUAGE_EN_SHORT_NAME = "en";

        private const string ALERT_TITLE_EN = "Alert";
        private const string ALERT_CONTENT_EN = "Turn off browser before continues";
        private const string ALERT_RESTART_BROWSER_EN = "You need restart browser and restart plugin to finish";

        private const string ALERT_TITLE_VI = "Thông báo";
        private const string ALERT_CONTENT_VI = "Bạn cần đóng trình duyệt trước khi tiếp tục cài đặt";
        private const string ALERT_RESTART_BROWSER_VI = "Bạn cần khởi động lại trình duyệt và chạy lại plugin để hoàn tất quá trình cài đặt";

        /// <summary>
        /// Set once in Main from the language check; every dialog text and button label choice
        /// afterwards reads it.
        /// </summary>
        private static bool isEnglish = true;

        private static readonly String APP_NAME = "NORVOVAN-CA Plugin";
        private static readonly String InternetExplorerModule = "InternetExplorerModule.dll";
        private static readonly String UPDATE_NAME = "\\Update.exe";
        /// <summary>
        /// Staging folder whose top-level files Copy moves into the install folder; it is deleted
        /// only when every file copied.
        /// </summary>
        private static String pathTmpFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + TMP_FOLDER;
        private const string TMP_FOLDER = "\\NORVOVAN Plugin\\Tmp";

        /// <summary>
        /// Returns the trimmed contents of setup.txt as the language code, or "en" when the file is
        /// empty; on any read error it logs and returns the current CURRENT_LANGUAGE unchanged.
        /// </summary>
        public static string GetCurrentLanguage()
        {
            try
            {
                string content = File.ReadAllText(Path.Combine(PATH_LANGUAGE_FOLDER, LANGUAGE_DEFAULT_FILE));
                if (String.IsNullOrEmpty(content))
                {
                    content = LANGUAGE_EN_SHORT_NAME;
                }
                // Trimming removes line breaks, so a file holding "en\r\n" still yields "en".
                CURRENT_LANGUAGE = content.Trim();
            }
            catch (Exception ex)
            {
                AppConfig.LOG("Language.GetCurrent", ex.Message);
            }
            return CURRENT_LANGUAGE;
        }

        static void Main(string[] args)
        {
            try
            {
                var chromes = Process.GetProcessesByName("chrome");
                var firefoxs = Process.GetProcessesByName("firefox");
                var iexplores = Process.GetProcessesByName("iexplore");
                var browsers = Process.GetProcessesByName("browser");
                var microsoftEdges = Process.GetProcessesByName("MicrosoftEdge");
                // The comparison is exact and case-sensitive, so "EN" or any code other than "en"
                // selects the Vietnamese texts.
                isEnglish = GetCurrentLanguage().Equals(LANGUAGE_EN_SHORT_NAME);
                if (isEnglish)
                {
                    MessageBoxManager.Abort = "Close";
                    MessageBoxManager.Retry = "Done";
                    MessageBoxManager.Ignore = "Ignore";
                }
                else
                {
                    MessageBoxManager.Abort = "Buộc đóng";
                    MessageBoxManager.Retry = "Đã đóng";
                    MessageBoxManager.Ignore = "Bỏ qua";
                }
                // Register is called only after all three labels are assigned, and before any
                // message box is shown.
                MessageBoxManager.Register();
                // Loop state: 0 asks again, 1 means browsers were closed or killed, and 2 means
                // the user chose Ignore, which later triggers the restart notice.
                int check = 0;
                do
                {
                    // The process arrays are snapshots taken before the loop, so a browser started
                    // after the snapshot is not seen until Retry queries again.
                    if (chromes.Length > 0 || firefoxs.Length > 0 || iexplores.Length > 0 || browsers.Length > 0 || microsoftEdges.Length > 0)
                    {
                        DialogResult dr = DialogResult.Abort;
                        if (isEnglish)
                        {
                            dr = MessageBox.Show(ALERT_CONTENT_EN, ALERT_TITLE_EN,
                                MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            dr = MessageBox.Show(ALERT_CONTENT_VI, ALERT_TITLE_VI,
                                MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        }

                        // Abort ("Close"/"Buộc đóng") kills every process in the current snapshots
                        // and leaves the loop even if some kills fail.
                        if (dr == DialogResult.Abort)
                        {
                            KillProcess(chromes);
                            KillProcess(browsers);
                            KillProcess(firefoxs);
                            KillProcess(iexplores);
                            KillProcess(microsoftEdges);
                            check = 1;
                        }
                        else if (dr == DialogResult.Retry)
                        {//retry
                            // Retry ("Done"/"Đã đóng") takes fresh snapshots; if any browser is
                            // still running, check stays 0 and the prompt is shown again.
                            chromes = Process.GetProcessesByName("chrome");
                            firefoxs = Process.GetProcessesByName("firefox");
                            iexplores = Process.GetProcessesByName("iexplore");
                            browsers = Process.GetProcessesByName("browser");
                            microsoftEdges = Process.GetProcessesByName("MicrosoftEdge");
                            if (chromes.Length > 0 || firefoxs.Length > 0 || iexplores.Length > 0 || browsers.Length > 0 || microsoftEdges.Length > 0)
                            {
                                check = 0;
                            }
                            else
                            {
                                check = 1;
                            }
                        }
                        else
                        { // ignore
                            // Ignore continues the setup without closing anything.
                            check = 2;
                        }
                    }
                    else
                    {
                        check = 1;
                    }
                } while (check == 0);
                // May be null when no registry entry exists; Directory.Exists returns false for
                // null, so the copy step is then skipped.
                String exeFolder = GetExeFolder();
                PluginConfig.AppConfig.LOG("Config",exeFolder);
                PluginConfig.AppConfig.LOG("Config", pathTmpFolder);
                if (Directory.Exists(exeFolder) && Directory.Exists(pathTmpFolder))
                {
                    try
                    {
                        // Before overwriting files, processes named after the plugin are killed,
                        // then any processes that ProcessUtil.WhoIsLocking reports for the module
                        // in the current directory.
                        KillProcess(Process.GetProcessesByName(APP_NAME));
                        List<Process> lstProcesses = ProcessUtil.WhoIsLocking(Directory.GetCurrentDirectory() + "\\" + InternetExplorerModule);
                        if(lstProcesses != null && lstProcesses.Count > 0)
                        {
                            KillProcess(lstProcesses.ToArray());
                        }
                    }
                    catch(Exception ex)
                    {
                        AppConfig.LOG("Config", ex.Message);
                    }
                    // Copy continues past failed files, so the staging folder is removed only when
                    // every file copied; otherwise it stays for a later run.
                    if (Copy(pathTmpFolder, exeFolder))
                    {
                        Directory.Delete(pathTmpFolder, true);
                    }
                }
                // Runs whether or not the staged copy happened.
                PluginConfig.AppConfig.Config();
                string current = Directory.GetCurrentDirectory();
                // The scheduled task is skipped when the OS version string contains "5.1".
                if (!Environment.OSVersion.ToString().Contains("5.1"))
                {
                    // Creates or, through /F, overwrites a task that runs Update.exe from the
                    // current directory with "/c" at logon, with highest privileges and
                    // interactively, using the /DELAY shown. The escaped inner quotes keep a path
                    // with spaces intact.
                    string ps = "/Create /TN \"NORVOVAN-CA Plugin\" /TR \"\\\"" + current + UPDATE_NAME + "\\\" /c\" /SC ONLOGON  /rl HIGHEST /IT /F /DELAY 0002:50";
                    Process p = new Process();
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.FileName = "SchTasks.exe";
                    psi.Arguments = ps;
                    p.StartInfo = psi;
                    // The schtasks process is started hidden and is not waited on.
                    p.Start();
                }
                // Only the Ignore choice leads here, because browsers were left running.
                if (check == 2)
                { // ignore
                    if (isEnglish)
                    {
                        MessageBox.Show(ALERT_RESTART_BROWSER_EN, ALERT_TITLE_EN,
                                MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    else
                    {
                        MessageBox.Show(ALERT_RESTART_BROWSER_VI, ALERT_TITLE_VI,
                                MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Copies only the top-level files of sourceDir into targetDir, overwriting same-named
        /// files; subfolders are not copied. A failed file is logged, sets the result to false and
        /// does not stop the remaining files.
        /// </summary>
        static bool Copy(string sourceDir, string targetDir)
        {
            bool copied = true;
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }
                catch (Exception ex)
                {
                    AppConfig.LOG("Config", ex.Message);
                    copied = false;
                }
            }
            return copied;
        }

        /// <summary>
        /// Returns the "Folder" value from the first key that has one, in this order: HKLM, then
        /// HKLM WOW6432Node, then HKCU. Returns null when none has it, and any exception ends the
        /// lookup and returns what was found so far.
        /// </summary>
        static String GetExeFolder()
        {
            String SoftwareKeyX86 = "SOFTWARE\\NORVOVAN Software\\NORVOVAN-CA Plugin";
            String SoftwareKeyX64 = "SOFTWARE\\WOW6432Node\\NORVOVAN Software\\NORVOVAN-CA Plugin";
            String SoftwareKeyNormal = "SOFTWARE\\NORVOVAN Software\\NORVOVAN-CA Plugin";
            String currentFolder = null;
            try
            {
                // The first and third lookups use the same subkey path under different hives.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SoftwareKeyX86))
                {
                    if (key != null)
                    {
                        Object o = key.GetValue("Folder");
                        if (o != null)
                        {
                            currentFolder = (String)o;
                        }
                    }
                }
                if (currentFolder == null)
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SoftwareKeyX64))
                    {
                        if (key != null)
                        {
                            Object o = key.GetValue("Folder");
                            if (o != null)
                            {
                                currentFolder = (String)o;
                            }
                        }
                    }
                }
                if (currentFolder == null)
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SoftwareKeyNormal))
                    {
                        if (key != null)
                        {
                            Object o = key.GetValue("Folder");
                            if (o != null)
                            {
                                currentFolder = (String)o;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return currentFolder;
        }

        /// <summary>
        /// Tries to kill each process in turn; exceptions from Kill, such as for a process that
        /// already exited, are swallowed so the rest are still attempted.
        /// </summary>
        static void KillProcess(Process[] pname)
        {
            foreach (Process process in pname)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {

                }
            }
        }
    }
}
