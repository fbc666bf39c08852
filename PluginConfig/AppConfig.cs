using System;
using System.IO;
using SelnoTra;

namespace PluginConfig
{
    /// <summary>
    /// Set-up steps of the plug-in; logging comes from SelnoTraCommon.
    /// </summary>
    public class AppConfig : SelnoTraCommon
    {
        private static readonly string LANGUAGE_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NORVOVAN Plugin\\Language";

        /// <summary>
        /// Writes the default language setting, en, when there is none yet, so later runs read a setting.
        /// </summary>
        public static void Config()
        {
            try
            {
                string setupFile = Path.Combine(LANGUAGE_FOLDER, "setup.txt");
                if (File.Exists(setupFile))
                {
                    LOG("Config", "Language setting kept: " + setupFile);
                    return;
                }
                Directory.CreateDirectory(LANGUAGE_FOLDER);
                File.WriteAllText(setupFile, "en");
                LOG("Config", "Language setting written: " + setupFile);
            }
            catch (Exception ex)
            {
                LOG("Config", ex.Message);
            }
        }
    }
}
