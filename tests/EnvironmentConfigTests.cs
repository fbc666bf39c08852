/*
 * Runs the environment setup program's non-public static Main in-process by reflection, then
 * checks what it leaves behind. That means the browser process it ends or spares, the files moved
 * from the plug-in's Tmp folder into the install folder named in the registry, the language setup
 * file, and the schedule command written to a log under HOME. Each test builds its state in the
 * user's application-data folder, the current-user registry and temporary folders. Dispose runs
 * both before and after every test and wipes that state, so no test sees another's leftovers.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PluginConfig;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs EnvironmentConfig's Main as the program does, with a stand-in browser (a copy of sleep
    /// named chrome) and the settings it reads under the user's folders.
    /// </summary>
    public class EnvironmentConfigTests : IDisposable
    {
        /// <summary>
        /// Registry key whose Folder value the install tests set to name the install folder;
        /// Dispose deletes the whole key tree.
        /// </summary>
        private const string RegistryKey = @"SOFTWARE\NORVOVAN Software\NORVOVAN-CA Plugin";
        /// <summary>
        /// Root of both the language setup file and the Tmp folder of pending files, so one
        /// recursive delete in Dispose clears both.
        /// </summary>
        private static readonly string PluginFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/NORVOVAN Plugin";
        private static readonly string SetupFile = PluginFolder + "/Language/setup.txt";
        private static readonly string TmpFolder = PluginFolder + "/Tmp";
        /// <summary>
        /// Log that the schedule test polls for; Dispose deletes it so a log from an earlier run
        /// cannot satisfy that poll.
        /// </summary>
        private static readonly string SchTasksLog = Environment.GetEnvironmentVariable("HOME") + "/schtasks.log";
        /// <summary>
        /// Captured when xUnit builds the instance, before any test changes it, so Dispose can
        /// return to it and the schedule test can predict the path in the task command.
        /// </summary>
        private readonly string currentDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// Dispose kills it if it is still running, so a 120-second process never outlives its
        /// test.
        /// </summary>
        private Process helper; // a stand-in browser, or a process holding a file

        public EnvironmentConfigTests()
        {
            // Puts the stubs folder, two levels above the test binaries, first on PATH, so
            // commands started by name are found there before the system's; the change holds for
            // the whole test process.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            // xUnit builds a new instance for each test, so cleaning here also removes anything an
            // interrupted earlier run left behind.
            Dispose();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(currentDirectory);
            // Passing false means a missing key raises no exception.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, false);
            if (Directory.Exists(PluginFolder))
            {
                Directory.Delete(PluginFolder, true);
            }
            File.Delete(SchTasksLog);
            if (helper != null && !helper.HasExited)
            {
                helper.Kill();
            }
        }

        /// <summary>
        /// A null language leaves the setup file absent, as Dispose left it, so a test can see
        /// whether the program writes it itself.
        /// </summary>
        private static void Main(string language, params string[] answers)
        {
            if (language != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SetupFile));
                File.WriteAllText(SetupFile, language);
            }
            // Main is found by full type name in the assembly that holds AppConfig, as a static
            // non-public method; if the name does not match, GetType returns null and this line
            // throws.
            var main = typeof(AppConfig).Assembly.GetType("EnvironmentConfig.Program").GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // Main gets an empty argument array, and Ui.Run receives the call together with the
            // scripted answers; an exception from Main surfaces wrapped in
            // TargetInvocationException.
            Ui.Run(() => main.Invoke(null, new object[] { new string[0] }), answers);
        }

        private void OpenBrowser()
        {
            // The copy gets the browser's process name, so the program takes it for a running
            // browser.
            string chrome = Path.Combine(Ui.TempFolder(), "chrome");
            File.Copy("/bin/sleep", chrome);
            // WaitForExit makes sure the copy is executable before it is started.
            Process.Start("chmod", "+x \"" + chrome + "\"").WaitForExit();
            // 120 seconds outlasts any test, so an exit seen within the 5-second waits is the
            // program's doing.
            helper = Process.Start(chrome, "120");
        }

        [Fact]
        public void DoneAsksAgainWhileTheBrowserRunsAndCloseKillsIt()
        {
            OpenBrowser();
            // Answering Done while the process runs must bring the question back, and Close must
            // end the process; WaitForExit(5000) is true only if it has exited.
            Main("en", "Done", "Close");
            Assert.True(helper.WaitForExit(5000));
        }

        [Fact]
        public void IgnoreInVietnameseLeavesTheBrowserAndAsksForARestart()
        {
            OpenBrowser();
            // The Vietnamese setup file means the buttons are answered by their Vietnamese text,
            // and OK answers the restart message.
            Main("vi", "Bỏ qua", "OK");
            // The process must still be running right after Main returns.
            Assert.False(helper.HasExited);
        }

        [Fact]
        public void PendingUpdateFreesTheModuleAndCopiesTheFilesIntoTheInstallFolder()
        {
            string install = Ui.TempFolder();
            File.WriteAllText(install + "/InternetExplorerModule.dll", "old");
            // The shell holds the old module open as its standard input for 120 seconds, so seeing
            // it exit within 5 seconds shows the program ended the process holding the file.
            helper = Process.Start("/bin/sh", "-c \"sleep 120 < '" + install + "/InternetExplorerModule.dll'\"");
            Directory.SetCurrentDirectory(install);
            // The Folder value is how the program finds the install folder.
            Registry.CurrentUser.CreateSubKey(RegistryKey).SetValue("Folder", install);
            Directory.CreateDirectory(TmpFolder);
            File.WriteAllText(TmpFolder + "/InternetExplorerModule.dll", "new");
            File.WriteAllText(TmpFolder + "/note.txt", "new");

            // No answers are given to Ui.Run, so the update path runs without a scripted dialog.
            Main("en");

            Assert.True(helper.WaitForExit(5000));
            Assert.Equal("new", File.ReadAllText(install + "/InternetExplorerModule.dll"));
            Assert.True(File.Exists(install + "/note.txt"));
            // The Tmp folder is gone once its files have been copied.
            Assert.False(Directory.Exists(TmpFolder));
        }

        [Fact]
        public void AFailedCopyKeepsThePendingUpdate()
        {
            string install = Ui.TempFolder();
            File.WriteAllText(install + "/note.txt", "old");
            Directory.SetCurrentDirectory(install);
            Registry.CurrentUser.CreateSubKey(RegistryKey).SetValue("Folder", install);
            Directory.CreateDirectory(TmpFolder);
            File.WriteAllText(TmpFolder + "/note.txt", "new");

            // FileShare.Read lets others read but not write, so copying over note.txt fails while
            // this stream is open.
            using (new FileStream(install + "/note.txt", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Main("en"); // the open file cannot be overwritten
            }

            // The pending copy in Tmp must survive the failure, so a later run can try again.
            Assert.Equal("new", File.ReadAllText(TmpFolder + "/note.txt"));
        }

        [Fact]
        public void WithoutInstallFolderNothingIsCopiedAndTheSetupIsWritten()
        {
            Directory.CreateDirectory(TmpFolder);
            File.WriteAllText(TmpFolder + "/note.txt", "new");

            // Dispose removed the registry key, so there is no install folder, and null means no
            // setup file exists before the run.
            Main(null);

            Assert.True(File.Exists(TmpFolder + "/note.txt"));
            // The program writes en itself when no language was set.
            Assert.Equal("en", File.ReadAllText(SetupFile));
            // Polls up to 50 times at 100 ms, about 5 seconds, for the log to appear.
            for (int i = 0; i < 50 && !File.Exists(SchTasksLog); i++)
            {
                System.Threading.Thread.Sleep(100); // SchTasks.exe runs on its own
            }
            // The task target is the test's starting directory, then a backslash, then Update.exe,
            // run at logon; this holds only because this test never changes the current directory.
            Assert.Contains("/Create /TN NORVOVAN-CA Plugin /TR \"" + currentDirectory + "\\Update.exe\" /c /SC ONLOGON", File.ReadAllText(SchTasksLog));
        }
    }
}
